/*
 * Adds a NOT NULL CakeSizesJson column to dbo.CustomOrderBookingChannels, filling existing rows
 * with the default N'[]', and removes it on rollback. Both directions check COL_LENGTH first, so
 * running either one again changes nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260914110000_AddCustomOrderCakeSizes")]
public sealed class AddCustomOrderCakeSizes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.CustomOrderBookingChannels','CakeSizesJson') IS NULL
    ALTER TABLE dbo.CustomOrderBookingChannels ADD CakeSizesJson nvarchar(max) NOT NULL
        CONSTRAINT DF_CustomOrderBookingChannels_CakeSizesJson DEFAULT N'[]';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The named default is dropped before the column because SQL Server will not drop a column
        // that a default constraint is still bound to.
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.CustomOrderBookingChannels','CakeSizesJson') IS NOT NULL
BEGIN
    IF OBJECT_ID('DF_CustomOrderBookingChannels_CakeSizesJson','D') IS NOT NULL
        ALTER TABLE dbo.CustomOrderBookingChannels DROP CONSTRAINT DF_CustomOrderBookingChannels_CakeSizesJson;
    ALTER TABLE dbo.CustomOrderBookingChannels DROP COLUMN CakeSizesJson;
END");
    }
}
