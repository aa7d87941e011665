/*
 * Adds delivery tracking, reporting, reference-photo storage and cleanup, invoice completion and
 * the intake catalogue to the custom-order service, each scoped to one tenant and outlet. The two
 * command methods, UpdateDeliveryAsync and LinkInvoiceAsync, follow one pattern: hash the request,
 * return the earlier result for a replayed command id, open a serializable transaction, check the
 * outlet write guard, change the order, add a status event and a command row, then save and
 * commit. Read methods call EnsureScopeAsync first and filter their queries by tenant and outlet.
 * For invoicing, GetForInvoiceAsync loads lines and payments, ValidateFiscalMappingAsync checks
 * them against active products, and LinkInvoiceAsync records the invoice and completes the order.
 */
namespace POS.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using System.Text.Json;

public sealed partial class CustomOrderService
{
    public async Task<CustomOrder> UpdateDeliveryAsync(
        int tenant,
        int outlet,
        CustomOrderDeliveryUpdateRequest request,
        string actor,
        CancellationToken ct)
    {
        // The hash is taken before any database work so a repeated command id can be matched
        // against what it was first sent with; a non-null replay returns without writing anything
        // again.
        var hash = Hash(request);
        var replay = await ResolveReplayAsync(request.CommandId, hash, tenant, outlet, ct);
        if (replay is not null) return replay;
        await using var transaction = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var order = await ScopedOrderAsync(request.OrderId, tenant, outlet, ct);
        if (writeGuard is not null) await writeGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
        // The pattern match is exact and case-sensitive, so a null status, "ready" or "Completed"
        // all throw here; completion has to go through LinkInvoiceAsync.
        if (request.Status is not ("OutForDelivery" or "DeliveryException" or "Ready"))
            throw new InvalidOperationException("Use the handover and invoicing action to complete delivery.");
        if (!order.FulfilmentType.Equals("HomeDelivery", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Delivery tracking applies only to home-delivery orders.");
        var now = DateTime.UtcNow;
        // Delivery fields are overwritten on every call, even when the status does not change, and
        // Trim throws if any of them is null.
        order.DeliveryPartner = request.DeliveryPartner.Trim();
        order.DeliveryTrackingReference = request.TrackingReference.Trim();
        order.DeliveryWindow = request.DeliveryWindow.Trim();
        order.DeliveryInstructions = request.Instructions.Trim();
        order.UpdatedAtUtc = now;
        // The transition check and status event only run when the status actually changes,
        // compared without case. Resending the current status only refreshes the delivery fields,
        // and it still records a command row.
        if (!string.IsNullOrWhiteSpace(request.Status)
            && !request.Status.Equals(order.Status, StringComparison.OrdinalIgnoreCase))
        {
            // The allowed moves are looked up by the current status. If the current status has no
            // entry in Transitions, every change away from it is rejected.
            if (!Transitions.TryGetValue(order.Status, out var allowed)
                || !allowed.Contains(request.Status, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid delivery status transition.");
            var previous = order.Status;
            order.Status = request.Status;
            db.CustomOrderStatusEvents.Add(Event(order, previous, request.Status,
                "Delivery updated", actor, now));
        }
        // Recording the command in the same transaction is what lets a later replay of this
        // command id be resolved instead of being applied twice.
        db.CustomOrderCommands.Add(Command(request.CommandId, tenant, outlet, order.Id,
            "Delivery", hash, now));
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return order;
    }

    public async Task<CustomOrderReport> ReportAsync(
        int tenant,
        int outlet,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        // Creation time is read as a half-open window, from inclusive and to exclusive. Matching
        // rows are loaded into memory and the sums below are done there.
        var orders = await db.CustomOrders.AsNoTracking()
            .Where(x => x.ClientTenantId == tenant
                && x.OutletId == outlet
                && x.CreatedAtUtc >= fromUtc
                && x.CreatedAtUtc < toUtc)
            .ToListAsync(ct);
        // Margin is total minus tax minus estimated cost; for example 100 - 10 - 50 = 40.
        // Outstanding is total minus paid, so an overpaid order lowers it. The fulfilment counts
        // and status groups use exact, case-sensitive values.
        return new CustomOrderReport(
            orders.Count,
            orders.Sum(x => x.TotalAmount),
            orders.Sum(x => x.PaidAmount),
            orders.Sum(x => x.TotalAmount - x.PaidAmount),
            orders.Sum(x => x.DeliveryFee),
            orders.Sum(x => x.EstimatedCost),
            orders.Sum(x => x.TotalAmount - x.TaxAmount - x.EstimatedCost),
            orders.Count(x => x.FulfilmentType == "Pickup"),
            orders.Count(x => x.FulfilmentType == "HomeDelivery"),
            orders.GroupBy(x => x.Status).ToDictionary(x => x.Key, x => x.Sum(y => y.TotalAmount)));
    }

    public async Task<CustomOrderAttachment?> GetAttachmentAsync(
        int tenant,
        int outlet,
        Guid orderId,
        Guid attachmentId,
        CancellationToken ct)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        // Attachments with empty content are left out, so a photo removed by CleanupImagesAsync
        // comes back as null, the same as one that does not exist.
        return await db.CustomOrderAttachments.AsNoTracking()
            .SingleOrDefaultAsync(x =>
                x.Id == attachmentId
                && x.CustomOrderId == orderId
                && x.ClientTenantId == tenant
                && x.OutletId == outlet
                && x.ContentBase64 != "", ct);
    }

    /// <summary>
    /// Rows with blanked content do not count as stored images. This is the base query for both the
    /// storage figures and cleanup.
    /// </summary>
    private IQueryable<CustomOrderAttachment> StoredImages(int tenant, int outlet) =>
        db.CustomOrderAttachments.Where(x =>
            x.ClientTenantId == tenant
            && x.OutletId == outlet
            && x.ContentBase64 != "");

    /// <summary>
    /// Completed orders expire by CompletedAtUtc and cancelled orders by UpdatedAtUtc, strictly
    /// before the cutoff. Photos on orders in any other status never expire.
    /// </summary>
    private IQueryable<CustomOrderAttachment> ExpiredImages(
        int tenant,
        int outlet,
        DateTime cutoff) =>
        StoredImages(tenant, outlet).Where(x =>
            x.CustomOrder != null
            && (x.CustomOrder.Status == "Completed" && x.CustomOrder.CompletedAtUtc < cutoff
                || x.CustomOrder.Status == "Cancelled" && x.CustomOrder.UpdatedAtUtc < cutoff));

    private static void ValidateCutoff(DateTime cutoff)
    {
        // The cutoff must be at least 24 hours in the past and not before the Unix epoch. At 12:00
        // on day 2, a cutoff of 13:00 on day 1 is only 23 hours back and is rejected.
        if (cutoff > DateTime.UtcNow.AddHours(-24) || cutoff < DateTime.UnixEpoch)
            throw new InvalidOperationException(
                "Keep photos for at least 24 hours after order closure.");
    }

    public async Task<CustomOrderStorageSummary> StorageAsync(
        int tenant,
        int outlet,
        DateTime cutoff,
        CancellationToken ct)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        ValidateCutoff(cutoff);
        var all = StoredImages(tenant, outlet);
        var expired = ExpiredImages(tenant, outlet, cutoff);
        // The sizes are cast to long? so that summing an empty set gives null, which is then
        // reported as 0.
        return new(
            await all.CountAsync(ct),
            await all.SumAsync(x => (long?)x.SizeBytes, ct) ?? 0,
            await expired.CountAsync(ct),
            await expired.SumAsync(x => (long?)x.SizeBytes, ct) ?? 0,
            cutoff);
    }

    public async Task<CustomOrderImageCleanupResult> CleanupImagesAsync(
        int tenant,
        int outlet,
        DateTime cutoff,
        string actor,
        CancellationToken ct)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        ValidateCutoff(cutoff);
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        if (writeGuard is not null) await writeGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
        // Each call handles at most the 500 oldest expired images, so clearing a larger backlog
        // takes repeated calls. The order is included so its status can be written into the event.
        var images = await ExpiredImages(tenant, outlet, cutoff)
            .Include(x => x.CustomOrder).OrderBy(x => x.CreatedAtUtc).Take(500).ToListAsync(ct);
        // Bytes are summed before the loop sets each size to zero.
        var bytes = images.Sum(x => x.SizeBytes);
        foreach (var group in images.GroupBy(x => x.CustomOrderId))
        {
            var order = group.First().CustomOrder!;
            // One audit event is added per order. Its previous and new status are the same,
            // because only the photos change.
            db.CustomOrderStatusEvents.Add(Event(order, order.Status, order.Status,
                $"Removed {group.Count()} expired reference photo(s); order and accounting records retained.",
                actor, DateTime.UtcNow));
            foreach (var image in group)
            {
                // The row is kept and only its content is blanked. Empty content drops the image
                // from StoredImages, so a later call neither counts it nor removes it again.
                image.ContentBase64 = "";
                image.SizeBytes = 0;
                image.Kind = "Deleted";
            }
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new(images.Count, bytes);
    }

    public async Task<CustomOrder> GetForInvoiceAsync(
        int tenant,
        int outlet,
        Guid id,
        CancellationToken ct)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        // The order is loaded with change tracking so that the status and invoice changes
        // LinkInvoiceAsync makes to it are saved.
        return await db.CustomOrders.Include(x => x.Lines).Include(x => x.Payments)
            .SingleOrDefaultAsync(x =>
                x.Id == id
                && x.ClientTenantId == tenant
                && x.OutletId == outlet, ct)
            ?? throw new KeyNotFoundException("Custom order was not found in the active outlet.");
    }

    public async Task ValidateFiscalMappingAsync(
        int tenant,
        int outlet,
        CustomOrder order,
        CancellationToken ct)
    {
        // Lines without a product id are left out of the query but then fail the check in the loop
        // below.
        var ids = order.Lines.Where(x => x.ProductId.HasValue)
            .Select(x => x.ProductId!.Value).Distinct().ToList();
        // Global query filters are bypassed here. Scope is enforced explicitly through the tenant,
        // the category's outlet and the active flag.
        var products = await db.Products.IgnoreQueryFilters().Include(x => x.Variants)
            .Where(x => ids.Contains(x.Id)
                && x.ClientTenantId == tenant
                && x.Category != null
                && x.Category.OutletId == outlet
                && x.IsActive)
            .ToDictionaryAsync(x => x.Id, ct);
        foreach (var line in order.Lines)
        {
            if (line.ProductId is not int productId || !products.TryGetValue(productId, out var product))
                throw new InvalidOperationException(
                    "Every custom-order line must map to an active product in this outlet.");
            if (line.ProductVariantId is int variantId
                && !product.Variants.Any(x => x.Id == variantId))
                throw new InvalidOperationException(
                    $"The selected variant is not valid for {product.Name}.");
            // Tax rates must match exactly; any change to the product's rate after quoting blocks
            // invoicing.
            if (line.TaxRate != product.TaxRate)
                throw new InvalidOperationException(
                    $"The quoted tax rate for {line.Description} no longer matches {product.Name}. Requote the order before invoicing.");
        }
    }

    public async Task<CustomOrder> LinkInvoiceAsync(
        int tenant,
        int outlet,
        CustomOrderCompleteRequest request,
        int invoiceId,
        string invoiceNumber,
        string actor,
        CancellationToken ct)
    {
        // The invoice id and number are part of the hash, so the same command id sent with a
        // different invoice does not count as the same command.
        var hash = Hash(new { request, invoiceId, invoiceNumber });
        var replay = await ResolveReplayAsync(request.CommandId, hash, tenant, outlet, ct);
        if (replay is not null) return replay;
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        if (writeGuard is not null) await writeGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
        var order = await GetForInvoiceAsync(tenant, outlet, request.OrderId, ct);
        if (order.Status is not ("Ready" or "OutForDelivery"))
            throw new InvalidOperationException("Only a ready or dispatched custom order can be invoiced and completed.");
        // The order must be paid in full; an overpayment also passes.
        if (order.PaidAmount < order.TotalAmount)
            throw new InvalidOperationException("Full collection is required before completion.");
        var previous = order.Status;
        var now = DateTime.UtcNow;
        order.InvoiceCommandId = request.CommandId;
        order.InvoiceId = invoiceId;
        order.InvoiceNumber = invoiceNumber;
        order.Status = "Completed";
        order.CompletedAtUtc = now;
        order.UpdatedAtUtc = now;
        // This is called before the save so that whatever it adds is committed in the same
        // transaction as the completion.
        AddCompletionAccounting(order, request.CommandId, now);
        db.CustomOrderStatusEvents.Add(Event(order, previous, "Completed",
            $"Invoice {invoiceNumber} created", actor, now));
        db.CustomOrderCommands.Add(Command(request.CommandId, tenant, outlet, order.Id,
            "Complete", hash, now));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return order;
    }

    public async Task<CustomOrderSettingsDto> GetIntakeCatalogueAsync(
        int tenant, int outlet, CancellationToken ct)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        var channel = await db.CustomOrderBookingChannels.AsNoTracking().SingleOrDefaultAsync(
            x => x.ClientTenantId == tenant && x.OutletId == outlet, ct);
        // An outlet with no channel row gets an unsaved default channel, so the caller receives
        // default settings and the database is left unchanged.
        channel ??= new CustomOrderBookingChannel
        {
            ClientTenantId = tenant,
            OutletId = outlet
        };
        return Settings(channel);
    }

    /// <summary>
    /// The JSON columns are parsed by the Flavours, CakeSizes, Prices and WeightPrices helpers;
    /// every other field is copied directly.
    /// </summary>
    private static CustomOrderSettingsDto Settings(CustomOrderBookingChannel x) => new(
        x.Id,
        x.OutletId,
        x.DisplayName,
        x.IsActive,
        x.MinimumLeadHours,
        x.MinimumAdvancePercent,
        x.FreeDeliveryRadiusKm,
        x.DeliveryFeePerKm,
        x.DailyCapacity,
        x.AllowPickup,
        x.AllowHomeDelivery,
        x.ProofApprovalRequired,
        x.BrandProfileReady,
        x.OrderingRulesReady,
        x.DeliveryReady,
        x.PaymentsReady,
        x.TeamPermissionsReady,
        x.NotificationsReady,
        x.TestOrderReady,
        x.DefaultProductId,
        Flavours(x.FlavoursJson),
        CakeSizes(x.CakeSizesJson),
        Prices(x.FlavourPricesJson),
        WeightPrices(x.WeightPricesJson),
        x.PhotoRetentionHours,
        x.MaxPhotos,
        x.MaxOriginalPhotoMb,
        x.DefaultTaxRuleId);
}
