namespace POS.Infrastructure;

public sealed partial class OutletCloudChangeFeed
{
    private sealed partial record TableMetadata;

    /// <summary>
    /// Routing is captured both before and after a change, so a row that moves between tenants or
    /// outlets can be delivered to the side it left as well as the side it joined.
    /// </summary>
    private sealed record RouteProjection(
        string BeforeTenant,
        string BeforeOutlet,
        string BeforeSecondaryOutlet,
        string AfterTenant,
        string AfterOutlet,
        string AfterSecondaryOutlet);

    /// <summary>
    /// Holds the feed's capture, maintenance, contract and sequence position in a single record.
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

    private sealed record RefreshState(
        bool CaptureEnabled,
        bool MaintenanceMode,
        short ContractVersion,
        int FeedSchemaVersion,
        string ContractHash);

    /// <summary>
    /// The acknowledged sequence and baseline flag are kept together per client registration.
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
