namespace POS.Infrastructure;

/// <summary>
/// How a table's rows are scoped to a tenant and outlet for delivery. The Client* and *Derived
/// names are the Hub's names for the same kinds.
/// </summary>
public enum OutletCloudChangeScopeKind
{
    Global,
    Tenant,
    GlobalOrTenant,
    Outlet,
    OptionalOutlet,
    DualOutlet,
    TenantDefaultOutlet,
    ParentDerived,
    StaffUserOutlet,
    ClientTenant = Tenant,
    ClientTenantOrGlobal = GlobalOrTenant,
    ClientGeneralOrOutlet = OptionalOutlet,
    ClientOutletOrSecondary = DualOutlet,
    ClientOutletOrDefault = TenantDefaultOutlet,
    ClientOrSystemOutlet = ParentDerived,
    OrderDerived = ParentDerived,
    ShiftDerived = ParentDerived,
    ParentDerivedStoredViaImage = ParentDerived,
    ParentDerivedMetadataOnly = ParentDerived,
    Account = StaffUserOutlet
}
