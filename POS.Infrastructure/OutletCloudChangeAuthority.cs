namespace POS.Infrastructure;

/// <summary>
/// Which side owns a table's rows in the Cloud operation feed.
/// </summary>
public enum OutletCloudChangeAuthority
{
    CloudAuthoritative,
    MixedMasterSnapshot,
    Origin
}
