/*
 * Adds a nullable int DefaultTaxRuleId to dbo.CustomOrderBookingChannels, but only when COL_LENGTH
 * reports that it is missing. Because the column is nullable, existing rows need no default. Down
 * drops the column with no guard.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext)), Migration("20260914170000_AddCustomOrderTaxRule")]
    public sealed class AddCustomOrderTaxRule : Migration { protected override void Up(MigrationBuilder migrationBuilder) { migrationBuilder.Sql("IF COL_LENGTH('dbo.CustomOrderBookingChannels','DefaultTaxRuleId') IS NULL ALTER TABLE dbo.CustomOrderBookingChannels ADD DefaultTaxRuleId int NULL;"); } protected override void Down(MigrationBuilder migrationBuilder) { migrationBuilder.Sql("ALTER TABLE dbo.CustomOrderBookingChannels DROP COLUMN DefaultTaxRuleId;"); } }
}
