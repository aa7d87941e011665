/*
 * Serves workspace setup data: whether an outlet has an active invoice series, and which POS
 * modes, features and configured series outlets apply to a tenant. Both actions read the caller
 * from the injected current-user context; super admins get a cross-tenant answer, and other
 * callers are held to their own tenant. GetExperience resolves the tenant, then reads its profile
 * with one raw SQL command on the DbContext's own connection. It closes that reader and, for a GST
 * billing profile, runs a second command through GetGstBillingReadinessAsync, whose rows Item
 * turns into setup checklist entries.
 */
using System.Data.Common;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/workspace")]
public sealed class WorkspaceController : ControllerBase
{
    private readonly PosDbContext dbContext;
    private readonly ICurrentUserContext currentUser;

    public WorkspaceController(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        this.dbContext = dbContext;
        this.currentUser = currentUser;
    }

    /// <summary>
    /// Answers true when the outlet has at least one active invoice series row, and false
    /// otherwise.
    /// </summary>
    [HttpGet("outlets/{outletId:int}/invoice-series-ready")]
    public async Task<ActionResult<bool>> HasActiveInvoiceSeries(
        int outletId,
        CancellationToken cancellationToken)
    {
        // A caller who is not a super admin passes only if the outlet exists under their tenant
        // id, so an unknown outlet and another tenant's outlet both give 403. IgnoreQueryFilters
        // makes the explicit tenant comparison here the only filter applied.
        if (!currentUser.IsSuperAdmin &&
            !await dbContext.Outlets.IgnoreQueryFilters().AnyAsync(
                x => x.Id == outletId && x.ClientTenantId == currentUser.ClientTenantId,
                cancellationToken))
        {
            return Forbid();
        }

        // The column is aliased Value because EF Core maps a scalar SqlQueryRaw result from a
        // column of that name when composing SingleAsync onto it. EXISTS makes the query yield
        // exactly one row, 1 or 0. A super admin asking about an unknown outlet simply gets false.
        var ready = await dbContext.Database.SqlQueryRaw<int>(
            "SELECT CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE OutletId={0} AND IsActive=1) THEN 1 ELSE 0 END AS int) AS Value",
            outletId).SingleAsync(cancellationToken);

        return Ok(ready == 1);
    }

    [HttpGet("experience")]
    public async Task<ActionResult<WorkspaceExperienceDto>> GetExperience(
        CancellationToken cancellationToken)
    {
        // Super admins skip tenant lookup and get both POS modes, with Food preferred. Series
        // outlet ids are gathered across every tenant, and IgnoreQueryFilters lets the jobsheet
        // query see rows the context would otherwise filter.
        if (currentUser.IsSuperAdmin)
        {
            var dto = new WorkspaceExperienceDto
            {
                PreferredPosExperience = "Food",
                CanUseFoodPos = true,
                CanUseRetailPos = true,
                ConfiguredInvoiceSeriesOutletIds = await dbContext.Database.SqlQueryRaw<int>(
                        "SELECT DISTINCT OutletId AS Value FROM dbo.InvoiceSeriesSettings WHERE IsActive=1")
                    .ToListAsync(cancellationToken),
                ConfiguredJobsheetSeriesOutletIds = await dbContext
                    .JobsheetSeriesSettings
                    .IgnoreQueryFilters()
                    .Where(series => series.IsActive)
                    .Select(series => series.OutletId)
                    .Distinct()
                    .ToListAsync(cancellationToken)
            };
            return Ok(dto);
        }

        var tenantId = currentUser.ClientTenantId;
        // A caller with no tenant id but with assigned outlets takes the tenant from those
        // outlets. If they belong to two or more tenants, SingleOrDefaultAsync throws instead of
        // choosing one.
        if (tenantId is not > 0 && currentUser.OutletIds.Count > 0)
        {
            tenantId = await dbContext.Outlets.IgnoreQueryFilters()
                .Where(outlet => currentUser.OutletIds.Contains(outlet.Id) &&
                                 outlet.ClientTenantId != null)
                .Select(outlet => outlet.ClientTenantId)
                .Distinct()
                .SingleOrDefaultAsync(cancellationToken);
        }

        // The pattern matches null, zero and negative ids. Such a caller gets a Retail default
        // with both POS modes disabled rather than an error.
        if (tenantId is not > 0)
        {
            return Ok(new WorkspaceExperienceDto
            {
                PreferredPosExperience = "Retail",
                CanUseFoodPos = false,
                CanUseRetailPos = false
            });
        }

        // The raw command below runs on the context's connection, which is opened here when EF has
        // not already opened it.
        var connection = dbContext.Database.GetDbConnection();
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
        {
            await dbContext.Database.OpenConnectionAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        // One row per tenant: the LEFT JOIN keeps a tenant with no feature rows, and STRING_AGG
        // skips the NULLs that disabled features produce, returning NULL when nothing remains. The
        // two subqueries each join series rows to the tenant's outlets and return NULL when no
        // outlet has an active series.
        command.CommandText = @"SELECT c.BusinessProfileCode,c.PreferredPosExperience,c.CanUseFoodPos,c.CanUseRetailPos,
       STRING_AGG(CASE WHEN f.IsEnabled=1 THEN f.FeatureCode END, N',') Features,
       (SELECT STRING_AGG(CONVERT(nvarchar(max),s.OutletId),N',')
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id=s.OutletId
        WHERE o.ClientTenantId=c.Id AND s.IsActive=1) ConfiguredSeriesOutlets,
       (SELECT STRING_AGG(CONVERT(nvarchar(max),s.OutletId),N',')
        FROM dbo.JobsheetSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id=s.OutletId
        WHERE o.ClientTenantId=c.Id AND s.IsActive=1) ConfiguredJobsheetSeriesOutlets
FROM dbo.ClientTenants c
LEFT JOIN dbo.TenantFeatures f ON f.ClientTenantId=c.Id
WHERE c.Id=@TenantId
GROUP BY c.Id,c.BusinessProfileCode,c.PreferredPosExperience,c.CanUseFoodPos,c.CanUseRetailPos;";
        command.Parameters.Add(new SqlParameter("@TenantId", tenantId.Value));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row means the tenant id does not exist in ClientTenants.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return NotFound();
        }
        // NULL columns fall back to the GENERAL_RETAIL profile, the Retail preference and false
        // for each POS flag.
        var profile = reader.IsDBNull(0) ? "GENERAL_RETAIL" : reader.GetString(0);
        var preferred = reader.IsDBNull(1) ? "Retail" : reader.GetString(1);
        var food = !reader.IsDBNull(2) && reader.GetBoolean(2);
        var retail = !reader.IsDBNull(3) && reader.GetBoolean(3);
        var features = reader.IsDBNull(4)
            ? new List<string>()
            : reader.GetString(4).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // The comma list is parsed leniently: for example "12, 7,x,12" trims to "12","7","x","12".
        // TryParse turns "x" into 0, which the filter removes, and Distinct leaves [12, 7].
        var configured = reader.IsDBNull(5)
            ? new List<int>()
            : reader.GetString(5)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(value => int.TryParse(value, out var outletId) ? outletId : 0)
                .Where(outletId => outletId > 0)
                .Distinct()
                .ToList();
        var configuredJobsheetSeries = reader.IsDBNull(6)
            ? new List<int>()
            : reader.GetString(6)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(value => int.TryParse(value, out var outletId) ? outletId : 0)
                .Where(outletId => outletId > 0)
                .Distinct()
                .ToList();
        var experience = new WorkspaceExperienceDto
        {
            ClientTenantId = tenantId.Value,
            BusinessProfileCode = profile,
            PreferredPosExperience = preferred,
            CanUseFoodPos = food,
            CanUseRetailPos = retail,
            EnabledFeatureCodes = features,
            ConfiguredInvoiceSeriesOutletIds = configured,
            ConfiguredJobsheetSeriesOutletIds = configuredJobsheetSeries
        };

        // The reader must be closed before the readiness command runs on the same connection. SQL
        // Server allows only one open reader per connection unless multiple active result sets are
        // enabled.
        await reader.CloseAsync();
        // Readiness items and IsReadyForPos are filled only for the GST_BILLING profile, matched
        // case-insensitively. Other profiles return with those members left at their defaults.
        if (string.Equals(profile, "GST_BILLING", StringComparison.OrdinalIgnoreCase))
        {
            experience.ReadinessItems = await GetGstBillingReadinessAsync(
                connection,
                tenantId.Value,
                cancellationToken);
            experience.IsReadyForPos = experience.ReadinessItems.All(item => item.IsReady);
        }
        return Ok(experience);
    }

    /// <summary>
    /// Runs one query that computes a bit per setup check for the tenant, then maps the bits to
    /// checklist entries in a fixed order.
    /// </summary>
    private static async Task<List<WorkspaceReadinessItemDto>> GetGstBillingReadinessAsync(
        DbConnection connection,
        int tenantId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // SeriesReady needs at least one active outlet and no active outlet lacking an active
        // series. GstReady needs the trimmed GSTIN to be exactly 15 characters. A print route
        // counts when it is tenant-wide (OutletId NULL) or bound to one of the tenant's active
        // outlets. A subscription counts when its end time is unset or not before the current UTC
        // time. MissingSeriesOutlets joins the names of failing outlets with ", ".
        command.CommandText = @"SELECT
  CAST(CASE WHEN c.IsActive=1 AND NULLIF(LTRIM(RTRIM(c.Name)),N'') IS NOT NULL
        AND NULLIF(LTRIM(RTRIM(c.State)),N'') IS NOT NULL AND NULLIF(LTRIM(RTRIM(c.City)),N'') IS NOT NULL THEN 1 ELSE 0 END AS bit) IdentityReady,
  CAST(CASE WHEN c.IsGstRegistered=1 AND LEN(LTRIM(RTRIM(c.Gstin)))=15
        AND NULLIF(LTRIM(RTRIM(c.LegalName)),N'') IS NOT NULL THEN 1 ELSE 0 END AS bit) GstReady,
  CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=c.Id AND o.IsActive=1) THEN 1 ELSE 0 END AS bit) OutletReady,
  CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=c.Id AND o.IsActive=1)
        AND NOT EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=c.Id AND o.IsActive=1
          AND NOT EXISTS(SELECT 1 FROM dbo.InvoiceSeriesSettings s WHERE s.OutletId=o.Id AND s.IsActive=1))
        THEN 1 ELSE 0 END AS bit) SeriesReady,
  CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.TaxRules t WHERE t.ClientTenantId=c.Id AND t.IsActive=1) THEN 1 ELSE 0 END AS bit) TaxReady,
  CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.Products p
          JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId
          WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1)
        AND NOT EXISTS(SELECT 1 FROM dbo.Products p
          JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId
          WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1
            AND (NULLIF(LTRIM(RTRIM(p.HsnCode)),N'') IS NULL OR NULLIF(LTRIM(RTRIM(p.Uom)),N'') IS NULL
              OR p.SellingPrice<=0 OR NULLIF(LTRIM(RTRIM(p.GstType)),N'') IS NULL))
        THEN 1 ELSE 0 END AS bit) CatalogReady,
  CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.PrintRoutes pr
        WHERE pr.ClientTenantId=c.Id AND pr.IsActive=1
          AND pr.PrintType IN(N'Invoice',N'Receipt')
          AND pr.PaperProfile IN(N'A4',N'A5',N'A5Landscape',N'HalfA4',N'A4Landscape',N'LegalPortrait',N'LegalLandscape')
          AND (pr.OutletId IS NULL OR EXISTS(SELECT 1 FROM dbo.Outlets po WHERE po.Id=pr.OutletId AND po.ClientTenantId=c.Id AND po.IsActive=1)))
        THEN 1 ELSE 0 END AS bit) PrintReady,
  CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.TenantSubscriptions s WHERE s.ClientTenantId=c.Id
        AND s.Status IN(N'Trial',N'Active',N'GracePeriod')
        AND (s.EndsAt IS NULL OR s.EndsAt>=SYSUTCDATETIME())) THEN 1 ELSE 0 END AS bit) SubscriptionReady,
  (SELECT STRING_AGG(CONVERT(nvarchar(max),o.Name),N', ')
   FROM dbo.Outlets o
   WHERE o.ClientTenantId=c.Id AND o.IsActive=1
     AND NOT EXISTS(SELECT 1 FROM dbo.InvoiceSeriesSettings s WHERE s.OutletId=o.Id AND s.IsActive=1)) MissingSeriesOutlets
FROM dbo.ClientTenants c WHERE c.Id=@TenantId;";
        var tenant = command.CreateParameter();
        tenant.ParameterName = "@TenantId";
        tenant.Value = tenantId;
        command.Parameters.Add(tenant);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row for the tenant yields an empty checklist.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return [];
        }

        // Each Item reads its bit by column position, so the SELECT order above must stay in step
        // with these indexes. The SERIES description lists the missing outlet names from the last
        // column and falls back to generic text when that column is NULL.
        return
        [
            Item("IDENTITY", "Business identity", "Complete the active tenant's legal name, state, and city.", "/owner-admin?section=clients", reader.GetBoolean(0)),
            Item("GST", "GST registration", "Enter a valid 15-character GSTIN and legal business name.", "/owner-admin?section=clients", reader.GetBoolean(1)),
            Item("OUTLET", "Active outlet", "Create and activate at least one billing outlet.", "/owner-admin?section=outlets", reader.GetBoolean(2)),
            Item("SERIES", "Invoice series", reader.GetBoolean(3) ? "Every active outlet has an active invoice series." : "Activate or configure invoice series for: " + (reader.IsDBNull(8) ? "one or more active outlets" : reader.GetString(8)) + ".", "/owner-admin/finance/series", reader.GetBoolean(3)),
            Item("TAX", "GST tax rules", "Configure at least one active GST tax rule.", "/owner-admin/configuration/tax-rules", reader.GetBoolean(4)),
            Item("PRINT", "Document templates and printing", "Configure invoice, KOT and jobsheet design, preview, and an active document print route.", "/owner-admin/configuration/printing/template", reader.GetBoolean(6)),
            Item("SUBSCRIPTION", "Subscription", "Activate a trial, subscription, or valid grace period.", "/subscription", reader.GetBoolean(7))
        ];
    }

    /// <summary>
    /// Copies its arguments into a readiness item; the route is exposed as SetupRoute.
    /// </summary>
    private static WorkspaceReadinessItemDto Item(
        string code,
        string label,
        string description,
        string route,
        bool ready) => new()
        {
            Code = code,
            Label = label,
            Description = description,
            SetupRoute = route,
            IsReady = ready
        };
}
