/*
 * Adds a NOT NULL FlavourPricesJson column to dbo.CustomOrderBookingChannels. Its default N'{}' is
 * an empty JSON object, unlike the empty arrays used by the other JSON columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))]
[Migration("20260914130000_AddCustomOrderFlavourPrices")]
public sealed class AddCustomOrderFlavourPrices : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.CustomOrderBookingChannels','FlavourPricesJson') IS NULL
    ALTER TABLE dbo.CustomOrderBookingChannels ADD FlavourPricesJson nvarchar(max) NOT NULL CONSTRAINT DF_CustomOrderBookingChannels_FlavourPrices DEFAULT N'{}';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback has no existence checks, so both the constraint and the column must be present.
        // The constraint goes first because a bound default blocks the column drop.
        migrationBuilder.Sql(@"ALTER TABLE dbo.CustomOrderBookingChannels DROP CONSTRAINT DF_CustomOrderBookingChannels_FlavourPrices;
ALTER TABLE dbo.CustomOrderBookingChannels DROP COLUMN FlavourPricesJson;");
    }
}
