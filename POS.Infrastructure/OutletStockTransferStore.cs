/*
 * Records stock transfers between two outlets of one tenant as dispatch and receipt documents,
 * each stored as JSON with a SHA-256 hash, and ties each document to one stock movement.
 * ApplyAsync runs inside the caller's transaction at one outlet. It validates the snapshot, takes
 * a per-transfer application lock and checks the route and item mapping. It then either confirms
 * an already stored document against its stock command, or applies the movement and inserts the
 * document. DeliverAsync opens its own serializable transaction to accept dispatches arriving at a
 * destination and receipts arriving back at the source.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;

namespace POS.Infrastructure;

/// Durable apply for outlet transfers and their stock mutation. Exact retries no-op; a conflicting retry or missing movement blocks replay.
public static class OutletStockTransferStore
{
    /// <summary>
    /// Produces upper-case hex of SHA-256 over the JSON text, so two values compare equal only when
    /// their serialized JSON is identical, property for property.
    /// </summary>
    public static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// A stored payload of the JSON literal null is rejected rather than returned as null.
    /// </summary>
    internal static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json) ?? throw new InvalidOperationException("Missing transfer facts.");

    internal static async Task LockAsync(PosDbContext db, Guid id, CancellationToken ct)
    {
        // sp_getapplock with a Transaction owner needs an open transaction, and the lock is held
        // until that transaction commits or rolls back.
        if (db.Database.CurrentTransaction is null) throw new InvalidOperationException("Transfer changes require a transaction.");
        var resource = $"OUTLET-TRANSFER:{id:D}";
        // The lock is scoped to one transfer id, so different transfers do not block each other.
        // It waits up to 15 seconds, and any negative result is raised as SQL error 51020, so the
        // caller fails instead of continuing without the lock.
        await db.Database.ExecuteSqlInterpolatedAsync($"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={resource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000;\r\nIF @result<0 THROW 51020,'Transfer is busy. Please retry.',1;", ct);
    }

    /// <summary>
    /// A missing route row throws instead of returning null, so a transfer cannot proceed before
    /// its mapping is synchronized.
    /// </summary>
    internal static async Task<OutletStockRouteDto> RouteAsync(PosDbContext db, Guid id, int tenant, CancellationToken ct) =>
        Read<OutletStockRouteDto>(await db.Database.SqlQuery<string>($"SELECT PayloadJson AS Value FROM dbo.OutletStockRoutes WHERE Id={id} AND ClientTenantId={tenant}").SingleOrDefaultAsync(ct) ?? throw new InvalidOperationException("Synchronize the transfer mapping before dispatching stock."));

    public static async Task<OutletStockDispatchDto?> DispatchAsync(PosDbContext db, Guid id, int tenant, CancellationToken ct)
    {
        // Returns null when no dispatch was accepted under this tenant, and the tenant filter
        // hides ids that belong to other tenants.
        var json = await db.Database.SqlQuery<string>($"SELECT PayloadJson AS Value FROM dbo.OutletStockDispatches WHERE Id={id} AND ClientTenantId={tenant}").SingleOrDefaultAsync(ct);
        return json is null ? null : Read<OutletStockDispatchDto>(json);
    }

    public static async Task<OutletStockReceiptDto?> ReceiptAsync(PosDbContext db, Guid id, int tenant, CancellationToken ct)
    {
        var json = await db.Database.SqlQuery<string>($"SELECT PayloadJson AS Value FROM dbo.OutletStockReceipts WHERE Id={id} AND ClientTenantId={tenant}").SingleOrDefaultAsync(ct);
        return json is null ? null : Read<OutletStockReceiptDto>(json);
    }

    /// <summary>
    /// Resolves synchronized ids to local integer keys, and the product must sit in a category of
    /// the given outlet.
    /// </summary>
    internal static async Task<(int Product, int? Variant)> ItemAsync(PosDbContext db, int tenant, int outlet, Guid product, Guid? variant, string uom, CancellationToken ct, string? trackingMode = null)
    {
        var p = await db.Products.AsNoTracking().SingleOrDefaultAsync(x => x.SyncId == product && x.ClientTenantId == tenant && x.Category.OutletId == outlet, ct) ?? throw new InvalidOperationException("The mapped item is missing at this outlet. Synchronize or review the catalog.");
        // A null variant id yields a null variant key; otherwise the variant must belong to the
        // resolved product.
        var v = variant is null ? null : await db.ProductVariants.AsNoTracking().SingleOrDefaultAsync(x => x.SyncId == variant && x.ProductId == p.Id && x.ClientTenantId == tenant, ct) ?? throw new InvalidOperationException("The mapped variant is missing at this outlet.");
        // The stock flag comes from the variant when there is one, otherwise from the product. The
        // tracking mode must equal the route's, which defaults to "None". Units of measure compare
        // trimmed and case-insensitively, so " kg" matches "KG".
        if (!(v?.TrackStock ?? p.TrackStock) || p.TrackingMode != (trackingMode ?? "None") || string.IsNullOrWhiteSpace(uom) || !string.Equals(p.Uom.Trim(), uom.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The mapped stock tracking or unit of measure has changed. Review the transfer mapping.");
        return (p.Id, v?.Id);
    }

    internal static void ValidateDispatch(OutletStockDispatchDto d, int tenant)
    {
        var r = d.Route;
        // Requires set ids, the caller's tenant, two distinct positive outlets, a positive
        // quantity, a timestamp, and a non-blank actor and reason of at most 200 characters each.
        if (d.Id == Guid.Empty || r is null || r.Id == Guid.Empty || r.ClientTenantId != tenant || r.SourceOutletId <= 0 || r.DestinationOutletId <= 0
            || r.SourceOutletId == r.DestinationOutletId || r.SourceProduct == Guid.Empty || r.DestinationProduct == Guid.Empty || d.Quantity <= 0
            || d.DispatchedAt == default || string.IsNullOrWhiteSpace(d.DispatchedBy) || d.DispatchedBy.Length > 200
            || string.IsNullOrWhiteSpace(d.Reason) || d.Reason.Length > 200)
            throw new InvalidOperationException("Invalid stock dispatch identity, scope or facts.");
        // The remaining checks are left to OutletTrackedStockTransfer.Validate.
        OutletTrackedStockTransfer.Validate(d);
    }

    internal static void ValidateReceipt(OutletStockReceiptDto receipt, OutletStockDispatchDto dispatch)
    {
        // The receipt binds to the dispatch by id and by a hash of its whole content, so a receipt
        // made against any different dispatch facts is rejected.
        if (receipt.OperationId == Guid.Empty || receipt.TransferId != dispatch.Id || receipt.ClientTenantId != dispatch.Route.ClientTenantId
            || receipt.SourceOutletId != dispatch.Route.SourceOutletId || receipt.DestinationOutletId != dispatch.Route.DestinationOutletId
            || receipt.DispatchHash != Hash(dispatch) || receipt.ReceivedAt == default
            || string.IsNullOrWhiteSpace(receipt.ReceivedBy) || receipt.ReceivedBy.Length > 200)
            throw new InvalidOperationException("Receipt does not match the accepted dispatch.");
    }

    /// <summary>
    /// The replay flag is passed on to the stock command for a first acceptance; confirming paths
    /// always pass true.
    /// </summary>
    internal static async Task ApplyAsync(PosDbContext db, OutletStockTransferSnapshot snapshot, int tenant, int outlet, bool replay, CancellationToken ct)
    {
        var d = snapshot.Dispatch;
        ValidateDispatch(d, tenant);
        // The lock is taken before the existence checks below, so the read-then-insert sequence
        // cannot race another transaction on the same transfer.
        await LockAsync(db, d.Id, ct);
        var dispatching = snapshot.Action == nameof(OutletStockTransferAction.Dispatch);
        // A dispatch is accepted only at the source outlet and a receipt only at the destination
        // outlet.
        if (!(dispatching || snapshot.Action == nameof(OutletStockTransferAction.Receive)) || (dispatching ? d.Route.SourceOutletId : d.Route.DestinationOutletId) != outlet)
            throw new InvalidOperationException("A transfer must be accepted by its owning outlet.");
        var route = await RouteAsync(db, d.Route.Id, tenant, ct);
        // The snapshot's route must match the stored route exactly, not just by id.
        if (Hash(route) != Hash(d.Route)) throw new InvalidOperationException("The transfer mapping differs from the configured route.");
        // Dispatching resolves the source product and variant, while receiving resolves the
        // destination ones.
        var item = await ItemAsync(db, tenant, outlet, dispatching ? route.SourceProduct : route.DestinationProduct, dispatching ? route.SourceVariant : route.DestinationVariant, route.Uom, ct, route.TrackingMode);
        var prior = await DispatchAsync(db, d.Id, tenant, ct);
        // An already accepted dispatch must be byte-for-byte identical once serialized.
        if (prior is not null && Hash(prior) != Hash(d)) throw new InvalidOperationException("Dispatch facts cannot change after acceptance.");
        var receipt = snapshot.Receipt;
        if (!dispatching)
        {
            // Receiving needs the dispatch already stored in this database.
            if (prior is null || receipt is null) throw new InvalidOperationException("Receive only a synchronized, accepted dispatch.");
            ValidateReceipt(receipt, d);
        }
        else if (receipt is not null) throw new InvalidOperationException("Dispatch cannot also receive stock.");
        var stock = snapshot.Stock; var move = stock.Movement;
        // The units must equal the selection derived from the dispatch, with the second argument
        // true when receiving.
        if (Hash(stock.Units) != Hash(OutletTrackedStockTransfer.StockSelection(d, !dispatching))) throw new InvalidOperationException("Transfer units differ from the accepted dispatch.");
        // The movement must be exactly the one the documents imply. For example, a dispatch of
        // quantity 5 becomes a StockOut of 5 at the source, stamped DispatchedAt, with the reason
        // from MovementReason.
        if (stock.OperationId != (dispatching ? d.Id : receipt!.OperationId) || move.ClientTenantId != tenant || move.OutletId != outlet || move.ProductId != item.Product || move.ProductVariantId != item.Variant || move.Quantity != d.Quantity || move.ReferenceType != ReferenceType.Adjustment || move.MovementType != (dispatching ? StockMovementType.StockOut : StockMovementType.StockIn) || move.CreatedAt != (dispatching ? d.DispatchedAt : receipt!.ReceivedAt) || move.Reason != MovementReason(d.Id, dispatching))
            throw new InvalidOperationException("Transfer movement differs from its accepted document.");
        // The dispatch was already accepted here, so the stock command is only confirmed and
        // nothing is inserted.
        if (dispatching && prior is not null)
        {
            // Called as a replay with no callback. A true result throws, which blocks the replay.
            if (await StockMovementRepository.ApplyAdjustmentAsync(db, stock, tenant, outlet, true, ct, true, null)) throw new InvalidOperationException("Dispatch exists without its original stock command receipt.");
            return;
        }
        // The receipt path follows the same rule: a stored receipt must match exactly, and its
        // stock command is only confirmed.
        if (!dispatching && await ReceiptAsync(db, d.Id, tenant, ct) is { } p)
        {
            if (Hash(p) != Hash(receipt!)) throw new InvalidOperationException("Receipt facts cannot change after acceptance.");
            if (await StockMovementRepository.ApplyAdjustmentAsync(db, stock, tenant, outlet, true, ct, true, null)) throw new InvalidOperationException("Physical receipt exists without its original stock command receipt.");
            return;
        }
        // On first acceptance the adjustment runs the tracked-unit transfer through the callback,
        // and a false result throws. The document is inserted afterwards in the same transaction,
        // so the movement and the document commit together.
        if (!await StockMovementRepository.ApplyAdjustmentAsync(db, stock, tenant, outlet, replay, ct, true, () => OutletTrackedStockTransfer.ApplyAsync(db, snapshot, replay, ct))) throw new InvalidOperationException("A stock command exists without its transfer document. Reconciliation is required.");
        if (dispatching) await InsertDispatchAsync(db, d, ct);
        else await InsertReceiptAsync(db, receipt!, ct);
    }

    /// <summary>
    /// Gives "Dispatched transfer " or "Received transfer " followed by the hyphenated id. The
    /// movement check in ApplyAsync compares against this text.
    /// </summary>
    internal static string MovementReason(Guid id, bool dispatch) => $"{(dispatch ? "Dispatched" : "Received")} transfer {id:D}";

    private static Task<int> InsertDispatchAsync(PosDbContext db, OutletStockDispatchDto d, CancellationToken ct) =>
        db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.OutletStockDispatches(Id,ClientTenantId,SourceOutletId,DestinationOutletId,PayloadJson,PayloadHash) VALUES({d.Id},{d.Route.ClientTenantId},{d.Route.SourceOutletId},{d.Route.DestinationOutletId},{JsonSerializer.Serialize(d)},{Hash(d)})", ct);

    private static Task<int> InsertReceiptAsync(PosDbContext db, OutletStockReceiptDto r, CancellationToken ct) =>
        db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.OutletStockReceipts(Id,OperationId,ClientTenantId,SourceOutletId,DestinationOutletId,PayloadJson,PayloadHash) VALUES({r.TransferId},{r.OperationId},{r.ClientTenantId},{r.SourceOutletId},{r.DestinationOutletId},{JsonSerializer.Serialize(r)},{Hash(r)})", ct);

    public static async Task DeliverAsync(PosDbContext db, OutletStockTransferDelivery delivery, int tenant, int outlet, CancellationToken ct)
    {
        // Everything commits or nothing does, because any throw leaves the loop and disposing the
        // uncommitted transaction rolls it back.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        foreach (var d in delivery.Dispatches)
        {
            ValidateDispatch(d, tenant);
            // Incoming dispatches are accepted only by their destination outlet.
            if (d.Route.DestinationOutletId != outlet) throw new InvalidOperationException("Incoming dispatch has the wrong destination.");
            await LockAsync(db, d.Id, ct);
            if (Hash(await RouteAsync(db, d.Route.Id, tenant, ct)) != Hash(d.Route)) throw new InvalidOperationException("Incoming dispatch has an unknown product mapping.");
            var existing = await DispatchAsync(db, d.Id, tenant, ct);
            // An identical dispatch that was already stored is skipped, so redelivery has no
            // effect.
            if (existing is null) await InsertDispatchAsync(db, d, ct);
            else if (Hash(existing) != Hash(d)) throw new InvalidOperationException("Incoming dispatch conflicts with accepted facts.");
        }
        foreach (var r in delivery.Receipts)
        {
            // Receipt observations travel back to the transfer's source outlet.
            if (r.ClientTenantId != tenant || r.SourceOutletId != outlet) throw new InvalidOperationException("Receipt observation has the wrong source.");
        await LockAsync(db, r.TransferId, ct);
            // The receipt is checked against the dispatch stored at this outlet.
            var d = await DispatchAsync(db, r.TransferId, tenant, ct) ?? throw new InvalidOperationException("Receipt has no original dispatch.");
            ValidateReceipt(r, d);
            var existing = await ReceiptAsync(db, r.TransferId, tenant, ct);
            // Only the first sight of a receipt releases the source units and records the receipt,
            // so a repeated delivery does not release twice.
            if (existing is null) { await OutletTrackedStockTransfer.ReleaseSourceAsync(db, d, r, ct); await InsertReceiptAsync(db, r, ct); }
            else if (Hash(existing) != Hash(r)) throw new InvalidOperationException("Incoming receipt conflicts with accepted facts.");
        }
        await tx.CommitAsync(ct);
    }
}
