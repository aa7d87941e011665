/*
 * Creates and removes the SQL Server storage for a change feed between a Cloud host and Outlet
 * Hubs: a singleton producer state row, a change journal with per-audience targets, receipts and
 * issued baselines on the producer side, and staged inbox deliveries, batches, a singleton
 * consumer checkpoint and an identity map on the consumer side. Up runs three raw SQL batches in
 * order: the schema and tables, then new columns on dbo.OutletHubRegistrations, then check
 * constraints and an index over those columns. Every step tests the catalog before acting, so a
 * rerun against a partly migrated database skips what already exists. Down undoes Up in dependency
 * order, dropping triggers first and the schema last.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Binds the migration to PosDbContext, so the EF tooling applies it only for that context. The
    /// migration id string decides where it falls in the ordered history, and it is the value
    /// recorded once the migration has been applied.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20261015170000_AddCloudOperationFeed")]

    public sealed class AddCloudOperationFeed : Migration
    {
        /// <summary>
        /// Runs its SQL as separate batches. The later batch adds CHECK constraints and an index
        /// that name the registration columns added by the batch before it. Keeping them apart lets
        /// that batch compile against columns that already exist. If the two were merged, SQL
        /// Server could reject the batch when the columns are new.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"IF SCHEMA_ID(N'cloud_sync') IS NULL
    EXEC(N'CREATE SCHEMA cloud_sync');

-- The migration is shared by Cloud and Outlet Hub. Capture is enabled explicitly by
-- Cloud startup only after the feed contract and capture triggers have been validated.
IF OBJECT_ID(N'cloud_sync.State', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.State
    (
        Id tinyint NOT NULL CONSTRAINT PK_CloudSync_State PRIMARY KEY,
        CaptureEnabled bit NOT NULL CONSTRAINT DF_CloudSync_State_CaptureEnabled DEFAULT 0,
        MaintenanceMode bit NOT NULL CONSTRAINT DF_CloudSync_State_MaintenanceMode DEFAULT 0,
        ContractVersion smallint NOT NULL CONSTRAINT DF_CloudSync_State_ContractVersion DEFAULT 3,
        FeedSchemaVersion int NOT NULL CONSTRAINT DF_CloudSync_State_FeedSchemaVersion DEFAULT 1,
        ContractHash varchar(64) NULL,
        CurrentServerBootId uniqueidentifier NOT NULL CONSTRAINT DF_CloudSync_State_CurrentServerBootId DEFAULT NEWID(),
        RetentionFloorSequence bigint NOT NULL CONSTRAINT DF_CloudSync_State_RetentionFloorSequence DEFAULT 0,
        LastDispatchedSequence bigint NOT NULL CONSTRAINT DF_CloudSync_State_LastDispatchedSequence DEFAULT 0,
        ContractEpochStartSequence bigint NOT NULL CONSTRAINT DF_CloudSync_State_ContractEpochStartSequence DEFAULT 0,
        LastPrunedAtUtc datetime2(7) NULL,
        UpdatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_State_UpdatedAtUtc DEFAULT SYSUTCDATETIME(),
        RowVersion rowversion NOT NULL,
        CONSTRAINT CK_CloudSync_State_Singleton CHECK (Id = 1),
        CONSTRAINT CK_CloudSync_State_ContractVersion CHECK (ContractVersion >= 3),
        CONSTRAINT CK_CloudSync_State_FeedSchemaVersion CHECK (FeedSchemaVersion > 0),
        CONSTRAINT CK_CloudSync_State_ContractHash CHECK (ContractHash IS NULL OR DATALENGTH(ContractHash) = 64),
        CONSTRAINT CK_CloudSync_State_RetentionFloor CHECK
        (
            RetentionFloorSequence >= 0
            AND ContractEpochStartSequence >= 0
            AND LastDispatchedSequence >= RetentionFloorSequence
            AND LastDispatchedSequence >= ContractEpochStartSequence
        )
    );
END;

IF NOT EXISTS (SELECT 1 FROM cloud_sync.State WHERE Id = 1)
BEGIN
    INSERT INTO cloud_sync.State(Id, CaptureEnabled, ContractVersion, RetentionFloorSequence)
    VALUES (1, 0, 3, 0);
END;

-- Parent-derived rows do not carry their tenant route themselves. This transactionally
-- maintained cache preserves the last verified route for deletes (including FK cascades) and
-- supplies the before-side of a parent scope move. The canonical key remains beside its digest
-- so a theoretical hash collision fails closed instead of crossing tenant boundaries.
IF OBJECT_ID(N'cloud_sync.ParentScopeCurrent', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.ParentScopeCurrent
    (
        TableName nvarchar(128) NOT NULL,
        RecordKeyHash binary(32) NOT NULL,
        RecordKeyJson nvarchar(2000) NOT NULL,
        ClientTenantId int NOT NULL,
        OutletId int NULL,
        UpdatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_ParentScopeCurrent_UpdatedAtUtc DEFAULT SYSUTCDATETIME(),
        CONSTRAINT PK_CloudSync_ParentScopeCurrent PRIMARY KEY (TableName, RecordKeyHash),
        CONSTRAINT CK_CloudSync_ParentScopeCurrent_KeyJson CHECK (ISJSON(RecordKeyJson) = 1),
        CONSTRAINT CK_CloudSync_ParentScopeCurrent_Scope CHECK
            (ClientTenantId > 0 AND (OutletId IS NULL OR OutletId > 0))
    );
END;

IF OBJECT_ID(N'cloud_sync.Journal', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.Journal
    (
        JournalSequence bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_CloudSync_Journal PRIMARY KEY,
        EventId uniqueidentifier NOT NULL CONSTRAINT DF_CloudSync_Journal_EventId DEFAULT NEWSEQUENTIALID(),
        BatchId uniqueidentifier NOT NULL,
        TransactionId bigint NOT NULL,
        ServerBootId uniqueidentifier NOT NULL,
        ChangeOrdinal int NOT NULL,
        DependencyRank int NOT NULL CONSTRAINT DF_CloudSync_Journal_DependencyRank DEFAULT 0,
        SchemaName nvarchar(128) NOT NULL,
        TableName nvarchar(128) NOT NULL,
        Operation char(1) NOT NULL,
        RecordKeyJson nvarchar(2000) NOT NULL,
        BeforeKeyJson nvarchar(2000) NULL,
        AfterKeyJson nvarchar(2000) NULL,
        BeforeJson nvarchar(max) NULL,
        AfterJson nvarchar(max) NULL,
        SchemaHash varchar(64) NOT NULL,
        ContentHash varchar(64) NOT NULL,
        ContentType nvarchar(64) NOT NULL CONSTRAINT DF_CloudSync_Journal_ContentType DEFAULT N'application/json',
        ContentEncoding nvarchar(24) NOT NULL CONSTRAINT DF_CloudSync_Journal_ContentEncoding DEFAULT N'utf-8',
        ContentLengthBytes bigint NOT NULL,
        ContentWireUpperBoundBytes bigint NOT NULL,
        OriginHubId nvarchar(120) NULL,
        OriginOperationId uniqueidentifier NULL,
        TransactionStartedAtUtc datetime2(7) NOT NULL,
        CommittedAtUtc datetime2(7) NOT NULL,
        CapturedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_Journal_CapturedAtUtc DEFAULT SYSUTCDATETIME(),
        DeliverySequence bigint NULL,
        DispatchedAtUtc datetime2(7) NULL,
        CONSTRAINT CK_CloudSync_Journal_ChangeOrdinal CHECK (ChangeOrdinal >= 0),
        CONSTRAINT CK_CloudSync_Journal_DependencyRank CHECK (DependencyRank >= 0),
        CONSTRAINT CK_CloudSync_Journal_Operation CHECK (Operation IN ('I', 'U', 'D')),
        CONSTRAINT CK_CloudSync_Journal_RecordKeyJson CHECK (ISJSON(RecordKeyJson) = 1),
        CONSTRAINT CK_CloudSync_Journal_BeforeKeyJson CHECK (BeforeKeyJson IS NULL OR ISJSON(BeforeKeyJson) = 1),
        CONSTRAINT CK_CloudSync_Journal_AfterKeyJson CHECK (AfterKeyJson IS NULL OR ISJSON(AfterKeyJson) = 1),
        CONSTRAINT CK_CloudSync_Journal_BeforeJson CHECK (BeforeJson IS NULL OR ISJSON(BeforeJson) = 1),
        CONSTRAINT CK_CloudSync_Journal_AfterJson CHECK (AfterJson IS NULL OR ISJSON(AfterJson) = 1),
        CONSTRAINT CK_CloudSync_Journal_OperationImages CHECK
        (
            (Operation = 'I' AND BeforeKeyJson IS NULL AND AfterKeyJson IS NOT NULL AND BeforeJson IS NULL AND AfterJson IS NOT NULL) OR
            (Operation = 'U' AND BeforeKeyJson IS NOT NULL AND AfterKeyJson IS NOT NULL AND BeforeJson IS NOT NULL AND AfterJson IS NOT NULL) OR
            (Operation = 'D' AND BeforeKeyJson IS NOT NULL AND AfterKeyJson IS NULL AND BeforeJson IS NOT NULL AND AfterJson IS NULL)
        ),
        CONSTRAINT CK_CloudSync_Journal_SchemaHash CHECK (DATALENGTH(SchemaHash) = 64),
        CONSTRAINT CK_CloudSync_Journal_ContentHash CHECK (DATALENGTH(ContentHash) = 64),
        CONSTRAINT CK_CloudSync_Journal_ContentLength CHECK (ContentLengthBytes >= 0),
        CONSTRAINT CK_CloudSync_Journal_ContentWireUpperBound CHECK (ContentWireUpperBoundBytes >= 0),
        CONSTRAINT CK_CloudSync_Journal_TransactionTimes CHECK (CommittedAtUtc >= TransactionStartedAtUtc),
        CONSTRAINT CK_CloudSync_Journal_Dispatch CHECK
        (
            (DeliverySequence IS NULL AND DispatchedAtUtc IS NULL)
            OR
            (DeliverySequence > 0 AND DispatchedAtUtc IS NOT NULL)
        )
    );

    CREATE UNIQUE INDEX UX_CloudSync_Journal_EventId
        ON cloud_sync.Journal(EventId);
    CREATE UNIQUE INDEX UX_CloudSync_Journal_Batch_Ordinal
        ON cloud_sync.Journal(BatchId, ChangeOrdinal);
    CREATE UNIQUE INDEX UX_CloudSync_Journal_DeliverySequence
        ON cloud_sync.Journal(DeliverySequence)
        WHERE DeliverySequence IS NOT NULL;
    CREATE INDEX IX_CloudSync_Journal_DispatchPending
        ON cloud_sync.Journal(DeliverySequence, JournalSequence)
        INCLUDE (BatchId, ChangeOrdinal)
        WHERE DeliverySequence IS NULL;
    CREATE INDEX IX_CloudSync_Journal_Table_Sequence
        ON cloud_sync.Journal(SchemaName, TableName, JournalSequence);
    CREATE INDEX IX_CloudSync_Journal_OriginOperation
        ON cloud_sync.Journal(OriginHubId, OriginOperationId)
        WHERE OriginHubId IS NOT NULL AND OriginOperationId IS NOT NULL;
END;

IF OBJECT_ID(N'cloud_sync.JournalTargets', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.JournalTargets
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_CloudSync_JournalTargets PRIMARY KEY,
        JournalSequence bigint NOT NULL,
        AudienceType nvarchar(12) NOT NULL,
        ClientTenantId int NULL,
        OutletId int NULL,
        ImageMask tinyint NOT NULL,
        DeliverySequence bigint NULL,
        CONSTRAINT FK_CloudSync_JournalTargets_Journal
            FOREIGN KEY (JournalSequence) REFERENCES cloud_sync.Journal(JournalSequence) ON DELETE CASCADE,
        CONSTRAINT CK_CloudSync_JournalTargets_Audience CHECK
        (
            (AudienceType = N'Global' AND ClientTenantId IS NULL AND OutletId IS NULL) OR
            (AudienceType = N'Tenant' AND ClientTenantId IS NOT NULL AND ClientTenantId > 0 AND OutletId IS NULL) OR
            (AudienceType = N'Outlet' AND ClientTenantId IS NOT NULL AND ClientTenantId > 0 AND OutletId IS NOT NULL AND OutletId > 0)
        ),
        CONSTRAINT CK_CloudSync_JournalTargets_ImageMask CHECK (ImageMask BETWEEN 1 AND 3),
        CONSTRAINT CK_CloudSync_JournalTargets_DeliverySequence CHECK
            (DeliverySequence IS NULL OR DeliverySequence > 0)
    );

    CREATE UNIQUE INDEX UX_CloudSync_JournalTargets_Audience
        ON cloud_sync.JournalTargets(JournalSequence, AudienceType, ClientTenantId, OutletId);
    CREATE INDEX IX_CloudSync_JournalTargets_Delivery
        ON cloud_sync.JournalTargets(AudienceType, ClientTenantId, OutletId, DeliverySequence)
        INCLUDE (JournalSequence, ImageMask);
END;

IF OBJECT_ID(N'cloud_sync.Receipts', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.Receipts
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_CloudSync_Receipts PRIMARY KEY,
        HubId nvarchar(120) NOT NULL,
        DeliveryId uniqueidentifier NOT NULL,
        BatchId uniqueidentifier NULL,
        PreviousSequence bigint NOT NULL,
        ThroughSequence bigint NOT NULL,
        FirstJournalSequence bigint NULL,
        LastJournalSequence bigint NULL,
        CheckpointBeforeSequence bigint NOT NULL,
        CheckpointAfterSequence bigint NOT NULL,
        ContentHash varchar(64) NOT NULL,
        Outcome nvarchar(24) NOT NULL,
        AppliedAtUtc datetime2(7) NOT NULL,
        ReceivedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_Receipts_ReceivedAtUtc DEFAULT SYSUTCDATETIME(),
        CONSTRAINT CK_CloudSync_Receipts_SequenceRange CHECK
        (
            PreviousSequence >= 0 AND
            ThroughSequence > PreviousSequence AND
            CheckpointBeforeSequence = PreviousSequence AND
            CheckpointAfterSequence = ThroughSequence AND
            CheckpointAfterSequence >= CheckpointBeforeSequence
        ),
        CONSTRAINT CK_CloudSync_Receipts_BatchRange CHECK
        (
            (BatchId IS NULL AND FirstJournalSequence IS NULL AND LastJournalSequence IS NULL) OR
            (BatchId IS NOT NULL AND FirstJournalSequence IS NOT NULL AND FirstJournalSequence > 0
                AND LastJournalSequence IS NOT NULL AND LastJournalSequence >= FirstJournalSequence
                AND LastJournalSequence <= ThroughSequence)
        ),
        CONSTRAINT CK_CloudSync_Receipts_ContentHash CHECK (DATALENGTH(ContentHash) = 64),
        CONSTRAINT CK_CloudSync_Receipts_Outcome CHECK (Outcome IN (N'Applied', N'AlreadyApplied'))
    );

    CREATE UNIQUE INDEX UX_CloudSync_Receipts_Hub_Delivery_Batch
        ON cloud_sync.Receipts(HubId, DeliveryId, BatchId);
    CREATE UNIQUE INDEX UX_CloudSync_Receipts_Hub_Batch
        ON cloud_sync.Receipts(HubId, BatchId)
        WHERE BatchId IS NOT NULL;
    CREATE INDEX IX_CloudSync_Receipts_Hub_Checkpoint
        ON cloud_sync.Receipts(HubId, CheckpointAfterSequence DESC)
        INCLUDE (DeliveryId, BatchId, ContentHash, AppliedAtUtc);
END;

-- Cloud records the exact full baseline it issued before accepting a baseline
-- acknowledgement. This prevents a Hub from advancing its feed checkpoint with an
-- invented snapshot hash or watermark, including the valid empty-feed sequence zero.
IF OBJECT_ID(N'cloud_sync.BaselineIssues', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.BaselineIssues
    (
        HubId nvarchar(120) NOT NULL,
        BaselineId uniqueidentifier NOT NULL,
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        FeedSchemaVersion int NOT NULL,
        ContractHash varchar(64) NOT NULL,
        PreviousSequence bigint NOT NULL,
        ThroughSequence bigint NOT NULL,
        HighWatermark bigint NOT NULL,
        RetentionFloorSequence bigint NOT NULL,
        ContentHash varchar(64) NOT NULL,
        IssuedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_BaselineIssues_IssuedAtUtc DEFAULT SYSUTCDATETIME(),
        AppliedAtUtc datetime2(7) NULL,
        AcknowledgedAtUtc datetime2(7) NULL,
        CONSTRAINT PK_CloudSync_BaselineIssues PRIMARY KEY (HubId, BaselineId),
        CONSTRAINT CK_CloudSync_BaselineIssues_Scope CHECK
            (ClientTenantId > 0 AND OutletId > 0),
        CONSTRAINT CK_CloudSync_BaselineIssues_FeedSchema CHECK (FeedSchemaVersion > 0),
        CONSTRAINT CK_CloudSync_BaselineIssues_ContractHash CHECK (DATALENGTH(ContractHash) = 64),
        CONSTRAINT CK_CloudSync_BaselineIssues_SequenceRange CHECK
        (
            PreviousSequence >= 0 AND
            ThroughSequence >= PreviousSequence AND
            HighWatermark = ThroughSequence AND
            RetentionFloorSequence >= 0 AND
            RetentionFloorSequence <= HighWatermark
        ),
        CONSTRAINT CK_CloudSync_BaselineIssues_ContentHash CHECK (DATALENGTH(ContentHash) = 64),
        CONSTRAINT CK_CloudSync_BaselineIssues_Acknowledgement CHECK
        (
            (AcknowledgedAtUtc IS NULL AND AppliedAtUtc IS NULL) OR
            (AcknowledgedAtUtc IS NOT NULL AND AppliedAtUtc IS NOT NULL)
        )
    );

    CREATE UNIQUE INDEX UX_CloudSync_BaselineIssues_Proof
        ON cloud_sync.BaselineIssues
        (HubId, ClientTenantId, OutletId, FeedSchemaVersion, ContractHash,
         PreviousSequence, ThroughSequence, RetentionFloorSequence, ContentHash);
    CREATE INDEX IX_CloudSync_BaselineIssues_Pending
        ON cloud_sync.BaselineIssues(HubId, AcknowledgedAtUtc, IssuedAtUtc DESC)
        INCLUDE (BaselineId, ThroughSequence, ContentHash);
END;

-- Durable delivery headers are present on both hosts but are populated only by an
-- Outlet Hub consumer. A stable delivery id makes an interrupted download replayable.
IF OBJECT_ID(N'cloud_sync.HubInboxDeliveries', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.HubInboxDeliveries
    (
        HubId nvarchar(120) NOT NULL,
        DeliveryId uniqueidentifier NOT NULL,
        ContractVersion smallint NOT NULL,
        FeedSchemaVersion int NOT NULL,
        ContractHash varchar(64) NOT NULL,
        PreviousSequence bigint NOT NULL,
        ThroughSequence bigint NOT NULL,
        BatchCount int NOT NULL,
        ChangeCount int NOT NULL,
        ContentHash varchar(64) NOT NULL,
        Status nvarchar(24) NOT NULL CONSTRAINT DF_CloudSync_HubInboxDeliveries_Status DEFAULT N'Staged',
        AttemptCount int NOT NULL CONSTRAINT DF_CloudSync_HubInboxDeliveries_AttemptCount DEFAULT 0,
        ReceivedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_HubInboxDeliveries_ReceivedAtUtc DEFAULT SYSUTCDATETIME(),
        ApplyStartedAtUtc datetime2(7) NULL,
        AppliedAtUtc datetime2(7) NULL,
        AcknowledgedAtUtc datetime2(7) NULL,
        SupersededByBaselineId uniqueidentifier NULL,
        SupersededAtUtc datetime2(7) NULL,
        LastAttemptAtUtc datetime2(7) NULL,
        LastError nvarchar(2000) NOT NULL CONSTRAINT DF_CloudSync_HubInboxDeliveries_LastError DEFAULT N'',
        CONSTRAINT PK_CloudSync_HubInboxDeliveries PRIMARY KEY (HubId, DeliveryId),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_Contract CHECK (ContractVersion >= 3),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_FeedSchema CHECK (FeedSchemaVersion > 0),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_ContractHash CHECK (DATALENGTH(ContractHash) = 64),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_SequenceRange CHECK
            (PreviousSequence >= 0 AND ThroughSequence > PreviousSequence),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_Counts CHECK
            ((BatchCount = 0 AND ChangeCount = 0) OR (BatchCount > 0 AND ChangeCount >= BatchCount)),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_ContentHash CHECK (DATALENGTH(ContentHash) = 64),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_Status CHECK
            (Status IN (N'Staged', N'Applying', N'Applied', N'Acknowledged', N'Failed', N'Superseded')),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_Supersession CHECK
        (
            (Status = N'Superseded' AND SupersededByBaselineId IS NOT NULL AND SupersededAtUtc IS NOT NULL)
            OR
            (Status <> N'Superseded' AND SupersededByBaselineId IS NULL AND SupersededAtUtc IS NULL)
        ),
        CONSTRAINT CK_CloudSync_HubInboxDeliveries_Attempts CHECK (AttemptCount >= 0)
    );

    CREATE INDEX IX_CloudSync_HubInboxDeliveries_Work
        ON cloud_sync.HubInboxDeliveries(HubId, Status, PreviousSequence)
        INCLUDE (DeliveryId, ThroughSequence, AttemptCount, ReceivedAtUtc);
END;

-- One row is retained for each immutable Cloud transaction batch. PayloadJson is the
-- complete batch envelope, so a restart never has to reconstruct it from live tables.
IF OBJECT_ID(N'cloud_sync.HubInboxBatches', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.HubInboxBatches
    (
        HubId nvarchar(120) NOT NULL,
        DeliveryId uniqueidentifier NOT NULL,
        BatchId uniqueidentifier NOT NULL,
        TransactionId bigint NOT NULL,
        ServerBootId uniqueidentifier NOT NULL,
        FirstJournalSequence bigint NOT NULL,
        LastJournalSequence bigint NOT NULL,
        ChangeCount int NOT NULL,
        ContentHash varchar(64) NOT NULL,
        PayloadJson nvarchar(max) NOT NULL,
        Status nvarchar(24) NOT NULL CONSTRAINT DF_CloudSync_HubInboxBatches_Status DEFAULT N'Staged',
        AttemptCount int NOT NULL CONSTRAINT DF_CloudSync_HubInboxBatches_AttemptCount DEFAULT 0,
        AppliedAtUtc datetime2(7) NULL,
        SupersededByBaselineId uniqueidentifier NULL,
        SupersededAtUtc datetime2(7) NULL,
        LastAttemptAtUtc datetime2(7) NULL,
        LastError nvarchar(2000) NOT NULL CONSTRAINT DF_CloudSync_HubInboxBatches_LastError DEFAULT N'',
        CONSTRAINT PK_CloudSync_HubInboxBatches PRIMARY KEY (HubId, DeliveryId, BatchId),
        CONSTRAINT FK_CloudSync_HubInboxBatches_Delivery
            FOREIGN KEY (HubId, DeliveryId)
            REFERENCES cloud_sync.HubInboxDeliveries(HubId, DeliveryId) ON DELETE CASCADE,
        CONSTRAINT CK_CloudSync_HubInboxBatches_SequenceRange CHECK
            (FirstJournalSequence > 0 AND LastJournalSequence >= FirstJournalSequence),
        CONSTRAINT CK_CloudSync_HubInboxBatches_ChangeCount CHECK (ChangeCount > 0),
        CONSTRAINT CK_CloudSync_HubInboxBatches_ContentHash CHECK (DATALENGTH(ContentHash) = 64),
        CONSTRAINT CK_CloudSync_HubInboxBatches_PayloadJson CHECK (ISJSON(PayloadJson) = 1),
        CONSTRAINT CK_CloudSync_HubInboxBatches_Status CHECK
            (Status IN (N'Staged', N'Applying', N'Applied', N'Failed', N'Superseded')),
        CONSTRAINT CK_CloudSync_HubInboxBatches_Supersession CHECK
        (
            (Status = N'Superseded' AND SupersededByBaselineId IS NOT NULL AND SupersededAtUtc IS NOT NULL)
            OR
            (Status <> N'Superseded' AND SupersededByBaselineId IS NULL AND SupersededAtUtc IS NULL)
        ),
        CONSTRAINT CK_CloudSync_HubInboxBatches_Attempts CHECK (AttemptCount >= 0)
    );

    CREATE UNIQUE INDEX UX_CloudSync_HubInboxBatches_Hub_Batch
        ON cloud_sync.HubInboxBatches(HubId, BatchId);
    CREATE INDEX IX_CloudSync_HubInboxBatches_Work
        ON cloud_sync.HubInboxBatches(HubId, Status, FirstJournalSequence)
        INCLUDE (DeliveryId, BatchId, LastJournalSequence, AttemptCount);
END;

IF OBJECT_ID(N'cloud_sync.HubConsumerCheckpoint', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.HubConsumerCheckpoint
    (
        Id tinyint NOT NULL CONSTRAINT PK_CloudSync_HubConsumerCheckpoint PRIMARY KEY,
        HubId nvarchar(120) NULL,
        ContractVersion smallint NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_ContractVersion DEFAULT 3,
        FeedSchemaVersion int NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_FeedSchemaVersion DEFAULT 1,
        ContractHash varchar(64) NULL,
        LastStagedSequence bigint NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_LastStagedSequence DEFAULT 0,
        LastAppliedSequence bigint NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_LastAppliedSequence DEFAULT 0,
        LastAcknowledgedSequence bigint NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_LastAcknowledgedSequence DEFAULT 0,
        BaselineSequence bigint NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_BaselineSequence DEFAULT 0,
        RetentionFloorObserved bigint NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_RetentionFloorObserved DEFAULT 0,
        RequiresBaseline bit NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_RequiresBaseline DEFAULT 1,
        BaselineReason nvarchar(240) NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_BaselineReason DEFAULT N'Initial protocol v3 baseline required.',
        BaselineId uniqueidentifier NULL,
        LastDeliveryId uniqueidentifier NULL,
        LastAppliedBatchId uniqueidentifier NULL,
        LastServerBootId uniqueidentifier NULL,
        LastDeliveryContentHash varchar(64) NULL,
        BaselineContentHash varchar(64) NULL,
        LastInboxCleanupAtUtc datetime2(7) NULL,
        UpdatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_HubConsumerCheckpoint_UpdatedAtUtc DEFAULT SYSUTCDATETIME(),
        RowVersion rowversion NOT NULL,
        CONSTRAINT CK_CloudSync_HubConsumerCheckpoint_Singleton CHECK (Id = 1),
        CONSTRAINT CK_CloudSync_HubConsumerCheckpoint_Contract CHECK (ContractVersion >= 3),
        CONSTRAINT CK_CloudSync_HubConsumerCheckpoint_FeedSchema CHECK (FeedSchemaVersion > 0),
        CONSTRAINT CK_CloudSync_HubConsumerCheckpoint_ContractHash CHECK
            (ContractHash IS NULL OR DATALENGTH(ContractHash) = 64),
        CONSTRAINT CK_CloudSync_HubConsumerCheckpoint_Order CHECK
        (
            LastStagedSequence >= 0 AND
            LastAppliedSequence >= 0 AND
            LastAcknowledgedSequence >= 0 AND
            LastAcknowledgedSequence <= LastAppliedSequence AND
            LastAppliedSequence <= LastStagedSequence AND
            BaselineSequence >= 0 AND
            RetentionFloorObserved >= 0
        ),
        CONSTRAINT CK_CloudSync_HubConsumerCheckpoint_DeliveryHash CHECK
            (LastDeliveryContentHash IS NULL OR DATALENGTH(LastDeliveryContentHash) = 64),
        CONSTRAINT CK_CloudSync_HubConsumerCheckpoint_BaselineHash CHECK
            (BaselineContentHash IS NULL OR DATALENGTH(BaselineContentHash) = 64)
    );
END;

IF NOT EXISTS (SELECT 1 FROM cloud_sync.HubConsumerCheckpoint WHERE Id = 1)
BEGIN
    INSERT INTO cloud_sync.HubConsumerCheckpoint(Id, ContractVersion, RequiresBaseline)
    VALUES (1, 3, 1);
END;

-- This map keeps Cloud identities stable when legacy local tables still use generated
-- integer keys. Hashes are indexed; the canonical JSON keys remain available for
-- collision verification and diagnostics.
IF OBJECT_ID(N'cloud_sync.CloudToLocalIdentityMap', N'U') IS NULL
BEGIN
    CREATE TABLE cloud_sync.CloudToLocalIdentityMap
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_CloudSync_CloudToLocalIdentityMap PRIMARY KEY,
        SchemaName nvarchar(128) NOT NULL,
        TableName nvarchar(128) NOT NULL,
        ClientTenantId int NULL,
        OutletId int NULL,
        CloudKeyHash varchar(64) NOT NULL,
        CloudKeyJson nvarchar(2000) NOT NULL,
        LocalKeyHash varchar(64) NOT NULL,
        LocalKeyJson nvarchar(2000) NOT NULL,
        FirstSeenJournalSequence bigint NOT NULL,
        LastSeenJournalSequence bigint NOT NULL,
        IsDeleted bit NOT NULL CONSTRAINT DF_CloudSync_CloudToLocalIdentityMap_IsDeleted DEFAULT 0,
        CreatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_CloudToLocalIdentityMap_CreatedAtUtc DEFAULT SYSUTCDATETIME(),
        UpdatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_CloudSync_CloudToLocalIdentityMap_UpdatedAtUtc DEFAULT SYSUTCDATETIME(),
        CONSTRAINT CK_CloudSync_CloudToLocalIdentityMap_Scope CHECK
        (
            (ClientTenantId IS NULL AND OutletId IS NULL) OR
            (ClientTenantId IS NOT NULL AND ClientTenantId > 0 AND (OutletId IS NULL OR OutletId > 0))
        ),
        CONSTRAINT CK_CloudSync_CloudToLocalIdentityMap_CloudHash CHECK (DATALENGTH(CloudKeyHash) = 64),
        CONSTRAINT CK_CloudSync_CloudToLocalIdentityMap_LocalHash CHECK (DATALENGTH(LocalKeyHash) = 64),
        CONSTRAINT CK_CloudSync_CloudToLocalIdentityMap_CloudKeyJson CHECK (ISJSON(CloudKeyJson) = 1),
        CONSTRAINT CK_CloudSync_CloudToLocalIdentityMap_LocalKeyJson CHECK (ISJSON(LocalKeyJson) = 1),
        CONSTRAINT CK_CloudSync_CloudToLocalIdentityMap_SequenceRange CHECK
            (FirstSeenJournalSequence >= 0 AND LastSeenJournalSequence >= FirstSeenJournalSequence)
    );

    CREATE UNIQUE INDEX UX_CloudSync_CloudToLocalIdentityMap_CloudKey
        ON cloud_sync.CloudToLocalIdentityMap(SchemaName, TableName, CloudKeyHash);
    CREATE INDEX IX_CloudSync_CloudToLocalIdentityMap_LocalKey
        ON cloud_sync.CloudToLocalIdentityMap(SchemaName, TableName, LocalKeyHash)
        INCLUDE (CloudKeyHash, ClientTenantId, OutletId, IsDeleted, LastSeenJournalSequence);
END;");

            // Adds feed columns to dbo.OutletHubRegistrations only when that table exists, and
            // each column only when COL_LENGTH reports it missing. Each NOT NULL column has a
            // named default, so existing registration rows are filled as the column is added.
            // Those rows start at protocol 2 and acknowledged sequence 0, with a baseline
            // required. Passing false keeps the batch inside the migration's transaction.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.OutletHubRegistrations', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'CloudFeedProtocolVersion') IS NULL
        ALTER TABLE dbo.OutletHubRegistrations ADD CloudFeedProtocolVersion smallint NOT NULL
            CONSTRAINT DF_OutletHubRegistrations_CloudFeedProtocolVersion DEFAULT 2;

    IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'CloudFeedAcknowledgedSequence') IS NULL
        ALTER TABLE dbo.OutletHubRegistrations ADD CloudFeedAcknowledgedSequence bigint NOT NULL
            CONSTRAINT DF_OutletHubRegistrations_CloudFeedAcknowledgedSequence DEFAULT 0;

    IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'CloudFeedRequiresBaseline') IS NULL
        ALTER TABLE dbo.OutletHubRegistrations ADD CloudFeedRequiresBaseline bit NOT NULL
            CONSTRAINT DF_OutletHubRegistrations_CloudFeedRequiresBaseline DEFAULT 1;

    IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'CloudFeedAcknowledgedAtUtc') IS NULL
        ALTER TABLE dbo.OutletHubRegistrations ADD CloudFeedAcknowledgedAtUtc datetime2(7) NULL;
END;", false);

            // Looks up each constraint and index by name in the catalog before creating it, so a
            // rerun adds nothing twice. WITH CHECK makes SQL Server validate the rows already in
            // the table when each constraint is added. The filled defaults from the batch before
            // already satisfy protocol ≥ 2 and sequence ≥ 0. The index leads with tenant, outlet,
            // protocol and baseline flag, and it includes the hub id and acknowledgement columns,
            // so filtering on those fields can be answered from the index alone.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.OutletHubRegistrations', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS
    (
        SELECT 1 FROM sys.check_constraints
        WHERE parent_object_id = OBJECT_ID(N'dbo.OutletHubRegistrations')
          AND name = N'CK_OutletHubRegistrations_CloudFeedProtocolVersion'
    )
        ALTER TABLE dbo.OutletHubRegistrations WITH CHECK ADD
            CONSTRAINT CK_OutletHubRegistrations_CloudFeedProtocolVersion
            CHECK (CloudFeedProtocolVersion >= 2);

    IF NOT EXISTS
    (
        SELECT 1 FROM sys.check_constraints
        WHERE parent_object_id = OBJECT_ID(N'dbo.OutletHubRegistrations')
          AND name = N'CK_OutletHubRegistrations_CloudFeedAcknowledgedSequence'
    )
        ALTER TABLE dbo.OutletHubRegistrations WITH CHECK ADD
            CONSTRAINT CK_OutletHubRegistrations_CloudFeedAcknowledgedSequence
            CHECK (CloudFeedAcknowledgedSequence >= 0);

    IF NOT EXISTS
    (
        SELECT 1 FROM sys.indexes
        WHERE object_id = OBJECT_ID(N'dbo.OutletHubRegistrations')
          AND name = N'IX_OutletHubRegistrations_CloudFeed'
    )
        CREATE INDEX IX_OutletHubRegistrations_CloudFeed
            ON dbo.OutletHubRegistrations(ClientTenantId, OutletId, CloudFeedProtocolVersion, CloudFeedRequiresBaseline)
            INCLUDE (HubId, CloudFeedAcknowledgedSequence, CloudFeedAcknowledgedAtUtc);
END;", false);
        }

        /// <summary>
        /// Reverses Up in one SQL batch with three steps in order: runtime capture triggers, then
        /// the registration columns, then the cloud_sync tables and schema. Each step checks the
        /// catalog first, so running Down against a partial install does not fail on objects that
        /// are missing.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Builds one string of DROP TRIGGER statements and runs it only if something matched.
            // parent_class = 1 limits the match to triggers on objects, the schema filter limits
            // it to dbo, and [_] makes the underscore literal in LIKE. On the registration table
            // the index and the default and check constraints are dropped before the columns,
            // because SQL Server refuses to drop a column they still reference. HubInboxBatches
            // and JournalTargets are dropped before the tables their foreign keys point to. The
            // schema is dropped only once no objects remain in it.
            migrationBuilder.Sql(@"-- Capture triggers are generated at runtime after this migration is applied. Remove
-- them before dropping cloud_sync so a deliberate rollback cannot leave ordinary
-- business writes calling tables that no longer exist.
DECLARE @dropCloudFeedTriggers nvarchar(max) = N'';
SELECT @dropCloudFeedTriggers +=
    N'DROP TRIGGER ' + QUOTENAME(OBJECT_SCHEMA_NAME(tr.object_id)) + N'.' + QUOTENAME(tr.name) + N';'
FROM sys.triggers tr
WHERE tr.parent_class = 1
  AND OBJECT_SCHEMA_NAME(tr.parent_id) = N'dbo'
  AND tr.name LIKE N'TR_CloudFeed[_]%';
IF @dropCloudFeedTriggers <> N''
    EXEC sys.sp_executesql @dropCloudFeedTriggers;

IF OBJECT_ID(N'dbo.OutletHubRegistrations', N'U') IS NOT NULL
BEGIN
    IF EXISTS
    (
        SELECT 1 FROM sys.indexes
        WHERE object_id = OBJECT_ID(N'dbo.OutletHubRegistrations')
          AND name = N'IX_OutletHubRegistrations_CloudFeed'
    )
        DROP INDEX IX_OutletHubRegistrations_CloudFeed ON dbo.OutletHubRegistrations;

    DECLARE @dropRegistrationConstraints nvarchar(max) = N'';
    SELECT @dropRegistrationConstraints +=
        N'ALTER TABLE dbo.OutletHubRegistrations DROP CONSTRAINT ' + QUOTENAME(dc.name) + N';'
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c
        ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
    WHERE dc.parent_object_id = OBJECT_ID(N'dbo.OutletHubRegistrations')
      AND c.name IN
      (
          N'CloudFeedProtocolVersion',
          N'CloudFeedAcknowledgedSequence',
          N'CloudFeedRequiresBaseline',
          N'CloudFeedAcknowledgedAtUtc'
      );

    SELECT @dropRegistrationConstraints +=
        N'ALTER TABLE dbo.OutletHubRegistrations DROP CONSTRAINT ' + QUOTENAME(cc.name) + N';'
    FROM sys.check_constraints cc
    WHERE cc.parent_object_id = OBJECT_ID(N'dbo.OutletHubRegistrations')
      AND cc.name IN
      (
          N'CK_OutletHubRegistrations_CloudFeedProtocolVersion',
          N'CK_OutletHubRegistrations_CloudFeedAcknowledgedSequence'
      );

    IF @dropRegistrationConstraints <> N''
        EXEC sys.sp_executesql @dropRegistrationConstraints;

    IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'CloudFeedAcknowledgedAtUtc') IS NOT NULL
        ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN CloudFeedAcknowledgedAtUtc;
    IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'CloudFeedRequiresBaseline') IS NOT NULL
        ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN CloudFeedRequiresBaseline;
    IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'CloudFeedAcknowledgedSequence') IS NOT NULL
        ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN CloudFeedAcknowledgedSequence;
    IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'CloudFeedProtocolVersion') IS NOT NULL
        ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN CloudFeedProtocolVersion;
END;

DROP TABLE IF EXISTS cloud_sync.CloudToLocalIdentityMap;
DROP TABLE IF EXISTS cloud_sync.HubConsumerCheckpoint;
DROP TABLE IF EXISTS cloud_sync.HubInboxBatches;
DROP TABLE IF EXISTS cloud_sync.HubInboxDeliveries;
DROP TABLE IF EXISTS cloud_sync.BaselineIssues;
DROP TABLE IF EXISTS cloud_sync.Receipts;
DROP TABLE IF EXISTS cloud_sync.JournalTargets;
DROP TABLE IF EXISTS cloud_sync.Journal;
DROP TABLE IF EXISTS cloud_sync.ParentScopeCurrent;
DROP TABLE IF EXISTS cloud_sync.State;

IF SCHEMA_ID(N'cloud_sync') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.objects WHERE schema_id = SCHEMA_ID(N'cloud_sync'))
    EXEC(N'DROP SCHEMA cloud_sync');", false);
        }
    }
}
