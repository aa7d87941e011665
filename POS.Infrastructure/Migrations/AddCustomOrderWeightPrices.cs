/*
 * Adds a NOT NULL WeightPricesJson column, defaulting to an empty JSON array, to
 * dbo.CustomOrderBookingChannels. Up is skipped when the column already exists.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))]
[Migration("20260914140000_AddCustomOrderWeightPrices")]
public sealed class AddCustomOrderWeightPrices : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.CustomOrderBookingChannels','WeightPricesJson') IS NULL
    ALTER TABLE dbo.CustomOrderBookingChannels ADD WeightPricesJson nvarchar(max) NOT NULL CONSTRAINT DF_CustomOrderBookingChannels_WeightPrices DEFAULT N'[]';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops the named default before the column, as SQL Server requires. It runs without
        // checks, so both must exist when this executes.
        migrationBuilder.Sql(@"ALTER TABLE dbo.CustomOrderBookingChannels DROP CONSTRAINT DF_CustomOrderBookingChannels_WeightPrices;
ALTER TABLE dbo.CustomOrderBookingChannels DROP COLUMN WeightPricesJson;");
    }
}
