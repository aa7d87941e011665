/*
 * Adds optional birth and anniversary dates to customers. Both columns are nullable, so existing
 * rows need no default and no constraint. Each column has its own existence check, so either one
 * can already be present.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260621204500_AddCustomerMarketingDates")]
public class AddCustomerMarketingDates : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.Customers', 'DateOfBirth') IS NULL
                ALTER TABLE dbo.Customers ADD DateOfBirth datetime2 NULL;

            IF COL_LENGTH('dbo.Customers', 'AnniversaryDate') IS NULL
                ALTER TABLE dbo.Customers ADD AnniversaryDate datetime2 NULL;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Columns are dropped in reverse order of creation, and any dates stored in them are lost.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.Customers', 'AnniversaryDate') IS NOT NULL
                ALTER TABLE dbo.Customers DROP COLUMN AnniversaryDate;

            IF COL_LENGTH('dbo.Customers', 'DateOfBirth') IS NOT NULL
                ALTER TABLE dbo.Customers DROP COLUMN DateOfBirth;
            """);
    }
}
