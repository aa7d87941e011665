/*
 * Adds a PrintTemplate column of up to 40 characters to dbo.ReceiptTemplateSettings, and every
 * existing row gets the value 'Standard'.
 */
using Microsoft.EntityFrameworkCore;using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;
/// <summary>
/// The ALTER runs only when COL_LENGTH reports the column absent, so applying this migration again
/// does not fail.
/// </summary>
[DbContext(typeof(PosDbContext))][Migration("20260804170000_AddInvoiceTemplateTheme")]
public sealed class AddInvoiceTemplateTheme:Migration{protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"IF COL_LENGTH('dbo.ReceiptTemplateSettings','PrintTemplate') IS NULL
    ALTER TABLE dbo.ReceiptTemplateSettings ADD PrintTemplate nvarchar(40) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_PrintTemplate DEFAULT N'Standard';");
 protected override void Down(MigrationBuilder migrationBuilder){}}
