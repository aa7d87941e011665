/*
 * Builds the staff order detail view and the public booking profile, plus the per-outlet catalogue
 * lookups that feed the profile: locations, flavours, cake sizes, weight prices and flavour
 * prices. Each public method calls EnsureScopeAsync for its tenant and outlet pair before reading
 * data. GetBookingProfileAsync turns a channel id into that pair, then runs the five lookups for
 * it and, for channels without Outlet scope, builds a profile for each child outlet. Most lookups
 * read GeneralMasters rows by EventName and parse their Description with KeyValueJson.TryParse.
 * Rows that fail parsing or range checks are dropped silently, not reported as errors.
 */
using System.Globalization;
using System.Security.Cryptography;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using Microsoft.EntityFrameworkCore;

namespace POS.Infrastructure;

public sealed partial class CustomOrderService(PosDbContext db)
{
    /// <summary>
    /// Loads the order with its status events, lines, attachments and payments in one split query,
    /// then adds the outlet's photo limits. It returns a single read-only DTO for the staff detail
    /// screen.
    /// </summary>
    public async Task<CustomOrderDetail> GetDetailAsync(
        Guid id,
        int tenant,
        int outlet,
        CancellationToken ct = default)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        // The order must belong to both the given tenant and the given outlet. An id from another
        // outlet is reported as not found.
        var o = await db.CustomOrders
            .AsNoTracking()
            .Include(x => x.StatusEvents)
            .Include(x => x.Lines)
            .Include(x => x.Attachments)
            .Include(x => x.Payments)
            .AsSplitQuery()
            .SingleOrDefaultAsync(x =>
                x.Id == id &&
                x.ClientTenantId == tenant &&
                x.OutletId == outlet, ct)
            ?? throw new KeyNotFoundException("Order not found in this outlet.");

        // The channel lookup only provides photo limits, so a missing channel falls back to
        // defaults.
        var channel = await db.CustomOrderBookingChannels
            .AsNoTracking()
            .Where(x => x.ClientTenantId == tenant && x.OutletId == outlet)
            .Select(x => new { x.MaxPhotos, x.MaxOriginalPhotoMb })
            .SingleOrDefaultAsync(ct);

        // The address parts are joined with ", " after blank parts are skipped, so "12 Main St",
        // "", "Pune" gives "12 Main St, Pune". The timeline runs oldest first and receipts run
        // newest first. Photos whose content was cleared are left out. The product id comes from
        // the first line in the loaded collection and is null when there are no lines.
        return new(
            o.Occasion,
            o.Shape,
            o.Finish,
            o.DietaryNotes,
            o.ColourPalette,
            o.ProofStatus,
            string.Join(", ", new[]
            {
                    o.DeliveryAddressLine1,
                    o.DeliveryAddressLine2,
                    o.DeliveryLandmark,
                    o.DeliveryCity,
                    o.DeliveryState,
                    o.DeliveryPostalCode
                }.Where(x => !string.IsNullOrWhiteSpace(x))),
            o.DeliveryRecipient,
            o.DeliveryMobile,
            o.DeliveryInstructions,
            o.InvoiceNumber,
            o.StatusEvents
                .OrderBy(x => x.ChangedAtUtc)
                .Select(x => new CustomOrderTimelineItem(
                    x.ToStatus, x.Note, x.ChangedBy, x.ChangedAtUtc))
                .ToArray(),
            o.UpdatedAtUtc,
            o.CustomerToken,
            o.Subtotal,
            o.AdvanceRequired,
            o.DeliveryFee,
            o.Lines.FirstOrDefault()?.ProductId,
            o.AssignedTo,
            o.DeliveryPartner,
            o.DeliveryTrackingReference,
            o.DeliveryWindow,
            o.Attachments
                .Where(x => x.ContentBase64 != "")
                .Select(x => new CustomOrderPhoto(
                    x.Id,
                    x.FileName,
                    x.Kind,
                    x.ContentType,
                    x.ContentBase64))
                .ToArray(),
            o.Payments
                .OrderByDescending(x => x.ReceivedAtUtc)
                .Select(x => new CustomOrderReceipt(
                    x.Amount, x.Method, x.Reference, x.ReceivedAtUtc))
                .ToArray(),
            channel?.MaxPhotos ?? 4,
            channel?.MaxOriginalPhotoMb ?? 3);
    }

    /// <summary>
    /// Public entry point keyed only by channel id. It returns null instead of throwing when the
    /// channel cannot be used.
    /// </summary>
    public async Task<CustomOrderBookingProfile?> GetBookingProfileAsync(
        Guid channelId, CancellationToken ct = default)
    {
        var pair = await db.CustomOrderBookingChannels
            .AsNoTracking()
            .Where(c => c.Id == channelId && c.IsActive)
            .OrderBy(c => c.Id)
            .Select(c => new { c.ClientTenantId, c.OutletId })
            .FirstOrDefaultAsync(ct);
        // An unknown or inactive channel id returns null, not an error.
        if (pair is null) return null;

        // Scope is checked only after the pair is known, because the caller supplies nothing but
        // the channel id.
        await EnsureScopeAsync(pair.ClientTenantId, pair.OutletId, ct);
        // The channel is loaded again by its tenant and outlet pair. A null result also returns
        // null here.
        var channel = await db.CustomOrderBookingChannels
            .AsNoTracking()
            .SingleOrDefaultAsync(c =>
                c.ClientTenantId == pair.ClientTenantId &&
                c.OutletId == pair.OutletId, ct);
        // SingleOrDefaultAsync throws if two channel rows share this tenant and outlet pair.
        if (channel is null) return null;

        // Stays empty for Outlet-scope channels, so their profile lists no child outlets.
        var outlets = new List<CustomOrderBookingOutlet>();
        // Only channels without Outlet scope list their child outlets.
        if (channel.Scope != CustomOrderBookingCatalogScope.Outlet)
        {
            // A child qualifies when its channel has Outlet scope, is active and shares the
            // tenant, and its outlet's ParentOutletId is this channel's outlet. It also needs at
            // least one "Cake Subcategory" master row for the child outlet's business type that is
            // tenant-wide or tied to the child outlet. Children are taken in channel Id order.
            var childLinks = await db.CustomOrderBookingChannels
                .AsNoTracking()
                .Where(c =>
                    c.Scope == CustomOrderBookingCatalogScope.Outlet &&
                    c.IsActive &&
                    c.ClientTenantId == pair.ClientTenantId &&
                    db.Outlets.Any(o =>
                        o.Id == c.OutletId &&
                        o.ParentOutletId == pair.OutletId) &&
                    db.GeneralMasters.Any(sub =>
                        sub.BusinessTypeId == db.Outlets
                            .Where(o => o.Id == c.OutletId)
                            .Select(o => o.BusinessTypeId)
                            .FirstOrDefault() &&
                        sub.ClientTenantId == pair.ClientTenantId &&
                        (sub.OutletId == null || sub.OutletId == c.OutletId) &&
                        sub.EventName == "Cake Subcategory"))
                .OrderBy(c => c.Id)
                .Select(c => new { c.Id, c.ClientTenantId, c.OutletId })
                .ToListAsync(ct);
            // Every child outlet's scope is checked before any child profile is loaded, so the
            // scope checks all run before the outlet list is built.
            foreach (var link in childLinks)
                await EnsureScopeAsync(link.ClientTenantId, link.OutletId, ct);

            foreach (var link in childLinks)
            {
                // This recursion stops after one level. Only channels with Outlet scope are
                // selected as children, and an Outlet-scope channel skips this branch. The child's
                // nested outlet list is always empty.
                var detail = await GetBookingProfileAsync(link.Id, ct);
                // A child whose profile comes back null is skipped. Name and subcategory come from
                // the child's first location; with no locations they fall back to an empty string
                // and 0.
                if (detail is not null)
                    outlets.Add(new(
                        link.ClientTenantId,
                        link.OutletId,
                        detail.Locations.Count > 0
                            ? detail.Locations[0].OutletName
                            : string.Empty,
                        detail.Locations.Count > 0
                            ? detail.Locations[0].SubcategoryId
                            : 0,
                        detail.Flavours,
                        detail.Sizes,
                        detail.FlavourPrices,
                        detail.WeightPrices,
                        Array.Empty<CustomOrderBookingOutlet>()));
            }
        }

        // These lookups run for the channel's own pair and are awaited one at a time, since a
        // DbContext allows only one operation at a time. Each lookup repeats the scope check.
        var locations = await GetBookingLocationsAsync(
            channel.ClientTenantId, channel.OutletId, ct);
        var flavours = await GetFlavoursAsync(
            channel.ClientTenantId, channel.OutletId, ct);
        var sizes = await GetSizeOptionsAsync(
            channel.ClientTenantId, channel.OutletId, ct);
        var flavourPrices = await GetFlavourPricesAsync(
            channel.ClientTenantId, channel.OutletId, ct);
        var weightPrices = await GetWeightPricesAsync(
            channel.ClientTenantId, channel.OutletId, ct);
        return new(
            channel.Id,
            channel.ClientTenantId,
            channel.OutletId,
            channel.DisplayName,
            channel.IsUnified,
            channel.GstEnabled,
            channel.CompanyGstNumber,
            locations,
            flavours,
            sizes,
            flavourPrices,
            weightPrices,
            outlets);
    }

    /// <summary>
    /// Needs an active channel for the pair. The channel's Scope then decides between a single
    /// option for the outlet itself and one option per child outlet and subcategory.
    /// </summary>
    public async Task<IReadOnlyList<CustomOrderLocationOption>> GetBookingLocationsAsync(
        int tenantId, int outletId, CancellationToken ct = default)
    {
        await EnsureScopeAsync(tenantId, outletId, ct);
        var channel = await db.CustomOrderBookingChannels
            .AsNoTracking()
            .SingleOrDefaultAsync(c =>
                c.ClientTenantId == tenantId && c.OutletId == outletId && c.IsActive, ct);
        // No active channel for the pair means there are no locations.
        if (channel is null) return Array.Empty<CustomOrderLocationOption>();
        // Outlet scope yields at most one option, with a null subcategory id.
        if (channel.Scope == CustomOrderBookingCatalogScope.Outlet)
        {
            // Only an active outlet matches, so an inactive outlet leads to the empty list below.
            var outlet = await db.Outlets
                .AsNoTracking()
                .Where(o => o.Id == channel.OutletId && o.IsActive)
                .Select(o => new { o.Id, o.Name, o.OutletType, o.BusinessTypeId })
                .SingleOrDefaultAsync(ct);
            // When the outlet has no business type, or no matching business-type master row
            // exists, OutletType fills both the description and the name.
            var businessType = outlet?.BusinessTypeId is null
                ? null
                : await db.GeneralMasters
                    .AsNoTracking()
                    .Where(m => m.Id == outlet.BusinessTypeId &&
                        m.EventName == POS.Shared.Modules.GeneralMasterCatalog
                            .BasicBusinessTypesMaster.EventName)
                    .Select(m => new { m.Name, m.Description })
                    .SingleOrDefaultAsync(ct);
            // A missing or inactive outlet gives an empty list, not an error.
            return outlet is null
                ? Array.Empty<CustomOrderLocationOption>()
                : new[]
                {
                    new CustomOrderLocationOption(
                        outlet.Id,
                        outlet.Name,
                        businessType?.Description ?? outlet.OutletType,
                        businessType?.Name ?? outlet.OutletType,
                        null)
                };
        }

        // For a multi-outlet channel, each active child outlet yields one option per "Cake
        // Subcategory" row of its business type. These rows are either tenant-wide or specific to
        // that child. The child also needs a matching subcategory row that is tenant-wide or tied
        // to the parent outlet, otherwise it is left out.
        return await (
            from link in db.Outlets.AsNoTracking()
            where link.IsActive && link.ParentOutletId == outletId
            where db.GeneralMasters.AsNoTracking().Any(category =>
                category.BusinessTypeId == link.BusinessTypeId
                  && category.ClientTenantId == tenantId
                  && (category.OutletId == null || category.OutletId == outletId)
                  && category.EventName == "Cake Subcategory")
            join sub in db.GeneralMasters.AsNoTracking()
                on link.BusinessTypeId equals sub.BusinessTypeId
            where sub.ClientTenantId == tenantId
                  && (sub.OutletId == null || sub.OutletId == link.Id)
                  && sub.EventName == "Cake Subcategory"
            orderby link.Name,
                sub.Description ?? sub.Name,
                sub.Name
            select new CustomOrderLocationOption(
                link.Id,
                link.Name,
                sub.Description ?? string.Empty,
                sub.Name,
                sub.Id))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns flavour names for the booking form. The final list always passes through stored
    /// ordering and then WithOtherFlavour.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetFlavoursAsync(
        int tenantId, int outletId, CancellationToken ct = default)
    {
        await EnsureScopeAsync(tenantId, outletId, ct);
        // Both names are GeneralMasters EventName values. The second marks rows whose Category
        // names a flavour to hide.
        const string Master = "Manage Flavours Master";
        const string ExcludeCategory = "Exclude From Custom Order Flavours";

        // Flavours are matched by the code FlavourCatalogCode.For derives from the pair, not by
        // tenant and outlet columns. Results keep Id order.
        var effectiveCode = Data.FlavourCatalogCode.For(tenantId, outletId);
        var flavours = await db.Flavours
            .Where(f => f.IsActive
                        && f.FlavourOutletCode == effectiveCode
                        && f.FlavourMenuType == Data.FlavourMasterDefaults.CakeMenuType)
            .OrderBy(f => f.Id)
            .Select(f => f.Name)
            .ToArrayAsync(ct);
        // Flavours fall back in three stages. Cake-menu flavours under the effective catalog code
        // come first. If there are none, active master labels are used, minus any named by an
        // active exclusion row (matched case-insensitively against its Category). If that is still
        // empty, the standard keys are used without "Other".
        if (flavours.Length == 0)
        {
            // Only rows tied to this exact outlet are read; tenant-wide rows with a null OutletId
            // are not.
            var labels = await db.GeneralMasters
                .Where(m => m.ClientTenantId == tenantId
                            && m.OutletId == outletId
                            && m.EventName == Master
                            && m.IsActive)
                .Select(m => m.Name)
                .ToArrayAsync(ct);
            // Exclusion rows are read only when there are labels to filter.
            if (labels.Length > 0)
            {
                var excluded = await db.GeneralMasters
                    .Where(m => m.ClientTenantId == tenantId
                                && m.OutletId == outletId
                                && m.EventName == ExcludeCategory
                                && m.IsActive)
                    .Select(m => m.Category)
                    .ToHashSetAsync(StringComparer.OrdinalIgnoreCase, ct);
                // Exclusion can empty the list, and the standard keys below then take over.
                flavours = labels
                    .Where(l => !excluded.Contains(l))
                    .ToArray();
            }
        }
        if (flavours.Length == 0)
            flavours = Data.FlavourMasterDefaults.StandardKeys
                .Where(key => !string.Equals(key, "Other", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        // Stored ordering is applied to whichever source won, before the Other option is added
        // with its cap.
        flavours = (await Data.FlavourMasterDefaults
                .SortByStoredOrderAsync(db, "flavours", tenantId, outletId, flavours, ct))
            .ToArray();

        // An outlet-specific cap row wins over a tenant-wide one, because OrderByDescending puts
        // true before false. Among rows at the same level, the most recently modified wins.
        var otherCapText = await db.GeneralMasters
            .AsNoTracking()
            .Where(m => m.ClientTenantId == tenantId
                        && (m.OutletId == null || m.OutletId == outletId)
                        && m.EventName == Data.GrowthAddOnCatalog.FlavourOtherAgentCapEvent
                        && m.IsActive)
            .OrderByDescending(m => m.OutletId != null)
            .ThenByDescending(m => m.ModifiedAt)
            .Select(m => m.Description)
            .FirstOrDefaultAsync(ct);
        // The cap is read as an invariant-culture decimal, rounded, and clamped to 1..5. For
        // example, "2.6" gives 3 and "12" gives 5. Math.Round rounds halves to even, so "2.5"
        // gives 2. A blank, unparsable, zero or negative value gives null.
        int? otherCap = decimal.TryParse(otherCapText,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsedCap) && parsedCap > 0
            ? (int)Math.Clamp(Math.Round(parsedCap), 1, 5)
            : null;
        // A null cap is passed through when no valid cap text was found.
        return Data.MasterCustomizationExtensions.WithOtherFlavour(flavours, otherCap);
    }

    /// <summary>
    /// Sizes come either from the outlet's first active cake product, taken in Id order, or, when
    /// no such product exists, from the size master rows.
    /// </summary>
    public async Task<IReadOnlyList<CustomOrderCakeSizeOption>> GetSizeOptionsAsync(
        int tenantId, int outletId, CancellationToken ct = default)
    {
        await EnsureScopeAsync(tenantId, outletId, ct);
        var pricing = await db.Products.AsNoTracking()
            .Where(p => p.ClientTenantId == tenantId && p.OutletId == outletId
                        && p.CategoryId == (int)Data.Catalog.MasterCategory.CakeCake && p.IsActive)
            .OrderBy(p => p.Id)
            .Select(p => new { p.Id, p.WeightKg })
            .FirstOrDefaultAsync(ct);
        // Once an active cake product exists, the size master rows are never consulted, even if
        // the resolved catalog comes back empty.
        if (pricing is not null)
        {
            // Either row may be missing, and its SizeRanges then reaches ResolveCatalog as null
            // along with the product weight.
            var flavour = await db.ItemFlavours.AsNoTracking()
                .FirstOrDefaultAsync(x =>
                    x.ClientTenantId == tenantId && x.OutletId == outletId &&
                    x.ProductId == pricing.Id, ct);
            // Only the first matching size row for the product is used; no order is applied.
            var size = await db.ItemSizes.AsNoTracking()
                .FirstOrDefaultAsync(x =>
                    x.ClientTenantId == tenantId && x.OutletId == outletId &&
                    x.ProductId == pricing.Id, ct);
            // The resolver combines flavour ranges, size ranges and the product weight into the
            // size catalogue.
            var effective = Data.IndentSizeResolver.ResolveCatalog(
                flavour?.SizeRanges, size?.SizeRanges, pricing.WeightKg);
            // Each resolved size maps to label, description, weight and servings through
            // IndentSizeCatalog.
            if (effective.Count > 0)
                return effective
                    .Select(x => new CustomOrderCakeSizeOption(
                        Data.IndentSizeCatalog.Label(x),
                        Data.IndentSizeCatalog.Description(x),
                        Data.IndentSizeCatalog.WeightKg(x),
                        Data.IndentSizeCatalog.SuggestedServings(x)))
                    .ToArray();
            // An empty catalogue yields no sizes at all; it does not fall back to the master rows.
            return [];
        }

        // GeneralMasters EventName for outlet-specific size rows.
        const string Master = "Size Manage Master";
        // No ordering is applied, so when names repeat, which duplicate is seen first depends on
        // the order the database returns.
        var labels = await db.GeneralMasters.AsNoTracking()
            .Where(m => m.ClientTenantId == tenantId
                        && m.OutletId == outletId
                        && m.EventName == Master
                        && m.IsActive)
            .ToArrayAsync(ct);
        // Rows are de-duplicated by Name, case-insensitively, before parsing. Only the first row
        // with a given name is ever considered, even if it later fails validation.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A row survives only if weightKg parses as a positive invariant-culture decimal. For
        // example, a weightKg of "0.5" with no suggestedServings gives weight 0.5 and 1 serving.
        // The label must be non-blank and at most 40 characters, and the description at most 80.
        // The results are sorted by weight ascending.
        return labels
            .Where(m => seen.Add(m.Name))
            .Select(m => new
            {
                Parsed = Data.KeyValueJson.TryParse(m.Description),
                Label = m.Name,
                Description = m.Description ?? string.Empty
            })
            .Where(x => x.Parsed.TryGetValue("weightKg", out var weightText) &&
                        decimal.TryParse(
                            weightText, NumberStyles.Number,
                            CultureInfo.InvariantCulture, out var weight) &&
                        weight > 0)
            .Select(x =>
            {
                // A non-blank "description" key in the JSON overrides the raw Description text
                // shown to the customer.
                x.Parsed.TryGetValue("description", out var master);
                // Without a "description" key, the raw Description text is shown and counts toward
                // the 80-character limit. Servings default to 1 when missing, unparsable or not
                // positive.
                return new CustomOrderCakeSizeOption(
                    x.Label,
                    string.IsNullOrWhiteSpace(master) ? x.Description : master.Trim(),
                    decimal.Parse(
                        x.Parsed["weightKg"], NumberStyles.Number,
                        CultureInfo.InvariantCulture),
                    x.Parsed.TryGetValue("suggestedServings", out var servings) &&
                        int.TryParse(servings, out var parsed) && parsed > 0
                            ? parsed
                            : 1);
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Label) &&
                        x.Label.Length <= 40 &&
                        x.Description.Length <= 80 &&
                        x.WeightKg > 0 && x.SuggestedServings > 0)
            .OrderBy(x => x.WeightKg)
            .ToArray();
    }

    /// <summary>
    /// Each row gives a price for one flavour at one weight. The flavour comes from Category, and
    /// the price and weight come from the "value" and "weightKg" keys. Rows are read in Id order.
    /// </summary>
    public async Task<IReadOnlyList<CustomOrderWeightPrice>> GetWeightPricesAsync(
        int tenantId, int outletId, CancellationToken ct = default)
    {
        // Same outlet-only scoping as the other master lookups; tenant-wide rows are not read.
        await EnsureScopeAsync(tenantId, outletId, ct);
        // GeneralMasters EventName for per-weight flavour prices.
        const string Master = "Weight Price Master";
        var labels = await db.GeneralMasters.AsNoTracking()
            .Where(m => m.ClientTenantId == tenantId
                        && m.OutletId == outletId
                        && m.EventName == Master
                        && m.IsActive)
            .OrderBy(m => m.Id)
            .ToArrayAsync(ct);
        // A row needs a non-blank flavour, a price of zero or more and a weight above zero. Rows
        // that share a flavour (ignoring case) and a weight are all dropped rather than one being
        // kept. For example, "Chocolate" at 1 kg for 500 and "chocolate" at 1.0 kg for 550 both
        // disappear, since decimal equality ignores scale. The sort by weight is stable, so rows
        // of equal weight keep Id order.
        return labels
            .Select(m =>
            {
                // A key that is missing leaves its text null, and that row then fails the TryParse
                // filter.
                var parsed = Data.KeyValueJson.TryParse(m.Description);
                parsed.TryGetValue("value", out var value);
                parsed.TryGetValue("weightKg", out var weight);
                return new
                {
                    Flavour = (m.Category ?? string.Empty).Trim(),
                    ValueText = value,
                    WeightText = weight
                };
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Flavour) &&
                        decimal.TryParse(
                            x.ValueText, NumberStyles.Number,
                            CultureInfo.InvariantCulture, out var price) &&
                        decimal.TryParse(
                            x.WeightText, NumberStyles.Number,
                            CultureInfo.InvariantCulture, out var kg) &&
                        price >= 0 && kg > 0)
            .Select(x => new CustomOrderWeightPrice(
                x.Flavour,
                decimal.Parse(x.WeightText!, NumberStyles.Number, CultureInfo.InvariantCulture),
                decimal.Parse(x.ValueText!, NumberStyles.Number, CultureInfo.InvariantCulture)))
            .Where(x => x.WeightKg > 0)
            .GroupBy(p => (Flavour: p.Flavour.ToUpperInvariant(), p.WeightKg))
            .Where(g => g.Count() == 1)
            .Select(g => g.Single())
            .OrderBy(p => p.WeightKg)
            .ToArray();
    }

    /// <summary>
    /// Returns one price per Flavour Price Master row. The flavour is the row Name and the price is
    /// the "value" key.
    /// </summary>
    public async Task<IReadOnlyList<CustomOrderFlavourPrice>> GetFlavourPricesAsync(
        int tenantId, int outletId, CancellationToken ct = default)
    {
        // Scope is checked for the pair before any master rows are read.
        await EnsureScopeAsync(tenantId, outletId, ct);
        const string Master = "Flavour Price Master";
        var labels = await db.GeneralMasters
            .AsNoTracking()
            .Where(m => m.ClientTenantId == tenantId
                        && m.OutletId == outletId
                        && m.EventName == Master
                        && m.IsActive)
            .OrderBy(m => m.Id)
            .ToArrayAsync(ct);
        // Unlike weight prices, names are neither trimmed nor de-duplicated and the value has no
        // range check. Rows keep Id order, and rows whose value is missing or unparsable are
        // skipped.
        return labels
            .Select(m => new
            {
                Parsed = Data.KeyValueJson.TryParse(m.Description),
                Flavour = m.Name
            })
            .Where(x => x.Parsed.ContainsKey("value") &&
                        decimal.TryParse(
                            x.Parsed["value"], NumberStyles.Number,
                            CultureInfo.InvariantCulture, out _))
            .Select(x => new CustomOrderFlavourPrice(
                x.Flavour,
                decimal.Parse(
                    x.Parsed["value"], NumberStyles.Number,
                    CultureInfo.InvariantCulture)))
            .ToArray();
    }
}
