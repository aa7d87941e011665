/*
 * Moves the three shift permission codes from the Finance group to a Shifts group by updating
 * GroupName, and Down sets them back to Finance. Codes and row IDs stay the same, so role grants
 * keyed on PermissionId are unaffected.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260523123000_MoveShiftPermissionsToShiftGroup")]
public class MoveShiftPermissionsToShiftGroup : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // If a listed code does not exist, no row is updated for it and no error is raised.
        migrationBuilder.Sql(
            """
            UPDATE dbo.Permissions
            SET GroupName = 'Shifts'
            WHERE Code IN ('finance.shift.manage', 'finance.shift.history.view', 'finance.shift.policy.manage');
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            """
            UPDATE dbo.Permissions
            SET GroupName = 'Finance'
            WHERE Code IN ('finance.shift.manage', 'finance.shift.history.view', 'finance.shift.policy.manage');
            """);
    }
}
