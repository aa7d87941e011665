/*
 * Creates the ApprovalOtpRequests table and two indexes. Each row records a one-time code against
 * an action at an outlet, together with an amount, reason, requester, expiry time and consumption
 * time. The table and each index sit behind existence checks, so rerunning Up changes nothing once
 * they exist. The composite index leads with ActionCode and OutletId and then ExpiresAt and
 * ConsumedAt, so lookups for one action at one outlet can seek on it and filter on expiry and
 * consumption. Down drops the whole table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260616123000_AddApprovalOtpRequests")]
public class AddApprovalOtpRequests : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Id is a uniqueidentifier with no default, so every insert must supply its own key.
        // ActionCode, ActionName, OtpCode, OutletId and ExpiresAt also have no default, while most
        // other text columns fall back to an empty string and CreatedAt to the current UTC time.
        // The three foreign keys declare no delete action, so a referenced approval rule, role or
        // outlet cannot be deleted while a row points at it, and ClientTenantId has no foreign
        // key.
        migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.ApprovalOtpRequests', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ApprovalOtpRequests
    (
        Id uniqueidentifier NOT NULL CONSTRAINT PK_ApprovalOtpRequests PRIMARY KEY,
        ClientTenantId int NULL,
        ApprovalRuleId int NULL,
        ActionCode nvarchar(80) NOT NULL,
        ActionName nvarchar(120) NOT NULL,
        ApproverRoleId int NULL,
        ApproverRoleName nvarchar(80) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_ApproverRoleName DEFAULT N'',
        OutletId int NOT NULL,
        OutletName nvarchar(140) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_OutletName DEFAULT N'',
        BillToken nvarchar(32) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_BillToken DEFAULT N'',
        TableCode nvarchar(30) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_TableCode DEFAULT N'',
        CustomerName nvarchar(140) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_CustomerName DEFAULT N'',
        Amount decimal(18,2) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_Amount DEFAULT 0,
        Reason nvarchar(250) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_Reason DEFAULT N'',
        OtpCode nvarchar(8) NOT NULL,
        RecipientSummary nvarchar(500) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_RecipientSummary DEFAULT N'',
        RequestedByUserId int NULL,
        RequestedByStaffUserId int NULL,
        RequestedByName nvarchar(120) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_RequestedByName DEFAULT N'',
        ExpiresAt datetime2 NOT NULL,
        ConsumedAt datetime2 NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_ApprovalOtpRequests_CreatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_ApprovalOtpRequests_ApprovalRules_ApprovalRuleId FOREIGN KEY (ApprovalRuleId) REFERENCES dbo.ApprovalRules(Id),
        CONSTRAINT FK_ApprovalOtpRequests_Roles_ApproverRoleId FOREIGN KEY (ApproverRoleId) REFERENCES dbo.Roles(Id),
        CONSTRAINT FK_ApprovalOtpRequests_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
END

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ApprovalOtpRequests_Pending' AND object_id = OBJECT_ID(N'dbo.ApprovalOtpRequests'))
    CREATE INDEX IX_ApprovalOtpRequests_Pending ON dbo.ApprovalOtpRequests (ActionCode, OutletId, ExpiresAt, ConsumedAt);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ApprovalOtpRequests_ClientTenantId' AND object_id = OBJECT_ID(N'dbo.ApprovalOtpRequests'))
    CREATE INDEX IX_ApprovalOtpRequests_ClientTenantId ON dbo.ApprovalOtpRequests (ClientTenantId);",
            suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its indexes, defaults and foreign keys.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.ApprovalOtpRequests;");
    }
}
