/*
 * Adds a nullable SourceOperationId to Invoices and ShiftSessions, each with a filtered unique
 * index. An operation can then produce at most one invoice and at most one shift session. Every
 * step checks whether its column or index exists first, so reruns skip finished work.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260723190000_HardenOutletHubDocumentReplay")]
    public class HardenOutletHubDocumentReplay : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The columns are added in a separate batch. SQL Server compiles a whole batch before
            // running it, so an index that names a column added in the same batch could fail to
            // compile.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Invoices', N'SourceOperationId') IS NULL
    ALTER TABLE dbo.Invoices ADD SourceOperationId uniqueidentifier NULL;
IF COL_LENGTH(N'dbo.ShiftSessions', N'SourceOperationId') IS NULL
    ALTER TABLE dbo.ShiftSessions ADD SourceOperationId uniqueidentifier NULL;");
            // The WHERE filter lets any number of rows keep a NULL source. A plain unique index
            // would allow only one NULL row per table.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'UX_Invoices_SourceOperationId')
    CREATE UNIQUE INDEX UX_Invoices_SourceOperationId ON dbo.Invoices(SourceOperationId) WHERE SourceOperationId IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.ShiftSessions') AND name=N'UX_ShiftSessions_SourceOperationId')
    CREATE UNIQUE INDEX UX_ShiftSessions_SourceOperationId ON dbo.ShiftSessions(SourceOperationId) WHERE SourceOperationId IS NOT NULL;");
        }

        /// <summary>
        /// The indexes are dropped before the columns because SQL Server will not drop a column
        /// that an index uses.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'UX_Invoices_SourceOperationId')
    DROP INDEX UX_Invoices_SourceOperationId ON dbo.Invoices;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.ShiftSessions') AND name=N'UX_ShiftSessions_SourceOperationId')
    DROP INDEX UX_ShiftSessions_SourceOperationId ON dbo.ShiftSessions;");
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Invoices', N'SourceOperationId') IS NOT NULL
    ALTER TABLE dbo.Invoices DROP COLUMN SourceOperationId;
IF COL_LENGTH(N'dbo.ShiftSessions', N'SourceOperationId') IS NOT NULL
    ALTER TABLE dbo.ShiftSessions DROP COLUMN SourceOperationId;");
        }
    }
}
