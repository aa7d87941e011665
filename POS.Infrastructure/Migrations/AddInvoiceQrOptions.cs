/*
 * Adds three QR settings to dbo.ReceiptTemplateSettings: an on/off flag, a mode label of up to 40
 * characters and a value text of up to 1000, each in its own guarded ALTER.
 */
using Microsoft.EntityFrameworkCore;using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;
/// <summary>
/// Each IF guards only the single ALTER after it, so a column that is already present is skipped
/// while the other two are still added. ShowQrCode defaults to 0, so existing rows start with the
/// QR switched off.
/// </summary>
[DbContext(typeof(PosDbContext))][Migration("20260804150000_AddInvoiceQrOptions")]
public sealed class AddInvoiceQrOptions:Migration{protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowQrCode') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowQrCode bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowQr DEFAULT 0;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','QrCodeMode') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD QrCodeMode nvarchar(40) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_QrMode DEFAULT N'Invoice verification';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','QrCodeValue') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD QrCodeValue nvarchar(1000) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_QrValue DEFAULT N'';");
 protected override void Down(MigrationBuilder migrationBuilder){}}
