/*
 * Reads custom-order data for three callers: an admin poll for new public submissions, per-outlet
 * booking settings, and a customer view found by token. The queries that bypass the context's
 * query filters add their own tenant and outlet conditions. The settings read calls
 * EnsureScopeAsync first and writes a default channel row the first time an outlet is read, so it
 * is the only method here that saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure;

public sealed partial class CustomOrderService
{
    // Inflow alert: new public submissions (bookings and customer actions)
    // for this outlet, so admin sees inflow without a manual refresh.
    public async Task<List<IncomingCustomOrderSubmission>> SubmissionsAfterAsync(int tenant, int outlet, DateTime afterUtc, CancellationToken ct)
    {
        // The time bound is inclusive, so a submission stamped exactly at afterUtc comes back
        // again. Results are oldest first and capped at 200, so a larger backlog arrives over
        // later calls with a later afterUtc. Status "New" is labelled Booking and "NewAction"
        // CustomerAction.
        return await db.CustomOrderPublicSubmissions.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.ClientTenantId == tenant && x.OutletId == outlet && (x.Status == "New" || x.Status == "NewAction") && x.CreatedAtUtc >= afterUtc)
            .OrderBy(x => x.CreatedAtUtc)
            .Take(200)
            .Select(x => new IncomingCustomOrderSubmission(
                x.Id, x.Status == "New" ? "Booking" : "CustomerAction", x.ClientTenantId, x.OutletId,
                x.PayloadJson, x.CreatedAtUtc))
            .ToListAsync(ct);
    }

    public async Task<CustomOrderSettingsDto> GetSettingsAsync(int tenant, int outlet, CancellationToken ct)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        // SingleOrDefaultAsync throws if two channel rows exist for one tenant and outlet.
        var s = await db.CustomOrderBookingChannels.SingleOrDefaultAsync(x => x.ClientTenantId == tenant && x.OutletId == outlet, ct);
        if (s is null)
        {
            // The first read creates and saves a default row, so later reads find it.
            s = new CustomOrderBookingChannel { Id = Guid.NewGuid(), ClientTenantId = tenant, OutletId = outlet, UpdatedAtUtc = DateTime.UtcNow };
            db.Add(s);
            await db.SaveChangesAsync(ct);
        }
        return Settings(s);
    }

    public async Task<CustomOrderCustomerView?> GetCustomerViewAsync(Guid token, CancellationToken ct)
    {
        // Customer token only — no EnsureScope; the token alone selects the order.
        var order = await db.CustomOrders
            .IgnoreQueryFilters()
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.CustomerToken == token, ct);
        if (order is null)
        {
            return null;
        }
        // Returns only Proof attachments with stored content, newest first, and only those
        // matching the order's own tenant and outlet.
        var attachments = await db.CustomOrderAttachments
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(x => x.CustomOrderId == order.Id
                && x.ClientTenantId == order.ClientTenantId
                && x.OutletId == order.OutletId
                && x.Kind == "Proof"
                && x.ContentBase64 != "")
            .OrderByDescending(x => x.CreatedAtUtc)
            .Select(x => new CustomOrderPhoto(
                x.Id, x.FileName, x.Kind, x.ContentType, x.ContentBase64))
            .ToListAsync(ct);
        return new CustomOrderCustomerView(
            order.CustomerToken, order.OrderNumber, order.Status,
            order.DesignTitle, order.PromiseAtUtc, order.FulfilmentType,
            order.TotalAmount, order.PaidAmount, order.ProofStatus, attachments);
    }
}
