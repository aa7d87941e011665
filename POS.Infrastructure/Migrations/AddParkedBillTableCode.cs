/*
 * Adds a TableCode column to dbo.ParkedBills in Up and removes it in Down. Up runs only when the
 * table exists and the column is absent, and Down only when the table exists and the column is
 * present, so either can run twice without error.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260709103000_AddParkedBillTableCode")]
    public class AddParkedBillTableCode : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is NOT NULL, existing rows receive the empty-string default; the
            // constraint is named so that Down can find it.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'dbo.ParkedBills', N'U') IS NOT NULL
                   AND COL_LENGTH(N'dbo.ParkedBills', N'TableCode') IS NULL
                    ALTER TABLE dbo.ParkedBills ADD TableCode nvarchar(40) NOT NULL CONSTRAINT DF_ParkedBills_TableCode DEFAULT N'';
                """,
                suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The default constraint is dropped before the column because SQL Server will not drop
            // a column that is still bound to one.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'dbo.ParkedBills', N'U') IS NOT NULL
                   AND COL_LENGTH(N'dbo.ParkedBills', N'TableCode') IS NOT NULL
                BEGIN
                    IF OBJECT_ID(N'dbo.DF_ParkedBills_TableCode', N'D') IS NOT NULL
                        ALTER TABLE dbo.ParkedBills DROP CONSTRAINT DF_ParkedBills_TableCode;

                    ALTER TABLE dbo.ParkedBills DROP COLUMN TableCode;
                END;
                """,
                suppressTransaction: false);
        }
    }
}
