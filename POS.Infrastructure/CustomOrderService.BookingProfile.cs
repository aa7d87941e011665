/*
 * Builds the booking profile for one active booking channel from its settings, its JSON option
 * lists, the delivery locations and the tenant's other active outlets.
 */
using POS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Application.Interfaces.Services;
using System.Text.Json;
namespace POS.Infrastructure;
public sealed partial class CustomOrderService
{
    /// <summary>
    /// Returns null when the channel is missing or inactive. Global query filters are bypassed, so
    /// the outlet list is limited to the channel's tenant by the explicit ClientTenantId checks.
    /// That list includes the requested channel itself, carries channel ids rather than outlet ids,
    /// and is sorted by outlet name: active channels on outlets "B" and "A" produce A then B.
    /// </summary>
    public async Task<CustomOrderBookingProfile?> GetBookingProfileAsync(Guid channelId, CancellationToken ct = default) { var channel = await db.CustomOrderBookingChannels.IgnoreQueryFilters().AsNoTracking().SingleOrDefaultAsync(x => x.Id == channelId && x.IsActive, ct); if (channel is null) return null; var outlets = await db.CustomOrderBookingChannels.IgnoreQueryFilters().AsNoTracking().Join(db.Outlets.IgnoreQueryFilters().AsNoTracking(), channel => channel.OutletId, outlet => outlet.Id, (channel, outlet) => new { channel, outlet }).Where(x => x.channel.ClientTenantId == channel.ClientTenantId && x.outlet.ClientTenantId == channel.ClientTenantId && x.channel.IsActive && x.outlet.IsActive && !x.outlet.IsDeleted).OrderBy(x => x.outlet.Name).Select(x => new CustomOrderBookingOutlet(x.channel.Id, x.outlet.Name, x.outlet.City)).ToListAsync(ct); return new(channel.Id, channel.DisplayName, channel.MinimumLeadHours, channel.MinimumAdvancePercent, channel.FreeDeliveryRadiusKm, channel.DeliveryFeePerKm, channel.DailyCapacity, channel.AllowPickup, channel.AllowHomeDelivery, channel.ProofApprovalRequired, Flavours(channel.FlavoursJson), CakeSizes(channel.CakeSizesJson), await DeliveryLocationsAsync(ct), Prices(channel.FlavourPricesJson), WeightPrices(channel.WeightPricesJson), channel.MaxPhotos, channel.MaxOriginalPhotoMb, outlets, ""); }
}
