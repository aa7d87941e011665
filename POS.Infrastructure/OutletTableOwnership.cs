namespace POS.Infrastructure;

/// <summary>
/// Which side owns a table's rows between the Cloud and an outlet Hub. Cloud-owned rows are
/// replicated to Hubs as masters; Primary rows are written by the outlet; Mixed rows by both.
/// </summary>
public enum OutletTableOwnership
{
    Cloud,
    CloudOnly,
    Primary,
    Mixed,
    LocalOnly,
    HostPrivate,
    CloudAuthoritative = Cloud,
    HubMasterReplicated = Cloud,
    Outlet = Primary,
    Shared = Mixed
}
