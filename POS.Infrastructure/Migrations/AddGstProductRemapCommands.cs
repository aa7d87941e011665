/*
 * Adds a per-Hub UploadAcknowledgedSequence to Hub registrations, validates the existing Cloud
 * upload history, and sets up per-outlet GST product-remap commands with application receipts. Up
 * runs as ordered T-SQL. It adds the column, then checks status values, duplicate and gapped
 * sequences, the shape of the unique (HubId, LocalSequence) index, applied-after-unresolved
 * ordering, and each Hub's tenant and outlet scope. It then backfills the column and installs the
 * check constraints. Finally it creates the command and receipt tables, a trigger that rejects
 * updates and deletes on receipts, tenant filter and block predicates when the security policy
 * exists, and a replacement for the old product-master procedure that always throws.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Migration that enforces gap-free per-Hub upload sequences and adds per-outlet GST remap commands
/// with immutable receipts. Every guard throws before any data changes, so a failed run leaves
/// history untouched for manual reconciliation.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20261015190000_AddGstProductRemapCommands")]
public sealed class AddGstProductRemapCommands : Migration
{
    /// <summary>
    /// The guards run in an order that later checks depend on. Duplicate (HubId, LocalSequence)
    /// pairs are rejected before the unique index is built, so the CREATE cannot fail on them. With
    /// duplicates gone, MIN=1 and COUNT=MAX proves a Hub's sequences are exactly 1..n: for 1,2,4
    /// the count is 3 but MAX is 4, so 51220 is thrown. The ordering check compares the highest
    /// Applied sequence with the lowest non-Applied one: Applied 1, Failed 2, Applied 3 gives 3
    /// &gt; 2 and throws 51221. In the backfill, Applied 1,2 plus Received 3 yields 2, and a Hub
    /// with no Applied rows gets 0.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing registrations get 0 from the default. The real value is backfilled further
        // down, once the history has been validated.
        migrationBuilder.Sql("""
-- Protocol-v3 uploads advance one durable, gap-free sequence per Hub. Existing
-- releases already generate monotonically increasing LocalSequence values, but
-- Cloud must enforce that contract as well as trusting the client allocator.
IF COL_LENGTH(N'dbo.OutletHubRegistrations',N'UploadAcknowledgedSequence') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD UploadAcknowledgedSequence bigint NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_UploadAcknowledgedSequence DEFAULT 0;
""");
        // Status is checked byte for byte. The binary collation rules out case variants, and the
        // DATALENGTH test rules out trailing spaces, which nvarchar equality would otherwise
        // ignore. The lengths are two bytes per character, for example 'Received' is 8 characters,
        // so 16 bytes. The same predicate later becomes the check constraint, so this guard makes
        // sure the WITH CHECK add cannot fail on existing rows.
        migrationBuilder.Sql("""
IF EXISTS
(
    SELECT 1
    FROM dbo.OutletCloudSyncOperations
    WHERE NOT
    (
        (DATALENGTH(ProcessingStatus)=16 AND ProcessingStatus COLLATE Latin1_General_100_BIN2=N'Received')
        OR (DATALENGTH(ProcessingStatus)=20 AND ProcessingStatus COLLATE Latin1_General_100_BIN2=N'Processing')
        OR (DATALENGTH(ProcessingStatus)=14 AND ProcessingStatus COLLATE Latin1_General_100_BIN2=N'Applied')
        OR (DATALENGTH(ProcessingStatus)=12 AND ProcessingStatus COLLATE Latin1_General_100_BIN2=N'Failed')
    )
)
    THROW 51228,'Cloud upload history contains an unknown processing status. Preserve it and reconcile the affected operation before applying this release.',1;

IF EXISTS
(
    SELECT HubId,LocalSequence
    FROM dbo.OutletCloudSyncOperations
    GROUP BY HubId,LocalSequence
    HAVING COUNT_BIG(*)>1
)
    THROW 51219,'Cloud upload history contains duplicate Hub sequence values. Preserve it and reconcile the affected Hub before applying this release.',1;

-- Build the ordered access path after duplicate validation and before the
-- remaining per-Hub aggregates. A name-only check is unsafe because the API
-- uses this index explicitly for sequence admission.
IF EXISTS
(
    SELECT 1
    FROM sys.indexes index_definition
    WHERE index_definition.object_id=OBJECT_ID(N'dbo.OutletCloudSyncOperations')
      AND index_definition.name=N'UX_OutletCloudSyncOperations_Hub_LocalSequence'
      AND
      (
          index_definition.is_unique<>1 OR index_definition.has_filter<>0 OR index_definition.is_disabled<>0
          OR (SELECT COUNT(*) FROM sys.index_columns key_column
              WHERE key_column.object_id=index_definition.object_id
                AND key_column.index_id=index_definition.index_id
                AND key_column.key_ordinal>0)<>2
          OR NOT EXISTS
             (
                 SELECT 1
                 FROM sys.index_columns key_column
                 INNER JOIN sys.columns column_definition
                    ON column_definition.object_id=key_column.object_id
                   AND column_definition.column_id=key_column.column_id
                 WHERE key_column.object_id=index_definition.object_id
                   AND key_column.index_id=index_definition.index_id
                   AND key_column.key_ordinal=1
                   AND key_column.is_descending_key=0
                   AND column_definition.name=N'HubId'
             )
          OR NOT EXISTS
             (
                 SELECT 1
                 FROM sys.index_columns key_column
                 INNER JOIN sys.columns column_definition
                    ON column_definition.object_id=key_column.object_id
                   AND column_definition.column_id=key_column.column_id
                 WHERE key_column.object_id=index_definition.object_id
                   AND key_column.index_id=index_definition.index_id
                   AND key_column.key_ordinal=2
                   AND key_column.is_descending_key=0
                   AND column_definition.name=N'LocalSequence'
             )
      )
)
    THROW 51229,'The Cloud upload sequence index exists with an incompatible definition. Preserve the database and replace it with the release-defined unique HubId, LocalSequence index before retrying.',1;

IF NOT EXISTS
(
    SELECT 1 FROM sys.indexes
    WHERE object_id=OBJECT_ID(N'dbo.OutletCloudSyncOperations')
      AND name=N'UX_OutletCloudSyncOperations_Hub_LocalSequence'
)
    CREATE UNIQUE INDEX UX_OutletCloudSyncOperations_Hub_LocalSequence
        ON dbo.OutletCloudSyncOperations(HubId,LocalSequence)
        INCLUDE(OperationId,ClientTenantId,OutletId,ProcessingStatus,PayloadHash);

IF EXISTS
(
    SELECT HubId
    FROM dbo.OutletCloudSyncOperations
    GROUP BY HubId
    HAVING MIN(LocalSequence)<>1
        OR COUNT_BIG(*)<>MAX(LocalSequence)
)
    THROW 51220,'Cloud upload history contains a sequence gap. Preserve it and reconcile the affected Hub before applying this release.',1;

IF EXISTS
(
    SELECT HubId
    FROM dbo.OutletCloudSyncOperations
    GROUP BY HubId
    HAVING MIN(CASE WHEN ProcessingStatus<>N'Applied' THEN LocalSequence END) IS NOT NULL
       AND MAX(CASE WHEN ProcessingStatus=N'Applied' THEN LocalSequence ELSE 0 END)
           > MIN(CASE WHEN ProcessingStatus<>N'Applied' THEN LocalSequence END)
)
    THROW 51221,'Cloud upload history contains an applied operation after an unresolved predecessor. Preserve it and reconcile the affected Hub before applying this release.',1;

IF EXISTS
(
    SELECT 1
    FROM dbo.OutletCloudSyncOperations operation
    LEFT JOIN dbo.OutletHubRegistrations registration ON registration.HubId=operation.HubId
    WHERE registration.Id IS NULL
)
    THROW 51222,'Cloud upload history references an unregistered Hub. Restore its registration or reconcile the retained history before applying this release.',1;

IF EXISTS
(
    SELECT 1
    FROM dbo.OutletCloudSyncOperations operation
    INNER JOIN dbo.OutletHubRegistrations registration ON registration.HubId=operation.HubId
    WHERE operation.ClientTenantId<>registration.ClientTenantId
       OR operation.OutletId<>registration.OutletId
       OR DATALENGTH(operation.HubId)<>DATALENGTH(registration.HubId)
       OR operation.HubId COLLATE Latin1_General_100_BIN2
          <>registration.HubId COLLATE Latin1_General_100_BIN2
)
    THROW 51230,'Cloud upload history does not match its registered Hub tenant/outlet scope. Preserve both histories and complete explicit replacement/handover recovery before applying this release.',1;

UPDATE registration
SET UploadAcknowledgedSequence=ISNULL(history.LastAppliedSequence,0)
FROM dbo.OutletHubRegistrations registration
LEFT JOIN
(
    SELECT operation.HubId,MAX(operation.LocalSequence) LastAppliedSequence
    FROM dbo.OutletCloudSyncOperations operation
    WHERE operation.ProcessingStatus=N'Applied'
    GROUP BY operation.HubId
) history ON history.HubId=registration.HubId;

IF EXISTS
(
    SELECT 1 FROM sys.check_constraints
    WHERE parent_object_id=OBJECT_ID(N'dbo.OutletCloudSyncOperations')
      AND name=N'CK_OutletCloudSyncOperations_ProcessingStatus'
)
    ALTER TABLE dbo.OutletCloudSyncOperations DROP CONSTRAINT CK_OutletCloudSyncOperations_ProcessingStatus;

ALTER TABLE dbo.OutletCloudSyncOperations WITH CHECK ADD
    CONSTRAINT CK_OutletCloudSyncOperations_ProcessingStatus
    CHECK
    (
        (DATALENGTH(ProcessingStatus)=16 AND ProcessingStatus COLLATE Latin1_General_100_BIN2=N'Received')
        OR (DATALENGTH(ProcessingStatus)=20 AND ProcessingStatus COLLATE Latin1_General_100_BIN2=N'Processing')
        OR (DATALENGTH(ProcessingStatus)=14 AND ProcessingStatus COLLATE Latin1_General_100_BIN2=N'Applied')
        OR (DATALENGTH(ProcessingStatus)=12 AND ProcessingStatus COLLATE Latin1_General_100_BIN2=N'Failed')
    );

IF NOT EXISTS
(
    SELECT 1 FROM sys.check_constraints
    WHERE parent_object_id=OBJECT_ID(N'dbo.OutletHubRegistrations')
      AND name=N'CK_OutletHubRegistrations_UploadAcknowledgedSequence'
)
    ALTER TABLE dbo.OutletHubRegistrations ADD
        CONSTRAINT CK_OutletHubRegistrations_UploadAcknowledgedSequence
        CHECK(UploadAcknowledgedSequence>=0);

IF OBJECT_ID(N'dbo.GstProductRemapCommands',N'U') IS NULL
BEGIN
    CREATE TABLE dbo.GstProductRemapCommands
    (
        CommandId uniqueidentifier NOT NULL CONSTRAINT PK_GstProductRemapCommands PRIMARY KEY,
        AmendmentId bigint NOT NULL,
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        PayloadJson nvarchar(max) NOT NULL,
        PayloadHash char(64) NOT NULL,
        Status nvarchar(20) NOT NULL CONSTRAINT DF_GstProductRemapCommands_Status DEFAULT N'Pending',
        LastError nvarchar(1000) NOT NULL CONSTRAINT DF_GstProductRemapCommands_Error DEFAULT N'',
        CreatedAtUtc datetime2 NOT NULL,
        CompletedAtUtc datetime2 NULL,
        CONSTRAINT FK_GstProductRemapCommands_Amendment FOREIGN KEY(AmendmentId) REFERENCES dbo.GstAmendments(Id),
        CONSTRAINT FK_GstProductRemapCommands_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
        CONSTRAINT UX_GstProductRemapCommands_AmendmentOutlet UNIQUE(AmendmentId,OutletId),
        CONSTRAINT CK_GstProductRemapCommands_Status CHECK(Status IN(N'Pending',N'Complete')),
        CONSTRAINT CK_GstProductRemapCommands_Hash CHECK(PayloadHash NOT LIKE '%[^0-9A-F]%' AND LEN(PayloadHash)=64),
        CONSTRAINT CK_GstProductRemapCommands_Json CHECK(ISJSON(PayloadJson)=1)
    );
    CREATE INDEX IX_GstProductRemapCommands_Delivery
        ON dbo.GstProductRemapCommands(ClientTenantId,OutletId,Status,CommandId)
        INCLUDE(AmendmentId,PayloadHash,CreatedAtUtc);
END;

IF OBJECT_ID(N'dbo.GstProductRemapApplications',N'U') IS NULL
BEGIN
    CREATE TABLE dbo.GstProductRemapApplications
    (
        Id bigint IDENTITY NOT NULL CONSTRAINT PK_GstProductRemapApplications PRIMARY KEY,
        CommandId uniqueidentifier NOT NULL,
        AmendmentId bigint NOT NULL,
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        PayloadJson nvarchar(max) NOT NULL,
        PayloadHash char(64) NOT NULL,
        CommandHash char(64) NOT NULL,
        AppliedAtUtc datetime2 NOT NULL,
        CONSTRAINT UX_GstProductRemapApplications_Command UNIQUE(ClientTenantId,OutletId,CommandId),
        CONSTRAINT CK_GstProductRemapApplications_PayloadHash CHECK(PayloadHash NOT LIKE '%[^0-9A-F]%' AND LEN(PayloadHash)=64),
        CONSTRAINT CK_GstProductRemapApplications_CommandHash CHECK(CommandHash NOT LIKE '%[^0-9A-F]%' AND LEN(CommandHash)=64),
        CONSTRAINT CK_GstProductRemapApplications_Json CHECK(ISJSON(PayloadJson)=1)
    );
    CREATE INDEX IX_GstProductRemapApplications_Amendment
        ON dbo.GstProductRemapApplications(ClientTenantId,OutletId,AmendmentId,Id);
END;

-- Application receipts are append-only evidence. Deletes and edits are not a
-- business workflow, so there is no deletion-history case to reconstruct.
-- Recovery may insert a missing immutable receipt from a verified package.
EXEC(N'CREATE OR ALTER TRIGGER dbo.TR_GstProductRemapApplications_Immutable
ON dbo.GstProductRemapApplications
INSTEAD OF UPDATE,DELETE
AS
BEGIN
    SET NOCOUNT ON;
    THROW 51218,''GST product-remap application receipts are immutable.'',1;
END;');

IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy' AND schema_id=SCHEMA_ID(N'Security'))
BEGIN
    IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.GstProductRemapCommands') AND predicate_type_desc=N'FILTER')
        EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.GstProductRemapCommands');
    IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.GstProductRemapCommands') AND operation_desc=N'AFTER INSERT')
        EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.GstProductRemapCommands AFTER INSERT');
    IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.GstProductRemapCommands') AND operation_desc=N'AFTER UPDATE')
        EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.GstProductRemapCommands AFTER UPDATE');
    IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.GstProductRemapApplications') AND predicate_type_desc=N'FILTER')
        EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.GstProductRemapApplications');
    IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.GstProductRemapApplications') AND operation_desc=N'AFTER INSERT')
        EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.GstProductRemapApplications AFTER INSERT');
    IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.GstProductRemapApplications') AND operation_desc=N'AFTER UPDATE')
        EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.GstProductRemapApplications AFTER UPDATE');
END;

-- The legacy procedure could update Primary-owned rows directly on Cloud. Keep
-- its name for upgrade compatibility, but fail closed so every caller uses the
-- durable per-outlet command workflow.
EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstAmendment_ApplyProductMaster
    @Id bigint,@ClientTenantId int
AS
BEGIN
    SET NOCOUNT ON;
    THROW 51215,''Use the tracked GST product-remap command workflow; direct product-master updates are disabled.'',1;
END;');
""");
    }

    /// <summary>
    /// Down always throws, so this migration cannot be rolled back through EF.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
        => throw new NotSupportedException("Retain immutable GST product-remap commands and application receipts.");
}
