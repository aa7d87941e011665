namespace POS.Shared.Dtos
{
    /// <summary>
    /// The per-outlet Hub's heartbeat: its sync progress and health, as the Hub reports them.
    /// </summary>
    public class OutletSyncHeartbeatDto
    {
        public string HubId { get; set; } = string.Empty;

        public string? HubName { get; set; }

        public string? AppVersion { get; set; }

        public string? BrowserBaseUrl { get; set; }

        public int PendingUploadCount { get; set; }

        public int FailedOperationCount { get; set; }

        public bool OperationalDataReady { get; set; }

        public DateTime LocalTimeUtc { get; set; }

        public DateTime? LastCloudContactUtc { get; set; }

        public DateTime? LastSuccessfulSyncUtc { get; set; }

        public DateTime? LastDownloadAtUtc { get; set; }

        public bool IsSyncInProgress { get; set; }

        public int SyncProgressPercent { get; set; }

        public int SyncItemsCompleted { get; set; }

        public int SyncItemsTotal { get; set; }

        public string? SyncStage { get; set; }

        public string? LastError { get; set; }

        /// <summary>
        /// The newest manual sync request the Hub has handled.
        /// </summary>
        public DateTime? LastHandledSyncRequestUtc { get; set; }
    }

    public class OutletSyncHeartbeatResultDto
    {
        public string HubRole { get; set; } = string.Empty;

        public DateTime ServerTimeUtc { get; set; }

        public DateTime EntitlementExpiresAtUtc { get; set; }

        public bool IsEnabled { get; set; }

        public bool AutoSyncEnabled { get; set; }

        public DateTime? SyncRequestedAtUtc { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    public class OutletSyncRequestAcknowledgementDto
    {
        public string HubId { get; set; } = string.Empty;

        /// <summary>
        /// The time of the manual sync request that the Hub completed.
        /// </summary>
        public DateTime RequestedAtUtc { get; set; }

        public DateTime? LastSuccessfulSyncUtc { get; set; }

        public DateTime? LastDownloadAtUtc { get; set; }
    }

    public class GstAmendmentOutletAcknowledgementDto
    {
        public List<long> AmendmentIds { get; set; } = new();

        public string? ManifestVersion { get; set; }
    }

    public class OutletSyncPullRequestDto
    {
        /// <summary>
        /// The snapshot hash the Hub holds; a match returns no snapshot.
        /// </summary>
        public string? ContentHash { get; set; }

        /// <summary>
        /// Table name to the content hash the Hub holds; a table whose hash matches is sent
        /// without its rows.
        /// </summary>
        public Dictionary<string, string> TableHashes { get; set; } = new();

        public bool ForceFullSnapshot { get; set; }
    }

    public class OutletSyncPullResultDto
    {
        public bool HasChanges { get; set; }

        public string ContentHash { get; set; } = string.Empty;

        public long CloudSequence { get; set; }

        public DateTime ServerTimeUtc { get; set; }

        public OutletBootstrapSnapshotDto? Snapshot { get; set; }
    }

    public class OutletSyncPushRequestDto
    {
        /// <summary>
        /// Upload protocol 2, or 3 which also returns identity mappings.
        /// </summary>
        public int ProtocolVersion { get; set; }

        public string HubId { get; set; } = string.Empty;

        public List<OutletSyncOperationDto> Operations { get; set; } = new();
    }

    /// <summary>
    /// One offline operation from the Hub's ordered queue. PayloadHash is the SHA-256 hex of the
    /// UTF-8 PayloadJson, which holds an OutletOfflineOperationEnvelopeDto.
    /// </summary>
    public class OutletSyncOperationDto
    {
        public Guid OperationId { get; set; }

        public int ClientTenantId { get; set; }

        public int OutletId { get; set; }

        public string? DeviceId { get; set; }

        public long LocalSequence { get; set; }

        public string? EntityType { get; set; }

        public string? Action { get; set; }

        public string? EntityKey { get; set; }

        public string? PayloadJson { get; set; }

        public string PayloadHash { get; set; } = string.Empty;

        public DateTime OccurredAtUtc { get; set; }
    }

    public class OutletSyncPushResultDto
    {
        public int ProtocolVersion { get; set; }

        public DateTime ServerTimeUtc { get; set; }

        public List<Guid> AcceptedOperationIds { get; set; } = new();

        /// <summary>
        /// Operations applied by an earlier push.
        /// </summary>
        public List<Guid> DuplicateOperationIds { get; set; } = new();

        /// <summary>
        /// Operations another replay still holds; the Hub resends them later.
        /// </summary>
        public List<Guid> DeferredOperationIds { get; set; } = new();

        public List<OutletSyncRejectedOperationDto> RejectedOperations { get; set; } = new();

        public List<OutletSyncIdentityMappingDto> IdentityMappings { get; set; } = new();
    }

    public class OutletSyncRejectedOperationDto
    {
        public Guid OperationId { get; set; }

        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// The Cloud id that a catalog row created offline (Kind and SyncId) received on replay.
    /// </summary>
    public class OutletSyncIdentityMappingDto
    {
        public Guid OperationId { get; set; }

        public string Kind { get; set; } = string.Empty;

        public Guid SyncId { get; set; }

        public int LocalId { get; set; }

        public int CloudId { get; set; }
    }

    /// <summary>
    /// The payload of an offline operation: who did it, where, and the operation's own JSON.
    /// Version 1 catalog references carry the sync ids of the local catalog ids in PayloadJson.
    /// </summary>
    public class OutletOfflineOperationEnvelopeDto
    {
        public int CatalogReferenceVersion { get; set; }

        public List<OutletCatalogReference> CatalogReferences { get; set; } = new();

        public int? UserId { get; set; }

        public int? StaffUserId { get; set; }

        public int ClientTenantId { get; set; }

        public int OutletId { get; set; }

        public string PayloadJson { get; set; } = string.Empty;
    }

    public class OutletHubEnrollRequestDto
    {
        public string SyncCode { get; set; } = string.Empty;

        public string DeviceId { get; set; } = string.Empty;

        public string? DeviceName { get; set; }

        /// <summary>
        /// Primary or ReadReplica.
        /// </summary>
        public string? HubRole { get; set; }

        public string? AppVersion { get; set; }
    }

    public class OutletHubEnrollResultDto
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; } = string.Empty;

        public string HubRole { get; set; } = string.Empty;

        /// <summary>
        /// Returned once; only its hash is stored.
        /// </summary>
        public string HubToken { get; set; } = string.Empty;

        public int ClientTenantId { get; set; }

        public int OutletId { get; set; }

        public string OutletCode { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public DateTime EntitlementExpiresAtUtc { get; set; }
    }

    /// <summary>
    /// One source transaction (BatchId) of a Primary's outlet-schema journal, its entries in
    /// Sequence order and never split. PreviousSequence is the Hub's AcknowledgedSequence, which
    /// must be the LastSequence of its last Cloud receipt; ContentHash is the SHA-256 hex of the
    /// entries' JSON.
    /// </summary>
    public class OutletJournalBatchDto
    {
        public string HubId { get; set; } = string.Empty;

        public Guid BatchId { get; set; }

        public long PreviousSequence { get; set; }

        public long LastSequence { get; set; }

        public string ContentHash { get; set; } = string.Empty;

        public List<OutletJournalEntryDto> Entries { get; set; } = new();
    }

    /// <summary>
    /// One outlet_sync.Journal row: a statement's before and after row images of one outlet table.
    /// </summary>
    public class OutletJournalEntryDto
    {
        public long Sequence { get; set; }

        public string TableName { get; set; } = string.Empty;

        public string SchemaHash { get; set; } = string.Empty;

        public string BeforeJson { get; set; } = "[]";

        public string AfterJson { get; set; } = "[]";
    }

    /// <summary>
    /// Cloud's outlet_sync.Receipts row for an applied journal batch.
    /// </summary>
    public class OutletJournalReceiptDto
    {
        public string HubId { get; set; } = string.Empty;

        public Guid BatchId { get; set; }

        public int ClientTenantId { get; set; }

        public int OutletId { get; set; }

        public long LastSequence { get; set; }

        public string ContentHash { get; set; } = string.Empty;

        public DateTime AppliedAtUtc { get; set; }
    }
}
