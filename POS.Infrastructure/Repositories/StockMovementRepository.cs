/*
 * Records stock adjustments and inter-outlet transfers, and reads stock movements and inventory
 * balances. Adjustments and transfers must run inside a transaction the caller has already opened.
 * Each takes SQL Server application locks. Each then looks for a FinancialSyncCommands receipt
 * keyed by tenant, operation id, kind and outlet: a retry with the same request hash returns
 * without effect, and a different hash throws. Neither path writes InventoryBalances directly.
 * Each saves StockMovements rows, reads the balance back and compares it with the quantity it
 * computed. The receipt is inserted last, in the same transaction as the movements.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Repositories;

public class StockMovementRepository : IStockMovementRepository
{
    /// <summary>
    /// Both fields are set only by the constructor and used by every instance method.
    /// </summary>
    private PosDbContext dbContext;
    private ICurrentUserContext currentUser;

    /// <summary>
    /// Checks the caller's rights and builds a version-1 snapshot from the request, then hands it
    /// to ApplyAdjustmentAsync, which fills in the before, after and reserved quantities.
    /// </summary>
    public async Task<OutletStockAdjustmentSnapshotDto?> AdjustAsync(
        InventoryAdjustmentDto request, CancellationToken ct = default)
    {
        if (!currentUser.IsSuperAdmin && currentUser.RoleCode != "OWNER" &&
            !currentUser.HasPermission("inventory.write_off"))
            throw new UnauthorizedAccessException("Stock adjustment permission is required.");
        // SingleAsync throws when no product has this id.
        var product = await dbContext.Products.Include(x => x.Category).SingleAsync(
            x => x.Id == request.ProductId, ct);
        // A product without a tenant, or whose category is missing or sits at another outlet, is
        // rejected before any access check.
        if (product.ClientTenantId is not int tenant
            || product.Category?.OutletId != request.OutletId)
            throw new InvalidOperationException("Stock must be adjusted at the product's owning outlet.");
        // For this check an empty OutletIds list puts no outlet restriction on a non-super-admin
        // user of the same tenant.
        if (!currentUser.IsSuperAdmin && (currentUser.ClientTenantId != tenant ||
            (currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(request.OutletId))))
            throw new UnauthorizedAccessException();

        // ReferenceId is set to the product id, and a null reason becomes an empty string, which
        // ApplyAdjustmentAsync then rejects.
        var snapshot = new OutletStockAdjustmentSnapshotDto {
            OperationId = request.OperationId, EffectsVersion = 1, Units = request.Units,
            Movement = new() {
                ClientTenantId = tenant, OutletId = request.OutletId, ProductId = request.ProductId,
                ProductVariantId = request.ProductVariantId, MovementType = request.MovementType,
                Quantity = request.Quantity, ReferenceType = request.ReferenceType,
                ReferenceId = request.ProductId, Reason = request.Reason?.Trim() ?? "",
                CreatedAt = DateTime.UtcNow
            }
        };
        bool changedState = await ApplyAdjustmentAsync(dbContext, snapshot, tenant, request.OutletId,
            replay: false, ct);
        // A null result means an identical request under this OperationId was already accepted, so
        // nothing changed.
        return changedState ? snapshot : null;
    }

    /// <summary>
    /// Shared by plain adjustments and transfers (transfer flag plus trackedTransfer callback).
    /// With replay set, it re-checks the stored before, after and reserved quantities instead of
    /// trusting them. It returns false only when a matching receipt already exists.
    /// </summary>
    internal static async Task<bool> ApplyAdjustmentAsync(PosDbContext db,
        OutletStockAdjustmentSnapshotDto snapshot, int tenant, int outlet, bool replay,
        CancellationToken ct, bool transfer = false, Func<Task>? trackedTransfer = null)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Stock adjustment requires a transaction.");
        var m = snapshot.Movement;
        // Version 0 snapshots may not carry Units; only version 1 may.
        if (snapshot.EffectsVersion is not (0 or 1) ||
            snapshot.Units is not null && snapshot.EffectsVersion != 1)
            throw new InvalidOperationException("Unsupported stock evidence version.");
        // Quantity may be zero only for the Adjustment type, which sets an absolute count. The
        // reason must be non-blank and at most 250 characters, and CreatedAt must be set.
        if (snapshot.OperationId == Guid.Empty || m.ClientTenantId != tenant ||
            m.OutletId != outlet || m.ReferenceType != (transfer ? ReferenceType.StockTransfer
                : ReferenceType.ManualAdjustment) ||
            !Enum.IsDefined(m.MovementType) || m.Quantity < 0 ||
            m.MovementType != StockMovementType.Adjustment && m.Quantity == 0 ||
            string.IsNullOrWhiteSpace(m.Reason) || m.Reason.Length > 250 || m.CreatedAt == default)
            throw new InvalidOperationException("Invalid stock adjustment facts.");
        // The product is re-read scoped to tenant and outlet, so SingleAsync throws if the
        // snapshot names a product owned elsewhere.
        var product = await db.Products.AsNoTracking().Include(x => x.Category)
            .SingleAsync(x => x.Id == m.ProductId && x.ClientTenantId == tenant &&
                x.Category.OutletId == outlet, ct);
        ProductVariant? variant = m.ProductVariantId is int variantId
            ? await db.ProductVariants.AsNoTracking().SingleAsync(
                x => x.Id == variantId && x.ProductId == product.Id && x.ClientTenantId == tenant, ct)
            : null;
        // The hash input uses SyncIds rather than local ids and leaves out OperationId,
        // ReferenceId and CreatedAt. A retry with a new timestamp therefore still matches the
        // accepted request.
        string request = JsonSerializer.Serialize(new { tenant, outlet, product = product.SyncId,
            variant = variant?.SyncId, m.MovementType, m.Quantity, m.ReferenceType, m.Reason });
        if (snapshot.Units is not null)
            request += JsonSerializer.Serialize(snapshot.Units);
        string requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request)));
        // The lock is owned by the transaction, so it is held until commit or rollback. A negative
        // result from sp_getapplock, for example after the 10-second timeout, raises error 51412.
        string lockName = $"STOCK-ADJUST:{tenant}:{snapshot.OperationId:D}";
        await db.Database.ExecuteSqlInterpolatedAsync($"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={lockName},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;\r\nIF @result<0 THROW 51412,'Could not lock stock adjustment command.',1;", ct);
        // UPDLOCK with HOLDLOCK keeps the looked-up range locked, so no other transaction can
        // insert the same receipt before this one finishes.
        var receipt = await db.Database.SqlQuery<StockCommandReceipt>($"SELECT RequestHash,EffectsHash FROM dbo.FinancialSyncCommands WITH (UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND OperationId={snapshot.OperationId} AND Kind=N'StockAdjustment' AND OutletId={outlet}").SingleOrDefaultAsync(ct);
        if (receipt is not null) {
            // The effects hash is compared only on replay and only when one was stored, which
            // version-0 receipts never have.
            if (receipt.RequestHash != requestHash || replay && receipt.EffectsHash is not null &&
                receipt.EffectsHash != OutletTrackedStockAdjustment.EffectsHash(snapshot))
                throw new InvalidOperationException("Stock adjustment retry differs from the accepted request or its stock effects.");
            return false;
        }

        // A variant's TrackStock flag overrides the product's; the product flag is used only when
        // there is no variant.
        if (!(variant?.TrackStock ?? product.TrackStock))
            throw new InvalidOperationException("This item is not stock-tracked.");
        // Replays skip the feature check, so an accepted serial or batch adjustment can be
        // reapplied whether or not the module is enabled.
        if (!replay && product.TrackingMode is "Serial" or "Batch" &&
            !await new TenantFeatureRepository(db).IsEnabledAsync(tenant,
                product.TrackingMode == "Serial" ? "SERIAL_IMEI" : "BATCH_EXPIRY", ct))
            throw new UnauthorizedAccessException("The tracked inventory module is not enabled for this business.");
        if (product.TrackingMode != "None")
        {
            // Tracked items need Units whose Mode equals the product's TrackingMode, and transfers
            // of tracked items also need the callback.
            if (transfer && trackedTransfer is null ||
                snapshot.Units?.Mode != product.TrackingMode)
                throw new InvalidOperationException("Select the exact serials or batch for this stock correction.");
        }
        if (product.TrackingMode == "None" &&
            (snapshot.Units is not null || snapshot.UnitChanges.Count != 0))
            throw new InvalidOperationException("Quantity-tracked items cannot contain serial or batch corrections.");
        // Uses the same key format as LockItemsAsync and TransferAsync, so all three serialize on
        // the same outlet, product and variant.
        await LockInventoryKeysAsync(db, new[] { $"inventory:{outlet}:{m.ProductId}:{m.ProductVariantId?.ToString() ?? "base"}" }, ct);
        var current = await db.InventoryBalances.AsNoTracking().SingleOrDefaultAsync(
            x => x.OutletId == outlet && x.ProductId == m.ProductId && x.ProductVariantId == m.ProductVariantId, ct);
        // A missing balance row counts as zero on hand and zero reserved.
        int before = current?.Quantity ?? 0, reserved = current?.ReservedQuantity ?? 0;
        // StockIn adds, StockOut subtracts, and every other type sets an absolute count. For
        // example, with 10 on hand and 3 reserved, StockOut 8 gives 2 and fails the reserved check
        // below. Adjustment 5 gives 5. The checked arithmetic throws OverflowException past int
        // range.
        int after = m.MovementType switch {
            StockMovementType.StockIn => checked(before + m.Quantity), StockMovementType.StockOut => checked(before - m.Quantity),
            _ => m.Quantity
        };
        if (after < 0 || after < reserved)
            throw new InvalidOperationException("Adjustment cannot consume reserved stock or make stock negative.");
        // On replay the freshly computed figures must equal the ones recorded when the adjustment
        // was first accepted.
        if (replay && (snapshot.BeforeQuantity != before || snapshot.AfterQuantity != after ||
            snapshot.ReservedQuantity != reserved))
            throw new InvalidOperationException("Stock balance differs from the accepted outlet adjustment; reconciliation required.");
        // These values end up in the snapshot that AdjustAsync returns.
        snapshot.BeforeQuantity = before; snapshot.AfterQuantity = after; snapshot.ReservedQuantity = reserved;
        if (snapshot.Units is not null)
        {
            // Unit-level changes go through the transfer callback or
            // OutletTrackedStockAdjustment.ApplyAsync before the movement row is saved.
            if (transfer) await trackedTransfer!();
            else await OutletTrackedStockAdjustment.ApplyAsync(
                db, snapshot, tenant, outlet, replay, ct);
        }
        // The copy has its Id reset to 0 so it is inserted as a new row, and its ReferenceId is
        // forced to the product id.
        var movement = OutletSnapshotScalars.Copy(m); movement.Id = 0; movement.ReferenceId = product.Id; db.StockMovements.Add(movement);
        await db.SaveChangesAsync(ct);
        // SingleAsync throws if no balance row exists after the save. The row must already hold
        // the computed after quantity.
        int triggered = await db.InventoryBalances.AsNoTracking().Where(x => x.OutletId == outlet && x.ProductId == m.ProductId && x.ProductVariantId == m.ProductVariantId).Select(x => x.Quantity).SingleAsync(ct);
        if (triggered != after)
            throw new InvalidOperationException("Stock trigger result differs from the accepted adjustment.");
        // The snapshot now carries a copy of the saved movement instead of the incoming one, and
        // that copy feeds the effects hash.
        snapshot.Movement = OutletSnapshotScalars.Copy(movement);
        string? effectsHash = snapshot.EffectsVersion == 1
            ? OutletTrackedStockAdjustment.EffectsHash(snapshot) : null;
        // The receipt is written in the same transaction, so a rollback discards it together with
        // the movement.
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.FinancialSyncCommands(ClientTenantId,OutletId,OperationId,Kind,RequestHash,EffectsHash) VALUES({tenant},{outlet},{snapshot.OperationId},N'StockAdjustment',{requestHash},{effectsHash})", ct);
        return true;
    }

    /// <summary>
    /// Receives the two columns selected by the receipt lookup in ApplyAdjustmentAsync.
    /// </summary>
    private sealed class StockCommandReceipt
    {
        public string RequestHash { get; set; } = "";
        public string? EffectsHash { get; set; }
    }

    public StockMovementRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        this.dbContext = dbContext;
        this.currentUser = currentUser;
    }

    /// <summary>
    /// A user without a tenant id sees no movements here.
    /// </summary>
    private IQueryable<StockMovement> ScopedMovements() =>
        currentUser.IsSuperAdmin ? dbContext.StockMovements
            : currentUser.ClientTenantId is null ? dbContext.StockMovements.Where(x => false)
            : dbContext.StockMovements.Where(x => x.ClientTenantId == currentUser.ClientTenantId);

    /// <summary>
    /// Returns the newest count movements within the user's scope, with product, variant and outlet
    /// loaded.
    /// </summary>
    public Task<List<StockMovement>> GetRecentAsync(
        int count = 20, CancellationToken cancellationToken = default) =>
        ScopedMovements().Include(x => x.Product).Include(x => x.ProductVariant)
            .Include(x => x.Outlet).OrderByDescending(x => x.CreatedAt).Take(count)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Returns every StockIn movement and every ProductionReceipt movement in scope, newest first,
    /// with no row limit.
    /// </summary>
    public Task<List<StockMovement>> GetAgeingActivityAsync(CancellationToken cancellationToken = default) =>
        ScopedMovements().Where(x => x.MovementType == StockMovementType.StockIn ||
                x.ReferenceType == ReferenceType.ProductionReceipt)
            .OrderByDescending(x => x.CreatedAt).ToListAsync(cancellationToken);

    /// <summary>
    /// A null productVariantId selects only base-product movements, not all variants. toDate is
    /// inclusive.
    /// </summary>
    public Task<List<StockMovement>> GetLedgerAsync(
        int productId, int? productVariantId, int? outletId, DateTime? toDate,
        CancellationToken cancellationToken = default)
    {
        var query = ScopedMovements().Include(x => x.Product).Include(x => x.ProductVariant)
            .Include(x => x.Outlet).Where(x => x.ProductId == productId);
        query = productVariantId.HasValue
            ? query.Where(x => x.ProductVariantId == productVariantId.Value)
            : query.Where(x => x.ProductVariantId == null);
        if (outletId.HasValue) query = query.Where(x => x.OutletId == outletId.Value);
        if (toDate.HasValue) query = query.Where(x => x.CreatedAt <= toDate.Value);
        // Id breaks ties, so movements sharing a timestamp, such as the two legs of a transfer,
        // keep insertion order.
        return query.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The nullable projection turns a missing balance row into 0. A null variant id matches the
    /// base-product row.
    /// </summary>
    public async Task<int> GetBalanceAsync(int outletId, int productId, int? productVariantId,
        CancellationToken cancellationToken = default) =>
        await dbContext.InventoryBalances.Where(x => x.OutletId == outletId &&
            x.ProductId == productId && x.ProductVariantId == productVariantId)
            .Select(x => (int?)x.Quantity).SingleOrDefaultAsync(cancellationToken) ?? 0;

    /// <summary>
    /// Sums quantity across outlets for each product and variant. For example, 4 at one outlet and
    /// 6 at another give 10. Rows are limited to the user's outlets only for a non-super-admin with
    /// a non-empty outlet list.
    /// </summary>
    public async Task<Dictionary<(int ProductId, int? ProductVariantId), int>> GetBalanceSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        var query = dbContext.InventoryBalances.AsQueryable();
        if (!currentUser.IsSuperAdmin && currentUser.OutletIds.Count > 0)
            query = query.Where(x => currentUser.OutletIds.Contains(x.OutletId));
        return (await query.GroupBy(x => new { x.ProductId, x.ProductVariantId })
            .Select(x => new { x.Key.ProductId, x.Key.ProductVariantId, Quantity = x.Sum(y => y.Quantity) })
            .ToListAsync(cancellationToken))
            .ToDictionary(x => (x.ProductId, x.ProductVariantId), x => x.Quantity);
    }

    public Task<List<InventoryBalance>> SearchBalancesAsync(int outletId, string search, int take = 25,
        CancellationToken cancellationToken = default)
    {
        // A null search becomes empty, which applies no text filter and lists every active balance
        // at the outlet.
        string term = (search ?? string.Empty).Trim();
        var query = dbContext.InventoryBalances.Include(x => x.Product).ThenInclude(x => x.Category)
            .Include(x => x.ProductVariant).Where(x => x.OutletId == outletId &&
                x.Product.IsActive && (x.ProductVariantId == null || x.ProductVariant!.IsActive));
        if (term.Length > 0)
            query = query.Where(x => x.Product.Name.Contains(term)
                || x.Product.Barcode.Contains(term) || x.Product.UniversalBarcode.Contains(term)
                || x.Product.ProductCode.Contains(term)
                || x.ProductVariant != null && (x.ProductVariant.Name.Contains(term)
                    || x.ProductVariant.Barcode.Contains(term) || x.ProductVariant.UniversalBarcode.Contains(term)));
        // Exact barcode or universal-barcode hits sort first, then product name and variant name.
        // take is clamped to 1–50, so 0 returns 1 row and 100 returns 50.
        return query.OrderByDescending(x => x.Product.Barcode == term
                || x.Product.UniversalBarcode == term || x.ProductVariant != null && (
                    x.ProductVariant.Barcode == term || x.ProductVariant.UniversalBarcode == term))
            .ThenBy(x => x.Product.Name).ThenBy(x => x.ProductVariant!.Name)
            .Take(Math.Clamp(take, 1, 50)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Each row adds only its unreserved part, and over-reserved rows add 0. For example, quantity
    /// 5 with 7 reserved adds 0, not -2.
    /// </summary>
    public Task<int> GetOutletAvailableQuantityAsync(int outletId,
        CancellationToken cancellationToken = default) =>
        dbContext.InventoryBalances.Where(x => x.OutletId == outletId)
            .SumAsync(x => x.Quantity > x.ReservedQuantity ? x.Quantity - x.ReservedQuantity : 0,
                cancellationToken);

    /// <summary>
    /// Only tracks the movement; nothing is written until the caller saves changes.
    /// </summary>
    public Task AddAsync(StockMovement movement, CancellationToken cancellationToken = default) =>
        dbContext.StockMovements.AddAsync(movement, cancellationToken).AsTask();

    public Task LockItemsAsync(int outletId, IEnumerable<(int ProductId, int? ProductVariantId)> items,
        CancellationToken ct = default)
    {
        // The locks are transaction-owned, so without a transaction there would be nothing to hold
        // them.
        if (dbContext.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Inventory locks require a transaction.");
        return LockInventoryKeysAsync(dbContext,
            items.Select(x => $"inventory:{outletId}:{x.ProductId}:{x.ProductVariantId?.ToString() ?? "base"}"), ct);
    }

    /// <summary>
    /// Moves quantity-only stock from one outlet's item to a possibly different item at another
    /// outlet of the same tenant. It writes a StockOut and a StockIn movement and records a receipt
    /// under the source outlet.
    /// </summary>
    public async Task TransferAsync(InventoryTransferDto request, CancellationToken ct = default)
    {
        if (dbContext.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Stock transfers require a transaction.");
        if (request.OperationId == Guid.Empty || request.Quantity <= 0
            || request.SourceOutletId <= 0 || request.DestinationOutletId <= 0
            || request.SourceOutletId == request.DestinationOutletId)
            throw new InvalidOperationException("Choose two different outlets, a positive quantity and a transfer identity.");
        string note = request.Reason?.Trim() ?? "";
        if (note.Length is < 1 or > 200)
            throw new InvalidOperationException("Enter a transfer note of at most 200 characters.");
        var source = await LoadTransferItemAsync(
            request.SourceOutletId, request.ProductId, request.ProductVariantId, ct);
        var destination = await LoadTransferItemAsync(
            request.DestinationOutletId, request.DestinationProductId,
            request.DestinationProductVariantId, ct);
        // LoadTransferItemAsync has already rejected products with no tenant, so Value cannot
        // throw here.
        int tenant = source.product.ClientTenantId!.Value;
        if (destination.product.ClientTenantId != tenant)
            throw new UnauthorizedAccessException("A transfer cannot cross tenants.");
        // Units of measure are compared trimmed and case-insensitively, so "Kg " matches "kg".
        if (!string.Equals(source.product.Uom.Trim(), destination.product.Uom.Trim(),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Source and destination items must use the same unit of measure.");
        // As with adjustments, the hash uses SyncIds and leaves out OperationId and the time.
        string requestHash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new {
                tenant, source = request.SourceOutletId, destination = request.DestinationOutletId,
                sourceProduct = source.product.SyncId, sourceVariant = source.variant?.SyncId,
                destinationProduct = destination.product.SyncId, destinationVariant = destination.variant?.SyncId,
                request.Quantity, note
            }))));
        string requestLock = $"STOCK-TRANSFER:{tenant}:{request.OperationId:D}";
        await dbContext.Database.ExecuteSqlInterpolatedAsync($"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={requestLock},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;\r\nIF @result<0 THROW 51412,'Could not lock stock transfer command.',1;", ct);
        // Transfers store only a request hash; there is no effects hash to compare.
        string? accepted = await dbContext.Database.SqlQuery<string>($"SELECT RequestHash AS Value FROM dbo.FinancialSyncCommands WITH (UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND OperationId={request.OperationId} AND Kind=N'StockTransfer' AND OutletId={request.SourceOutletId}").SingleOrDefaultAsync(ct);
        if (accepted is not null)
        {
            if (accepted != requestHash)
                throw new InvalidOperationException("Stock transfer retry differs from the accepted request.");
            return;
        }

        // LockInventoryKeysAsync sorts the keys, so two opposite transfers between the same pair
        // of items request the locks in the same order.
        await LockInventoryKeysAsync(dbContext, new[] {
            $"inventory:{request.SourceOutletId}:{source.product.Id}:{source.variant?.Id.ToString() ?? "base"}",
            $"inventory:{request.DestinationOutletId}:{destination.product.Id}:{destination.variant?.Id.ToString() ?? "base"}"
        }, ct);
        InventoryBalance? sourceBalance = null;
        InventoryBalance? destinationBalance = null;
        // Balance rows are read with update locks in ascending outlet order. The raw SQL spells
        // out the null match for base items.
        foreach (var item in new[] {
            (outletId: request.SourceOutletId, item: source),
            (outletId: request.DestinationOutletId, item: destination) }.OrderBy(x => x.outletId))
        {
            int productId = item.item.product.Id;
            int? variantId = item.item.variant?.Id;
            var balance = await dbContext.InventoryBalances
                .FromSqlInterpolated($"SELECT * FROM dbo.InventoryBalances WITH (UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND OutletId={item.outletId} AND ProductId={productId} AND (ProductVariantId={variantId} OR (ProductVariantId IS NULL AND {variantId} IS NULL))")
                .AsNoTracking()
                .SingleOrDefaultAsync(ct);
            if (item.outletId == request.SourceOutletId) sourceBalance = balance;
            else destinationBalance = balance;
        }
        // A missing source row counts as zero available. For example, 10 on hand with 4 reserved
        // makes 6 available, so a request for 7 throws.
        int sourceAvailable = (sourceBalance?.Quantity ?? 0) - (sourceBalance?.ReservedQuantity ?? 0);
        if (request.Quantity > sourceAvailable)
            throw new InvalidOperationException($"Source outlet has only {sourceAvailable} unreserved unit(s).");
        int sourceAfter = checked((sourceBalance?.Quantity ?? 0) - request.Quantity);
        int destinationAfter = checked((destinationBalance?.Quantity ?? 0) + request.Quantity);
        // Both legs share one timestamp and a note prefixed with the operation id.
        DateTime occurredAt = DateTime.UtcNow;
        string noteWithReference = $"Transfer {request.OperationId:D}: {note}";
        dbContext.StockMovements.AddRange(
            TransferMovement(tenant, request.SourceOutletId, source, request.Quantity,
                POS.Shared.Enums.StockMovementType.StockOut, noteWithReference, occurredAt),
            TransferMovement(tenant, request.DestinationOutletId, destination, request.Quantity,
                POS.Shared.Enums.StockMovementType.StockIn, noteWithReference, occurredAt));
        await dbContext.SaveChangesAsync(ct);
        // The balances are re-read after the save, and each must equal the computed after value or
        // the transfer throws.
        if (await GetBalanceAsync(request.SourceOutletId, source.product.Id, source.variant?.Id, ct) != sourceAfter
            || await GetBalanceAsync(request.DestinationOutletId, destination.product.Id, destination.variant?.Id, ct) != destinationAfter)
            throw new InvalidOperationException("Stock transfer balance verification failed.");
        await dbContext.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.FinancialSyncCommands(ClientTenantId,OutletId,OperationId,Kind,RequestHash) VALUES({tenant},{request.SourceOutletId},{request.OperationId},N'StockTransfer',{requestHash})", ct);
    }

    /// <summary>
    /// Removes duplicate keys and sorts the rest ordinally before locking, so concurrent callers
    /// always request shared keys in the same order. Each lock waits up to 15 seconds and raises
    /// error 51020 on failure.
    /// </summary>
    internal static async Task LockInventoryKeysAsync(PosDbContext db, IEnumerable<string> keys,
        CancellationToken ct)
    {
        foreach (string key in keys.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
            await db.Database.ExecuteSqlInterpolatedAsync($"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={key},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000;\r\nIF @result<0 THROW 51020,'Inventory is busy. Please retry the transaction.',1;", ct);
    }

    /// <summary>
    /// The product must belong to the outlet through its category, and product, category and outlet
    /// must share one tenant.
    /// </summary>
    private async Task<(Product product, ProductVariant? variant)> LoadTransferItemAsync(
        int outletId, int productId, int? variantId, CancellationToken ct)
    {
        var product = await dbContext.Products.AsNoTracking().Include(x => x.Category)
            .SingleOrDefaultAsync(x => x.Id == productId && x.Category.OutletId == outletId, ct)
            ?? throw new InvalidOperationException("Select a product owned by each transfer outlet.");
        if (product.ClientTenantId is not int owner || product.Category.ClientTenantId != owner
            || !await dbContext.Outlets.AnyAsync(x => x.Id == outletId && x.ClientTenantId == owner, ct)
            || !currentUser.IsSuperAdmin && (currentUser.ClientTenantId != owner
                || !currentUser.OutletIds.Contains(outletId)))
            throw new UnauthorizedAccessException("Both transfer outlets must belong to your tenant and assigned outlets.");
        var variant = variantId is int id ? await dbContext.ProductVariants.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == id && x.ProductId == product.Id && x.ClientTenantId == owner, ct)
            ?? throw new InvalidOperationException("Product variant does not belong to the selected item.")
            : null;
        // Only stock-tracked items with TrackingMode "None" (in any letter case) are accepted.
        if (!(variant?.TrackStock ?? product.TrackStock) ||
            !string.Equals(product.TrackingMode, "None",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This transfer supports quantity-tracked stock. Serial and batch items require unit-specific dispatch and receipt.");
        return (product, variant);
    }

    /// <summary>
    /// Builds an unsaved transfer movement whose ReferenceId is the product id.
    /// </summary>
    private StockMovement TransferMovement(int tenant, int outlet,
        (Product product, ProductVariant? variant) item,
        int quantity, POS.Shared.Enums.StockMovementType type, string note, DateTime occurredAt) =>
        new()
        {
            ClientTenantId = tenant, OutletId = outlet, ProductId = item.product.Id,
            ProductVariantId = item.variant?.Id, MovementType = type, Quantity = quantity,
            ReferenceType = POS.Shared.Enums.ReferenceType.StockTransfer, ReferenceId = item.product.Id,
            Reason = note, CreatedAt = occurredAt
        };
}
