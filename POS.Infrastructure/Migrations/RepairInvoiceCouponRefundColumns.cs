/*
 * Re-adds the Invoices coupon and refund columns from AddAdvancedCouponRules and
 * AddInvoiceRefundSettlement, each under its own COL_LENGTH check, along with the index and the
 * self-referencing foreign key. A database missing any of them ends up with the full set, and one
 * that has them all is left unchanged. Its migration ID sorts after both of those migrations, so
 * it runs once they have been applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260620180500_RepairInvoiceCouponRefundColumns")]
    public class RepairInvoiceCouponRefundColumns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the missing pieces are created. For example, if CouponCode and CouponName exist
            // but RefundStatus does not, only RefundStatus is added, with an empty-string default.
            // The defaults here carry a _Repair suffix, so their names are distinct from
            // DF_Invoices_RefundAmount and DF_Invoices_RefundStatus.
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices', 'CouponCode') IS NULL
    ALTER TABLE dbo.Invoices ADD CouponCode nvarchar(40) NULL;
IF COL_LENGTH('dbo.Invoices', 'CouponName') IS NULL
    ALTER TABLE dbo.Invoices ADD CouponName nvarchar(140) NULL;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceId') IS NULL
    ALTER TABLE dbo.Invoices ADD OriginalInvoiceId int NULL;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceNumber') IS NULL
    ALTER TABLE dbo.Invoices ADD OriginalInvoiceNumber nvarchar(40) NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundMethod') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundMethod int NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundAmount') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_RefundAmount_Repair DEFAULT 0;
IF COL_LENGTH('dbo.Invoices', 'RefundReferenceNumber') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundReferenceNumber nvarchar(80) NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundStatus') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundStatus nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_RefundStatus_Repair DEFAULT N'';

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_OriginalInvoiceId' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE INDEX IX_Invoices_OriginalInvoiceId ON dbo.Invoices(OriginalInvoiceId);

IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Invoices_Invoices_OriginalInvoiceId')
    ALTER TABLE dbo.Invoices ADD CONSTRAINT FK_Invoices_Invoices_OriginalInvoiceId FOREIGN KEY (OriginalInvoiceId) REFERENCES dbo.Invoices(Id);");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Intentionally empty: this migration repairs columns that earlier failed migrations may have left missing.
        }
    }
}
