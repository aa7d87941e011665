namespace POS.Infrastructure;

/// <summary>
/// Which side owns a table's rows between the Cloud and an outlet Hub.
/// </summary>
public enum OutletTableOwnership
{
    Cloud,
    CloudOnly,
    CloudAuthoritative,
    Primary,
    Outlet,
    Mixed,
    Shared,
    LocalOnly,
    HostPrivate,
    HubMasterReplicated
}
