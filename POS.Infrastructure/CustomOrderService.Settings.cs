/*
 * Validates and stores one outlet's custom-order booking settings, creating the outlet's channel
 * record on its first save. SaveSettingsAsync checks the request, default product and tax rule,
 * photo limits, the flavour and size menus, and then the prices against those menus, throwing
 * InvalidOperationException on the first failure. Optional values fall back to the stored channel
 * and then to built-in defaults. Nothing is saved until the single SaveChangesAsync call, and the
 * saved channel is mapped back through Settings.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Application.Interfaces.Repositories;

namespace POS.Infrastructure;

public sealed partial class CustomOrderService
{
    public async Task<CustomOrderSettingsDto> SaveSettingsAsync(int tenant, int outlet, CustomOrderSettingsDto request, CancellationToken ct)
    {
        // Runs before any validation or query below.
        await EnsureScopeAsync(tenant, outlet, ct);
        // The body's OutletId must match the outlet argument. Lead hours may be zero, the advance
        // percent must be between 0 and 100 inclusive, and capacity must be at least 1.
        if (request.OutletId != outlet || request.MinimumLeadHours < 0 || request.MinimumAdvancePercent is < 0 or > 100 || request.DailyCapacity <= 0)
            throw new InvalidOperationException("Custom-order settings are invalid or outside the active outlet.");
        if (request.FreeDeliveryRadiusKm < 0 || request.DeliveryFeePerKm < 0 || !(request.AllowPickup || request.AllowHomeDelivery))
            throw new InvalidOperationException("Delivery rates cannot be negative. Enable at least one fulfilment option.");
        // IgnoreQueryFilters bypasses the context's global filters, so tenant, outlet (through the
        // category) and active state are checked explicitly here.
        if (request.DefaultProductId is { } productId && !await db.Products.IgnoreQueryFilters().AnyAsync(x => x.Id == productId && x.ClientTenantId == tenant && x.Category != null && x.Category.OutletId == outlet && x.IsActive, ct))
            throw new InvalidOperationException("The default billing product must be an active product in this outlet.");
        var channel = await db.CustomOrderBookingChannels.SingleOrDefaultAsync(x => x.ClientTenantId == tenant && x.OutletId == outlet, ct);
        // Each limit resolves to the request value, then the stored channel value, then a default.
        // For example, a null request value with no channel gives 24 hours.
        var retention = request.PhotoRetentionHours ?? channel?.PhotoRetentionHours ?? 24;
        // With the same fallback, omitting the rule keeps the stored one.
        var taxRuleId = request.DefaultTaxRuleId ?? channel?.DefaultTaxRuleId;
        // A null, zero or negative id skips every tax check below.
        if (taxRuleId is > 0)
        {
            if (taxRules is null) throw new InvalidOperationException("Tax rules are unavailable.");
            var rule = (await taxRules.GetTaxRulesAsync(tenant, ct)).FirstOrDefault(x => x.Id == taxRuleId && x.IsActive)
                ?? throw new InvalidOperationException("Choose an active GST rule for this client.");
            // If DefaultProductId is null, nothing matches and the next check throws, so choosing
            // a tax rule also requires a default product. The product's GST percent, GST type and
            // cess must equal the rule's exactly.
            var product = await db.Products.IgnoreQueryFilters().SingleOrDefaultAsync(p => p.Id == request.DefaultProductId && p.ClientTenantId == tenant && p.Category != null && p.Category.OutletId == outlet && p.IsActive, ct);
            if (product is null || product.TaxRate != rule.GstPercent || product.GstType != rule.GstType || product.CessRate != rule.CessPercent)
                throw new InvalidOperationException("Choose a billing product with the selected GST rule. Update the product entry if needed; the quote and invoice must use the same tax.");
            // Checked after the product match, so a rule with cess fails here even when the
            // product matches it.
            if (rule.CessPercent != 0) throw new InvalidOperationException("Custom-order quotes do not yet support cess. Choose a supported billing product and GST rule.");
        }
        var maxPhotos = request.MaxPhotos ?? channel?.MaxPhotos ?? 4;
        var maxMb = request.MaxOriginalPhotoMb ?? channel?.MaxOriginalPhotoMb ?? 3;
        // A null request value with no channel gives 4 photos and 3 MB. A request for 9 photos is
        // rejected.
        if (maxPhotos is < 1 or > 8 || maxMb is < 1 or > 10)
            throw new InvalidOperationException("Allow 1–8 photos and 1–10 MB per original photo.");
        if (retention is < 24 or > 8760)
            throw new InvalidOperationException("Photo retention must be between 24 hours and one year.");
        if (channel is null)
        {
            // Keeps a client-supplied ChannelId unless it is Guid.Empty.
            channel = new CustomOrderBookingChannel { Id = request.ChannelId == Guid.Empty ? Guid.NewGuid() : request.ChannelId, ClientTenantId = tenant, OutletId = outlet };
            db.Add(channel);
        }
        // Names are trimmed, blanks are dropped, and case-insensitive duplicates keep their first
        // spelling. Only the first 20 survive, so 25 distinct names are cut to 20 without error.
        var flavours = (request.Flavours ?? [])
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
        if (flavours.Length < 2 || flavours.Any(x => x.Length > 80))
            throw new InvalidOperationException("Configure between 2 and 20 flavour names, each up to 80 characters.");
        // Duplicate weights keep the first entry, the rest are sorted by ascending weight and
        // capped at 20.
        var sizes = (request.CakeSizes ?? [])
            .Select(x => x with { Label = x.Label.Trim(), Description = x.Description.Trim() })
            .Where(x => x.Label.Length > 0)
            .DistinctBy(x => x.WeightKg)
            .OrderBy(x => x.WeightKg)
            .Take(20)
            .ToArray();
        if (sizes.Length < 2 || sizes.Any(x => x.Label.Length > 40 || x.Description.Length > 80 || x.WeightKg <= 0 || !(x.SuggestedServings > 0)))
            throw new InvalidOperationException("Configure between 2 and 20 valid cake sizes with positive weight and serving guidance.");
        // When omitted, prices come from the stored JSON and are re-checked against the new
        // flavour list, so deleting a flavour that still has a stored price fails.
        var prices = request.FlavourPrices ?? Prices(channel.FlavourPricesJson);
        if (prices.Any(x => x.Value < 0 || !flavours.Contains(x.Key, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Flavour prices must be non-negative and belong to the flavour menu.");
        // Only the tracked entity changes here; a later throw means nothing is saved.
        channel.FlavourPricesJson = JsonSerializer.Serialize(prices);
        var weights = request.WeightPrices ?? WeightPrices(channel.WeightPricesJson);
        // Allows at most 400 entries. Each must name a configured flavour (case-insensitive) and a
        // size of exactly equal weight. Pairs that differ only in case, such as "Vanilla"/1.0 and
        // "VANILLA"/1.0, count as duplicates.
        if (weights.Count > 400 || weights.Any(p => p.Price < 0 || !flavours.Contains(p.Flavour, StringComparer.OrdinalIgnoreCase) || !sizes.Any(w => w.WeightKg == p.WeightKg)) || weights.GroupBy(p => (p.Flavour.ToUpperInvariant(), p.WeightKg)).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Weight prices must be unique, non-negative, and match a configured flavour and size. Remove prices for deleted sizes first.");
        channel.WeightPricesJson = JsonSerializer.Serialize(weights);
        channel.PhotoRetentionHours = retention;
        channel.MaxPhotos = maxPhotos;
        channel.MaxOriginalPhotoMb = maxMb;
        channel.DefaultTaxRuleId = taxRuleId;
        channel.DisplayName = "ZippiBill Custom Order Studio";
        channel.IsActive = request.IsActive;
        channel.MinimumLeadHours = request.MinimumLeadHours;
        channel.MinimumAdvancePercent = request.MinimumAdvancePercent;
        channel.FreeDeliveryRadiusKm = request.FreeDeliveryRadiusKm;
        channel.DeliveryFeePerKm = request.DeliveryFeePerKm;
        channel.DailyCapacity = request.DailyCapacity;
        channel.AllowPickup = request.AllowPickup;
        channel.AllowHomeDelivery = request.AllowHomeDelivery;
        channel.ProofApprovalRequired = request.ProofApprovalRequired;
        channel.BrandProfileReady = request.BrandProfileReady;
        channel.OrderingRulesReady = request.OrderingRulesReady;
        channel.DeliveryReady = request.DeliveryReady;
        channel.PaymentsReady = request.PaymentsReady;
        channel.TeamPermissionsReady = request.TeamPermissionsReady;
        channel.NotificationsReady = request.NotificationsReady;
        channel.TestOrderReady = request.TestOrderReady;
        channel.DefaultProductId = request.DefaultProductId;
        channel.FlavoursJson = JsonSerializer.Serialize(flavours);
        channel.CakeSizesJson = JsonSerializer.Serialize(sizes);
        channel.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        // Maps the channel as just saved.
        return Settings(channel);
    }
}
