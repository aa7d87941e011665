/*
 * Adds a NOT NULL FlavoursJson column, defaulting to N'[]', to dbo.CustomOrderBookingChannels and
 * drops it on rollback. Its migration ID sorts first among these migrations, so Entity Framework
 * applies it before the cake size, delivery and pricing columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260914100000_AddCustomOrderFlavourMenu")]
public sealed class AddCustomOrderFlavourMenu : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.CustomOrderBookingChannels','FlavoursJson') IS NULL
    ALTER TABLE dbo.CustomOrderBookingChannels ADD FlavoursJson nvarchar(max) NOT NULL
        CONSTRAINT DF_CustomOrderBookingChannels_FlavoursJson DEFAULT N'[]';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The column and the type 'D' default constraint are each checked before being dropped, so
        // rollback still drops the column if the constraint is already gone.
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.CustomOrderBookingChannels','FlavoursJson') IS NOT NULL
BEGIN
    IF OBJECT_ID('DF_CustomOrderBookingChannels_FlavoursJson','D') IS NOT NULL
        ALTER TABLE dbo.CustomOrderBookingChannels DROP CONSTRAINT DF_CustomOrderBookingChannels_FlavoursJson;
    ALTER TABLE dbo.CustomOrderBookingChannels DROP COLUMN FlavoursJson;
END");
    }
}
