/*
 * Adds six payment-QR settings columns to dbo.ReceiptTemplateSettings with raw SQL Server
 * statements. Each ADD is guarded by COL_LENGTH, so a column that already exists is skipped. Each
 * column is NOT NULL with a named default constraint, which fills in existing rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260807170000_AddOutletUpiPaymentQr")]
public sealed class AddOutletUpiPaymentQr : Migration
{
    /// <summary>
    /// COL_LENGTH returns NULL only when the column is absent. Defaults leave the QR off (0) but
    /// enabled for invoices and jobsheets (1). The note default stores the {document} text
    /// literally. Passing false keeps the batch inside the migration transaction.
    /// </summary>
    protected override void Up(MigrationBuilder m) => m.Sql(@"IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowPaymentQr') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowPaymentQr bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowPaymentQr DEFAULT(0);
IF COL_LENGTH('dbo.ReceiptTemplateSettings','PaymentQrUpiId') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD PaymentQrUpiId nvarchar(320) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_PaymentQrUpiId DEFAULT('');
IF COL_LENGTH('dbo.ReceiptTemplateSettings','PaymentQrPayeeName') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD PaymentQrPayeeName nvarchar(160) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_PaymentQrPayeeName DEFAULT('');
IF COL_LENGTH('dbo.ReceiptTemplateSettings','PaymentQrNote') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD PaymentQrNote nvarchar(200) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_PaymentQrNote DEFAULT('Payment for {document}');
IF COL_LENGTH('dbo.ReceiptTemplateSettings','PaymentQrOnInvoice') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD PaymentQrOnInvoice bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_PaymentQrOnInvoice DEFAULT(1);
IF COL_LENGTH('dbo.ReceiptTemplateSettings','PaymentQrOnJobsheet') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD PaymentQrOnJobsheet bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_PaymentQrOnJobsheet DEFAULT(1);", false);
    /// <summary>
    /// Empty, so rolling back leaves the six columns and their constraints in place.
    /// </summary>
    protected override void Down(MigrationBuilder m) { }
}
