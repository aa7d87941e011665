/*
 * Defines the immutable records that carry the change feed's data: table and column schema
 * metadata, journal rows as one audience sees them, before and after routing values, and snapshots
 * of feed, refresh, registration and batch state.
 */
namespace POS.Infrastructure;

public sealed partial class OutletCloudChangeFeed
{
    private sealed partial record TableMetadata;

    /// <summary>
    /// A table's live columns, primary key and logical schema fingerprint as read from sys.columns.
    /// </summary>
    private sealed partial record TableMetadata(
        string TableName,
        IReadOnlyList<ColumnMetadata> Columns,
        IReadOnlyList<string> PrimaryKey,
        string SchemaHash);

    /// <summary>
    /// Positional record, so two instances are equal only when all ten column properties match.
    /// </summary>
    private sealed record ColumnMetadata(
        int ColumnId,
        string Name,
        string TypeName,
        short MaxLength,
        byte Precision,
        byte Scale,
        bool IsNullable,
        bool IsComputed,
        byte GeneratedAlwaysType,
        string CollationName);

    /// <summary>
    /// One dispatched journal row as one audience sees it; ImageMask tells which images that
    /// audience receives (1 before, 2 after, 3 both).
    /// </summary>
    private sealed record JournalRow(
        long Sequence,
        Guid EventId,
        Guid BatchId,
        string SchemaName,
        string TableName,
        string Operation,
        byte ImageMask,
        string RecordKeyJson,
        string? BeforeKeyJson,
        string? AfterKeyJson,
        string? BeforeJson,
        string? AfterJson,
        string SchemaHash,
        string? OriginHubId,
        DateTime DispatchedAtUtc);

    /// <summary>
    /// Holds tenant, outlet and secondary outlet before and after a change as six non-nullable
    /// strings.
    /// </summary>
    private sealed record RouteProjection(
        string BeforeTenant,
        string BeforeOutlet,
        string BeforeSecondaryOutlet,
        string AfterTenant,
        string AfterOutlet,
        string AfterSecondaryOutlet);

    /// <summary>
    /// Combines the capture and maintenance flags and contract identity with sequence positions
    /// such as the retention floor, high watermark and contract epoch start.
    /// </summary>
    private sealed record FeedState(
        bool CaptureEnabled,
        bool MaintenanceMode,
        int FeedSchemaVersion,
        string ContractHash,
        long RetentionFloorSequence,
        Guid ServerBootId,
        long HighWatermark,
        long ContractEpochStartSequence);

    /// <summary>
    /// Repeats FeedState's flags and contract fields, adds a short ContractVersion, and carries no
    /// sequence positions.
    /// </summary>
    private sealed record RefreshState(
        bool CaptureEnabled,
        bool MaintenanceMode,
        short ContractVersion,
        int FeedSchemaVersion,
        string ContractHash);

    /// <summary>
    /// Holds the protocol version, the last acknowledged sequence and a flag for whether a baseline
    /// is required.
    /// </summary>
    private sealed record RegistrationState(
        short ProtocolVersion,
        long AcknowledgedSequence,
        bool RequiresBaseline);

    private sealed partial record BatchWindow(
        Guid BatchId,
        long FirstSequence,
        long LastSequence,
        long TransactionId,
        Guid ServerBootId,
        DateTime StartedAtUtc,
        DateTime CommittedAtUtc);
}
