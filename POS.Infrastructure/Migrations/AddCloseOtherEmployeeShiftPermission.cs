/*
 * Registers a permission for closing another employee's shift and grants it to the OWNER and
 * MANAGER roles. Down removes every grant of that permission and then the permission itself. Up
 * can be rerun without creating duplicate rows, and each rerun leaves both roles allowed.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260721103000_AddCloseOtherEmployeeShiftPermission")]
public class AddCloseOtherEmployeeShiftPermission : Migration
{
    /// <summary>
    /// MERGE updates an existing row with the same code and sets it active again, so a rerun never
    /// adds a second permission row. The INSERT's NOT EXISTS adds only missing role links. The
    /// UPDATE then turns on links that already existed with IsAllowed 0, which the INSERT skips. If
    /// neither role code exists, both statements affect no rows.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
MERGE dbo.Permissions AS target
USING (SELECT
    N'finance.shift.close_other' AS Code,
    N'Close another employee''s shift' AS Name,
    N'Shift' AS GroupName,
    N'Reconcile and close a subordinate employee shift for an assigned outlet when manager recovery is enabled.' AS Description,
    184 AS DisplayOrder) AS source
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
WHERE role.Code IN (N'OWNER', N'MANAGER')
  AND permission.Code = N'finance.shift.close_other'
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
WHERE role.Code IN (N'OWNER', N'MANAGER')
  AND permission.Code = N'finance.shift.close_other';");
    }

    /// <summary>
    /// The link rows are found by joining on the permission code, so they must be deleted while the
    /// permission row still exists. This removes grants held by any role, not only OWNER and
    /// MANAGER.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
DELETE rolePermission
FROM dbo.RolePermissions rolePermission
INNER JOIN dbo.Permissions permission ON permission.Id = rolePermission.PermissionId
WHERE permission.Code = N'finance.shift.close_other';

DELETE FROM dbo.Permissions WHERE Code = N'finance.shift.close_other';");
    }
}
