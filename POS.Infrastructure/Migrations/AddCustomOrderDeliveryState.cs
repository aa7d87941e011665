/*
 * Adds a NOT NULL DeliveryState column of up to 120 characters to outlet.CustomOrders and removes
 * it on rollback. COL_LENGTH checks make each direction do nothing when it has already been
 * applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260914120000_AddCustomOrderDeliveryState")]
public sealed class AddCustomOrderDeliveryState : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing orders get the empty-string default, which is what lets a NOT NULL column be
        // added to a table that already has rows.
        migrationBuilder.Sql(@"IF COL_LENGTH('outlet.CustomOrders','DeliveryState') IS NULL
    ALTER TABLE outlet.CustomOrders ADD DeliveryState nvarchar(120) NOT NULL
        CONSTRAINT DF_CustomOrders_DeliveryState DEFAULT N'';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH('outlet.CustomOrders','DeliveryState') IS NOT NULL
BEGIN
    IF OBJECT_ID('outlet.DF_CustomOrders_DeliveryState','D') IS NOT NULL
        ALTER TABLE outlet.CustomOrders DROP CONSTRAINT DF_CustomOrders_DeliveryState;
    ALTER TABLE outlet.CustomOrders DROP COLUMN DeliveryState;
END");
    }
}
