/*
 * Creates a per-outlet authority state table and an authority event history table. It attaches
 * both tables to the tenant row-level security policy when that policy exists. It also registers
 * an outlet.authority.switch permission and grants it to the OWNER role. Every step in the single
 * SQL batch first checks for existing objects or rows, so running Up again leaves the database
 * unchanged. Down cannot undo any of it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// OutletAuthorityStates holds one row per tenant and outlet, which form its primary key.
    /// AuthorityMode is limited to HubPrimary, CloudEmergency or HubRecovery, and AuthorityEpoch
    /// starts at 0. OutletAuthorityEvents rows are keyed by a generated GUID, their EvidenceJson
    /// must parse as JSON, and an index orders them by tenant, outlet and newest time first. Filter
    /// and block predicates are added to a table only when no predicate targets it yet. The OWNER
    /// grant uses NOT EXISTS, so a RolePermissions row that already exists is not duplicated.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20261015210000_AddEmergencyCloudAuthority")]
    public sealed class AddEmergencyCloudAuthority : Migration { protected override void Up(MigrationBuilder migrationBuilder) { migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.OutletAuthorityStates', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletAuthorityStates
    (
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        AuthorityMode nvarchar(24) NOT NULL,
        AuthorityEpoch bigint NOT NULL CONSTRAINT DF_OutletAuthorityStates_AuthorityEpoch DEFAULT 0,
        ActiveHubId nvarchar(120) NULL,
        RecoveryHubId nvarchar(120) NULL,
        EmergencyStartedAtUtc datetime2 NULL,
        EmergencyStartedBy nvarchar(200) NULL,
        EmergencyReason nvarchar(500) NULL,
        OriginalWriterIsolationConfirmed bit NOT NULL CONSTRAINT DF_OutletAuthorityStates_Isolation DEFAULT 0,
        UpdatedAtUtc datetime2 NOT NULL CONSTRAINT DF_OutletAuthorityStates_Updated DEFAULT SYSUTCDATETIME(),
        CONSTRAINT PK_OutletAuthorityStates PRIMARY KEY(ClientTenantId, OutletId),
        CONSTRAINT CK_OutletAuthorityStates_Mode CHECK(AuthorityMode IN (N'HubPrimary', N'CloudEmergency', N'HubRecovery')),
        CONSTRAINT FK_OutletAuthorityStates_Outlets FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id)
    );
END;

IF OBJECT_ID(N'dbo.OutletAuthorityEvents', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletAuthorityEvents
    (
        Id uniqueidentifier NOT NULL CONSTRAINT PK_OutletAuthorityEvents PRIMARY KEY DEFAULT NEWID(),
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        AuthorityEpoch bigint NOT NULL,
        EventType nvarchar(40) NOT NULL,
        FromMode nvarchar(24) NOT NULL,
        ToMode nvarchar(24) NOT NULL,
        HubId nvarchar(120) NULL,
        ActorUserId int NULL,
        ActorDisplayName nvarchar(200) NOT NULL,
        Reason nvarchar(500) NOT NULL,
        EvidenceJson nvarchar(max) NOT NULL,
        OccurredAtUtc datetime2 NOT NULL CONSTRAINT DF_OutletAuthorityEvents_Occurred DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_OutletAuthorityEvents_Outlets FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
        CONSTRAINT CK_OutletAuthorityEvents_EvidenceJson CHECK(ISJSON(EvidenceJson)=1)
    );
    CREATE INDEX IX_OutletAuthorityEvents_ScopeTime
        ON dbo.OutletAuthorityEvents(ClientTenantId, OutletId, OccurredAtUtc DESC);
END;

IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy' AND schema_id=SCHEMA_ID(N'Security'))
BEGIN
    IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.OutletAuthorityStates'))
        EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy
          ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityStates,
          ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityStates AFTER INSERT,
          ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityStates AFTER UPDATE');
    IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.OutletAuthorityEvents'))
        EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy
          ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityEvents,
          ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityEvents AFTER INSERT,
          ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityEvents AFTER UPDATE');
END;

IF NOT EXISTS(SELECT 1 FROM dbo.Permissions WHERE Code=N'outlet.authority.switch')
    INSERT dbo.Permissions(Code,Name,GroupName,Description,DisplayOrder,IsActive)
    VALUES(N'outlet.authority.switch',N'Switch outlet authority',N'Configuration',N'Activate Emergency Cloud authority and return a reconciled outlet to its Primary Hub.',215,1);

INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT role.Id,permission.Id,1
FROM dbo.Roles role
CROSS JOIN dbo.Permissions permission
WHERE role.Code=N'OWNER' AND permission.Code=N'outlet.authority.switch'
  AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions existing WHERE existing.RoleId=role.Id AND existing.PermissionId=permission.Id);"); }
        /// <summary>
        /// Down always throws, so this migration cannot be reverted and both tables stay in place
        /// with their recorded history.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { throw new NotSupportedException("Emergency authority history is retained for split-brain and audit evidence."); } }
}
