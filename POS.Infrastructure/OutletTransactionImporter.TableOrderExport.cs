/*
 * Exports open QR table orders of one outlet within one tenant as snapshot DTOs, in pages of up to
 * 200 with ids above a cursor. Orders are read untracked with their tables and items, then
 * customer ids are turned into sync ids through one batched lookup. Each order is mapped to a
 * snapshot, and catalog references are attached to each snapshot afterwards.
 */
using Microsoft.EntityFrameworkCore;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure;

public sealed partial class OutletTransactionImporter
{
    public async Task<List<OutletTableOrderSnapshotDto>> ExportTableOrdersAsync(
        int outlet, int tenant, int afterId, CancellationToken cancellationToken = default)
    {
        // Sorting by Id before Take(200) lets a caller pass the last returned Id as afterId to get
        // the next page. When nothing matches, the result is an empty list.
        var orders = await db.TableOrders
            .AsNoTracking()
            .Include(x => x.DiningTable)
            .Include(x => x.Items)
            .Where(x => x.Id > afterId &&
                x.DiningTable != null && x.DiningTable.OutletId == outlet &&
                x.DiningTable.Outlet!.ClientTenantId == tenant &&
                x.OrderSource == "QR" &&
                x.ExternalOrderStatus == "New" &&
                x.ClosedAt == null)
            .OrderBy(x => x.Id)
            .Take(200)
            .ToListAsync(cancellationToken);

        var customerIds = orders.Select(o => o.CustomerId).ToArray();
        // The tenant filter means a customer from another tenant is not found, so its order gets a
        // null CustomerSyncId.
        var customers = await db.Customers
            .Where(x => x.ClientTenantId == tenant && customerIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId })
            .ToDictionaryAsync(x => x.Id, x => x.SyncId, cancellationToken);

        // For example, an order with CustomerId 7 gets the SyncId of customer 7 in this tenant.
        // One with no CustomerId gets null.
        var snapshots = orders.Select(o => new OutletTableOrderSnapshotDto
        {
            Id = o.Id,
            SyncId = o.SyncId,
            CustomerSyncId = o.CustomerId.HasValue && customers.TryGetValue(o.CustomerId.Value, out var id) ? id : null,
            CustomerName = o.CustomerName,
            CustomerPhone = o.CustomerPhone,
            CustomerAddress = o.CustomerAddress,
            OrderReceivedAt = o.OrderReceivedAt,
            EstimatedReadyAt = o.EstimatedReadyAt,
            ClosedAt = o.ClosedAt,
            FulfillmentStatus = o.FulfillmentStatus,
            OrderSource = o.OrderSource,
            ExternalOrderStatus = o.ExternalOrderStatus,
            ExternalOrderId = o.ExternalOrderId,
            ExternalCustomerName = o.ExternalCustomerName,
            ExternalCustomerMobile = o.ExternalCustomerMobile,
            LastSyncTime = o.LastSyncTime,
            Items = o.Items.Select(i => new OutletTableOrderItemSnapshotDto
            {
                SyncId = i.SyncId, ProductId = i.ProductId, ProductName = i.ProductName,
                Quantity = i.Quantity, UnitPrice = i.UnitPrice, Notes = i.Notes,
                StockDeducted = i.StockDeducted, ModifiersJson = i.ModifiersJson,
                ModifiersTotal = i.ModifiersTotal, VoidedAt = i.VoidedAt, VoidReason = i.VoidReason
            }).ToList()
        }).ToList();

        foreach (var snapshot in snapshots)
        {
            // Each snapshot is awaited in turn, so only one query runs on the shared context at a
            // time.
            snapshot.CatalogReferences = await OutletCatalogIdentity.CaptureAsync(
                db, snapshot, tenant, outlet, cancellationToken);
            snapshot.CatalogReferenceVersion = 1;
        }
        return snapshots;
    }
}
