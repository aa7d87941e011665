namespace POS.Infrastructure;

/// <summary>
/// How a table's rows are scoped to a tenant and outlet for delivery.
/// </summary>
public enum OutletCloudChangeScopeKind
{
    Global,
    GlobalOrTenant,
    Tenant,
    ClientTenant,
    ClientTenantOrGlobal,
    TenantDefaultOutlet,
    Outlet,
    OptionalOutlet,
    DualOutlet,
    ClientGeneralOrOutlet,
    ClientOrSystemOutlet,
    ClientOutletOrDefault,
    ClientOutletOrSecondary,
    StaffUserOutlet,
    Account,
    ParentDerived,
    ParentDerivedMetadataOnly,
    ParentDerivedStoredViaImage,
    OrderDerived,
    ShiftDerived
}
