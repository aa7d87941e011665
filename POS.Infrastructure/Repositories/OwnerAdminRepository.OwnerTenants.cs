/*
 * Reads and edits tenant data for the owner and platform-admin screens. It covers per-tenant
 * dashboard summaries, one tenant's detail with per-outlet menu health and devices, a paged tenant
 * list, tenant and subscription create and update, license and display-message edits, license
 * rows, and coupon redemption summaries. Reads go through the shared EF Core context `_db`, mostly
 * with AsNoTracking, and each query is awaited before the next starts. Per-tenant summaries come
 * from `_opsDashboardService` and are copied into this repository's DTOs. Every write ends with
 * one SaveChangesAsync and then re-reads the tenant through GetTenantSummaryByIdAsync, so callers
 * get the stored state back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Persistence;
using POS.Shared.Dtos;
using POS.Shared.Dtos.Reports;
using POS.Shared.Entities;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    /// <summary>
    /// Builds the owner dashboard: one summary per active tenant, taken from the ops dashboard
    /// service for a whole-day window, plus a tenant total. With no dates given, the window runs
    /// from seven days before today's UTC date up to today.
    /// </summary>
    public async Task<OwnerDashboardDto?> GetDashboardAsync(DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        // `.Date` drops the time of day, so a caller's 14:30 on the 3rd becomes 00:00 on the 3rd.
        // A missing start becomes today minus seven days. For example, today the 10th gives a
        // start of the 3rd.
        var start = (fromDate ?? DateTime.UtcNow.Date.AddDays(-7)).Date;
        var end = (toDate ?? DateTime.UtcNow.Date).Date;
        // Reversed bounds are swapped rather than rejected, so from the 20th to the 10th becomes
        // the 10th to the 20th.
        if (end < start) (start, end) = (end, start);

        // Only active tenants get a summary, and ordering by name here sets the order of the
        // dashboard rows.
        var tenantIds = await _db.Tenants
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => x.Id)
            .ToListAsync(ct);

        // Filled in the same name order as `tenantIds`. Skipped tenants leave no gap.
        var summaries = new List<OwnerTenantSummaryDto>();
        // One service call per tenant, each awaited in turn, so the dashboard's cost grows
        // linearly with the number of active tenants.
        foreach (var tenantId in tenantIds)
        {
            // The dashboard never asks for the legacy health feed. Only callers that pass true get
            // it through BuildTenantSummaryAsync.
            var summary = await BuildTenantSummaryAsync(tenantId, start, end, includeLegacyHealthFeed: false, ct);
            // A tenant for which the service returns no summary is left out, so `Tenants` can be
            // shorter than the list of active tenant ids.
            if (summary is not null)
            {
                // Each non-null summary is added as is. No filtering by date or status happens
                // here.
                summaries.Add(summary);
            }
        }

        // `TotalTenants` counts every tenant row, active or not, with a synchronous Count. It can
        // therefore be larger than the number of entries in `Tenants`.
        return new OwnerDashboardDto
        {
            Tenants = summaries,
            TotalTenants = _db.Tenants.Count()
        };
    }

    /// <summary>
    /// Builds the full detail view for one tenant. It fetches the profile and subscription,
    /// all-time revenue and received totals, a per-method payment breakdown for the date window,
    /// outlets with menu health, devices, and the hall-map debug flag. It returns null when no
    /// tenant has the id.
    /// </summary>
    public async Task<OwnerTenantDetailDto?> GetTenantDetailAsync(int tenantId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        // The default window is 30 calendar dates counting today, for example the 1st to the 30th
        // when today is the 30th. This window is used only to filter the payment breakdown. The
        // revenue totals below ignore it.
        var start = (fromDate ?? DateTime.UtcNow.Date.AddDays(-29)).Date;
        // The end date defaults to today's UTC date and, like the start, is cut to midnight.
        var end = (toDate ?? DateTime.UtcNow.Date).Date;
        // Reversed bounds are swapped, as in GetDashboardAsync.
        if (end < start) (start, end) = (end, start);

        // The subscription is included because the result carries a plan, expiry and status
        // summary built from it.
        var tenant = await _db.Tenants.AsNoTracking().Include(x => x.Subscription).FirstOrDefaultAsync(x => x.Id == tenantId, ct);
        // An unknown tenant id stops here, before any of the tenant's payments, outlets or devices
        // are queried.
        if (tenant is null)
        {
            // Null tells the caller that the tenant was not found.
            return null;
        }

        // Build independent queries — DbContext is not thread-safe, so these must run sequentially
        var paymentBreakdown = await _db.Payments
            .Join(_db.Invoices, p => p.InvoiceId, i => i.Id, (p, i) => new
            {
                i.TenantId,
                i.OutletId,
                i.BusinessDate,
                i.CreatedAt,
                p.PaymentMethod,
                p.Amount,
                i.GrandTotal
            })
            .Where(x => x.TenantId == tenantId && !x.PaymentMethod.Contains("Refund"))
            .ToListAsync(ct);

        // Net revenue covers all invoices of the tenant that are not cancelled, over all time.
        // Casting to `decimal?` makes SumAsync return null rather than throw when no rows match,
        // and `?? 0m` then turns a tenant with no invoices into zero.
        var totalNetRevenue = await _db.Invoices
            .AsNoTracking()
            .Where(x => x.TenantId == tenantId && !x.IsCancelled)
            .SumAsync(x => (decimal?)x.GrandTotal, ct) ?? 0m;

        // Payments are joined to invoices only to filter by tenant. Any method whose name contains
        // "Refund" is left out, and the total is all-time, like the net revenue above.
        var totalReceived = await _db.Payments
            .AsNoTracking()
            .Join(_db.Invoices, p => p.InvoiceId, i => i.Id, (p, i) => new { i.TenantId, p.Amount, p.PaymentMethod })
            .Where(x => x.TenantId == tenantId && !x.PaymentMethod.Contains("Refund"))
            .SumAsync(x => (decimal?)x.Amount, ct) ?? 0m;

        // Non-deleted outlets, ordered by name. The menu-health fields of OutletDto are not set
        // here and are filled in later with `with` copies.
        var outlets = await _db.Outlets.AsNoTracking()
            .Where(x => x.TenantId == tenantId && !x.IsDeleted)
            .OrderBy(x => x.Name)
            .Select(x => new OutletDto
            {
                Id = x.Id,
                TenantId = x.TenantId,
                BranchId = x.BranchId,
                WarehouseId = x.WarehouseId,
                OutletCode = x.OutletCode,
                Name = x.Name,
                OutletType = x.OutletType,
                Phone = x.Phone,
                Email = x.Email,
                Address = x.Address,
                City = x.City,
                Area = x.Area,
                District = x.District,
                Country = x.Country,
                PostalCode = x.PostalCode,
                Latitude = x.Latitude,
                Longitude = x.Longitude,
                IsActive = x.IsActive
            })
            .ToListAsync(ct);

        // A second query for the same outlets returns just their ids, for the `Contains` filter in
        // the menu query.
        var outletIds = await _db.Outlets.AsNoTracking()
            .Where(x => x.TenantId == tenantId && !x.IsDeleted)
            .Select(x => x.Id)
            .ToListAsync(ct);
        // One UTC snapshot is taken, so every menu's "live now" check is made against the same
        // instant and day.
        var now = DateTime.UtcNow;
        var today = now.Date;
        // The day code and time of day are passed to IsMenuLiveNow together with `today` for each
        // menu row.
        var currentDayCode = GetDayCode(now.DayOfWeek);
        var currentTime = now.TimeOfDay;

        // When the tenant has no outlets, the menu query is skipped and the rows are an empty
        // collection. Otherwise assignments for the tenant's outlets are joined to that tenant's
        // non-deleted menus. An assignment whose menu is deleted or belongs to another tenant
        // drops out, and a menu assigned to three outlets yields three rows.
        var menuRows = outletIds.Count == 0
            ? []
            : await _db.MenuAssignments.AsNoTracking()
                .Where(x => outletIds.Contains(x.OutletId))
                .Join(
                    _db.Menus.AsNoTracking().Where(x => !x.IsDeleted && x.TenantId == tenantId),
                    assignment => assignment.MenuId,
                    menu => menu.Id,
                    (assignment, menu) => new
                    {
                        assignment.OutletId,
                        menu.Name,
                        menu.ServiceMode,
                        assignment.Priority,
                        menu.IsActive,
                        menu.ActiveFrom,
                        menu.ActiveTo,
                        menu.ActiveDaysCsv,
                        menu.ActiveStartTime,
                        menu.ActiveEndTime
                    })
                .ToListAsync(ct);

        // Per-outlet menu health. A conflict is a service mode served by more
        // than one menu that is live right now at the same outlet.
        var outletMenuHealth = menuRows
            .GroupBy(menu => menu.OutletId)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // Every service mode offered at the outlet, live or not. Blanks are dropped
                    // and duplicates are removed case-insensitively, keeping the first spelling
                    // seen. For example, "Dining", "dining" and "Takeaway" become "Dining,
                    // Takeaway".
                    var serviceModes = group
                        .Select(menu => menu.ServiceMode)
                        .Where(mode => !string.IsNullOrWhiteSpace(mode))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(mode => mode)
                        .ToList();

                    // The same list, limited to menus that IsMenuLiveNow accepts at the snapshot
                    // instant. Its count becomes `LiveMenuCount`, so two live Dining menus plus
                    // one live Takeaway menu give 2, not 3.
                    var liveServiceModes = group
                        .Where(menu => IsMenuLiveNow(menu.IsActive, menu.ActiveFrom, menu.ActiveTo, menu.ActiveDaysCsv, menu.ActiveStartTime, menu.ActiveEndTime, today, currentDayCode, currentTime))
                        .Select(menu => menu.ServiceMode)
                        .Where(mode => !string.IsNullOrWhiteSpace(mode))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(mode => mode)
                        .ToList();

                    // Up to three menus, lowest Priority first, with ties broken by name. Each is
                    // formatted like "Lunch | Dining | P1".
                    var menuPreview = group
                        .OrderBy(menu => menu.Priority)
                        .ThenBy(menu => menu.Name)
                        .Take(3)
                        .Select(menu => $"{menu.Name} | {menu.ServiceMode} | P{menu.Priority}")
                        .ToList();

                    // The same preview limited to live menus. An outlet with nothing live gets an
                    // empty list and therefore an empty CSV.
                    var liveMenuPreview = group
                        .Where(menu => IsMenuLiveNow(menu.IsActive, menu.ActiveFrom, menu.ActiveTo, menu.ActiveDaysCsv, menu.ActiveStartTime, menu.ActiveEndTime, today, currentDayCode, currentTime))
                        .OrderBy(menu => menu.Priority)
                        .ThenBy(menu => menu.Name)
                        .Take(3)
                        .Select(menu => $"{menu.Name} | {menu.ServiceMode} | P{menu.Priority}")
                        .ToList();

                    // Live menus are grouped by service mode, case-insensitively. A null mode
                    // becomes an empty key and is then excluded. Any mode held by two or more live
                    // menus is a conflict. For example, two live "Dining" menus and one live
                    // "Takeaway" give one conflict, "Dining".
                    var liveConflictModes = group
                        .Where(menu => IsMenuLiveNow(menu.IsActive, menu.ActiveFrom, menu.ActiveTo, menu.ActiveDaysCsv, menu.ActiveStartTime, menu.ActiveEndTime, today, currentDayCode, currentTime))
                        .GroupBy(menu => menu.ServiceMode ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .Where(conflictGroup => !string.IsNullOrWhiteSpace(conflictGroup.Key) && conflictGroup.Count() > 1)
                        .Select(conflictGroup => conflictGroup.Key)
                        .OrderBy(mode => mode)
                        .ToList();

                    // Modes are joined with ", " and previews with " || ". Outlets with no menu
                    // rows never get an entry in this dictionary and fall back to ZeroMenuHealth
                    // where it is read.
                    return new OutletMenuHealthSnapshot
                    {
                        LiveMenuCount = liveServiceModes.Count,
                        ServiceModesCsv = string.Join(", ", serviceModes),
                        LiveServiceModesCsv = string.Join(", ", liveServiceModes),
                        MenuPreviewCsv = string.Join(" || ", menuPreview),
                        LiveMenuPreviewCsv = string.Join(" || ", liveMenuPreview),
                        LiveConflictCount = liveConflictModes.Count,
                        LiveConflictModesCsv = string.Join(", ", liveConflictModes)
                    };
                });

        // Every device registered to the tenant, with or without an outlet. The list is used both
        // for the hall-map check and for the device list in the result.
        var devices = await _db.DeviceRegistrations
            .AsNoTracking()
            .Where(x => x.TenantId == tenantId)
            .ToListAsync(ct);

        // The outlets passed in carry the service-mode fields from menu health.
        var hallMapDebugEnabled = IsHallMapDebugEnabled(devices, tenantId, outlets.Select(o =>
        {
            // An outlet without menu assignments has no health entry and uses ZeroMenuHealth.
            var modeHealth = outletMenuHealth.TryGetValue(o.Id, out var found) ? found : ZeroMenuHealth;
            // Only the two service-mode CSVs are copied, because IsHallMapDebugEnabled reads no
            // other menu-health field. The `with` expression leaves `outlets` itself unchanged.
            return o with { ServiceModesCsv = modeHealth.ServiceModesCsv, LiveServiceModesCsv = modeHealth.LiveServiceModesCsv };
        }).ToList());

        // Assembles the result. The breakdown filters the all-time payment rows in memory to
        // BusinessDate between `start` and `end`, both inclusive, then groups them by method and
        // orders by total, largest first. Each device is flagged tenant-level when it has no
        // outlet. Its outlet name comes from the outlet list, or reads "Outlet 12" when the outlet
        // is not in that list, such as a deleted one.
        return new OwnerTenantDetailDto
        {
            TenantId = tenant.Id,
            AccountCode = tenant.AccountCode,
            Name = tenant.Name,
            Email = tenant.Email,
            Phone = tenant.Phone,
            Address = tenant.Address,
            LogoUrl = tenant.LogoUrl,
            TimeZone = tenant.TimeZone,
            DefaultLanguage = tenant.DefaultLanguage,
            IsActive = tenant.IsActive,
            Subscription = tenant.Subscription is null ? null :
                new TenantSubscriptionSummaryDto(tenant.Subscription.PlanName, tenant.Subscription.ExpiryAt, tenant.Subscription.Status.ToString()),
            TotalNetRevenue = totalNetRevenue,
            TotalPaymentReceived = totalReceived,
            Outlets = outlets.Select(o =>
            {
                // Same fallback as above: outlets without menu rows report ZeroMenuHealth values.
                var menuHealth = outletMenuHealth.TryGetValue(o.Id, out var health)
                    ? health
                    : ZeroMenuHealth;
                // Each returned outlet is a copy carrying all seven menu-health fields.
                return o with
                {
                    LiveMenuCount = menuHealth.LiveMenuCount,
                    ServiceModesCsv = menuHealth.ServiceModesCsv,
                    LiveServiceModesCsv = menuHealth.LiveServiceModesCsv,
                    MenuPreviewCsv = menuHealth.MenuPreviewCsv,
                    LiveMenuPreviewCsv = menuHealth.LiveMenuPreviewCsv,
                    LiveConflictCount = menuHealth.LiveConflictCount,
                    LiveConflictModesCsv = menuHealth.LiveConflictModesCsv
                };
            })
                .ToList(),
            PaymentBreakdown = paymentBreakdown
                .Where(x => x.BusinessDate >= start && x.BusinessDate <= end)
                .GroupBy(x => x.PaymentMethod)
                .Select(g => new OwnerPaymentBreakdownDto(
                    g.Key,
                    g.Sum(x => x.Amount),
                    g.Select(x => x.Amount).DefaultIfEmpty(0m).Average()))
                .OrderByDescending(x => x.Amount)
                .ToList(),
            Devices = devices.Select(d => new OwnerTenantDeviceDto(
                d.Id,
                d.DeviceId,
                d.DeviceName,
                LegacyOwnerAdminDeviceType.Normalize(d.DeviceType),
                d.OutletId,
                d.TenantId == tenantId && d.OutletId is null,
                d.IsActive,
                d.LastSeenAt,
                d.LastReportedAppVersion,
                d.LastReportedDbVersion,
                d.LastReportedDeviceType,
                d.LastReportedOsVersion,
                d.LastReportedSyncCursor,
                d.LastPendingOperations,
                d.LastPendingEvents,
                d.LastPendingSales,
                d.LastPendingRefunds,
                d.LastPendingRegisterActions,
                d.LastPendingAuditLogs,
                d.OutletId.HasValue ? outlets.FirstOrDefault(x => x.Id == d.OutletId.Value)?.Name ?? $"Outlet {d.OutletId.Value}" : null))
                .ToList(),
            HallMapDebugEnabled = hallMapDebugEnabled
        };
    }

    /// <summary>
    /// Fleet rollup for the Platform Admin Dashboard, one row per tenant.
    /// Tenants without a row are skipped.
    /// </summary>
    public async Task<IReadOnlyList<POS.Shared.Dtos.PlatformFleetHubDto>> GetPlatformFleetHubAsync(CancellationToken ct = default)
    {
        // Unlike the dashboard, every tenant is included here, active or not, ordered by name.
        var tenantIds = await _db.Tenants
            .AsNoTracking()
            .OrderBy(t => t.Name)
            .Select(t => t.Id)
            .ToListAsync(ct);

        // The list capacity is the tenant count. Tenants without a row leave part of it unused.
        var results = new List<POS.Shared.Dtos.PlatformFleetHubDto>(tenantIds.Count);
        foreach (var id in tenantIds)
        {
            // One awaited service call per tenant, each with the same fixed argument 7, so the
            // rollup's cost grows with the total tenant count.
            var row = await _opsDashboardService.GetPlatformFleetHubRowAsync(id, 7, ct);
            // A null row means the service had nothing for that tenant. It is skipped, not
            // replaced by a placeholder.
            if (row is not null)
            {
                results.Add(row);
            }
        }

        // The rows stay in tenant-name order.
        return results;
    }

    /// <summary>
    /// Builds the welcome texts from the "Welcome" AppSettings group, using the SettingKeys
    /// defaults for any key that is missing or blank. Keys are matched case-insensitively, so two
    /// stored rows whose keys differ only in case make ToDictionaryAsync throw.
    /// </summary>
    private async Task<WelcomeExperienceDto> GetWelcomeExperienceAsync(CancellationToken ct)
    {
        var settings = await _db.AppSettings
            .AsNoTracking()
            .Where(x => x.Group == "Welcome")
            .ToDictionaryAsync(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase, ct);

        // A stored value counts only if it is not whitespace. A title saved as "  " falls back to
        // the default. The `!` assumes GetDefaultValue has a value for each of the five keys.
        var title = settings.TryGetValue(SettingKeys.Welcome.Title, out var storedTitle) && !string.IsNullOrWhiteSpace(storedTitle)
            ? storedTitle
            : SettingKeys.Welcome.GetDefaultValue(SettingKeys.Welcome.Title)!;
        // Subtitle follows the same stored-or-default rule as the title.
        var subtitle = settings.TryGetValue(SettingKeys.Welcome.Subtitle, out var storedSubtitle) && !string.IsNullOrWhiteSpace(storedSubtitle)
            ? storedSubtitle
            : SettingKeys.Welcome.GetDefaultValue(SettingKeys.Welcome.Subtitle)!;
        // Owner email follows the same stored-or-default rule as the title.
        var ownerEmail = settings.TryGetValue(SettingKeys.Welcome.OwnerEmail, out var storedOwnerEmail) && !string.IsNullOrWhiteSpace(storedOwnerEmail)
            ? storedOwnerEmail
            : SettingKeys.Welcome.GetDefaultValue(SettingKeys.Welcome.OwnerEmail)!;
        // Phone follows the same stored-or-default rule as the title.
        var phone = settings.TryGetValue(SettingKeys.Welcome.Phone, out var storedPhone) && !string.IsNullOrWhiteSpace(storedPhone)
            ? storedPhone
            : SettingKeys.Welcome.GetDefaultValue(SettingKeys.Welcome.Phone)!;
        // Website follows the same stored-or-default rule as the title.
        var website = settings.TryGetValue(SettingKeys.Welcome.Website, out var storedWebsite) && !string.IsNullOrWhiteSpace(storedWebsite)
            ? storedWebsite
            : SettingKeys.Welcome.GetDefaultValue(SettingKeys.Welcome.Website)!;

        // The five values are passed in this order: title, subtitle, owner email, phone, website.
        return new WelcomeExperienceDto(title, subtitle, ownerEmail, phone, website);
    }

    /// <summary>
    /// Wraps `_opsDashboardService.GetTenantSummaryAsync` for one tenant and date range and copies
    /// its result into OwnerTenantSummaryDto. It returns null when the service has no summary.
    /// </summary>
    private async Task<OwnerTenantSummaryDto?> BuildTenantSummaryAsync(
        int tenantId,
        DateTime fromDate,
        DateTime toDate,
        bool includeLegacyHealthFeed = false,
        CancellationToken ct = default)
    {
        // Dates are passed through unchanged. Callers such as GetDashboardAsync have already cut
        // them to whole days and ordered them.
        var result = await _opsDashboardService.GetTenantSummaryAsync(
            tenantId,
            fromDate,
            toDate,
            includeLegacyHealthFeed: includeLegacyHealthFeed,
            ct: ct);

        // A null service result becomes null here. Otherwise the mapping copies fields one to one,
        // with a few exceptions. DispatchNoteCount is the sum of dispatch and receive note counts,
        // for example 4 + 3 gives 7. Each device's AppName is resolved through
        // DeviceAppNameHeuristics from its name, type and last-seen data. A null Pulse,
        // LastActivity, ActivityMetrics, Features, Payment or PaymentSetup stays null.
        if (result is null)
        {
            // Null means the tenant gets no summary. GetDashboardAsync drops such tenants.
            return null;
        }

        // Re-map into the legacy DTO shape this repository's callers already
        // depend on. Kept as a thin adapter so the typed service can be swapped
        // in without touching the owner-dashboard UI contract.
        return new OwnerTenantSummaryDto
        {
            TenantId = result.TenantId,
            AccountCode = result.AccountCode,
            Name = result.Name,
            Email = result.Email,
            IsActive = result.IsActive,
            SubscriptionPlan = result.SubscriptionPlan,
            OutletCount = result.OutletCount,
            OnlineOutlets = result.OnlineOutlets,
            OfflineOutlets = result.OfflineOutlets,
            TotalNetRevenue = result.TotalNetRevenue,
            TotalPaymentReceived = result.TotalPaymentReceived,
            StockRecordCount = result.StockRecordCount,
            LowStockCount = result.LowStockCount,
            TotalStockQuantity = result.TotalStockQuantity,
            DispatchNoteCount = result.DispatchNoteCount + result.ReceiveNoteCount,
            TotalInvoiceCount = result.TotalInvoiceCount,
            RecentPayments = result.RecentPayments
                .Select(p => new OwnerPaymentSummaryDto
                {
                    Id = p.Id,
                    Reference = p.Reference,
                    Method = p.Method,
                    Amount = p.Amount,
                    InvoiceId = p.InvoiceId,
                    InvoiceNumber = p.InvoiceNumber,
                    PaidAt = p.PaidAt
                })
                .ToList(),
            Devices = result.Devices
                .Select(d => new OwnerDeviceSummaryDto
                {
                    Id = d.Id,
                    DeviceId = d.DeviceId,
                    DeviceType = d.DeviceType,
                    ScopeType = d.ScopeType,
                    AppName = DeviceAppNameHeuristics.ResolveDisplayAppName(
                        d.AppName,
                        d.DeviceId,
                        d.DeviceName,
                        d.DeviceType,
                        d.LastReportedDeviceType,
                        d.LastSeenAt),
                    AppVersion = d.AppVersion,
                    DatabaseVersion = d.DatabaseVersion,
                    DeviceName = d.DeviceName,
                    LastSeenAt = d.LastSeenAt,
                    IsActive = d.IsActive
                })
                .ToList(),
            Health = new OwnerSyncHealthDto
            {
                IndexedProductCount = result.Health.IndexedProductCount,
                IndexedInvoiceCount = result.Health.IndexedInvoiceCount,
                IndexedCustomerCount = result.Health.IndexedCustomerCount,
                IndexedOpenOrderCount = result.Health.IndexedOpenOrderCount,
                LegacyProductCount = result.Health.LegacyProductCount,
                LegacyInvoiceCount = result.Health.LegacyInvoiceCount,
                LegacyCustomerCount = result.Health.LegacyCustomerCount,
                LegacyOpenOrderCount = result.Health.LegacyOpenOrderCount,
                LegacyCustomerOutboxCount = result.Health.LegacyCustomerOutboxCount,
                LegacyOrderOutboxCount = result.Health.LegacyOrderOutboxCount,
                LegacySyncStatus = result.Health.LegacySyncStatus,
                LegacyLastSeenAt = result.Health.LegacyLastSeenAt
            },
            Pulse = result.Pulse is null
                ? null
                : new Shared.Dtos.OwnerTenantPulseDto
                {
                    IsAvailable = result.Pulse.IsAvailable,
                    UnavailableReason = result.Pulse.UnavailableReason,
                    ProceedSellRedeem = result.Pulse.ProceedSellRedeem,
                    ProceedEarnLoyaltyPoints = result.Pulse.ProceedEarnLoyaltyPoints,
                    ProceedCollectVouchers = result.Pulse.ProceedCollectVouchers,
                    ProceedRedeemVouchers = result.Pulse.ProceedRedeemVouchers,
                    ProceedKot = result.Pulse.ProceedKot,
                    ProceedBot = result.Pulse.ProceedBot,
                    ProceedNotifications = result.Pulse.ProceedNotifications,
                    POSVersion = result.Pulse.PosVersion,
                    SystemVersion = result.Pulse.SystemVersion,
                    VersionSpreadLatest = result.Pulse.VersionSpreadLatest,
                    VersionSpreadBehind = result.Pulse.VersionSpreadBehind,
                    TotalInvoicesSpan = result.Pulse.TotalInvoicesSpan,
                    ReceiptPrinterConnected = result.Pulse.ReceiptPrinterConnected,
                    ReceiptPrinterIp = result.Pulse.ReceiptPrinterIp,
                    LabelPrinterConnected = result.Pulse.LabelPrinterConnected,
                    LabelPrinterIp = result.Pulse.LabelPrinterIp,
                    KdsForNewOrders = result.Pulse.KdsForNewOrders,
                    KdsPerCategoryRoutingEnabled = result.Pulse.KdsPerCategoryRoutingEnabled,
                    KdsAvailableNow = result.Pulse.KdsAvailableNow,
                    KitchenNotifierSignalingProvider = result.Pulse.KitchenNotifierSignalingProvider,
                    KitchenNotifierWsStatus = result.Pulse.KitchenNotifierWsStatus,
                    KitchenNotifierExpectedWsStatus = result.Pulse.KitchenNotifierExpectedWsStatus,
                    KitchenNotifierWsTunableLive = result.Pulse.KitchenNotifierWsTunableLive,
                    KitchenNotifierFirebaseStatus = result.Pulse.KitchenNotifierFirebaseStatus,
                    KitchenNotifierExpectedFirebaseStatus = result.Pulse.KitchenNotifierExpectedFirebaseStatus,
                    LastMenuServed = result.Pulse.LastMenuServed,
                    HallMapUsageCount = result.Pulse.HallMapUsageCount,
                    HallMapUsageFromDate = result.Pulse.HallMapUsageFromDate,
                    HallMapUsageToDate = result.Pulse.HallMapUsageToDate,
                    HallMapUsageLabel = result.Pulse.HallMapUsageLabel,
                    HallMapSeatedTableCount = result.Pulse.HallMapSeatedTableCount,
                    HallMapVacantTableCount = result.Pulse.HallMapVacantTableCount,
                    HallMapHintMode = result.Pulse.HallMapHintMode,
                    DeviceOpenedHallMapCount = result.Pulse.DeviceOpenedHallMapCount,
                    DeviceSeatedTableCount = result.Pulse.DeviceSeatedTableCount,
                    DeviceOccupiedTableCount = result.Pulse.DeviceOccupiedTableCount,
                    DeviceHallMapHintMode = result.Pulse.DeviceHallMapHintMode,
                    TotalConnectedDevices = result.Pulse.TotalConnectedDevices,
                    DeviceCountStatus = result.Pulse.DeviceCountStatus,
                    Heartbeat99Percent = result.Pulse.Heartbeat99Percent,
                    PlannedDevicesToday = result.Pulse.PlannedDevicesToday,
                    NoActivity24H = result.Pulse.NoActivity24H,
                    LastActivity = result.Pulse.LastActivity is null ? null : new OwnerTenantPulseLastActivityDto
                    {
                        Phone = result.Pulse.LastActivity.Phone,
                        Email = result.Pulse.LastActivity.Email,
                        InvoiceNumber = result.Pulse.LastActivity.InvoiceNumber,
                        InvoiceTotalPkr = result.Pulse.LastActivity.InvoiceTotalPkr,
                        InvoiceTotalLabel = result.Pulse.LastActivity.InvoiceTotalLabel,
                        InvoiceCreatedAt = result.Pulse.LastActivity.InvoiceCreatedAt,
                        InvoiceTransactionTime = result.Pulse.LastActivity.InvoiceTransactionTime,
                        InvoiceTransactionTimeLabel = result.Pulse.LastActivity.InvoiceTransactionTimeLabel,
                        InvoiceUpdateTime = result.Pulse.LastActivity.InvoiceUpdateTime,
                        OrderTransactionTime = result.Pulse.LastActivity.OrderTransactionTime,
                        OrderUpdateTime = result.Pulse.LastActivity.OrderUpdateTime,
                        OrderNumber = result.Pulse.LastActivity.OrderNumber,
                        OrderTotalPkr = result.Pulse.LastActivity.OrderTotalPkr,
                        OrderTotalLabel = result.Pulse.LastActivity.OrderTotalLabel,
                        OrderCreatedAt = result.Pulse.LastActivity.OrderCreatedAt,
                        DispatchNoteId = result.Pulse.LastActivity.DispatchNoteId,
                        DispatchNoteNumber = result.Pulse.LastActivity.DispatchNoteNumber,
                        DispatchNoteTransactionTime = result.Pulse.LastActivity.DispatchNoteTransactionTime,
                        DispatchNoteUpdateTime = result.Pulse.LastActivity.DispatchNoteUpdateTime,
                        DispatchNoteCreatedAt = result.Pulse.LastActivity.DispatchNoteCreatedAt,
                        ReceiveNoteNumber = result.Pulse.LastActivity.ReceiveNoteNumber,
                        ReceiveNoteTransactionTime = result.Pulse.LastActivity.ReceiveNoteTransactionTime,
                        ReceiveNoteUpdateTime = result.Pulse.LastActivity.ReceiveNoteUpdateTime,
                        ReceiveNoteCreatedAt = result.Pulse.LastActivity.ReceiveNoteCreatedAt,
                        DeviceScanNumber = result.Pulse.LastActivity.DeviceScanNumber,
                        DeviceScanTransactionTime = result.Pulse.LastActivity.DeviceScanTransactionTime,
                        DeviceScanUpdateTime = result.Pulse.LastActivity.DeviceScanUpdateTime,
                        DeviceScanCreatedAt = result.Pulse.LastActivity.DeviceScanCreatedAt
                    },
                    ActivityMetrics = result.Pulse.ActivityMetrics is null ? null : new OwnerTenantPulseActivityMetricsDto
                    {
                        ProceedSellRedeemActivityCount = result.Pulse.ActivityMetrics.ProceedSellRedeemActivityCount,
                        ProceedEarnLoyaltyPointsActivityCount = result.Pulse.ActivityMetrics.ProceedEarnLoyaltyPointsActivityCount,
                        ProceedCollectVouchersActivityCount = result.Pulse.ActivityMetrics.ProceedCollectVouchersActivityCount,
                        ProceedRedeemVouchersActivityCount = result.Pulse.ActivityMetrics.ProceedRedeemVouchersActivityCount,
                        ProceedKotActivityCount = result.Pulse.ActivityMetrics.ProceedKotActivityCount,
                        ProceedBotActivityCount = result.Pulse.ActivityMetrics.ProceedBotActivityCount,
                        ProceedNotificationsActivityCount = result.Pulse.ActivityMetrics.ProceedNotificationsActivityCount,
                        ReceiptPrinterActivityCount = result.Pulse.ActivityMetrics.ReceiptPrinterActivityCount,
                        LabelPrinterActivityCount = result.Pulse.ActivityMetrics.LabelPrinterActivityCount,
                        PosVersionActivityCount = result.Pulse.ActivityMetrics.PosVersionActivityCount,
                        SystemVersionActivityCount = result.Pulse.ActivityMetrics.SystemVersionActivityCount,
                        VersionSpreadLatestActivityCount = result.Pulse.ActivityMetrics.VersionSpreadLatestActivityCount,
                        VersionSpreadBehindActivityCount = result.Pulse.ActivityMetrics.VersionSpreadBehindActivityCount,
                        TotalInvoicesSpanActivityCount = result.Pulse.ActivityMetrics.TotalInvoicesSpanActivityCount,
                        KdsActivityCount = result.Pulse.ActivityMetrics.KdsActivityCount,
                        KitchenNotifierActivityCount = result.Pulse.ActivityMetrics.KitchenNotifierActivityCount,
                        LastMenuServedActivityCount = result.Pulse.ActivityMetrics.LastMenuServedActivityCount,
                        HallMapActivityCount = result.Pulse.ActivityMetrics.HallMapActivityCount,
                        RestaurantTablesActivityCount = result.Pulse.ActivityMetrics.RestaurantTablesActivityCount,
                        RestaurantTablesDetail = result.Pulse.ActivityMetrics.RestaurantTablesDetail,
                        Heartbeat99ActivityCount = result.Pulse.ActivityMetrics.Heartbeat99ActivityCount,
                        PlannedDevicesTodayActivityCount = result.Pulse.ActivityMetrics.PlannedDevicesTodayActivityCount,
                        NoActivity24HActivityCount = result.Pulse.ActivityMetrics.NoActivity24HActivityCount,
                        UserPingActivityCount = result.Pulse.ActivityMetrics.UserPingActivityCount
                    }
                },
            Features = result.Features is null
                ? null
                : new OwnerTenantFeaturesDto
                {
                    OpenKitchenDisplay = result.Features.OpenKitchenDisplay,
                    ServeMenu = result.Features.ServeMenu,
                    OpenHallMap = result.Features.OpenHallMap,
                    KdsRouting = result.Features.KdsRouting
                },
            Payment = result.Payment is null
                ? null
                : new OwnerPaymentGatewayDto
                {
                    IsConfigured = result.Payment.IsConfigured,
                    IsFallback = result.Payment.IsFallback,
                    IsEnabled = result.Payment.IsEnabled,
                    ProductCode = result.Payment.ProductCode,
                    StatusSummary = result.Payment.StatusSummary,
                    ActiveLink = result.Payment.ActiveLink,
                    LicenseStatusDisplay = result.Payment.LicenseStatusDisplay,
                    SubscriptionStatusDisplay = result.Payment.SubscriptionStatusDisplay,
                    ExpiryAtDisplay = result.Payment.ExpiryAtDisplay,
                    ValidityDaysDisplay = result.Payment.ValidityDaysDisplay,
                    ActivationStateDisplay = result.Payment.ActivationStateDisplay,
                    PlanStatus = result.Payment.PlanStatus,
                    RenewalDueDisplay = result.Payment.RenewalDueDisplay,
                    LastReceiptDisplay = result.Payment.LastReceiptDisplay,
                    LastPaymentAmountDisplay = result.Payment.LastPaymentAmountDisplay,
                    UpcomingAmountDisplay = result.Payment.UpcomingAmountDisplay,
                    BillingEmailDisplay = result.Payment.BillingEmailDisplay,
                    ConfigurationWarning = result.Payment.ConfigurationWarning
                },
            PaymentSetup = result.PaymentSetup is null
                ? null
                : new PaymentSetupDto
                {
                    ConfiguredJson = result.PaymentSetup.ConfiguredJson,
                    WelcomeTitle = result.PaymentSetup.WelcomeTitle,
                    WelcomeSubtitle = result.PaymentSetup.WelcomeSubtitle,
                    OwnerSupportEmail = result.PaymentSetup.OwnerSupportEmail,
                    OwnerPhone = result.PaymentSetup.OwnerPhone,
                    OwnerWebsite = result.PaymentSetup.OwnerWebsite,
                    OutletName = result.PaymentSetup.OutletName,
                    TenantName = result.PaymentSetup.TenantName,
                    OutletScopeLabel = result.PaymentSetup.OutletScopeLabel,
                    PaymentPolicyJson = result.PaymentSetup.PaymentPolicyJson
                }
        };
    }

    /// <summary>
    /// HallMapDebug effective state. Returns false (off) when a device that
    /// declares a restaurant profile and carries a dining-style device id
    /// belongs to an outlet — or, without an outlet, to a tenant — whose
    /// service modes include Dining. Otherwise returns true.
    /// </summary>
    private static bool IsHallMapDebugEnabled(
        IReadOnlyList<Shared.Entities.DeviceRegistration> devices,
        int tenantId,
        IReadOnlyList<OutletDto> outlets)
    {
        // Service modes across all of the tenant's outlets, used for devices
        // that are not bound to an outlet.
        var tenantFallbackModes = outlets
            .SelectMany(outlet => (outlet.ServiceModesCsv ?? outlet.LiveServiceModesCsv ?? string.Empty)
                .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

        // Devices are checked in order, and the first one that meets every condition turns the
        // flag off at once.
        foreach (var device in devices)
        {
            // Devices of this tenant that have no outlet are skipped and never affect the result.
            bool isOutletTenantRow = device.TenantId == tenantId && device.OutletId is null;
            if (isOutletTenantRow) continue;

            // Restaurant declaration: either the reported device type names a
            // restaurant/KDS app, or one of the device's JSON blobs declares a
            // dining profile.
            bool restaurantDeclaredViaType =
                (device.LastReportedDeviceType ?? string.Empty).IndexOf("restaurant", StringComparison.OrdinalIgnoreCase) >= 0
                || (device.LastReportedDeviceType ?? string.Empty).IndexOf("kds", StringComparison.OrdinalIgnoreCase) >= 0;

            // A profile declaration counts only for a device whose license is not active and whose
            // tenant is this one or 0. For such a device, any of its three JSON blobs may declare
            // the dining profile.
            bool restaurantDeclaredViaProfile = !device.IsLicenseActive
                && (device.TenantId == tenantId || device.TenantId == 0)
                && (
                    JsonIndicatesRestaurantProfile(device.BaseMenuJson) ||
                    JsonIndicatesRestaurantProfile(device.OperationJson) ||
                    JsonIndicatesRestaurantProfile(device.EffectiveMenuJson));

            // A device that declares a restaurant neither by type nor by profile cannot disable
            // the flag.
            if (!restaurantDeclaredViaType && !restaurantDeclaredViaProfile) continue;

            // A null device id becomes empty and matches none of the markers.
            var id = device.DeviceId ?? string.Empty;
            // Each marker is a case-insensitive substring test, so an id like "store1-kds-02"
            // matches through "KDS".
            bool idLooksRestaurant = id.Contains("RESTAURANT", StringComparison.OrdinalIgnoreCase)
                || id.Contains("DISPLAY", StringComparison.OrdinalIgnoreCase)
                || id.Contains("KDS", StringComparison.OrdinalIgnoreCase)
                || id.Contains("-SERVE", StringComparison.OrdinalIgnoreCase)
                || id.Contains("-POS-", StringComparison.OrdinalIgnoreCase)
                || id.Contains("CUSTOMER-DISPLAY", StringComparison.OrdinalIgnoreCase);
            // The device id must also contain one of the markers. A declared restaurant device
            // with a plain id is ignored.
            if (!idLooksRestaurant) continue;

            // The outlet's ServiceModesCsv is used first. Its LiveServiceModesCsv is used only
            // when the first is null, so an empty string is used as is. A device whose outlet is
            // not in the list, or which has no outlet, gets null here.
            var csv = device.OutletId is int targetOutletId
                ? outlets.FirstOrDefault(o => o.Id == targetOutletId)?.ServiceModesCsv
                  ?? outlets.FirstOrDefault(o => o.Id == targetOutletId)?.LiveServiceModesCsv
                : null;

            // Entries may be separated by comma, semicolon or pipe and are trimmed, so "Dining;
            // Takeaway" gives "Dining" and "Takeaway".
            var modes = (csv ?? string.Empty)
                .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Each entry must equal ServiceModeNames.Dining as a whole, ignoring case. A longer
            // entry that only contains it does not match.
            if (modes.Any(value => string.Equals(value, ServiceModeNames.Dining, StringComparison.OrdinalIgnoreCase)))
            {
                // One matching device is enough to turn the flag off for the whole tenant.
                return false;
            }

            // No resolved outlet for this device — fall back to the tenant's
            // configured modes.
            if (device.OutletId is null &&
                tenantFallbackModes.Any(value => string.Equals(value, ServiceModeNames.Dining, StringComparison.OrdinalIgnoreCase)))
            {
                // Same result for a device without an outlet when any of the tenant's outlets
                // lists Dining.
                return false;
            }
        }

        // Reached when no device met every condition, including when the tenant has no devices.
        return true;
    }

    /// <summary>
    /// Returns true when a device JSON blob declares a dining profile.
    /// Malformed JSON, an empty string or null returns false.
    /// </summary>
    private static bool JsonIndicatesRestaurantProfile(string? json)
    {
        // Null, empty or whitespace input returns false without parsing.
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            // The `using` disposes the JsonDocument, which releases its buffers when this method
            // returns.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only an object root is searched. A top-level array or scalar gives false even if it
            // holds matching objects.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return false;

            // Each check searches the whole tree through JsonPropertyContains, and any single hit
            // returns true. The order of checks does not change the result. An ActivityName
            // containing "DISPLAY_RESTAURANT_TABLES" counts.
            if (JsonPropertyContains(root, "ActivityName", profile => !string.IsNullOrWhiteSpace(profile) &&
                profile.Contains("DISPLAY_RESTAURANT_TABLES", StringComparison.OrdinalIgnoreCase))) return true;
            // "HallMap=true" anywhere in a ServiceModeFlags string counts, ignoring case, so
            // "Takeaway=false;hallmap=TRUE" matches.
            if (JsonPropertyContains(root, "ServiceModeFlags", profile => !string.IsNullOrWhiteSpace(profile) &&
                profile.Contains("HallMap=true", StringComparison.OrdinalIgnoreCase))) return true;
            // Exact ServiceType values are compared ignoring case, so
            // {"cfg":{"ServiceType":"dine"}} returns true through the nested object.
            if (JsonPropertyContains(root, "ServiceType", profile => string.Equals(profile, "DINE", StringComparison.OrdinalIgnoreCase))) return true;
            if (JsonPropertyContains(root, "ServiceType", profile => string.Equals(profile, "DINING", StringComparison.OrdinalIgnoreCase))) return true;
            // Unlike the checks before and after it, this one is a substring test, so any
            // ServiceType containing "TABLE", such as "TABLE_SERVICE", counts.
            if (JsonPropertyContains(root, "ServiceType", profile => !string.IsNullOrWhiteSpace(profile) &&
                profile.Contains("TABLE", StringComparison.OrdinalIgnoreCase))) return true;
            // Exact, case-insensitive match on this one ServiceType value.
            if (JsonPropertyContains(root, "ServiceType", profile => string.Equals(profile, "COFFEE_SHOP", StringComparison.OrdinalIgnoreCase))) return true;
            // Exact, case-insensitive match on this one ServiceType value.
            if (JsonPropertyContains(root, "ServiceType", profile => string.Equals(profile, "FINE_DINING", StringComparison.OrdinalIgnoreCase))) return true;

            // A valid object with none of these properties or values means no dining profile.
            return false;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is treated as no dining profile.
            return false;
        }
    }

    /// <summary>
    /// Searches objects and arrays recursively and returns true as soon as a
    /// string property named <paramref name="key"/> satisfies
    /// <paramref name="predicate"/>.
    /// </summary>
    private static bool JsonPropertyContains(System.Text.Json.JsonElement root, string key, Func<string, bool> predicate)
    {
        // For an object, the direct property is tested first and child objects and arrays second,
        // so a match near the top returns without descending.
        if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Only a string value is tested. {"ServiceType": 5} or {"ServiceType": null} does not
            // match and does not throw.
            if (root.TryGetProperty(key, out var nested) &&
                nested.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var value = nested.GetString();
                // `?? string.Empty` guarantees the predicate never receives null.
                if (predicate(value ?? string.Empty)) return true;
            }

            // Only object and array children are searched further. Scalars cannot hold the
            // property, so they are skipped.
            foreach (var entry in root.EnumerateObject())
            {
                if (entry.Value.ValueKind == System.Text.Json.JsonValueKind.Object ||
                    entry.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Recursion stops as soon as a nested match is found. Sibling properties after
                    // it are not visited.
                    if (JsonPropertyContains(entry.Value, key, predicate)) return true;
                }
            }
        }
        else if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Array items are searched in order. Scalar items such as 3 or "x" are skipped.
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind == System.Text.Json.JsonValueKind.Object ||
                    item.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Nested arrays are handled by the same recursion, so
                    // [[{"ServiceType":"DINE"}]] is found.
                    if (JsonPropertyContains(item, key, predicate)) return true;
                }
            }
        }

        // Reached for scalar roots and for trees with no match.
        return false;
    }

    /// <summary>
    /// Returns one page of tenants, optionally filtered, together with each tenant's outlet count,
    /// device count, pulse, payment gateway status and latest active payment link. The extra data
    /// is loaded with one batched query per kind for the whole page, not one query per tenant.
    /// </summary>
    public async Task<PagedResult<OwnerTenantListItemDto>> GetTenantsAsync(string? search, int page, int pageSize, CancellationToken ct = default)
    {
        // Query composition begins with the unfiltered, untracked tenant set.
        var query = _db.Tenants.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search term is trimmed and matched as a substring of either Name or Email.
            var term = search.Trim();
            query = query.Where(x => x.Name.Contains(term) || x.Email.Contains(term));
        }

        // The total counts the whole filtered set before paging, so pagers can compute page
        // counts.
        var total = await query.CountAsync(ct);
        // Page and size are raised to at least 1 for the offset. Page 3 with size 20 skips 40.
        // Page 0 or -2 skips 0.
        var skip = (Math.Max(page, 1) - 1) * Math.Max(pageSize, 1);
        // The projection keeps the Subscription navigation, so the plan name, status and payment
        // flag are available without another query.
        var baseItems = await query
            .OrderBy(x => x.Name)
            .Skip(skip)
            .Take(pageSize)
            .Select(x => new
            {
                x.Id,
                x.Name,
                x.Email,
                x.IsActive,
                x.Subscription
            })
            .ToListAsync(ct);

        // The ids of just this page's tenants scope the three count and link lookups.
        var tenantIds = baseItems.Select(x => x.Id).ToList();
        // Each lookup is skipped when the page is empty, which avoids a `Contains` over an empty
        // list.
        var tenantPulses = tenantIds.Count == 0
            ? new Dictionary<int, Shared.Dtos.OwnerTenantPulseDto>()
            : await _pulseReader.GetTenantPulsesAsync(tenantIds, ct);
        // Only non-deleted outlets are counted. A tenant with none has no entry and shows 0 below.
        var outletCounts = tenantIds.Count == 0
            ? new Dictionary<int, int>()
            : await _db.Outlets.AsNoTracking()
                .Where(x => tenantIds.Contains(x.TenantId) && !x.IsDeleted)
                .GroupBy(x => x.TenantId)
                .Select(g => new { TenantId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.TenantId, x => x.Count, ct);
        // Every registration of the tenant is counted, active or not.
        var deviceCounts = tenantIds.Count == 0
            ? new Dictionary<int, int>()
            : await _db.DeviceRegistrations.AsNoTracking()
                .Where(x => tenantIds.Contains(x.TenantId))
                .GroupBy(x => x.TenantId)
                .Select(g => new { TenantId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.TenantId, x => x.Count, ct);

        // Links qualify if active and either without expiry or expiring after now. Newest first,
        // so FirstOrDefault below picks each tenant's most recent link.
        var paymentLinks = tenantIds.Count == 0
            ? []
            : await _db.PaymentLinks.AsNoTracking()
                .Where(l => tenantIds.Contains(l.TenantId)
                    && l.Status == PaymentLinkStatus.Active
                    && (l.ExpiresAt == null || l.ExpiresAt > DateTime.UtcNow))
                .OrderByDescending(l => l.CreatedAt)
                .Select(l => new { l.TenantId, l.UrlToken, l.CreatedAt })
                .ToListAsync(ct);

        var items = new List<OwnerTenantListItemDto>(baseItems.Count);
        foreach (var x in baseItems)
        {
            var subscriptionStatus = x.Subscription?.Status;
            // Suspended, Cancelled, Trial, Pending and Expired show as non-payable. Any other
            // status shows "Payable", and so does a tenant with no subscription, because the null
            // status matches none of the listed values.
            var gatewayStatus = subscriptionStatus is SubscriptionStatus.Suspended or SubscriptionStatus.Cancelled or SubscriptionStatus.Trial or SubscriptionStatus.Pending or SubscriptionStatus.Expired
                ? "Non-Payable (Trial/Inactive)"
                : "Payable";

            // Picks the newest qualifying link for this tenant, or null when none exists.
            var pendingLink = paymentLinks.FirstOrDefault(l => l.TenantId == x.Id);
            // A tenant without a subscription counts as payment disabled, so its link token stays
            // hidden even when a link exists.
            var isPaymentEnabled = x.Subscription?.IsPaymentEnabled ?? false;

            // The three lookups are read with TryGetValue. Missing counts become 0 and a missing
            // pulse stays null.
            items.Add(new OwnerTenantListItemDto
            {
                TenantId = x.Id,
                Name = x.Name,
                Email = x.Email,
                IsActive = x.IsActive,
                SubscriptionPlan = x.Subscription?.PlanName,
                SubscriptionStatus = subscriptionStatus?.ToString(),
                OutletCount = outletCounts.TryGetValue(x.Id, out var outletCount) ? outletCount : 0,
                DeviceCount = deviceCounts.TryGetValue(x.Id, out var deviceCount) ? deviceCount : 0,
                Pulse = tenantPulses.TryGetValue(x.Id, out var tenantPulse) ? tenantPulse : null,
                PaymentGatewayStatus = gatewayStatus,
                PaymentLinkToken = isPaymentEnabled ? pendingLink?.UrlToken : null
            });
        }

        // The page and pageSize passed back are the caller's raw values, not the values raised to
        // 1 for the offset.
        return new PagedResult<OwnerTenantListItemDto>(items, total, page, pageSize);
    }

    /// <summary>
    /// Creates a tenant, and a subscription with its app plans when one is supplied. It saves them
    /// all in one SaveChangesAsync and returns the stored summary. Name and Email are trimmed
    /// unguarded, so they must not be null.
    /// </summary>
    public async Task<OwnerTenantDto> CreateTenantAsync(CreateOwnerTenantRequest request, CancellationToken ct = default)
    {
        // Optional text fields keep null as null and are otherwise trimmed. A null TimeZone gets a
        // fixed default zone id.
        var tenant = new Tenant
        {
            AccountCode = new AccountCodeGenerator().Invoke(),
            Name = request.Name.Trim(),
            Email = request.Email.Trim(),
            Phone = request.Phone?.Trim(),
            Address = request.Address?.Trim(),
            LogoUrl = request.LogoUrl?.Trim(),
            TimeZone = request.TimeZone?.Trim() ?? "Asia/Karachi",
            DefaultLanguage = request.DefaultLanguage,
            IsActive = request.IsActive
        };

        // Without a subscription in the request, the tenant is saved with none.
        if (request.Subscription is not null)
        {
            var subscription = CreateSubscription(request.Subscription);
            // LicenseStatus takes precedence over Status when both are given.
            ApplyLicenseStatus(subscription, request.Subscription.LicenseStatus ?? request.Subscription.Status);
            // One plan is made per distinct non-blank channel, trimmed and compared
            // case-insensitively, and each plan uses the channel as both AppName and
            // ReleaseChannel. For example, ["Stable", " stable ", "Beta", ""] gives plans "Stable"
            // and "Beta". With no channels, a single plan is named after the subscription's
            // PlanName. The plan's LicenseStatus text falls back to "Active" when the request
            // gives neither status.
            var plans = request.SupportedReleaseChannels is { Count: > 0 }
                ? request.SupportedReleaseChannels
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(x => new SubscriptionAppPlan
                    {
                        Subscription = subscription,
                        AppName = x,
                        MaxMachines = request.Subscription.MaxMachines,
                        TrialDays = request.Subscription.TrialDays,
                        PreferPerpetualTrial = request.Subscription.PreferPerpetualTrial,
                        MaxDevices = request.Subscription.MaxDevices,
                        MaxOutlets = request.Subscription.MaxOutlets,
                        BillingCycle = subscription.BillingCycle,
                        LicenseStatus = request.Subscription.LicenseStatus ?? request.Subscription.Status ?? SubscriptionStatus.Active.ToString(),
                        PaymentGatewayKey = request.Subscription.PaymentGatewayKey,
                        FeaturesJson = request.Subscription.FeaturesJson,
                        ReleaseChannel = x,
                        BrandName = request.Subscription.BrandName,
                        Price = request.Subscription.Price,
                        Currency = request.Subscription.Currency,
                        StoreUrl = request.Subscription.StoreUrl,
                        BuildNumber = request.Subscription.BuildNumber,
                        VersionCode = request.Subscription.VersionCode
                    })
                    .ToList()
                : new List<SubscriptionAppPlan>
                {
                    new()
                    {
                        // Fallback plan: AppName is the plan name and ReleaseChannel comes from
                        // the request's subscription.
                        Subscription = subscription,
                        AppName = subscription.PlanName,
                        MaxMachines = request.Subscription.MaxMachines,
                        TrialDays = request.Subscription.TrialDays,
                        PreferPerpetualTrial = request.Subscription.PreferPerpetualTrial,
                        MaxDevices = request.Subscription.MaxDevices,
                        MaxOutlets = request.Subscription.MaxOutlets,
                        BillingCycle = subscription.BillingCycle,
                        LicenseStatus = request.Subscription.LicenseStatus ?? request.Subscription.Status ?? SubscriptionStatus.Active.ToString(),
                        PaymentGatewayKey = request.Subscription.PaymentGatewayKey,
                        FeaturesJson = request.Subscription.FeaturesJson,
                        ReleaseChannel = request.Subscription.ReleaseChannel,
                        BrandName = request.Subscription.BrandName,
                        Price = request.Subscription.Price,
                        Currency = request.Subscription.Currency,
                        StoreUrl = request.Subscription.StoreUrl,
                        BuildNumber = request.Subscription.BuildNumber,
                        VersionCode = request.Subscription.VersionCode
                    }
                };

            // Plans are linked both ways, through each plan's Subscription and this collection, so
            // EF Core inserts them with the new subscription.
            subscription.AppPlans = plans;
            // Attaching the subscription to the tenant makes Add below insert the whole graph.
            tenant.Subscription = subscription;
        }

        // Adding the tenant also queues its subscription and plans for insertion.
        _db.Tenants.Add(tenant);
        // After saving, `tenant.Id` holds the generated key used below.
        await _db.SaveChangesAsync(ct);
        // The summary is re-read from the database. If it cannot be found, creation is reported as
        // failed by throwing.
        return await GetTenantSummaryByIdAsync(tenant.Id, ct) ?? throw new InvalidOperationException("Failed to create tenant.");
    }

    /// <summary>
    /// Overwrites a tenant's profile, resets its subscription status and license status, and when
    /// the request carries a subscription, updates it or creates one and replaces all app plans.
    /// Returns null for an unknown tenant id.
    /// </summary>
    public async Task<OwnerTenantDto?> UpdateTenantAsync(int tenantId, UpdateOwnerTenantRequest request, CancellationToken ct = default)
    {
        // Loaded with tracking, because the changes below are saved through change tracking.
        var tenant = await _db.Tenants.Include(x => x.Subscription).FirstOrDefaultAsync(x => x.Id == tenantId, ct);
        if (tenant is null)
        {
            return null;
        }

        // Every profile field is replaced. A null optional field clears the stored value rather
        // than keeping it.
        tenant.Name = request.Name.Trim();
        tenant.Email = request.Email.Trim();
        tenant.Phone = request.Phone?.Trim();
        tenant.Address = request.Address?.Trim();
        tenant.LogoUrl = request.LogoUrl?.Trim();
        tenant.TimeZone = request.TimeZone?.Trim() ?? "Asia/Karachi";
        tenant.DefaultLanguage = request.DefaultLanguage;
        tenant.IsActive = request.IsActive;

        // Without a subscription in the request, the status comes from IsActive: Active for an
        // active tenant, otherwise Suspended.
        var tenantStatus = request.Subscription?.Status
            ?? (tenant.IsActive ? SubscriptionStatus.Active.ToString() : SubscriptionStatus.Suspended.ToString());
        if (tenant.Subscription is not null)
        {
            // Status text is parsed ignoring case. Unrecognised text such as "paused" becomes
            // Pending.
            tenant.Subscription.Status = Enum.TryParse<SubscriptionStatus>(tenantStatus, true, out var parsedTenantStatus)
                ? parsedTenantStatus
                : SubscriptionStatus.Pending;
            // License status follows the subscription status. Expired maps to Expired, Active to
            // Active, and anything else, for example Trial or Pending, to Suspended.
            tenant.Subscription.LicenseStatus = tenant.Subscription.Status == SubscriptionStatus.Expired
                ? LicenseStatus.Expired
                : tenant.Subscription.Status == SubscriptionStatus.Active ? LicenseStatus.Active : LicenseStatus.Suspended;
            // Activation is set to Activated here. A later step can still replace it when the
            // request states an ActivationState.
            tenant.Subscription.ActivationState = SubscriptionActivationState.Activated;
        }

        // The rest applies only when the request carries subscription settings.
        if (request.Subscription is not null)
        {
            // When the tenant already has a subscription, `subscription` is that same tracked
            // object, so every assignment below changes it directly.
            var subscription = tenant.Subscription ?? CreateSubscription(request.Subscription);
            subscription.PlanName = request.Subscription.PlanName.Trim();
            // EnsureUtc converts the given expiry to UTC. A null expiry clears it.
            subscription.ExpiryAt = request.Subscription.ExpiryAt is null ? null : EnsureUtc(request.Subscription.ExpiryAt.Value);
            subscription.ExpiryBlockedMessage = request.Subscription.ExpiryBlockedMessage?.Trim();
            subscription.PlannedChangeMessage = request.Subscription.PlannedChangeMessage?.Trim();
            subscription.NoActivity24HMessage = request.Subscription.NoActivity24HMessage?.Trim();
            subscription.PaymentLinkExpiryDays = request.Subscription.PaymentLinkExpiryDays;
            // Months take precedence over days. Days are converted through
            // LicenseCatalog.NormalizePlanLicenseMonths, and with neither value the stored months
            // stay unchanged.
            if (request.Subscription.ValidityMonthsForLicense.HasValue)
            {
                subscription.ValidityMonthsForLicense = request.Subscription.ValidityMonthsForLicense.Value;
            }
            else if (request.Subscription.ValidityDaysForLicense.HasValue)
            {
                subscription.ValidityMonthsForLicense = LicenseCatalog.NormalizePlanLicenseMonths(request.Subscription.ValidityDaysForLicense.Value);
            }
            // A null TrialDays keeps the stored value.
            if (request.Subscription.TrialDays.HasValue)
            {
                subscription.TrialDays = request.Subscription.TrialDays.Value;
            }
            subscription.PreferPerpetualTrial = request.Subscription.PreferPerpetualTrial;
            subscription.MaxDevices = request.Subscription.MaxDevices;
            subscription.MaxOutlets = request.Subscription.MaxOutlets;
            // A null ActivationState keeps the current one. Unrecognised text becomes Activated.
            subscription.ActivationState = request.Subscription.ActivationState is null
                ? subscription.ActivationState
                : Enum.TryParse<SubscriptionActivationState>(request.Subscription.ActivationState, true, out var parsedActivationState)
                    ? parsedActivationState
                    : SubscriptionActivationState.Activated;
            // A null or unrecognised BillingCycle becomes Monthly, because Enum.TryParse returns
            // false for both.
            subscription.BillingCycle = Enum.TryParse<BillingCycle>(request.Subscription.BillingCycle, true, out var billingCycle)
                ? billingCycle
                : BillingCycle.Monthly;
            // Status is applied after the other fields, with LicenseStatus preferred over Status,
            // as in CreateTenantAsync.
            ApplyLicenseStatus(subscription, request.Subscription.LicenseStatus ?? request.Subscription.Status);

            // Plans are built the same way as in CreateTenantAsync: one per distinct trimmed
            // channel, or a single plan named after PlanName.
            var plans = request.SupportedReleaseChannels is { Count: > 0 }
                ? request.SupportedReleaseChannels
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(x => new SubscriptionAppPlan
                    {
                        Subscription = subscription,
                        AppName = x,
                        MaxMachines = request.Subscription.MaxMachines,
                        TrialDays = request.Subscription.TrialDays,
                        PreferPerpetualTrial = request.Subscription.PreferPerpetualTrial,
                        MaxDevices = request.Subscription.MaxDevices,
                        MaxOutlets = request.Subscription.MaxOutlets,
                        BillingCycle = subscription.BillingCycle,
                        LicenseStatus = request.Subscription.LicenseStatus ?? request.Subscription.Status ?? SubscriptionStatus.Active.ToString(),
                        PaymentGatewayKey = request.Subscription.PaymentGatewayKey,
                        FeaturesJson = request.Subscription.FeaturesJson,
                        ReleaseChannel = x,
                        BrandName = request.Subscription.BrandName,
                        Price = request.Subscription.Price,
                        Currency = request.Subscription.Currency,
                        StoreUrl = request.Subscription.StoreUrl,
                        BuildNumber = request.Subscription.BuildNumber,
                        VersionCode = request.Subscription.VersionCode
                    })
                    .ToList()
                : new List<SubscriptionAppPlan>
                {
                    new()
                    {
                        // Fallback plan: AppName is the plan name and ReleaseChannel comes from
                        // the request's subscription.
                        Subscription = subscription,
                        AppName = subscription.PlanName,
                        MaxMachines = request.Subscription.MaxMachines,
                        TrialDays = request.Subscription.TrialDays,
                        PreferPerpetualTrial = request.Subscription.PreferPerpetualTrial,
                        MaxDevices = request.Subscription.MaxDevices,
                        MaxOutlets = request.Subscription.MaxOutlets,
                        BillingCycle = subscription.BillingCycle,
                        LicenseStatus = request.Subscription.LicenseStatus ?? request.Subscription.Status ?? SubscriptionStatus.Active.ToString(),
                        PaymentGatewayKey = request.Subscription.PaymentGatewayKey,
                        FeaturesJson = request.Subscription.FeaturesJson,
                        ReleaseChannel = request.Subscription.ReleaseChannel,
                        BrandName = request.Subscription.BrandName,
                        Price = request.Subscription.Price,
                        Currency = request.Subscription.Currency,
                        StoreUrl = request.Subscription.StoreUrl,
                        BuildNumber = request.Subscription.BuildNumber,
                        VersionCode = request.Subscription.VersionCode
                    }
                };

            // A newly created subscription gets its plans through the navigation collection and is
            // inserted together with them.
            if (tenant.Subscription is null)
            {
                // Plans are linked to the new subscription so EF Core inserts both together.
                subscription.AppPlans = plans;
                // Attaching it to the tracked tenant is what makes SaveChangesAsync insert it.
                tenant.Subscription = subscription;
            }
            else
            {
                // Here `subscription` and `tenant.Subscription` are the same instance, so the
                // values saved are the ones set in this branch. The expiry, for instance, ends up
                // as ExpiryAt converted with ToUniversalTime.
                tenant.Subscription.PlanName = request.Subscription.PlanName.Trim();
                // Expiry is converted with ToUniversalTime. A null expiry clears it.
                tenant.Subscription.ExpiryAt = request.Subscription.ExpiryAt?.ToUniversalTime();
                tenant.Subscription.ExpiryBlockedMessage = request.Subscription.ExpiryBlockedMessage?.Trim();
                tenant.Subscription.PlannedChangeMessage = request.Subscription.PlannedChangeMessage?.Trim();
                tenant.Subscription.NoActivity24HMessage = request.Subscription.NoActivity24HMessage?.Trim();
                tenant.Subscription.PaymentLinkExpiryDays = request.Subscription.PaymentLinkExpiryDays;
                // Months take precedence over days, the same rule as for a new subscription.
                if (request.Subscription.ValidityMonthsForLicense.HasValue)
                {
                    tenant.Subscription.ValidityMonthsForLicense = request.Subscription.ValidityMonthsForLicense.Value;
                }
                else if (request.Subscription.ValidityDaysForLicense.HasValue)
                {
                    tenant.Subscription.ValidityMonthsForLicense = LicenseCatalog.NormalizePlanLicenseMonths(request.Subscription.ValidityDaysForLicense.Value);
                }
                // A null TrialDays keeps the stored value.
                if (request.Subscription.TrialDays.HasValue)
                {
                    tenant.Subscription.TrialDays = request.Subscription.TrialDays.Value;
                }
                tenant.Subscription.PreferPerpetualTrial = request.Subscription.PreferPerpetualTrial;
                tenant.Subscription.MaxDevices = request.Subscription.MaxDevices;
                tenant.Subscription.MaxOutlets = request.Subscription.MaxOutlets;
                // Same activation rule as above: null keeps the current state, unrecognised text
                // becomes Activated.
                tenant.Subscription.ActivationState = request.Subscription.ActivationState is null
                    ? tenant.Subscription.ActivationState
                    : Enum.TryParse<SubscriptionActivationState>(request.Subscription.ActivationState, true, out var tenantActivationState)
                        ? tenantActivationState
                        : SubscriptionActivationState.Activated;
                // Same billing rule as above: null or unrecognised text becomes Monthly.
                tenant.Subscription.BillingCycle = Enum.TryParse<BillingCycle>(request.Subscription.BillingCycle, true, out var tenantBillingCycle)
                    ? tenantBillingCycle
                    : BillingCycle.Monthly;
                // Status is applied last, with LicenseStatus preferred over Status.
                ApplyLicenseStatus(tenant.Subscription, request.Subscription.LicenseStatus ?? request.Subscription.Status);

                // Update Plans
                var existingPlans = await _db.SubscriptionAppPlans
                    .Where(x => x.SubscriptionId == tenant.Subscription.Id)
                    .ToListAsync(ct);
                // Existing plans are deleted, not merged. Every update replaces the whole plan
                // set, and plan ids change.
                _db.SubscriptionAppPlans.RemoveRange(existingPlans);

                // The foreign key is set explicitly so the new plans belong to the existing
                // subscription.
                foreach (var p in plans) p.SubscriptionId = tenant.Subscription.Id;
                _db.SubscriptionAppPlans.AddRange(plans);
            }
        }

        // One SaveChangesAsync writes the profile, the subscription and the plan removals and
        // inserts together.
        await _db.SaveChangesAsync(ct);
        // Returns the stored state, or null if the tenant cannot be read back.
        return await GetTenantSummaryByIdAsync(tenantId, ct);
    }

    /// <summary>
    /// Replaces one tenant's license settings on its existing subscription. Returns null when the
    /// tenant is missing or has no subscription, and never creates one.
    /// </summary>
    public async Task<OwnerTenantSummaryDto?> UpdateTenantLicenseAsync(int tenantId, UpdateOwnerLicenseRequest request, CancellationToken ct = default)
    {
        // Loaded with tracking, so the assignments below are saved.
        var tenant = await _db.Tenants.Include(x => x.Subscription).FirstOrDefaultAsync(x => x.Id == tenantId, ct);
        if (tenant?.Subscription is null)
        {
            return null;
        }

        // A null key clears the stored license key. Otherwise the key is trimmed.
        tenant.Subscription.LicenseKey = request.LicenseKey?.Trim();
        // The expiry is converted through EnsureUtc. A null expiry clears it.
        tenant.Subscription.ExpiryAt = request.ExpiryAt is null ? null : EnsureUtc(request.ExpiryAt.Value);
        // Months win when given. Otherwise the days value, even when null, goes through
        // LicenseCatalog.NormalizePlanLicenseMonths.
        tenant.Subscription.ValidityMonthsForLicense = request.ValidityMonthsForLicense ?? LicenseCatalog.NormalizePlanLicenseMonths(request.ValidityDaysForLicense);
        // A null TrialDays keeps the stored value.
        tenant.Subscription.TrialDays = request.TrialDays ?? tenant.Subscription.TrialDays;
        // The trial device limit always passes through LicenseCatalog.NormalizeTrialDeviceLimit,
        // null included.
        tenant.Subscription.TrialDeviceLimit = LicenseCatalog.NormalizeTrialDeviceLimit(request.TrialDeviceLimit);
        tenant.Subscription.PreferPerpetualTrial = request.PreferPerpetualTrial;
        tenant.Subscription.MaxDevices = request.MaxDevices;
        tenant.Subscription.MaxOutlets = request.MaxOutlets;
        // A null ActivationState keeps the current state. Unrecognised text becomes Activated.
        tenant.Subscription.ActivationState = request.ActivationState is null
            ? tenant.Subscription.ActivationState
            : Enum.TryParse<SubscriptionActivationState>(request.ActivationState, true, out var tenantActivationState)
                ? tenantActivationState
                : SubscriptionActivationState.Activated;
        // The three display messages are trimmed, and null clears them.
        tenant.Subscription.ExpiryBlockedMessage = request.ExpiryBlockedMessage?.Trim();
        tenant.Subscription.PlannedChangeMessage = request.PlannedChangeMessage?.Trim();
        tenant.Subscription.NoActivity24HMessage = request.NoActivity24HMessage?.Trim();
        tenant.Subscription.PaymentLinkExpiryDays = request.PaymentLinkExpiryDays;
        // Status is applied after all other license fields.
        ApplyLicenseStatus(tenant.Subscription, request.Status);

        await _db.SaveChangesAsync(ct);
        // Returns the stored summary after saving.
        return await GetTenantSummaryByIdAsync(tenantId, ct);
    }

    /// <summary>
    /// Updates only the three display messages of the tenant's subscription. Returns null when the
    /// tenant or its subscription is missing.
    /// </summary>
    public async Task<OwnerTenantSummaryDto?> UpdateTenantDisplaySettingsAsync(int tenantId, UpdateTenantDisplaySettingsRequest request, CancellationToken ct = default)
    {
        var tenant = await _db.Tenants.Include(x => x.Subscription).FirstOrDefaultAsync(x => x.Id == tenantId, ct);
        if (tenant?.Subscription is null)
        {
            return null;
        }

        // Null clears a message. Text is trimmed before saving.
        tenant.Subscription.ExpiryBlockedMessage = request.ExpiryBlockedMessage?.Trim();
        tenant.Subscription.PlannedChangeMessage = request.PlannedChangeMessage?.Trim();
        tenant.Subscription.NoActivity24HMessage = request.NoActivity24HMessage?.Trim();

        // Only these three fields change, so only they are written.
        await _db.SaveChangesAsync(ct);
        return await GetTenantSummaryByIdAsync(tenantId, ct);
    }

    /// <summary>
    /// Builds one license row per tenant, active or not, ordered by name. Rows hold subscription
    /// limits, effective license values, devices and active outlets. Revenue, stock and activity
    /// figures are not computed and are set to zero.
    /// </summary>
    public async Task<IReadOnlyList<OwnerTenantSummaryDto>> GetSubscriptionLicenseRowsAsync(CancellationToken ct = default)
    {
        // Tenants are loaded untracked together with their subscriptions.
        var tenants = await _db.Tenants
            .AsNoTracking()
            .Include(x => x.Subscription)
            .OrderBy(x => x.Name)
            .ToListAsync(ct);
        // The ops dashboard cache is cleared before the rows are built.
        _opsDashboardService.ClearDashboardCache();
        // One row per tenant, in tenant-name order.
        var summaries = new List<OwnerTenantSummaryDto>(tenants.Count);

        // Each tenant runs two more awaited queries, so the cost grows with the tenant count.
        foreach (var tenant in tenants)
        {
            // Only outlets with IsActive set are loaded, and each of them is reported as offline
            // below.
            var outlets = await _db.Outlets.AsNoTracking()
                .Where(x => x.TenantId == tenant.Id && x.IsActive)
                .ToListAsync(ct);

            // Every device of the tenant, active or not, is listed.
            var devices = await _db.DeviceRegistrations.AsNoTracking()
                .Where(x => x.TenantId == tenant.Id)
                .ToListAsync(ct);

            // The first plan in the subscription's AppPlans collection supplies plan-level limits
            // and features. It is null when there is none.
            var plan = tenant.Subscription?.AppPlans.FirstOrDefault();
            // A tenant without a subscription counts as payment disabled.
            var resolvedIsPaymentEnabled = tenant.Subscription is null
                ? false
                : tenant.Subscription.IsPaymentEnabled;
            // Plan values and subscription values are passed to LicenseCatalog.ResolveDeviceLimit
            // together, and it returns the single effective limit.
            var effectiveDeviceLimit = LicenseCatalog.ResolveDeviceLimit(
                plan?.MaxDevices,
                plan?.MaxMachines,
                tenant.Subscription?.MaxDevices,
                tenant.Subscription?.MaxMachines);
            // The outlet limit is resolved from the plan and subscription values by
            // LicenseCatalog.ResolveOutletLimit.
            var effectiveOutletLimit = LicenseCatalog.ResolveOutletLimit(
                plan?.MaxOutlets,
                tenant.Subscription?.MaxOutlets);
            // The display strings and effective expiry, validity and trial values for this row
            // come from BuildEffectivePayload.
            var effectivePayload = BuildEffectivePayload(tenant.Subscription, plan, resolvedIsPaymentEnabled);

            // Each row reports every active outlet as offline and none online. Its device scope is
            // "Tenant" without an outlet and "Outlet" otherwise, and the gateway counts as
            // configured when either limit has a value. StatusSummary prefers plan values. With no
            // plan, plan name "Gold" and license Active, it reads "Plan Gold is Active", and with
            // neither it reads "Plan Standard is Pending".
            summaries.Add(new OwnerTenantSummaryDto
            {
                TenantId = tenant.Id,
                AccountCode = tenant.AccountCode,
                Name = tenant.Name,
                Email = tenant.Email,
                IsActive = tenant.IsActive,
                SubscriptionPlan = tenant.Subscription?.PlanName,
                OutletCount = outlets.Count,
                TotalNetRevenue = 0,
                TotalPaymentReceived = 0,
                StockRecordCount = 0,
                LowStockCount = 0,
                TotalStockQuantity = 0,
                DispatchNoteCount = 0,
                TotalInvoiceCount = 0,
                OnlineOutlets = 0,
                OfflineOutlets = outlets.Count,
                RecentPayments = [],
                Devices = devices.Select(d => new OwnerDeviceSummaryDto
                {
                    Id = d.Id,
                    DeviceId = d.DeviceId,
                    DeviceType = LegacyOwnerAdminDeviceType.Normalize(d.DeviceType),
                    ScopeType = d.OutletId is null ? "Tenant" : "Outlet",
                    AppName = d.BusinessProfile,
                    AppVersion = d.AppVersion,
                    DatabaseVersion = d.KnownDbVersion,
                    DeviceName = d.DeviceName,
                    LastSeenAt = d.LastSeenAt,
                    IsActive = d.IsActive
                }).ToList(),
                OutletServiceModes = outlets.Select(outlet => new OwnerTenantOutletServiceModeDto
                {
                    OutletId = outlet.Id,
                    OutletName = outlet.Name,
                    ServiceModesCsv = outlet.ServiceModesCsv,
                    OutletCode = outlet.OutletCode,
                    OutletType = outlet.OutletType,
                    Codes = outlet.Codes
                }).ToList(),
                Health = new OwnerSyncHealthDto(),
                Payment = new OwnerPaymentGatewayDto
                {
                    IsConfigured = effectiveDeviceLimit.HasValue || effectiveOutletLimit.HasValue,
                    IsFallback = false,
                    IsEnabled = resolvedIsPaymentEnabled,
                    ProductCode = plan?.AppName ?? tenant.Subscription?.PlanName,
                    PlanStatus = effectivePayload.PlanStatus,
                    StatusSummary = $"Plan {plan?.AppName ?? tenant.Subscription?.PlanName ?? "Standard"} is {plan?.LicenseStatus ?? tenant.Subscription?.LicenseStatus.ToString() ?? LicenseStatus.Pending.ToString()}",
                    LicenseStatusDisplay = effectivePayload.LicenseStatusDisplay,
                    SubscriptionStatusDisplay = effectivePayload.SubscriptionStatusDisplay,
                    ExpiryAtDisplay = effectivePayload.ExpiryAtDisplay,
                    ValidityDaysDisplay = effectivePayload.ValidityDaysDisplay,
                    ActivationStateDisplay = effectivePayload.ActivationStateDisplay,
                    ConfigurationWarning = effectivePayload.ConfigurationWarning,
                    ActiveLink = null
                },
                Features = LicenseFeatureParsing.ParseFeatures(plan?.FeaturesJson ?? tenant.Subscription?.FeaturesJson),
                EffectiveDeviceLimit = effectiveDeviceLimit,
                EffectiveOutletLimit = effectiveOutletLimit,
                EffectiveExpiryAt = effectivePayload.EffectiveExpiryAt,
                EffectiveValidityMonthsForLicense = effectivePayload.EffectiveValidityMonthsForLicense,
                EffectiveValidityDaysForLicense = effectivePayload.EffectiveValidityDaysForLicense,
                EffectiveTrialDeviceLimit = effectivePayload.EffectiveTrialDeviceLimit,
                EffectiveIsLicenseValid = effectivePayload.EffectiveIsLicenseValid,
                EffectiveIsAppActive = effectivePayload.EffectiveIsAppActive,
                LicenseStatusDisplay = effectivePayload.LicenseStatusDisplay,
                SubscriptionStatusDisplay = effectivePayload.SubscriptionStatusDisplay
            });
        }

        // Rows stay in tenant-name order.
        return summaries;
    }

    /// <summary>
    /// Summarises coupon redemption rows for one tenant, or all tenants when tenantId is null, over
    /// a whole-day window. The rows are handed to BuildRedemptionSummaries, together with the top
    /// count and, when requested, premium tenant ids.
    /// </summary>
    public async Task<IReadOnlyList<OwnerCouponRedemptionSummaryDto>> GetCouponRedemptionSummariesAsync(int? tenantId, int top = 10, DateTime? fromDate = null, DateTime? toDate = null, bool premiumOnly = false, CancellationToken ct = default)
    {
        // Null bounds default to the last 90 days; both ends are whole days.
        var end = (toDate ?? DateTime.UtcNow).Date;
        // The start defaults to 90 days before today's UTC date.
        var start = (fromDate ?? DateTime.UtcNow.Date.AddDays(-90)).Date;
        // Reversed bounds are swapped, as in the other date-window methods.
        if (end < start) (start, end) = (end, start);
        // An exclusive next-midnight bound includes the whole end day. An end of the 15th keeps
        // events before 00:00 on the 16th, including 23:59 on the 15th.
        var endExclusive = end.AddDays(1);

        // Filter redemption rows in SQL so only the requested date range is materialised.
        var redemptionQuery = _db.DiscountCoupons
            .AsNoTracking()
            .Include(x => x.Tenant)
            .Where(x =>
                (tenantId == null || x.TenantId == tenantId)
                && x.EventTime != null
                && x.EventTime >= start
                && x.EventTime < endExclusive)
            .Select(x => new
            {
                x.Id,
                x.TenantId,
                x.CampaignName,
                x.Code,
                x.Description,
                x.AppliesToCategory,
                x.MinimumOrderTotal,
                x.CustomerMobile,
                x.CreatedAt,
                x.EventTime,
                Tenant = x.Tenant == null ? null : new { x.Tenant.Id, x.Tenant.Name },
                App = _db.SubscriptionAppPlans
                    .Where(p => p.Subscription.TenantId == x.TenantId)
                    .OrderByDescending(p => p.IsActive)
                    .ThenByDescending(p => p.Id)
                    .Select(p => p.AppName)
                    .FirstOrDefault()
            });

        // Rows without an EventTime never appear. Each row's App is the tenant's plan name,
        // preferring active plans and then the highest id, or null when the tenant has no plan.
        var rows = await redemptionQuery.ToListAsync(ct);

        // The request records the single resolved range together with the premium flag and top
        // count.
        var request = new GetCouponRedemptionReportRequest
        {
            Ranges = new[]
            {
                new CouponRedemptionRangeDto
                {
                    // The range holds the whole-day bounds after any swap, with `end` inclusive.
                    From = start,
                    To = end
                }
            },
            PremiumOnly = premiumOnly,
            Top = top
        };

        // Premium tenant ids are queried only when premiumOnly is set. Otherwise null is passed
        // on.
        var premiumTenantIds = premiumOnly ? await GetPremiumTenantIdsAsync(ct) : null;
        // Each coupon row counts as one redemption when a customer mobile is recorded, otherwise
        // as zero. A missing tenant reads "Tenant #5", and a missing plan leaves AppName and Mode
        // empty.
        var redemptionItems = rows.Select(row => new CouponRedemptionItemDto
            {
                TenantId = row.TenantId,
                TenantName = row.Tenant?.Name ?? $"Tenant #{row.TenantId}",
                CouponId = row.Id,
                CampaignName = row.CampaignName,
                Code = row.Code,
                Description = row.Description,
                ApplicationMethod = row.AppliesToCategory,
                MinimumSpendAmount = row.MinimumOrderTotal,
                AppName = row.App ?? string.Empty,
                RedeemCount = row.CustomerMobile == null ? 0 : 1,
                FirstRedeemedAt = row.CreatedAt,
                LastRedeemedAt = row.EventTime,
                Mode = row.App ?? string.Empty
            }).ToList();

        // Top-N selection and the premium filtering are done by BuildRedemptionSummaries.
        return BuildRedemptionSummaries(redemptionItems, request, premiumTenantIds);
    }
}
