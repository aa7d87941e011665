/*
 * Applies a serial- or batch-tracked stock correction to an outlet's dbo.ProductSerialItems or
 * dbo.ProductBatches rows through raw SQL on the PosDbContext connection. ApplyAsync validates the
 * selection, then for each unit number reads the row under UPDLOCK,HOLDLOCK, computes the after
 * state, saves it, and re-reads it to confirm. On replay each before/after pair must equal the
 * change recorded in the snapshot. The computed changes then replace snapshot.UnitChanges.
 * EffectsHash fingerprints the movement together with those changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;

namespace POS.Infrastructure;

internal static class OutletTrackedStockAdjustment
{
    /// <summary>
    /// Units are normalized to UTC kinds and sorted case-insensitively by their after number, so
    /// the order of UnitChanges does not affect the hash; CreatedAt is hashed as ticks.
    /// </summary>
    internal static string EffectsHash(OutletStockAdjustmentSnapshotDto snapshot) => OutletStockTransferStore.Hash(new
    {
        snapshot.Movement.MovementType, snapshot.Movement.Quantity, snapshot.Movement.ReferenceType,
        snapshot.Movement.Reason, CreatedAt = snapshot.Movement.CreatedAt.Ticks, snapshot.BeforeQuantity, snapshot.AfterQuantity,
        snapshot.ReservedQuantity,
        Units = snapshot.UnitChanges.Select(x => new { Before = Normalize(x.Before), After = Normalize(x.After) }).OrderBy(x => x.After!.Number, StringComparer.OrdinalIgnoreCase)
    });
    internal static async Task ApplyAsync(PosDbContext db, OutletStockAdjustmentSnapshotDto snapshot, int tenant, int outlet, bool replay, CancellationToken ct)
    {
        // Preconditions: Mode must be "Serial" or "Batch", the movement must be StockIn or
        // StockOut, and no tracked field may be null; a set-count style movement is rejected.
        var selection = snapshot.Units ?? throw new InvalidOperationException("Tracked stock selection is required.");
        var movement = snapshot.Movement; var serial = selection.Mode == "Serial"; var incoming = movement.MovementType == StockMovementType.StockIn;
        if (selection.Mode is not ("Serial" or "Batch") || movement.MovementType is not (StockMovementType.StockIn or StockMovementType.StockOut))
            throw new InvalidOperationException("For tracked stock, add or remove exact units instead of setting an anonymous count.");
        if (selection.Serials is null || selection.BatchNumber is null || snapshot.UnitChanges is null)
            throw new InvalidOperationException("Tracked stock fields must not be null.");
        // Serials are trimmed and sorted so units are processed in a fixed order, and null entries
        // become empty strings so the next check rejects them; batch mode yields one trimmed batch
        // number.
        var values = serial ? selection.Serials.Select(x => x?.Trim() ?? "").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray() : [selection.BatchNumber.Trim()];
        // Allows 1 to 1000 values, each 1 to 100 characters for serials or 1 to 80 for batches,
        // distinct ignoring case; serial count must equal the quantity. Example: quantity 3 with
        // "A1", " a1 ", "B2" trims to two distinct values and is rejected.
        if (values.Length == 0 || values.Length > 1000 || values.Any(x => x.Length == 0 || x.Length > (serial ? 100 : 80)) || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length || (serial && values.Length != movement.Quantity))
            throw new InvalidOperationException("Provide one distinct serial per unit, or one batch number for the correction.");
        // Cost must survive rounding to two places unchanged (1.50 passes, 1.005 rounds to 1.00
        // and fails), and the dates are compared only when both are present.
        if (selection.UnitCost is < 0 || (selection.UnitCost is { } cost && decimal.Round(cost, 2) != cost) || selection.ManufacturedAt is { } made && selection.ExpiresAt is { } due && made.Date > due.Date)
            throw new InvalidOperationException("Enter a nonnegative unit cost with at most two decimals and valid batch dates.");
        // Serial mode needs an empty batch number with no cost or dates; batch mode needs an empty
        // serial list.
        if ((serial && (selection.BatchNumber.Length != 0 || selection.UnitCost is not null || selection.ManufacturedAt is not null || selection.ExpiresAt is not null)) || (!serial && selection.Serials.Count != 0))
            throw new InvalidOperationException("Serial and batch correction fields cannot be mixed.");
        // On replay the recorded changes are keyed case-insensitively by their after number, and
        // that set must match the current selection exactly.
        var expected = replay ? snapshot.UnitChanges.ToDictionary(x => x.After.Number, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, OutletStockUnitChange>(StringComparer.OrdinalIgnoreCase);
        if (replay && (expected.Count != values.Length || values.Any(x => !expected.ContainsKey(x))))
            throw new InvalidOperationException("Tracked correction identities differ from the recorded selection.");
        var changes = new List<OutletStockUnitChange>();
        foreach (var number in values)
        {
            var before = await ReadAsync(db, tenant, outlet, movement.ProductId, movement.ProductVariantId, number, serial, ct); OutletStockUnitState after;
            if (serial)
            {
                // Existing serials: a StockIn restores only a Damaged unit and a StockOut writes
                // off only an Available one; any unit with a sold invoice item is refused.
                if (before is not null && (before.SoldInvoiceItemId is not null || before.Status != (incoming ? "Damaged" : "Available")))
                    throw new InvalidOperationException("Only available serials can be written off; only damaged serials can be restored. Sold or reserved units cannot be corrected here.");
                if (before is null && !incoming) throw new InvalidOperationException("The selected serial is not available at this outlet.");
                // The read above is scoped to this outlet, product and variant, so a new serial is
                // also checked tenant-wide to stop a number being reused elsewhere.
                if (before is null && await db.Database.SqlQuery<int>($"SELECT 1 AS Value FROM dbo.ProductSerialItems WITH (UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND SerialNumber={number}").AnyAsync(ct)) throw new InvalidOperationException("This serial already belongs to another stock item or outlet.");
                // The row has no quantity column; Quantity 1 or 0 here matches what ReadAsync
                // derives from the status, so the post-save comparison can succeed.
                after = (before ?? new() { Number = number, CreatedAt = movement.CreatedAt }) with { Status = incoming ? "Available" : "Damaged", Quantity = incoming ? 1 : 0, UpdatedAt = movement.CreatedAt };
            }
            else
            {
                if (before is null && (!incoming || selection.UnitCost is null)) throw new InvalidOperationException("A new batch needs a stock-in correction and its unit cost.");
                // Cost and dates left unset are ignored; those supplied must match the stored
                // batch.
                if (before is not null && (selection.UnitCost is { } chosenCost && chosenCost != before.UnitCost || selection.ManufacturedAt is { } chosenMade && chosenMade.Date != before.ManufacturedAt?.Date || selection.ExpiresAt is { } chosenDue && chosenDue.Date != before.ExpiresAt?.Date))
                    throw new InvalidOperationException("A quantity correction cannot change an existing batch's cost or dates.");
                // Checked arithmetic throws OverflowException rather than wrapping. Example: 10 on
                // hand with a StockOut of 4 gives 6.
                var quantity = checked((before?.Quantity ?? 0) + (incoming ? movement.Quantity : -movement.Quantity));
                // Reserved units cannot be removed: 10 on hand with 8 reserved and a StockOut of 4
                // gives 6, which is below 8, so the correction is refused.
                if (quantity < 0 || quantity < (before?.ReservedQuantity ?? 0)) throw new InvalidOperationException("The batch has insufficient unreserved stock.");
                // A new batch stores the dates truncated to the day, matching how later
                // comparisons use .Date.
                after = (before ?? new() { Number = number, Status = "Batch", UnitCost = selection.UnitCost!.Value, ManufacturedAt = selection.ManufacturedAt?.Date, ExpiresAt = selection.ExpiresAt?.Date, CreatedAt = movement.CreatedAt }) with { Quantity = quantity, UpdatedAt = movement.CreatedAt };
            }
            // A replayed correction must reproduce the exact recorded before and after states; any
            // drift stops it.
            var change = new OutletStockUnitChange(before, after); if (replay && expected[number] != change) throw new InvalidOperationException("Serial or batch facts differ from the accepted correction. Reconciliation is required.");
            await SaveAsync(db, tenant, outlet, movement.ProductId, movement.ProductVariantId, before, after, serial, ct);
            // The re-read confirms the saved row equals the computed state, including columns the
            // UPDATE leaves untouched.
            if (await ReadAsync(db, tenant, outlet, movement.ProductId, movement.ProductVariantId, number, serial, ct) != after) throw new InvalidOperationException("Tracked stock correction did not produce its accepted facts.");
            changes.Add(change);
        }
        // Recorded in the sorted order of values; on replay these equal the accepted entries.
        snapshot.UnitChanges = changes;
    }
    /// <summary>
    /// Projects both tables into one shape: serials get quantity 1 when Available or Reserved,
    /// reserved 1 only when Reserved, zero cost and no batch dates; batches get status "Batch" and
    /// no transfer, warranty or sale. A null variant matches as 0, and more than one matching row
    /// throws.
    /// </summary>
    internal static Task<OutletStockUnitState?> ReadAsync(PosDbContext db, int tenant, int outlet, int product, int? variant, string number, bool serial, CancellationToken ct) => serial
        ? db.Database.SqlQuery<OutletStockUnitState>($"""
SELECT SerialNumber Number,Status,Imei2,TransferId,CASE WHEN Status IN(N'Available',N'Reserved') THEN 1 ELSE 0 END Quantity,
 CASE WHEN Status=N'Reserved' THEN 1 ELSE 0 END ReservedQuantity,CAST(0 AS decimal(18,2)) UnitCost,
 CAST(NULL AS datetime2) ManufacturedAt,CAST(NULL AS datetime2) ExpiresAt,WarrantyStartsAt,WarrantyEndsAt,SoldInvoiceItemId,CreatedAt,UpdatedAt
FROM dbo.ProductSerialItems WITH (UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND OutletId={outlet} AND ProductId={product}
 AND ISNULL(ProductVariantId,0)=ISNULL({variant},0) AND SerialNumber={number}
""").SingleOrDefaultAsync(ct)
        : db.Database.SqlQuery<OutletStockUnitState>($"""
SELECT BatchNumber Number,N'Batch' Status,N'' Imei2,CAST(NULL AS uniqueidentifier) TransferId,Quantity,ReservedQuantity,UnitCost,
 CAST(ManufacturedAt AS datetime2) ManufacturedAt,CAST(ExpiresAt AS datetime2) ExpiresAt,
 CAST(NULL AS datetime2) WarrantyStartsAt,CAST(NULL AS datetime2) WarrantyEndsAt,CAST(NULL AS int) SoldInvoiceItemId,CreatedAt,UpdatedAt
FROM dbo.ProductBatches WITH (UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND OutletId={outlet} AND ProductId={product}
 AND ISNULL(ProductVariantId,0)=ISNULL({variant},0) AND BatchNumber={number}
""").SingleOrDefaultAsync(ct);
    /// <summary>
    /// Inserts when no before state exists, otherwise updates. A batch update writes only Quantity
    /// and UpdatedAt, so cost and dates stay as stored.
    /// </summary>
    internal static async Task SaveAsync(PosDbContext db, int tenant, int outlet, int product, int? variant, OutletStockUnitState? before, OutletStockUnitState after, bool serial, CancellationToken ct)
    {
        // The serial insert leaves SoldInvoiceItemId to the database, since a new unit is unsold.
        if (serial && before is null) await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.ProductSerialItems(ClientTenantId,OutletId,ProductId,ProductVariantId,SerialNumber,Imei2,Status,TransferId,WarrantyStartsAt,WarrantyEndsAt,CreatedAt,UpdatedAt) VALUES({tenant},{outlet},{product},{variant},{after.Number},{after.Imei2},{after.Status},{after.TransferId},{after.WarrantyStartsAt},{after.WarrantyEndsAt},{after.CreatedAt},{after.UpdatedAt})", ct);
        else if (serial) await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.ProductSerialItems SET Status={after.Status},TransferId={after.TransferId},Imei2={after.Imei2},WarrantyStartsAt={after.WarrantyStartsAt},WarrantyEndsAt={after.WarrantyEndsAt},SoldInvoiceItemId={after.SoldInvoiceItemId},UpdatedAt={after.UpdatedAt} WHERE ClientTenantId={tenant} AND OutletId={outlet} AND ProductId={product} AND ISNULL(ProductVariantId,0)=ISNULL({variant},0) AND SerialNumber={after.Number}", ct);
        else if (before is null) await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.ProductBatches(ClientTenantId,OutletId,ProductId,ProductVariantId,BatchNumber,ManufacturedAt,ExpiresAt,Quantity,ReservedQuantity,UnitCost,CreatedAt,UpdatedAt) VALUES({tenant},{outlet},{product},{variant},{after.Number},{after.ManufacturedAt},{after.ExpiresAt},{after.Quantity},{after.ReservedQuantity},{after.UnitCost},{after.CreatedAt},{after.UpdatedAt})", ct);
        else await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.ProductBatches SET Quantity={after.Quantity},UpdatedAt={after.UpdatedAt} WHERE ClientTenantId={tenant} AND OutletId={outlet} AND ProductId={product} AND ISNULL(ProductVariantId,0)=ISNULL({variant},0) AND BatchNumber={after.Number}", ct);
    }
    /// <summary>
    /// Relabels the kind as UTC without shifting the time value.
    /// </summary>
    internal static DateTime? AsUtc(DateTime? value) => value is { } utc ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : null;
    /// <summary>
    /// Marks every date on the unit as UTC without converting it, so EffectsHash sees the same
    /// kinds whether the values came from SQL or from the snapshot.
    /// </summary>
    internal static OutletStockUnitState? Normalize(OutletStockUnitState? unit) => unit is null ? null : unit with
    {
        CreatedAt = DateTime.SpecifyKind(unit.CreatedAt, DateTimeKind.Utc),
        UpdatedAt = DateTime.SpecifyKind(unit.UpdatedAt, DateTimeKind.Utc),
        ManufacturedAt = AsUtc(unit.ManufacturedAt), ExpiresAt = AsUtc(unit.ExpiresAt), WarrantyStartsAt = AsUtc(unit.WarrantyStartsAt), WarrantyEndsAt = AsUtc(unit.WarrantyEndsAt)
    };
}
