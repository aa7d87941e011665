/*
 * Adds refund settlement columns to Invoices: a nullable link to an original invoice by id and
 * number, plus refund method, amount, reference number and status. It also adds an index and a
 * self-referencing foreign key on OriginalInvoiceId. Every step sits behind a catalog check so Up
 * can be rerun, and Down removes all of it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260620123000_AddInvoiceRefundSettlement")]
    public class AddInvoiceRefundSettlement : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing invoices get RefundAmount 0 and an empty RefundStatus from the named
            // defaults, while the other new columns stay NULL. The foreign key points Invoices at
            // itself with no delete action, so an invoice cannot be deleted while another invoice
            // names it in OriginalInvoiceId. The index serves lookups from an original invoice to
            // the invoices that reference it.
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceId') IS NULL
    ALTER TABLE dbo.Invoices ADD OriginalInvoiceId int NULL;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceNumber') IS NULL
    ALTER TABLE dbo.Invoices ADD OriginalInvoiceNumber nvarchar(40) NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundMethod') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundMethod int NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundAmount') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_RefundAmount DEFAULT 0;
IF COL_LENGTH('dbo.Invoices', 'RefundReferenceNumber') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundReferenceNumber nvarchar(80) NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundStatus') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundStatus nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_RefundStatus DEFAULT N'';

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_OriginalInvoiceId' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE INDEX IX_Invoices_OriginalInvoiceId ON dbo.Invoices(OriginalInvoiceId);

IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Invoices_Invoices_OriginalInvoiceId')
    ALTER TABLE dbo.Invoices ADD CONSTRAINT FK_Invoices_Invoices_OriginalInvoiceId FOREIGN KEY (OriginalInvoiceId) REFERENCES dbo.Invoices(Id);");
        }

        /// <summary>
        /// The foreign key, index and defaults are dropped before the columns, because SQL Server
        /// will not drop a column that a constraint or index still uses.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each statement sits behind a catalog check, so Down can run against a schema that is
            // already partly reverted. Default constraints are found through OBJECT_ID with type
            // 'D'.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Invoices_Invoices_OriginalInvoiceId')
    ALTER TABLE dbo.Invoices DROP CONSTRAINT FK_Invoices_Invoices_OriginalInvoiceId;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_OriginalInvoiceId' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    DROP INDEX IX_Invoices_OriginalInvoiceId ON dbo.Invoices;
IF OBJECT_ID(N'dbo.DF_Invoices_RefundStatus','D') IS NOT NULL ALTER TABLE dbo.Invoices DROP CONSTRAINT DF_Invoices_RefundStatus;
IF OBJECT_ID(N'dbo.DF_Invoices_RefundAmount','D') IS NOT NULL ALTER TABLE dbo.Invoices DROP CONSTRAINT DF_Invoices_RefundAmount;
IF COL_LENGTH('dbo.Invoices', 'RefundStatus') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN RefundStatus;
IF COL_LENGTH('dbo.Invoices', 'RefundReferenceNumber') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN RefundReferenceNumber;
IF COL_LENGTH('dbo.Invoices', 'RefundAmount') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN RefundAmount;
IF COL_LENGTH('dbo.Invoices', 'RefundMethod') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN RefundMethod;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceNumber') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN OriginalInvoiceNumber;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceId') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN OriginalInvoiceId;");
        }
    }
}
