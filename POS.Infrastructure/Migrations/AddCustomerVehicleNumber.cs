/*
 * Adds an optional VehicleNumber column of at most 24 characters to Customers, with a
 * tenant-scoped index that Down removes again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260828143000_AddCustomerVehicleNumber")]
public sealed class AddCustomerVehicleNumber : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            "VehicleNumber",
            "Customers",
            "nvarchar(24)",
            maxLength: 24,
            nullable: true);

        // Non-unique, so customers of one tenant may share a number; ClientTenantId comes first to
        // serve lookups within a tenant.
        migrationBuilder.CreateIndex(
            "IX_Customers_ClientTenantId_VehicleNumber",
            "Customers",
            new[] { "ClientTenantId", "VehicleNumber" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index goes before the column, because SQL Server will not drop a column that an
        // index still uses.
        migrationBuilder.DropIndex("IX_Customers_ClientTenantId_VehicleNumber", "Customers");
        migrationBuilder.DropColumn("VehicleNumber", "Customers");
    }
}
