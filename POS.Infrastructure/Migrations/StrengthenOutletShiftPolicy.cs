/*
 * Adds two outlet policy columns when they are absent. TimeZoneId's default gives existing outlets
 * the IANA zone identifier 'Asia/Kolkata', and existing outlets receive the bit
 * BlockSalesAfterShiftGrace as 0. BEGIN and END wrap each ALTER, so each guard covers its whole
 * multi-line statement.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260820103000_StrengthenOutletShiftPolicy")]
public sealed class StrengthenOutletShiftPolicy : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.Outlets', N'TimeZoneId') IS NULL
BEGIN
    ALTER TABLE dbo.Outlets
        ADD TimeZoneId nvarchar(100) NOT NULL
            CONSTRAINT DF_Outlets_TimeZoneId DEFAULT N'Asia/Kolkata';
END;

IF COL_LENGTH(N'dbo.Outlets', N'BlockSalesAfterShiftGrace') IS NULL
BEGIN
    ALTER TABLE dbo.Outlets
        ADD BlockSalesAfterShiftGrace bit NOT NULL
            CONSTRAINT DF_Outlets_BlockSalesAfterShiftGrace DEFAULT (0);
END;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
