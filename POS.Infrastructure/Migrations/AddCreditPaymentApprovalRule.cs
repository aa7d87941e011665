/*
 * Seeds an approval rule keyed "payment.credit" that makes credit sales require approval from a
 * manager or owner role. Up upserts the rule with raw SQL and Down deletes it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260616110000_AddCreditPaymentApprovalRule")]
    public class AddCreditPaymentApprovalRule : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The approver is the first active role coded MANAGER, else OWNER, with ties broken by
            // the lowest Id. If neither is active, the subquery returns no row and ApproverRoleId
            // is stored as NULL. For example, an inactive MANAGER with Id 7 and an active OWNER
            // with Id 3 give 3. Because the MERGE matches on ActionCode, a rerun updates the
            // existing row and its UpdatedAt instead of inserting a second one.
            migrationBuilder.Sql("DECLARE @ApproverRoleId int =\r\n(\r\n    SELECT TOP (1) Id\r\n    FROM dbo.Roles\r\n    WHERE Code IN (N'MANAGER', N'OWNER')\r\n      AND IsActive = 1\r\n    ORDER BY CASE Code WHEN N'MANAGER' THEN 0 WHEN N'OWNER' THEN 1 ELSE 2 END, Id\r\n);\r\n\r\nMERGE dbo.ApprovalRules AS target\r\nUSING\r\n(\r\n    SELECT\r\n        N'payment.credit' AS ActionCode,\r\n        N'Approve credit sale' AS ActionName,\r\n        N'Billing' AS GroupName,\r\n        N'Require manager or owner approval before charging a bill fully or partially on credit.' AS Description,\r\n        CAST(1 AS bit) AS RequiresApproval,\r\n        @ApproverRoleId AS ApproverRoleId,\r\n        N'finance.shift.manage' AS MinimumPermissionCode,\r\n        CAST(1 AS bit) AS IsActive,\r\n        55 AS DisplayOrder\r\n) AS source\r\nON target.ActionCode = source.ActionCode\r\nWHEN MATCHED THEN UPDATE SET\r\n    ActionName = source.ActionName,\r\n    GroupName = source.GroupName,\r\n    Description = source.Description,\r\n    RequiresApproval = source.RequiresApproval,\r\n    ApproverRoleId = source.ApproverRoleId,\r\n    MinimumPermissionCode = source.MinimumPermissionCode,\r\n    IsActive = source.IsActive,\r\n    DisplayOrder = source.DisplayOrder,\r\n    UpdatedAt = SYSUTCDATETIME()\r\nWHEN NOT MATCHED THEN\r\n    INSERT (ActionCode, ActionName, GroupName, Description, RequiresApproval, ApproverRoleId, MinimumPermissionCode, IsActive, DisplayOrder, UpdatedAt)\r\n    VALUES (source.ActionCode, source.ActionName, source.GroupName, source.Description, source.RequiresApproval, source.ApproverRoleId, source.MinimumPermissionCode, source.IsActive, source.DisplayOrder, SYSUTCDATETIME());");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the row by ActionCode, whether this migration inserted it or only updated a
            // row that was already there.
            migrationBuilder.Sql("DELETE FROM dbo.ApprovalRules WHERE ActionCode = N'payment.credit';");
        }
    }
}
