/*
 * Adds a non-null bit column, RequireHsnForGstBilling, to dbo.ClientTenants, with existing rows
 * defaulting to 0, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260628110000_AddHsnBillingPolicy")]
    public class AddHsnBillingPolicy : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH returns NULL only when the column is absent, so rerunning this script
            // does nothing. The named default fills existing rows with 0, which lets the column be
            // NOT NULL.
            migrationBuilder.Sql("""
                IF COL_LENGTH('dbo.ClientTenants', 'RequireHsnForGstBilling') IS NULL
                BEGIN
                    ALTER TABLE dbo.ClientTenants
                    ADD RequireHsnForGstBilling bit NOT NULL
                        CONSTRAINT DF_ClientTenants_RequireHsnForGstBilling DEFAULT (0);
                END;
                """);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The default constraint has to be dropped before the column, because SQL Server will
            // not drop a column that a constraint still depends on.
            migrationBuilder.Sql("""
                IF COL_LENGTH('dbo.ClientTenants', 'RequireHsnForGstBilling') IS NOT NULL
                BEGIN
                    ALTER TABLE dbo.ClientTenants DROP CONSTRAINT IF EXISTS DF_ClientTenants_RequireHsnForGstBilling;
                    ALTER TABLE dbo.ClientTenants DROP COLUMN RequireHsnForGstBilling;
                END;
                """);
        }
    }
}
