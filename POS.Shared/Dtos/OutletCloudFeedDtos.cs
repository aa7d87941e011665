/*
 * Defines the wire protocol for an outlet hub to pull row changes from the cloud feed and
 * acknowledge them. A pull request names tenant, outlet and hub, the sequence it already holds,
 * and batch and byte limits. The response carries an optional Delivery of source-transaction
 * batches, each holding row changes, an optional Error, and the HasMore and RequiresBaseline
 * flags. An ack sends back the DeliveryId, the sequence range and the ContentHash. A baseline
 * response instead ships a whole OutletBootstrapSnapshotDto with a watermark, answered by a
 * baseline ack keyed by BaselineId.
 */
namespace POS.Shared.Dtos
{
    public class OutletCloudFeedPullRequestDto
    {
        /// <summary>
        /// Protocol 3 and feed schema 1 are the defaults when a caller does not set them.
        /// MaxBatches and MaxBytes default to zero.
        /// </summary>
        public int ProtocolVersion { get; set; } = 3;
        public string HubId { get; set; } = string.Empty;
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int FeedSchemaVersion { get; set; } = 1;
        /// <summary>
        /// Empty by default. The error shape has both a RequiredContractHash and a
        /// SuppliedContractHash field.
        /// </summary>
        public string KnownContractHash { get; set; } = string.Empty;
        public long PreviousSequence { get; set; }
        public int MaxBatches { get; set; }
        public int MaxBytes { get; set; }
    }

    public class OutletCloudFeedErrorDto
    {
        public string Code { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        /// <summary>
        /// Nullable here, but a plain long on the pull response and the watermark.
        /// </summary>
        public long? RetentionFloorSequence { get; set; }
        public int RequiredFeedSchemaVersion { get; set; }
        public int SuppliedFeedSchemaVersion { get; set; }
        public string RequiredContractHash { get; set; } = string.Empty;
        public string SuppliedContractHash { get; set; } = string.Empty;
    }

    public class OutletCloudFeedPullResponseDto
    {
        public int ProtocolVersion { get; set; } = 3;
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public long PreviousSequence { get; set; }
        public long ThroughSequence { get; set; }
        public long HighWatermark { get; set; }
        public long RetentionFloorSequence { get; set; }
        public int FeedSchemaVersion { get; set; }
        public string ContractHash { get; set; } = string.Empty;
        /// <summary>
        /// HasMore and RequiresBaseline are independent flags beside the sequence fields.
        /// </summary>
        public bool HasMore { get; set; }
        public bool RequiresBaseline { get; set; }
        public DateTime ServerTimeUtc { get; set; }
        /// <summary>
        /// Delivery and Error are both nullable and unlinked, so a reader must check each one
        /// separately.
        /// </summary>
        public OutletCloudFeedDeliveryDto? Delivery { get; set; }
        public OutletCloudFeedErrorDto? Error { get; set; }
    }

    public class OutletCloudFeedDeliveryDto
    {
        /// <summary>
        /// The ack request and ack response each have a DeliveryId field of the same Guid type.
        /// </summary>
        public Guid DeliveryId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public long PreviousSequence { get; set; }
        public long ThroughSequence { get; set; }
        /// <summary>
        /// Hashes sit at three levels: ContentHash on the delivery and on each batch, and
        /// SchemaHash with PayloadHash on each row change.
        /// </summary>
        public string ContentHash { get; set; } = string.Empty;
        public List<OutletCloudSourceTransactionBatchDto> Batches { get; set; } = new();
    }

    public class OutletCloudSourceTransactionBatchDto
    {
        public Guid BatchId { get; set; }
        /// <summary>
        /// Besides BatchId, a batch names its source by SourceInstanceId together with
        /// SourceTransactionId.
        /// </summary>
        public Guid SourceInstanceId { get; set; }
        public long SourceTransactionId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, while HubId is a required string.
        /// </summary>
        public string? OriginHubId { get; set; }
        /// <summary>
        /// ChangeCount and IsComplete are stored values. This type does not check Changes.Count
        /// against ChangeCount or the changes against the sequence bounds.
        /// </summary>
        public long FirstSequence { get; set; }
        public long LastSequence { get; set; }
        public int ChangeCount { get; set; }
        public bool IsComplete { get; set; }
        public DateTime SourceStartedAtUtc { get; set; }
        public DateTime CommittedAtUtc { get; set; }
        public string ContentHash { get; set; } = string.Empty;
        public List<OutletCloudRowChangeDto> Changes { get; set; } = new();
    }

    public class OutletCloudRowChangeDto
    {
        public Guid ChangeId { get; set; }
        public Guid BatchId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public long Sequence { get; set; }
        /// <summary>
        /// Sequence and ChangeOrdinal together place a change, and BatchId links it back to its
        /// batch.
        /// </summary>
        public int ChangeOrdinal { get; set; }
        public string SchemaName { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        /// <summary>
        /// Action is free text. BeforeJson and AfterJson are nullable JSON strings, while
        /// RecordKeyJson is a non-null string.
        /// </summary>
        public string Action { get; set; } = string.Empty;
        public string RecordKeyJson { get; set; } = string.Empty;
        public string? BeforeJson { get; set; }
        public string? AfterJson { get; set; }
        public string SchemaHash { get; set; } = string.Empty;
        public string PayloadHash { get; set; } = string.Empty;
        public DateTime OccurredAtUtc { get; set; }
    }

    public class OutletCloudFeedAckRequestDto
    {
        public int ProtocolVersion { get; set; } = 3;
        public Guid DeliveryId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public long PreviousSequence { get; set; }
        public long ThroughSequence { get; set; }
        public string ContentHash { get; set; } = string.Empty;
        /// <summary>
        /// Batch ids as Guids; the list starts empty.
        /// </summary>
        public List<Guid> AppliedBatchIds { get; set; } = new();
        public DateTime AppliedAtUtc { get; set; }
    }

    public class OutletCloudFeedAckResponseDto
    {
        public Guid DeliveryId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public long PreviousSequence { get; set; }
        public long ThroughSequence { get; set; }
        /// <summary>
        /// CurrentSequence and HighWatermark come back beside the echoed range. Accepted and
        /// AlreadyAcknowledged are separate flags.
        /// </summary>
        public long CurrentSequence { get; set; }
        public long HighWatermark { get; set; }
        public string ContentHash { get; set; } = string.Empty;
        public bool Accepted { get; set; }
        public bool AlreadyAcknowledged { get; set; }
        public DateTime ServerTimeUtc { get; set; }
        public OutletCloudFeedErrorDto? Error { get; set; }
    }

    public class OutletCloudFeedWatermarkDto
    {
        /// <summary>
        /// The watermark, the baseline response and both baseline ack shapes each carry a
        /// BaselineId.
        /// </summary>
        public Guid BaselineId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public long ThroughSequence { get; set; }
        public long HighWatermark { get; set; }
        public long RetentionFloorSequence { get; set; }
        public int FeedSchemaVersion { get; set; }
        public string ContractHash { get; set; } = string.Empty;
        public DateTime CapturedAtUtc { get; set; }
    }

    public class OutletCloudFeedBaselineResponseDto
    {
        public int ProtocolVersion { get; set; } = 3;
        public Guid BaselineId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public int FeedSchemaVersion { get; set; }
        public string ContractHash { get; set; } = string.Empty;
        public string ContentHash { get; set; } = string.Empty;
        public DateTime ServerTimeUtc { get; set; }
        /// <summary>
        /// Snapshot and Watermark start as new objects, so neither is null on a newly constructed
        /// response.
        /// </summary>
        public OutletBootstrapSnapshotDto Snapshot { get; set; } = new();
        public OutletCloudFeedWatermarkDto Watermark { get; set; } = new();
    }

    public class OutletCloudFeedBaselineAckRequestDto
    {
        public int ProtocolVersion { get; set; } = 3;
        public Guid BaselineId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public int FeedSchemaVersion { get; set; }
        public string ContractHash { get; set; } = string.Empty;
        /// <summary>
        /// The baseline ack carries only ThroughSequence, with no PreviousSequence as on the
        /// delivery ack.
        /// </summary>
        public long ThroughSequence { get; set; }
        public string ContentHash { get; set; } = string.Empty;
        public DateTime AppliedAtUtc { get; set; }
    }

    public class OutletCloudFeedBaselineAckResponseDto
    {
        public Guid BaselineId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string HubId { get; set; } = string.Empty;
        public long ThroughSequence { get; set; }
        public long CurrentSequence { get; set; }
        public string ContentHash { get; set; } = string.Empty;
        /// <summary>
        /// Accepted is the only outcome flag; unlike the delivery ack, there is no
        /// AlreadyAcknowledged.
        /// </summary>
        public bool Accepted { get; set; }
        public DateTime ServerTimeUtc { get; set; }
        public OutletCloudFeedErrorDto? Error { get; set; }
    }
}
