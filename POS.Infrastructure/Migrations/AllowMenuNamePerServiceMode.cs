/*
 * Replaces the unique index on Menus so a name may repeat within an outlet when ServiceMode
 * differs. Rollback restores the stricter rule of one name per outlet.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260630103000_AllowMenuNamePerServiceMode")]
public class AllowMenuNamePerServiceMode : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The two-column index must go first, because while it exists it still rejects a second
        // menu with the same OutletId and Name.
        migrationBuilder.DropIndex(
            name: "IX_Menus_OutletId_Name",
            table: "Menus");

        migrationBuilder.CreateIndex(
            name: "IX_Menus_OutletId_Name_ServiceMode",
            table: "Menus",
            columns: ["OutletId", "Name", "ServiceMode"],
            unique: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_Menus_OutletId_Name_ServiceMode",
            table: "Menus");

        // Recreating this unique index fails if rows now share OutletId and Name and differ only
        // by ServiceMode.
        migrationBuilder.CreateIndex(
            name: "IX_Menus_OutletId_Name",
            table: "Menus",
            columns: ["OutletId", "Name"],
            unique: true);
    }
}
