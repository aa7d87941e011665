/*
 * Adds one approval rule for stock write-offs to the ApprovalRules table, or refreshes it if
 * present. Up uses a MERGE keyed on ActionCode, and Down deletes the row with that same code.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260502133000_AddInventoryWriteOffApprovalRule")]
public class AddInventoryWriteOffApprovalRule : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A new row starts with approval off, no approver role and active. An existing row keeps
        // its RequiresApproval, ApproverRoleId and IsActive values, so choices already configured
        // survive; only its label, description, permission code and order are overwritten.
        migrationBuilder.Sql("""
            MERGE dbo.ApprovalRules AS target
            USING (VALUES
                ('inventory.write_off', 'Stock Write-Off', 'Inventory', 'Require approval before reducing stock through Stock Out or lower Set Count adjustments.', 'inventory.adjust', 85)
            ) AS source (ActionCode, ActionName, GroupName, Description, MinimumPermissionCode, DisplayOrder)
            ON target.ActionCode = source.ActionCode
            WHEN NOT MATCHED THEN
                INSERT (ActionCode, ActionName, GroupName, Description, RequiresApproval, ApproverRoleId, MinimumPermissionCode, IsActive, DisplayOrder, UpdatedAt)
                VALUES (source.ActionCode, source.ActionName, source.GroupName, source.Description, 0, NULL, source.MinimumPermissionCode, 1, source.DisplayOrder, SYSUTCDATETIME())
            WHEN MATCHED THEN
                UPDATE SET
                    ActionName = source.ActionName,
                    GroupName = source.GroupName,
                    Description = source.Description,
                    MinimumPermissionCode = source.MinimumPermissionCode,
                    DisplayOrder = source.DisplayOrder,
                    UpdatedAt = SYSUTCDATETIME();
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This deletes the row even if it existed before Up ran, so its configured approval
        // settings are lost.
        migrationBuilder.Sql("DELETE FROM dbo.ApprovalRules WHERE ActionCode = 'inventory.write_off';");
    }
}
