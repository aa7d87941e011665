namespace POS.OutletHub;

/// <summary>
/// Which API routes the Hub refuses because Cloud owns them. Paths compare by whole segments,
/// ignoring case.
/// </summary>
public static class OutletEndpointRoutingPolicy
{
    /// <summary>
    /// Tenant-wide catalog and repair configuration: edited in Cloud and synchronized down.
    /// </summary>
    private static readonly string[] CloudManagedWritePrefixes =
    [
        "/api/categories",
        "/api/products/uoms",
        "/api/products/variant-names",
        "/api/products/compatibility-groups",
        "/api/jobsheets/fault-definitions",
        "/api/owner-admin"
    ];

    /// <summary>
    /// Owner-admin writes that stay on the Hub: rows the outlet owns (tables, menus, invoice series,
    /// approval audit and OTP requests) and a coupon quote, which writes nothing.
    /// </summary>
    private static readonly string[] OutletOwnedAdminWritePrefixes =
    [
        "/api/owner-admin/tables",
        "/api/owner-admin/menus",
        "/api/owner-admin/settings/invoice-series",
        "/api/owner-admin/discount-coupons/quote",
        "/api/owner-admin/approval-rules/validate",
        "/api/owner-admin/approval-otp"
    ];

    private static readonly string[] CloudAccountingPrefixes =
    [
        "/api/financial-accounts/periods",
        "/api/financial-accounts/integrations",
        "/api/financial-accounts/approval-thresholds",
        "/api/financial-accounts/audit-packages"
    ];

    /// <summary>
    /// Platform administration and Cloud's own Hub-facing endpoints.
    /// </summary>
    private static readonly string[] CloudControlPlanePrefixes =
    [
        "/api/super-admin",
        "/api/subscriptions/payments",
        "/api/subscriptions/platform-billing",
        "/api/demo-requests",
        "/api/outlet-sync"
    ];

    public static bool IsCloudManagedWrite(string path, string method) =>
        !(HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method))
        && MatchesAny(path, CloudManagedWritePrefixes) && !MatchesAny(path, OutletOwnedAdminWritePrefixes);

    public static bool IsCloudAccountingRoute(string path) => MatchesAny(path, CloudAccountingPrefixes);

    public static bool IsCloudControlPlaneRoute(string path) => MatchesAny(path, CloudControlPlanePrefixes);

    private static bool MatchesAny(string path, IEnumerable<string> prefixes) =>
        prefixes.Any(prefix => new PathString(path).StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase));
}
