/*
 * Installs the first approval PIN check. It decides whether a staff PIN authorizes an action at an
 * outlet and returns one result row without writing anything. The SQL is kept in an internal
 * constant so that AddApprovalAuditLog's Down can reinstall the same definition.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Of the three migrations here, this id sorts first, so the validator exists before
/// AddApprovalAuditLog replaces it.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260430103000_AddApprovalPinValidation")]
public class AddApprovalPinValidation : Migration
{
    /// <summary>
    /// AddApprovalAuditLog's Down restores this definition.
    /// </summary>
    internal const string ValidateApprovalPinSql = @"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_ValidateApprovalPin
    @ActionCode nvarchar(80),
    @Pin nvarchar(12),
    @OutletId int
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        DECLARE @RuleId int;
        DECLARE @ActionName nvarchar(120);
        DECLARE @RequiresApproval bit;
        DECLARE @ApproverRoleId int;

        SELECT @RuleId = ar.Id,
               @ActionName = ar.ActionName,
               @RequiresApproval = ar.RequiresApproval,
               @ApproverRoleId = ar.ApproverRoleId
        FROM dbo.ApprovalRules ar
        WHERE ar.ActionCode = @ActionCode
          AND ar.IsActive = 1;

        IF @RuleId IS NULL OR @RequiresApproval = 0
        BEGIN
            SELECT CAST(0 AS bit) AS IsRequired,
                   CAST(1 AS bit) AS IsApproved,
                   CAST(NULL AS int) AS ApprovedByStaffUserId,
                   CAST('' AS nvarchar(120)) AS ApprovedByName,
                   COALESCE(@ActionName, @ActionCode) AS ActionName,
                   CAST('Approval is not required for this action.' AS nvarchar(250)) AS Message;
            RETURN;
        END

        IF @ApproverRoleId IS NULL
        BEGIN
            SELECT CAST(1 AS bit) AS IsRequired,
                   CAST(0 AS bit) AS IsApproved,
                   CAST(NULL AS int) AS ApprovedByStaffUserId,
                   CAST('' AS nvarchar(120)) AS ApprovedByName,
                   @ActionName AS ActionName,
                   CAST('Approval role is not configured.' AS nvarchar(250)) AS Message;
            RETURN;
        END

        SELECT TOP (1)
               CAST(1 AS bit) AS IsRequired,
               CAST(1 AS bit) AS IsApproved,
               su.Id AS ApprovedByStaffUserId,
               su.FullName AS ApprovedByName,
               @ActionName AS ActionName,
               CAST('Approved.' AS nvarchar(250)) AS Message
        FROM dbo.StaffUsers su
        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
        INNER JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId = su.Id
        WHERE su.IsActive = 1
          AND r.IsActive = 1
          AND su.RoleId = @ApproverRoleId
          AND suo.OutletId = @OutletId
          AND su.PinHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), ISNULL(@Pin, '')));

        IF @@ROWCOUNT = 0
        BEGIN
            SELECT CAST(1 AS bit) AS IsRequired,
                   CAST(0 AS bit) AS IsApproved,
                   CAST(NULL AS int) AS ApprovedByStaffUserId,
                   CAST('' AS nvarchar(120)) AS ApprovedByName,
                   @ActionName AS ActionName,
                   CAST('Invalid approval PIN or this staff user cannot approve for this outlet.' AS nvarchar(250)) AS Message;
        END
    END TRY
    BEGIN CATCH
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every branch of the procedure returns the same six column names, so callers read one
        // shape. A missing, inactive or not-required rule gives approved and not required. A rule
        // with no approver role gives not approved. Otherwise approval needs an active staff user
        // in the rule's active role, assigned to the outlet, whose PinHash equals the SHA-256 of
        // the PIN's nvarchar bytes. @@ROWCOUNT = 0 right after the TOP (1) SELECT means no such
        // user exists, and the rejection row is returned instead.
        migrationBuilder.Sql(ValidateApprovalPinSql);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This leaves no validator procedure at all, and the tables it read are left unchanged.
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_ValidateApprovalPin;");
    }
}
