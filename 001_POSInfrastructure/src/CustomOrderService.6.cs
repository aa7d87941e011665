using POS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Models;
using System.Text.Json;
namespace POS.Infrastructure;
public sealed partial class CustomOrderService
{
    /// <summary>
    /// Looks up an active channel by id and returns null when none matches. IgnoreQueryFilters is
    /// used because the public page has no tenant context, so the tenant is taken from the channel
    /// and then applied by hand to both channels and outlets. The outlet list holds every active
    /// channel of that tenant whose outlet is active and not deleted, sorted by outlet name.
    /// </summary>
    public async Task<CustomOrderBookingProfile?> BookingProfileAsync(Guid channelId, CancellationToken ct = default) { var channel = await db.CustomOrderBookingChannels.IgnoreQueryFilters().AsNoTracking().SingleOrDefaultAsync(x => x.Id == channelId && x.IsActive, ct); if (channel is null) return null; var outlets = await db.CustomOrderBookingChannels.IgnoreQueryFilters().AsNoTracking().Join(db.Outlets.IgnoreQueryFilters().AsNoTracking(), channel => channel.OutletId, outlet => outlet.Id, (channel, outlet) => new { channel, outlet }).Where(x => x.channel.ClientTenantId == channel.ClientTenantId && x.outlet.ClientTenantId == channel.ClientTenantId && x.channel.IsActive && x.outlet.IsActive && !x.outlet.IsDeleted).OrderBy(x => x.outlet.Name).Select(x => new CustomOrderBookingOutlet(x.channel.Id, x.outlet.Name, x.outlet.City)).ToListAsync(ct); return new(channel.Id, channel.DisplayName, channel.MinimumLeadHours, channel.MinimumAdvancePercent, channel.FreeDeliveryRadiusKm, channel.DeliveryFeePerKm, channel.DailyCapacity, channel.AllowPickup, channel.AllowHomeDelivery, channel.ProofApprovalRequired, Flavours(channel.FlavoursJson), CakeSizes(channel.CakeSizesJson), await DeliveryLocationsAsync(ct), Prices(channel.FlavourPricesJson), WeightPrices(channel.WeightPricesJson), channel.MaxPhotos, channel.MaxOriginalPhotoMb, outlets, ""); }
    /// <summary>
    /// The customer token is the only key here, with query filters ignored, so whoever holds the
    /// token sees the order; an unknown token gives null.
    /// </summary>
    public async Task<CustomOrderCustomerView?> CustomerViewAsync(Guid token, CancellationToken ct = default) { var order = await db.CustomOrders.IgnoreQueryFilters().AsNoTracking().SingleOrDefaultAsync(x => x.CustomerToken == token, ct); if (order is null) return null; return await ViewAsync(order, ct); }
    /// <summary>
    /// Blank or malformed JSON gives null instead of throwing, so one bad setting does not break
    /// the whole profile.
    /// </summary>
    static IReadOnlyDictionary<string, decimal>? Prices(string? json) { if (string.IsNullOrWhiteSpace(json)) return null; try { return JsonSerializer.Deserialize<Dictionary<string, decimal>>(json); } catch { return null; } }
    static WeightPriceSlab[]? WeightPrices(string? json) { if (string.IsNullOrWhiteSpace(json)) return null; try { return JsonSerializer.Deserialize<WeightPriceSlab[]>(json); } catch { return null; } }
    /// <summary>
    /// Flavours and cake sizes fall back to an empty list when blank, malformed or JSON null,
    /// unlike prices, which fall back to null.
    /// </summary>
    static IReadOnlyList<string> Flavours(string? json) { if (string.IsNullOrWhiteSpace(json)) return []; try { return JsonSerializer.Deserialize<string[]>(json) ?? []; } catch { return []; } }
    static IReadOnlyList<CustomOrderCakeSizeOption> CakeSizes(string? json) { if (string.IsNullOrWhiteSpace(json)) return []; try { return JsonSerializer.Deserialize<CustomOrderCakeSizeOption[]>(json) ?? []; } catch { return []; } }
}
