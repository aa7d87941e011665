/*
 * Adds a PromotionFooter column of up to 300 characters to dbo.ReceiptTemplateSettings, and every
 * existing row gets the default footer text.
 */
using Microsoft.EntityFrameworkCore;using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))][Migration("20260804153000_AddInvoicePromotionFooter")]
public sealed class AddInvoicePromotionFooter:Migration{protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"IF COL_LENGTH('dbo.ReceiptTemplateSettings','PromotionFooter') IS NULL
    ALTER TABLE dbo.ReceiptTemplateSettings ADD PromotionFooter nvarchar(300) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_PromotionFooter DEFAULT N'Billing powered by GaldaNo';");
 protected override void Down(MigrationBuilder migrationBuilder){}}
