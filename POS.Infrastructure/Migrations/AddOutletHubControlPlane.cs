/*
 * Creates the cloud-side tables for outlet hubs: one registration row per hub, and a log of the
 * sync operations that hubs upload. Each table and its indexes are created only if the table is
 * absent, so a rerun skips work already done. Down drops the two tables in the reverse order of
 * creation.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260722183000_AddOutletHubControlPlane")]
    public class AddOutletHubControlPlane : Migration
    {
        /// <summary>
        /// Registration rows use unique indexes on HubId and TokenHash, so no two hubs share an
        /// identifier or a token hash. The index on tenant, outlet and IsEnabled serves lookups of
        /// a given outlet's hubs. Counters start at 0, and LastError starts as an empty string
        /// rather than NULL. LastSeenAtUtc and LastLocalTimeUtc stay NULL until they are set.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // In the operations table, the unique index on OperationId makes a second insert of
            // the same operation fail instead of storing it twice. ProcessingStatus defaults to
            // Received. The index on ClientTenantId, OutletId, ProcessingStatus and Id lets a
            // reader fetch one outlet's operations in a given status in Id order, for example
            // Received rows 10, 11 and 12 in turn.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.OutletHubRegistrations', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletHubRegistrations
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_OutletHubRegistrations PRIMARY KEY,
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        HubId nvarchar(120) NOT NULL,
        HubName nvarchar(160) NOT NULL,
        TokenHash nvarchar(64) NOT NULL,
        AppVersion nvarchar(40) NOT NULL CONSTRAINT DF_OutletHubRegistrations_AppVersion DEFAULT N'',
        IsEnabled bit NOT NULL CONSTRAINT DF_OutletHubRegistrations_IsEnabled DEFAULT 1,
        EntitlementExpiresAtUtc datetime2 NOT NULL,
        PendingUploadCount bigint NOT NULL CONSTRAINT DF_OutletHubRegistrations_PendingUploadCount DEFAULT 0,
        FailedOperationCount bigint NOT NULL CONSTRAINT DF_OutletHubRegistrations_FailedOperationCount DEFAULT 0,
        LastSeenAtUtc datetime2 NULL,
        LastLocalTimeUtc datetime2 NULL,
        LastError nvarchar(1000) NOT NULL CONSTRAINT DF_OutletHubRegistrations_LastError DEFAULT N'',
        CreatedAtUtc datetime2 NOT NULL CONSTRAINT DF_OutletHubRegistrations_CreatedAtUtc DEFAULT SYSUTCDATETIME(),
        UpdatedAtUtc datetime2 NOT NULL CONSTRAINT DF_OutletHubRegistrations_UpdatedAtUtc DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_OutletHubRegistrations_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
    CREATE UNIQUE INDEX UX_OutletHubRegistrations_HubId ON dbo.OutletHubRegistrations(HubId);
    CREATE UNIQUE INDEX UX_OutletHubRegistrations_TokenHash ON dbo.OutletHubRegistrations(TokenHash);
    CREATE INDEX IX_OutletHubRegistrations_Tenant_Outlet_Enabled ON dbo.OutletHubRegistrations(ClientTenantId, OutletId, IsEnabled);
END;

IF OBJECT_ID(N'dbo.OutletCloudSyncOperations', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletCloudSyncOperations
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_OutletCloudSyncOperations PRIMARY KEY,
        OperationId uniqueidentifier NOT NULL,
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        HubId nvarchar(120) NOT NULL,
        DeviceId nvarchar(120) NOT NULL,
        LocalSequence bigint NOT NULL,
        EntityType nvarchar(120) NOT NULL,
        Action nvarchar(40) NOT NULL,
        EntityKey nvarchar(200) NOT NULL,
        PayloadJson nvarchar(max) NOT NULL,
        PayloadHash nvarchar(64) NOT NULL,
        OccurredAtUtc datetime2 NOT NULL,
        ReceivedAtUtc datetime2 NOT NULL CONSTRAINT DF_OutletCloudSyncOperations_ReceivedAtUtc DEFAULT SYSUTCDATETIME(),
        ProcessingStatus nvarchar(24) NOT NULL CONSTRAINT DF_OutletCloudSyncOperations_ProcessingStatus DEFAULT N'Received',
        ProcessedAtUtc datetime2 NULL,
        LastError nvarchar(1000) NOT NULL CONSTRAINT DF_OutletCloudSyncOperations_LastError DEFAULT N''
    );
    CREATE UNIQUE INDEX UX_OutletCloudSyncOperations_OperationId ON dbo.OutletCloudSyncOperations(OperationId);
    CREATE INDEX IX_OutletCloudSyncOperations_Tenant_Outlet_Status ON dbo.OutletCloudSyncOperations(ClientTenantId, OutletId, ProcessingStatus, Id);
END;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop is guarded, so Down also succeeds when one or both tables are already
            // gone.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.OutletCloudSyncOperations', N'U') IS NOT NULL DROP TABLE dbo.OutletCloudSyncOperations;
IF OBJECT_ID(N'dbo.OutletHubRegistrations', N'U') IS NOT NULL DROP TABLE dbo.OutletHubRegistrations;");
        }
    }
}
