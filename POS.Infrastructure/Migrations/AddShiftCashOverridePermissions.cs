/*
 * Creates the finance.shift.cash_override permission and grants it to the OWNER role. Up can run
 * more than once: the permission is upserted, the grant is inserted only when missing, and an
 * existing grant is forced to allowed.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The attributes register this migration for PosDbContext.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260810150000_AddShiftCashOverridePermissions")]
public class AddShiftCashOverridePermissions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // MERGE on Code refreshes the name, group, description and display order of an existing
        // row and sets IsActive back to 1. The CROSS JOIN pairs each role coded OWNER with the
        // permission. The NOT EXISTS check stops a duplicate role-permission row. The final UPDATE
        // turns on a grant that exists but has IsAllowed set to 0.
        migrationBuilder.Sql("""
MERGE dbo.Permissions AS target
USING (SELECT
    N'finance.shift.cash_override' AS Code,
    N'Override shift cash settlement' AS Name,
    N'Shift' AS GroupName,
    N'Change opening cash, counted closing cash, reconciliation amounts, and shift cash adjustments.' AS Description,
    183 AS DisplayOrder) AS source
ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET
    Name = source.Name,
    GroupName = source.GroupName,
    Description = source.Description,
    DisplayOrder = source.DisplayOrder,
    IsActive = 1
WHEN NOT MATCHED THEN
    INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
    VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);

INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
SELECT role.Id, permission.Id, 1
FROM dbo.Roles role
CROSS JOIN dbo.Permissions permission
WHERE role.Code = N'OWNER'
  AND permission.Code = N'finance.shift.cash_override'
  AND NOT EXISTS
  (
      SELECT 1
      FROM dbo.RolePermissions existing
      WHERE existing.RoleId = role.Id
        AND existing.PermissionId = permission.Id
  );

UPDATE rolePermission
SET IsAllowed = 1
FROM dbo.RolePermissions rolePermission
INNER JOIN dbo.Roles role ON role.Id = rolePermission.RoleId
INNER JOIN dbo.Permissions permission ON permission.Id = rolePermission.PermissionId
WHERE role.Code = N'OWNER'
  AND permission.Code = N'finance.shift.cash_override';
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Role mappings are deleted first, so no mapping is left pointing at a removed permission.
        // This removes the mapping from every role, not only OWNER.
        migrationBuilder.Sql("""
DELETE rolePermission
FROM dbo.RolePermissions rolePermission
INNER JOIN dbo.Permissions permission ON permission.Id = rolePermission.PermissionId
WHERE permission.Code = N'finance.shift.cash_override';

DELETE FROM dbo.Permissions WHERE Code = N'finance.shift.cash_override';
""");
    }
}
