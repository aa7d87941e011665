/*
 * Adds per-action approval rules for owner/admin screens: it creates the ApprovalRules table and
 * its indexes, seeds default rows, and installs a stored procedure that reads every rule and
 * another that saves one. Each step in Up is guarded (IF OBJECT_ID, IF NOT EXISTS, MERGE, CREATE
 * OR ALTER), so running it against a database that already holds these objects does not fail. The
 * steps must run in order: the table first, then the indexes and seed rows that use it, then the
 * procedures that query it and dbo.Roles.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext attribute ties this migration to PosDbContext, and EF Core applies migrations in
/// the order of the id string in the Migration attribute.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260430100000_AddOwnerAdminApprovalRules")]
public class AddOwnerAdminApprovalRules : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The table is created only when absent. Without explicit values, new rows have approval
        // turned off, are active, and have DisplayOrder 0. A null ApproverRoleId means no role is
        // set; a non-null value must match a row in dbo.Roles.
        migrationBuilder.Sql(@"
IF OBJECT_ID('dbo.ApprovalRules', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ApprovalRules
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ApprovalRules PRIMARY KEY,
        ActionCode nvarchar(80) NOT NULL,
        ActionName nvarchar(120) NOT NULL,
        GroupName nvarchar(60) NOT NULL,
        Description nvarchar(250) NOT NULL CONSTRAINT DF_ApprovalRules_Description DEFAULT '',
        RequiresApproval bit NOT NULL CONSTRAINT DF_ApprovalRules_RequiresApproval DEFAULT 0,
        ApproverRoleId int NULL,
        MinimumPermissionCode nvarchar(80) NULL,
        IsActive bit NOT NULL CONSTRAINT DF_ApprovalRules_IsActive DEFAULT 1,
        DisplayOrder int NOT NULL CONSTRAINT DF_ApprovalRules_DisplayOrder DEFAULT 0,
        UpdatedAt datetime2 NULL,
        CONSTRAINT FK_ApprovalRules_Roles_ApproverRoleId FOREIGN KEY (ApproverRoleId) REFERENCES dbo.Roles(Id)
    );
END");

        // The unique index on ActionCode allows only one rule per action. The MERGE below and the
        // save procedure's ActionCode lookup both match on it. The GroupName/DisplayOrder index
        // covers the first two keys the read procedure sorts by.
        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_ApprovalRules_ActionCode' AND object_id = OBJECT_ID('dbo.ApprovalRules'))
    CREATE UNIQUE INDEX UX_ApprovalRules_ActionCode ON dbo.ApprovalRules(ActionCode);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalRules_GroupName_DisplayOrder' AND object_id = OBJECT_ID('dbo.ApprovalRules'))
    CREATE INDEX IX_ApprovalRules_GroupName_DisplayOrder ON dbo.ApprovalRules(GroupName, DisplayOrder);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalRules_ApproverRoleId' AND object_id = OBJECT_ID('dbo.ApprovalRules'))
    CREATE INDEX IX_ApprovalRules_ApproverRoleId ON dbo.ApprovalRules(ApproverRoleId);");

        // Seeds nine actions. A new row starts with approval off, no approver role and IsActive 1.
        // A row that already exists only gets its name, group, description, permission code and
        // order refreshed. RequiresApproval, ApproverRoleId and IsActive are left alone, so
        // settings an admin has saved survive a rerun. For example, 'billing.clear' reuses the
        // 'billing.void' permission code.
        migrationBuilder.Sql(@"
MERGE dbo.ApprovalRules AS target
USING (VALUES
    ('billing.discount', 'Apply Discount', 'Billing', 'Require approval before a bill or item discount is applied.', 'billing.discount', 10),
    ('billing.void', 'Void Bill', 'Billing', 'Require approval before voiding an active bill.', 'billing.void', 20),
    ('billing.clear', 'Clear Active Bill', 'Billing', 'Require approval before clearing the current bill.', 'billing.void', 30),
    ('billing.sales_return', 'Sales Return', 'Billing', 'Require approval before marking a bill as sales return.', 'billing.sales_return', 40),
    ('payment.refund', 'Refund Payment', 'Payment', 'Require approval before refunding a paid amount.', 'billing.refund', 50),
    ('kot.cancel', 'Cancel KOT Item', 'Kitchen', 'Require approval before cancelling kitchen items after KOT.', 'kot.cancel', 60),
    ('table.move_merge', 'Move or Merge Table', 'Dining', 'Require approval before moving or merging table orders.', 'table.move_merge', 70),
    ('cash.drawer_open', 'Open Cash Drawer', 'Cash', 'Require approval before opening the cash drawer without a sale.', 'cash.drawer', 80),
    ('masters.delete', 'Delete Master Data', 'Admin', 'Require approval before deleting setup records from master screens.', 'admin.masters', 90)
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
        DisplayOrder = source.DisplayOrder;");

        // Returns every rule, inactive ones included, sorted by group, then display order, then
        // name. The LEFT JOIN keeps rules that have no approver role. COALESCE turns a missing
        // role name or permission code into an empty string. The CATCH block re-raises the
        // original message, severity and state.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetApprovalRules
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        SELECT ar.Id,
               ar.ActionCode,
               ar.ActionName,
               ar.GroupName,
               ar.Description,
               ar.RequiresApproval,
               ar.ApproverRoleId,
               COALESCE(r.Name, '') AS ApproverRoleName,
               COALESCE(ar.MinimumPermissionCode, '') AS MinimumPermissionCode,
               ar.IsActive,
               ar.DisplayOrder
        FROM dbo.ApprovalRules ar
        LEFT JOIN dbo.Roles r ON r.Id = ar.ApproverRoleId
        ORDER BY ar.GroupName, ar.DisplayOrder, ar.ActionName;
    END TRY
    BEGIN CATCH
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END");

        // Saves one rule's switches and approver. All other columns are owned by the seed MERGE.
        // The proc returns the saved row in the same column shape as the read procedure.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveApprovalRule
    @Id int,
    @ActionCode nvarchar(80),
    @RequiresApproval bit,
    @ApproverRoleId int = NULL,
    @IsActive bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF @RequiresApproval = 0
        BEGIN
            SET @ApproverRoleId = NULL;
        END

        IF @ApproverRoleId IS NOT NULL AND (NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Id = @ApproverRoleId AND IsActive = 1))
        BEGIN
            RAISERROR('Approver role is not active or does not exist.', 16, 1);
            RETURN;
        END

        UPDATE dbo.ApprovalRules
        SET RequiresApproval = @RequiresApproval,
            ApproverRoleId = @ApproverRoleId,
            IsActive = @IsActive,
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id = @Id OR ActionCode = @ActionCode;

        IF @@ROWCOUNT = 0
        BEGIN
            RAISERROR('Approval rule does not exist.', 16, 1);
            RETURN;
        END

        COMMIT TRANSACTION;

        SELECT ar.Id,
               ar.ActionCode,
               ar.ActionName,
               ar.GroupName,
               ar.Description,
               ar.RequiresApproval,
               ar.ApproverRoleId,
               COALESCE(r.Name, '') AS ApproverRoleName,
               COALESCE(ar.MinimumPermissionCode, '') AS MinimumPermissionCode,
               ar.IsActive,
               ar.DisplayOrder
        FROM dbo.ApprovalRules ar
        LEFT JOIN dbo.Roles r ON r.Id = ar.ApproverRoleId
        WHERE ar.Id = @Id OR ar.ActionCode = @ActionCode;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0
        BEGIN
            ROLLBACK TRANSACTION;
        END

        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END");
    }

    /// <summary>
    /// Removes the objects in reverse order: both procedures first, then the table. Dropping the
    /// table also drops its indexes and seeded rows. IF EXISTS lets this run even when an object is
    /// already gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_SaveApprovalRule;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetApprovalRules;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.ApprovalRules;");
    }
}
