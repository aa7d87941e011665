/*
 * Replaces the approval PIN check with a version that records every attempt in a new
 * ApprovalAuditLogs table, and adds a procedure that reads those records back newest first. Up
 * runs three batches in order: the table and its indexes, then the reader, then the validator,
 * whose INSERT needs the table. The validator keeps the earlier result columns and adds optional
 * tenant, bill, table and reason inputs, which are stored with each attempt. Down puts the earlier
 * validator back before dropping the reader and the table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

/// <summary>
/// The id in these attributes makes EF Core order this migration after AddApprovalPinValidation and
/// AddAuthentication.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260501113000_AddApprovalAuditLog")]
public class AddApprovalAuditLog : Migration
{
    /// <summary>
    /// Each batch is guarded or uses CREATE OR ALTER, so Up does not fail when these objects
    /// already exist.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Text columns are NOT NULL with '' defaults, and CreatedAt defaults to the UTC time of
        // insert. The foreign keys need ApprovalRules, StaffUsers and Outlets to exist already,
        // while ClientTenantId has no key. Each index is created only if sys.indexes lacks it. All
        // three end in CreatedAt DESC so that newest-first reads by tenant, outlet or action are
        // served.
        migrationBuilder.Sql(@"IF OBJECT_ID('dbo.ApprovalAuditLogs', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ApprovalAuditLogs
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_ApprovalAuditLogs PRIMARY KEY,
        ClientTenantId int NULL,
        ApprovalRuleId int NULL,
        ActionCode nvarchar(80) NOT NULL,
        ActionName nvarchar(120) NOT NULL,
        IsRequired bit NOT NULL,
        IsApproved bit NOT NULL,
        ApprovedByStaffUserId int NULL,
        ApprovedByName nvarchar(120) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_ApprovedByName DEFAULT '',
        OutletId int NULL,
        OutletName nvarchar(140) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_OutletName DEFAULT '',
        BillToken nvarchar(32) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_BillToken DEFAULT '',
        TableCode nvarchar(30) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_TableCode DEFAULT '',
        Message nvarchar(250) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_Message DEFAULT '',
        Reason nvarchar(250) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_Reason DEFAULT '',
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_ApprovalAuditLogs_CreatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_ApprovalAuditLogs_ApprovalRules_ApprovalRuleId FOREIGN KEY (ApprovalRuleId) REFERENCES dbo.ApprovalRules(Id),
        CONSTRAINT FK_ApprovalAuditLogs_StaffUsers_ApprovedByStaffUserId FOREIGN KEY (ApprovedByStaffUserId) REFERENCES dbo.StaffUsers(Id),
        CONSTRAINT FK_ApprovalAuditLogs_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
END

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalAuditLogs_ClientTenantId_CreatedAt' AND object_id = OBJECT_ID('dbo.ApprovalAuditLogs'))
    CREATE INDEX IX_ApprovalAuditLogs_ClientTenantId_CreatedAt ON dbo.ApprovalAuditLogs(ClientTenantId, CreatedAt DESC);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalAuditLogs_OutletId_CreatedAt' AND object_id = OBJECT_ID('dbo.ApprovalAuditLogs'))
    CREATE INDEX IX_ApprovalAuditLogs_OutletId_CreatedAt ON dbo.ApprovalAuditLogs(OutletId, CreatedAt DESC);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalAuditLogs_ActionCode_CreatedAt' AND object_id = OBJECT_ID('dbo.ApprovalAuditLogs'))
    CREATE INDEX IX_ApprovalAuditLogs_ActionCode_CreatedAt ON dbo.ApprovalAuditLogs(ActionCode, CreatedAt DESC);");

        // Lists recent attempts, across all tenants when @ClientTenantId is NULL. @Take is clamped
        // to 25..500: NULL or 10 becomes 25, 800 becomes 500, and 100 stays 100. Id DESC orders
        // rows that share a CreatedAt. On error, CATCH rolls back and THROW rethrows the original
        // error.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetApprovalAuditLogs
    @ClientTenantId int = NULL,
    @Take int = 200
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Take = CASE WHEN @Take IS NULL OR @Take < 25 THEN 25 WHEN @Take > 500 THEN 500 ELSE @Take END;

        SELECT TOP (@Take)
               Id,
               ActionCode,
               ActionName,
               IsRequired,
               IsApproved,
               ApprovedByStaffUserId,
               ApprovedByName,
               OutletId,
               OutletName,
               BillToken,
               TableCode,
               Message,
               Reason,
               CreatedAt
        FROM dbo.ApprovalAuditLogs
        WHERE @ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId
        ORDER BY CreatedAt DESC, Id DESC;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // Works out the outcome into variables, writes one audit row for every outcome, commits,
        // then returns one row. The outlet only matches within the given tenant. With no match,
        // @OutletName stays '', which gives the outlet-not-found message. The stored tenant is the
        // parameter, else the outlet's, else the approver's. A missing or inactive rule, or
        // RequiresApproval = 0, counts as approved and not required. Otherwise the PIN, hashed as
        // SHA-256 of its nvarchar bytes with NULL as '', must equal the PinHash of an active staff
        // user in the rule's active role who is assigned to the outlet.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_ValidateApprovalPin
    @ActionCode nvarchar(80),
    @Pin nvarchar(12),
    @OutletId int,
    @BillToken nvarchar(32) = NULL,
    @TableCode nvarchar(30) = NULL,
    @Reason nvarchar(250) = NULL,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @RuleId int;
        DECLARE @ActionName nvarchar(120);
        DECLARE @RequiresApproval bit = 1;
        DECLARE @ApproverRoleId int;
        DECLARE @IsApproved bit = 0;
        DECLARE @ApprovedByStaffUserId int;
        DECLARE @ApprovedByName nvarchar(120) = '';
        DECLARE @Message nvarchar(250) = '';
        DECLARE @OutletName nvarchar(140) = '';
        DECLARE @ResolvedClientTenantId int = @ClientTenantId;

        SELECT @OutletName = o.Name,
               @ResolvedClientTenantId = COALESCE(@ResolvedClientTenantId, o.ClientTenantId)
        FROM dbo.Outlets o
        WHERE o.Id = @OutletId
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        SELECT @RuleId = ar.Id,
               @ActionName = ar.ActionName,
               @RequiresApproval = ar.RequiresApproval,
               @ApproverRoleId = ar.ApproverRoleId
        FROM dbo.ApprovalRules ar
        WHERE ar.ActionCode = @ActionCode
          AND ar.IsActive = 1;

        SET @ActionName = COALESCE(@ActionName, @ActionCode);

        IF @RuleId IS NULL OR @RequiresApproval = 0
        BEGIN
            SET @RequiresApproval = 0;
            SET @IsApproved = 1;
            SET @Message = 'Approval is not required for this action.';
        END
        ELSE IF @ApproverRoleId IS NULL
        BEGIN
            SET @Message = 'Approval role is not configured.';
        END
        ELSE IF @OutletName = ''
        BEGIN
            SET @Message = 'Selected outlet was not found for this client.';
        END
        ELSE
        BEGIN
            SELECT TOP (1)
                   @IsApproved = CAST(1 AS bit),
                   @ApprovedByStaffUserId = su.Id,
                   @ApprovedByName = su.FullName,
                   @ResolvedClientTenantId = COALESCE(@ResolvedClientTenantId, su.ClientTenantId),
                   @Message = 'Approved.'
            FROM dbo.StaffUsers su
            INNER JOIN dbo.Roles r ON r.Id = su.RoleId
            INNER JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId = su.Id
            WHERE su.IsActive = 1
              AND r.IsActive = 1
              AND su.RoleId = @ApproverRoleId
              AND suo.OutletId = @OutletId
              AND (@ClientTenantId IS NULL OR su.ClientTenantId = @ClientTenantId)
              AND su.PinHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), ISNULL(@Pin, '')));

            IF @IsApproved = 0
            BEGIN
                SET @Message = 'Invalid approval PIN or this staff user cannot approve for this outlet.';
            END
        END

        INSERT INTO dbo.ApprovalAuditLogs
        (
            ClientTenantId, ApprovalRuleId, ActionCode, ActionName, IsRequired, IsApproved,
            ApprovedByStaffUserId, ApprovedByName, OutletId, OutletName, BillToken, TableCode,
            Message, Reason, CreatedAt
        )
        VALUES
        (
            @ResolvedClientTenantId, @RuleId, @ActionCode, @ActionName, @RequiresApproval, @IsApproved,
            @ApprovedByStaffUserId, COALESCE(@ApprovedByName, ''), @OutletId, COALESCE(@OutletName, ''),
            COALESCE(@BillToken, ''), COALESCE(@TableCode, ''), @Message, COALESCE(@Reason, ''), SYSUTCDATETIME()
        );

        COMMIT TRANSACTION;

        SELECT CAST(@RequiresApproval AS bit) AS IsRequired,
               CAST(@IsApproved AS bit) AS IsApproved,
               @ApprovedByStaffUserId AS ApprovedByStaffUserId,
               COALESCE(@ApprovedByName, '') AS ApprovedByName,
               @ActionName AS ActionName,
               @Message AS Message;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
    }

    /// <summary>
    /// Undoes Up in reverse dependency order.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Putting the earlier three-parameter validator back first leaves no procedure that
        // inserts into ApprovalAuditLogs once the table is gone. Callers that still pass tenant,
        // bill, table or reason arguments will then get an error.
        migrationBuilder.Sql(AddApprovalPinValidation.ValidateApprovalPinSql);
        // The reader goes before the table it selects from.
        migrationBuilder.Sql(@"DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetApprovalAuditLogs;");
        // The table's foreign keys are dropped with it.
        migrationBuilder.Sql(@"DROP TABLE IF EXISTS dbo.ApprovalAuditLogs;");
    }
}
