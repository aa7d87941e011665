/*
 * Gates authenticated tenant requests on the tenant's active flag, its subscription term and a
 * per-route feature entitlement, answering blocked requests with a 403 JSON body that carries a
 * code. Unauthenticated users, super admins and requests without a positive tenant id bypass it,
 * as do subscription routes, GET /api/auth/me and POST /api/auth/logout. For the rest, the path
 * selects a required feature and one SQL batch loads status, term dates and the feature flag.
 * Checks then run in order: tenant active, owner SMS usage exemption, current term or grace, then
 * feature.
 */
using System.Data;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;

namespace POS.Api.Middleware;

public sealed class TenantEntitlementMiddleware
{
    /// <summary>
    /// Entries are matched in array order by whole path segments, so "/api/invoices/reports" must
    /// stay ahead of "/api/invoices"; if they were swapped, a reports request would need BILLING
    /// instead of NAV_REPORTS.
    /// </summary>
    private static readonly (PathString Prefix, string Feature)[] FeatureRoutes =
    {
        (new PathString("/api/table-orders"), "TABLES_KOT"), (new PathString("/api/captain-sync"), "TABLES_KOT"), (new PathString("/api/print-jobs"), "PRINT_BRIDGE"), (new PathString("/api/invoices/reports"), "NAV_REPORTS"), (new PathString("/api/invoices"), "BILLING"),
        (new PathString("/api/parked-bills"), "BILLING"), (new PathString("/api/inventory"), "INVENTORY"), (new PathString("/api/retail-inventory"), "INVENTORY"), (new PathString("/api/grn"), "PURCHASING"), (new PathString("/api/purchase-orders"), "PURCHASING"), (new PathString("/api/financial-accounts"), "ACCOUNTING"), (new PathString("/api/operating-expenses"), "ACCOUNTING"), (new PathString("/api/jobsheets"), "JOBSHEETS"), (new PathString("/api/custom-orders"), "CUSTOM_ORDERS"), (new PathString("/api/gst-compliance"), "GST_REPORTS"),
    };
    private readonly RequestDelegate _next;
    public TenantEntitlementMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, ICurrentUserContext currentUser, PosDbContext dbContext)
    {
        // `is not > 0` is true for null as well as for zero or negative ids, so those requests
        // skip every entitlement check.
        if (context.User.Identity?.IsAuthenticated != true || currentUser.IsSuperAdmin || currentUser.ClientTenantId is not > 0)
        {
            await InvokeNextAsync(context);
            return;
        }
        int tenantId = currentUser.ClientTenantId.Value;
        if (context.Request.Path.StartsWithSegments("/api/subscriptions") || HttpMethods.IsGet(context.Request.Method) && context.Request.Path.Equals("/api/auth/me") || HttpMethods.IsPost(context.Request.Method) && context.Request.Path.Equals("/api/auth/logout"))
        {
            await InvokeNextAsync(context);
            return;
        }
        // With no matching prefix, FirstOrDefault returns the default tuple, whose Feature is
        // null; the query then reports the feature as present, and the later feature check is
        // skipped.
        string requiredFeature = FeatureRoutes.FirstOrDefault(x => context.Request.Path.StartsWithSegments(x.Prefix)).Feature;
        Entitlement? entitlement = await LoadEntitlementAsync(dbContext, tenantId, requiredFeature, context.RequestAborted);
        if (entitlement is null || !entitlement.IsActive)
        {
            await RejectAsync(context, "tenant_inactive", "This ZippiBill workspace is inactive. Contact Syrenix Software support.");
            return;
        }
        var now = DateTime.UtcNow;
        // This exemption sits after the active check, so an owner of an inactive tenant is still
        // rejected, but it bypasses the subscription and feature checks.
        if (HttpMethods.IsGet(context.Request.Method) && string.Equals(context.Request.Path.Value, "/api/sms/owner-usage", StringComparison.OrdinalIgnoreCase) && string.Equals(currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase)) { await InvokeNextAsync(context); return; }
        // Grace and term each count as valid when their end date is missing or not yet passed.
        // Example: PastDue with GraceEndsAt yesterday gives inGrace false, while Active with
        // EndsAt tomorrow gives currentTerm true.
        bool inGrace = entitlement.SubscriptionStatus is "GracePeriod" or "PastDue" && (!entitlement.GraceEndsAt.HasValue || entitlement.GraceEndsAt.Value >= now);
        bool currentTerm = entitlement.SubscriptionStatus is "Trial" or "Active" && (!entitlement.EndsAt.HasValue || entitlement.EndsAt.Value >= now);
        if (!currentTerm && !inGrace) { await RejectAsync(context,"subscription_blocked",SubscriptionRestrictionMessage(entitlement)); return; }
        if (!string.IsNullOrEmpty(requiredFeature) && !entitlement.HasFeature)
        {
            // Underscores become spaces, so CUSTOM_ORDERS is shown as "CUSTOM ORDERS".
            await RejectAsync(context, "feature_not_enabled", $"The {requiredFeature.Replace('_', ' ')} module is not enabled for this business.");
            return;
        }
        await InvokeNextAsync(context);
    }

    private async Task InvokeNextAsync(HttpContext context)
    {
        // Only cancellation tied to RequestAborted is swallowed, since the client is gone; any
        // other OperationCanceledException still propagates.
        try { await _next(context); }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested) { return; }
    }

    private static async Task<Entitlement?> LoadEntitlementAsync(PosDbContext dbContext, int tenantId, string? feature, CancellationToken cancellationToken)
    {
        // The command runs on the context's own connection, opening it if needed, and sets the
        // session context keys in the same batch before the SELECT.
        var connection = dbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Status falls back from the chosen subscription to the tenant's own status and then to
        // 'Expired'; the end date falls back to the trial end. OUTER APPLY picks one subscription
        // ranked Active, GracePeriod, PastDue, Trial, then the rest, newest Id first within a
        // rank. HasFeature needs the tenant feature enabled and included in that plan. With no
        // subscription row, PlanCode is null, the join finds nothing, and HasFeature is 0 unless
        // @Feature is null.
        command.CommandText = """
EXEC sys.sp_set_session_context @key=N'ClientTenantId', @value=@TenantId;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=0;

SELECT c.IsActive,
       COALESCE(s.Status,c.SubscriptionStatus,N'Expired') SubscriptionStatus,
       COALESCE(s.EndsAt,c.TrialEndsAt) EndsAt,s.GraceEndsAt,s.CancellationReason,
       CASE WHEN @Feature IS NULL OR EXISTS
           (SELECT 1
            FROM dbo.TenantFeatures f
            JOIN dbo.SubscriptionPlanFeatures pf ON pf.PlanCode=s.PlanCode
             AND pf.FeatureCode=f.FeatureCode AND pf.IsIncluded=1
            WHERE f.ClientTenantId=c.Id AND f.FeatureCode=@Feature AND f.IsEnabled=1)
           THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END HasFeature
FROM dbo.ClientTenants c
OUTER APPLY
(
    SELECT TOP (1) ts.Status,ts.EndsAt,ts.GraceEndsAt,ts.PlanCode,ts.CancellationReason
    FROM dbo.TenantSubscriptions ts
    WHERE ts.ClientTenantId=c.Id
    ORDER BY CASE WHEN ts.Status=N'Active' THEN 0 WHEN ts.Status=N'GracePeriod' THEN 1 WHEN ts.Status=N'PastDue' THEN 2 WHEN ts.Status=N'Trial' THEN 3 ELSE 4 END, ts.Id DESC
) s
WHERE c.Id=@TenantId;
""";
        command.Parameters.Add(new SqlParameter("@TenantId", tenantId));
        command.Parameters.Add(new SqlParameter("@Feature", SqlDbType.NVarChar, 60) { Value = (object?)feature ?? DBNull.Value });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row means no tenant with this id, which the caller treats like an inactive tenant.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // Ordinals follow the SELECT column order. A null cancellation reason becomes an empty
        // string, and status is read directly because the COALESCE never yields null.
        return new Entitlement(reader.GetBoolean(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetDateTime(2), reader.IsDBNull(3) ? null : reader.GetDateTime(3), reader.IsDBNull(4) ? string.Empty : reader.GetString(4), reader.GetBoolean(5));
    }

    private static string SubscriptionRestrictionMessage(Entitlement entitlement)
    {
        // Only the Cancelled message appends this reason.
        string reason = string.IsNullOrWhiteSpace(entitlement.CancellationReason) ? string.Empty : $" Reason: {entitlement.CancellationReason.Trim()}";
        return entitlement.SubscriptionStatus switch
        {
            "Cancelled" => "This ZippiBill subscription was cancelled. Billing and business operations are unavailable." + reason,
            "Expired" => "This ZippiBill subscription has expired because its service term ended. Ask the workspace owner to renew the plan.",
            "Suspended" => "This ZippiBill subscription is suspended. Ask the workspace owner to resolve the account or payment issue.",
            "PastDue" => "This ZippiBill subscription is past due and its payment grace period has ended. Ask the workspace owner to complete renewal.",
            "GracePeriod" => "The subscription grace period has ended. Ask the workspace owner to complete renewal before operations can resume.",
            _ => $"This ZippiBill subscription is {entitlement.SubscriptionStatus}. Billing and business operations are unavailable."
        };
    }

    private static async Task RejectAsync(HttpContext context, string code, string detail)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "application/problem+json";
        await context.Response.WriteAsJsonAsync(new { type = "https://pos-platform.example/problems/tenant-entitlement", title = "ZippiBill access restricted", status = StatusCodes.Status403Forbidden, detail, code });
    }

    private sealed record Entitlement(bool IsActive, string SubscriptionStatus, DateTime? EndsAt, DateTime? GraceEndsAt, string CancellationReason, bool HasFeature);
}
