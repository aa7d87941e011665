/*
 * Builds the inventory screens and reports (overview, valuation, ageing, reorder suggestions,
 * stock ledger, item search, audit log) and carries out catalog and stock writes. Every report
 * loads all products and then overwrites their StockQuantity from one balance snapshot before any
 * row builder runs. The row builders share one layout: a product with active variants gives one
 * row per variant, otherwise the product gives one row. Catalog writes go through
 * WriteInventoryCatalogAsync, which checks scope and access, runs the change, and hands
 * before/after copies to the optional recorder. Stock writes wrap repository calls with the
 * optional outlet mode guard.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

/// <summary>
/// Stateless apart from its injected collaborators, so each call reads fresh data; the recorder and
/// guard are optional and every use of them checks for null first.
/// </summary>
public class InventoryService : IInventoryService
{
    private readonly IProductRepository _productRepository;
    private readonly IGrnRepository _grnRepository;
    private readonly IStockMovementRepository _stockMovementRepository;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Null means catalog and adjustment writes are applied but no snapshot is recorded.
    /// </summary>
    private readonly IOfflineOperationRecorder? _recorder;
    /// <summary>
    /// Null means no outlet mode check runs before or after any write.
    /// </summary>
    private readonly IOutletOperationalModeGuard? _operationalGuard;

    /// <summary>
    /// The variant id in the request is only checked and written to the audit row; the tax fields
    /// themselves are set on the product.
    /// </summary>
    public Task MapTaxAsync(InventoryTaxMappingDto request, CancellationToken ct = default) =>
        WriteInventoryCatalogAsync(request.ProductId, () => MapTaxCoreAsync(request, ct), ct);

    public Task SetAvailabilityAsync(InventoryAvailabilityDto request, CancellationToken ct = default) =>
        WriteInventoryCatalogAsync(request.ProductId, () => SetAvailabilityCoreAsync(request, ct), ct);

    /// <summary>
    /// Wraps a catalog write with scope, access and mode checks, then records a before/after
    /// snapshot of the product, its variants and the audit rows the write added. The product must
    /// belong to a tenant and sit in a category with an outlet, or nothing is written.
    /// </summary>
    private Task WriteInventoryCatalogAsync(int id, Func<Task> write, CancellationToken ct) =>
        OutletOperationTransaction.RunAsync(_unitOfWork, async () =>
        {
            // Loaded before the write so the snapshot can hold the state the change started from.
            var before = await _productRepository.GetForSyncAsync(id, ct)
                         ?? throw new InvalidOperationException("Product was not found.");
            // The outlet comes from the product's category; a product without a category, or a
            // category without an outlet, is rejected here.
            if (before.ClientTenantId is not int tenant ||
                before.Category?.OutletId is not int outlet)
                throw new InvalidOperationException("An outlet catalog scope is required.");
            // Super admins skip both checks. For others the tenant must match, and the outlet must
            // be in OutletIds unless that list is empty, in which case any outlet of the tenant
            // passes.
            if (!_currentUser.IsSuperAdmin)
            {
                if (_currentUser.ClientTenantId != tenant ||
                    (_currentUser.OutletIds.Count > 0 && !_currentUser.OutletIds.Contains(outlet)))
                    throw new UnauthorizedAccessException();
            }
            // Checked before the write so a disallowed outlet fails without touching the product.
            if (_operationalGuard is not null) await _operationalGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
            // Taken before the write so that only audit rows added by the write are picked up when
            // the snapshot is built.
            var cursor = await _productRepository.GetInventoryAuditCursorAsync(id, ct);
            await write();
            // Re-read after the write to capture the saved state; the write methods call
            // SaveChangesAsync themselves before this runs.
            var after = await _productRepository.GetForSyncAsync(id, ct)
                        ?? throw new InvalidOperationException("Product disappeared during the catalog change.");
            // A second check after the write means the snapshot below is recorded only if the
            // guard still passes at this point.
            if (_operationalGuard is not null) await _operationalGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
            // The record is keyed by the product's SyncId and carries scalar copies rather than
            // the tracked entities, so later changes to the entities do not reach the recorded
            // snapshot.
            if (_recorder is not null)
                await _recorder.RecordAsync(
                    "Catalog",
                    "Snapshot",
                    after.SyncId.ToString(),
                    new OutletCatalogSnapshotDto
                    {
                        Kind = "Product",
                        ClientTenantId = tenant,
                        OutletId = outlet,
                        ProductBefore = OutletSnapshotScalars.Copy(before),
                        ProductAfter = OutletSnapshotScalars.Copy(after),
                        VariantsBefore = before.Variants.Select(OutletSnapshotScalars.Copy).ToList(),
                        VariantsAfter = after.Variants.Select(OutletSnapshotScalars.Copy).ToList(),
                        InventoryAudits = (await _productRepository.GetInventoryAuditChangesAsync(id, cursor, ct))
                            .Select(OutletSnapshotScalars.Copy).ToList()
                    }, ct);
        }, ct);


    /// <summary>
    /// The recorder and guard default to null, so the service also works where neither is
    /// registered.
    /// </summary>
    public InventoryService(
        IProductRepository productRepository,
        IGrnRepository grnRepository,
        IStockMovementRepository stockMovementRepository,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork,
        IOfflineOperationRecorder? recorder = null,
        IOutletOperationalModeGuard? operationalGuard = null)
    {
        _productRepository = productRepository;
        _grnRepository = grnRepository;
        _stockMovementRepository = stockMovementRepository;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
        _recorder = recorder;
        _operationalGuard = operationalGuard;
    }

    /// <summary>
    /// Builds the inventory overview: one row per product or variant with stock, tax and expiry
    /// flags, plus the 20 most recent movements.
    /// </summary>
    public async Task<InventoryOverviewDto> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        // Must run before InventoryItems, which reads StockQuantity from the entities rather than
        // from the database.
        await HydrateOutletBalancesAsync(products, cancellationToken);
        var recentMovements = await _stockMovementRepository.GetRecentAsync(20, cancellationToken);
        // Expiry dates come from completed GRN lines and are keyed the same way as the rows, so a
        // variant only gets an expiry from lines for that variant.
        var expiryLookup = LatestExpiryLookup(
            await _grnRepository.GetCompletedGrnLinesForPurchasePlanningAsync(cancellationToken));
        // Materialised once so the counts and the Products list below read the same rows instead
        // of re-running the iterator.
        var rows = InventoryItems(products, expiryLookup).ToList();

        // Counts are over rows, not products: a product with three variants that track stock adds
        // three to TotalTrackedProducts.
        return new InventoryOverviewDto
        {
            TotalTrackedProducts = rows.Count(x => x.TrackStock),
            LowStockCount = rows.Count(x => x.TrackStock && x.IsLowStock),
            Products = rows,
            RecentMovements = recentMovements.Select(movement => new StockMovementDto
            {
                Id = movement.Id,
                OutletId = movement.OutletId,
                OutletName = movement.Outlet?.Name ?? string.Empty,
                ProductId = movement.ProductId,
                ProductVariantId = movement.ProductVariantId,
                ProductName = movement.Product?.Name ?? string.Empty,
                VariantName = movement.ProductVariant?.Name ?? string.Empty,
                DisplayName = DisplayName(movement.Product?.Name ?? string.Empty, movement.ProductVariant?.Name),
                MovementType = movement.MovementType,
                Quantity = movement.Quantity,
                ReferenceType = movement.ReferenceType,
                ReferenceId = movement.ReferenceId,
                Reason = movement.Reason,
                CreatedAt = movement.CreatedAt
            }).ToList()
        };
    }


    /// <summary>
    /// Values on-hand stock of active, stock-tracked items at purchase and selling price, with
    /// totals and per-category subtotals.
    /// </summary>
    public async Task<InventoryValuationDto> GetValuationAsync(CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        await HydrateOutletBalancesAsync(products, cancellationToken);
        // Negative balances give negative cost, retail and margin values, and these reduce the
        // totals.
        var rows = ValuationRows(products).ToList();

        // Rows are sorted by category name, so rows with a blank category come first, while in
        // Categories blank names are merged under "Uncategorised" and categories are ordered by
        // cost value, highest first.
        return new InventoryValuationDto
        {
            TotalItems = rows.Count,
            TotalQuantity = rows.Sum(row => row.Quantity),
            TotalCostValue = rows.Sum(row => row.CostValue),
            TotalRetailValue = rows.Sum(row => row.RetailValue),
            TotalPotentialMargin = rows.Sum(row => row.PotentialMargin),
            Rows = rows.OrderBy(row => row.CategoryName).ThenBy(row => row.DisplayName).ToList(),
            Categories = rows
                .GroupBy(row => string.IsNullOrWhiteSpace(row.CategoryName) ? "Uncategorised" : row.CategoryName)
                .Select(group => new InventoryValuationCategoryDto
                {
                    CategoryName = group.Key,
                    ItemCount = group.Count(),
                    Quantity = group.Sum(row => row.Quantity),
                    CostValue = group.Sum(row => row.CostValue),
                    RetailValue = group.Sum(row => row.RetailValue),
                    PotentialMargin = group.Sum(row => row.PotentialMargin)
                })
                .OrderByDescending(row => row.CostValue)
                .ToList()
        };
    }


    /// <summary>
    /// Classifies each active, tracked item with positive stock by days since its last sale and
    /// sums stock value per bucket.
    /// </summary>
    public async Task<InventoryAgeingReportDto> GetAgeingAsync(CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        await HydrateOutletBalancesAsync(products, cancellationToken);
        // The same activity list is passed to every row so each item filters it in memory instead
        // of querying once per item.
        var movements = await _stockMovementRepository.GetAgeingActivityAsync(cancellationToken);
        // One timestamp is used for all rows, so every row is aged against the same moment.
        var now = DateTime.UtcNow;
        var rows = AgeingRows(products, movements, now).ToList();

        // Only "Slow" and "Dormant" get their own totals; Buckets follow the Fresh, Watch, Slow,
        // Dormant order of BucketOrder, not the grouping order.
        return new InventoryAgeingReportDto
        {
            TotalItems = rows.Count,
            DormantItems = rows.Count(row => row.Bucket == "Dormant"),
            SlowMovingItems = rows.Count(row => row.Bucket == "Slow"),
            DormantStockValue = rows.Where(row => row.Bucket == "Dormant").Sum(row => row.StockValue),
            SlowMovingStockValue = rows.Where(row => row.Bucket == "Slow").Sum(row => row.StockValue),
            Rows = rows.OrderByDescending(row => row.DaysSinceLastSale)
                .ThenByDescending(row => row.StockValue)
                .ThenBy(row => row.DisplayName)
                .ToList(),
            Buckets = rows
                .GroupBy(row => row.Bucket)
                .Select(group => new InventoryAgeingBucketDto
                {
                    Bucket = group.Key,
                    ItemCount = group.Count(),
                    Quantity = group.Sum(row => row.Quantity),
                    StockValue = group.Sum(row => row.StockValue)
                })
                .OrderBy(row => BucketOrder(row.Bucket))
                .ToList()
        };
    }


    /// <summary>
    /// Suggests purchase quantities for active, tracked items that are at or below reorder level or
    /// near their seven-day sales cover, grouped by last supplier.
    /// </summary>
    public async Task<InventoryReorderReportDto> GetReorderSuggestionsAsync(
        CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        await HydrateOutletBalancesAsync(products, cancellationToken);
        var movements = await _stockMovementRepository.GetAgeingActivityAsync(cancellationToken);
        // Each item is linked to the supplier of its most recent completed GRN; items never
        // received from a supplier get no link.
        var supplierLookup = LatestSupplierLookup(
            await _grnRepository.GetCompletedGrnLinesForPurchasePlanningAsync(cancellationToken));
        // BuildReorderRow returns null for items that need no order, so only suggested items reach
        // the list.
        var rows = ReorderRows(products, movements, supplierLookup, DateTime.UtcNow).ToList();

        // Items without a supplier share SupplierId null and the name "No supplier history", so
        // they form one group; names are trimmed before grouping, so the same supplier with padded
        // names still falls into one group.
        return new InventoryReorderReportDto
        {
            TotalSuggestedItems = rows.Count,
            UrgentItems = rows.Count(row => row.Priority == "Urgent"),
            SuggestedOrderQuantity = rows.Sum(row => row.SuggestedOrderQuantity),
            EstimatedPurchaseCost = rows.Sum(row => row.EstimatedPurchaseCost),
            SupplierGroups = rows
                .GroupBy(row => new { row.SupplierId, SupplierName = SupplierName(row.SupplierName) })
                .Select(group => new InventoryReorderSupplierGroupDto
                {
                    SupplierId = group.Key.SupplierId,
                    SupplierName = group.Key.SupplierName,
                    ItemCount = group.Count(),
                    SuggestedOrderQuantity = group.Sum(row => row.SuggestedOrderQuantity),
                    EstimatedPurchaseCost = group.Sum(row => row.EstimatedPurchaseCost),
                    UrgentItems = group.Count(row => row.Priority == "Urgent")
                })
                .OrderByDescending(group => group.EstimatedPurchaseCost)
                .ThenBy(group => group.SupplierName)
                .ToList(),
            Rows = rows.OrderBy(row => ReorderPriorityOrder(row.Priority))
                .ThenBy(row => SupplierName(row.SupplierName))
                .ThenByDescending(row => row.EstimatedPurchaseCost)
                .ThenBy(row => row.DisplayName)
                .ToList()
        };
    }

    /// <summary>
    /// Returns ledger lines for one product, optionally narrowed by variant and outlet, each with
    /// the running balance after that movement.
    /// </summary>
    public async Task<List<StockLedgerLineDto>> GetLedgerAsync(
        StockLedgerFilterDto filter,
        CancellationToken cancellationToken = default)
    {
        // A missing or non-positive product id returns an empty list without querying.
        if (filter.ProductId <= 0)
            return [];

        // ToUniversalTime treats a value of unspecified kind as local time, so callers should pass
        // dates whose kind is set.
        var toDate = filter.ToDate?.ToUniversalTime();
        var fromDate = filter.FromDate?.ToUniversalTime();
        // Only the upper date bound goes to the repository, so the running balance below starts
        // from the earliest movement rather than from FromDate.
        var movements = await _stockMovementRepository.GetLedgerAsync(
            filter.ProductId,
            filter.ProductVariantId,
            filter.OutletId,
            toDate,
            cancellationToken);

        // The balance is only a chronological running balance if the repository returns movements
        // oldest first.
        var running = 0;
        var lines = new List<StockLedgerLineDto>(movements.Count);
        foreach (var movement in movements)
        {
            // Opening balance is whole-ledger history (filter.ToDate only).
            // With filter.FromDate, rows start at `fromDate` but BalanceAfter stays on the
            // same chain as the full ledger — not a "balance at start of From: date" report.
            var inQuantity = 0;
            var outQuantity = 0;

            // An adjustment sets the balance to its quantity rather than adding to it. Example: In
            // 10, Out 3, Adjustment 5, In 2 gives balances 10, 7, 5, 7. Any other movement type
            // leaves the balance unchanged.
            running = movement.MovementType switch
            {
                StockMovementType.In => running + movement.Quantity,
                StockMovementType.Out => running - movement.Quantity,
                StockMovementType.Adjustment => movement.Quantity,
                _ => running
            };

            // Adjustments leave both InQuantity and OutQuantity at zero; their effect shows only
            // in BalanceAfter.
            if (movement.MovementType == StockMovementType.In)
                inQuantity = movement.Quantity;
            else if (movement.MovementType == StockMovementType.Out)
                outQuantity = movement.Quantity;

            lines.Add(new StockLedgerLineDto
            {
                Id = movement.Id,
                OutletId = movement.OutletId,
                OutletName = movement.Outlet?.Name ?? string.Empty,
                ProductId = movement.ProductId,
                ProductVariantId = movement.ProductVariantId,
                ProductName = movement.Product?.Name ?? string.Empty,
                VariantName = movement.ProductVariant?.Name ?? string.Empty,
                DisplayName = DisplayName(movement.Product?.Name ?? string.Empty, movement.ProductVariant?.Name),
                MovementType = movement.MovementType,
                Quantity = movement.Quantity,
                InQuantity = inQuantity,
                OutQuantity = outQuantity,
                ReferenceType = movement.ReferenceType,
                ReferenceId = movement.ReferenceId,
                Reason = movement.Reason,
                CreatedAt = movement.CreatedAt,
                BalanceAfter = running
            });
        }

        // FromDate filtering happens after the balance is computed so the kept rows keep their
        // full-history balances. The newest lines are returned first, with Take clamped to
        // 20–1000: a Take of 0 returns up to 20 lines and 5000 returns up to 1000.
        return lines
            .Where(line => fromDate is null || line.CreatedAt >= fromDate.Value)
            .OrderByDescending(line => line.CreatedAt)
            .ThenByDescending(line => line.Id)
            .Take(Math.Clamp(filter.Take, 20, 1000))
            .ToList();
    }


    /// <summary>
    /// Finds up to 25 stock-tracked items in one outlet matching the search text, each with its
    /// live balance in that outlet.
    /// </summary>
    public async Task<List<InventoryProductDto>> SearchItemsAsync(
        int outletId,
        string? search,
        CancellationToken cancellationToken = default)
    {
        // An outlet id of zero or less returns nothing rather than searching across outlets.
        if (outletId <= 0) return [];
        // For users who are not super admins, an empty OutletIds list rejects every outlet here.
        if (!_currentUser.IsSuperAdmin && !_currentUser.OutletIds.Contains(outletId))
            throw new UnauthorizedAccessException("Outlet is not assigned to your role.");

        // Search and outlet filtering happen in the repository; this method only shapes the
        // results.
        var products = await _productRepository.GetAllAsync(search: search, outletId: outletId, cancellationToken: cancellationToken);
        var results = new List<InventoryProductDto>();

        foreach (var product in products)
        {
            // Only active variants that track stock become rows.
            var variants = product.Variants
                .Where(x => x.IsActive && x.TrackStock)
                .OrderBy(x => x.Name)
                .ToList();

            // The branch is chosen by any active variant, tracked or not: a product whose active
            // variants all skip stock tracking yields no row at all and does not fall back to a
            // product row.
            if (product.Variants.Any(x => x.IsActive))
            {
                foreach (var variant in variants)
                {
                    // One balance query per variant, so a search touching many variants makes many
                    // round trips.
                    var balance = await _stockMovementRepository.GetBalanceAsync(outletId, product.Id, variant.Id, cancellationToken);
                    results.Add(new InventoryProductDto
                    {
                        TrackingMode = product.TrackingMode,
                        ProductId = product.Id,
                        ProductVariantId = variant.Id,
                        ProductName = product.Name,
                        VariantName = variant.Name,
                        DisplayName = DisplayName(product.Name, variant.Name),
                        Barcode = string.IsNullOrWhiteSpace(variant.Barcode) ? product.Barcode : variant.Barcode,
                        CategoryName = product.Category?.Name ?? string.Empty,
                        StockQuantity = balance,
                        ReorderLevel = variant.ReorderLevel,
                        TrackStock = true,
                        IsActive = true,
                        PurchasePrice = variant.PurchasePrice,
                        SellingPrice = variant.SellingPrice
                    });
                }
            }
            else if (product.TrackStock)
            {
                // A null variant id asks for the balance of the product without a variant.
                var balance = await _stockMovementRepository.GetBalanceAsync(outletId, product.Id, null, cancellationToken);
                results.Add(new InventoryProductDto
                {
                    TrackingMode = product.TrackingMode,
                    ProductId = product.Id,
                    ProductName = product.Name,
                    DisplayName = product.Name,
                    Barcode = product.Barcode,
                    CategoryName = product.Category?.Name ?? string.Empty,
                    StockQuantity = balance,
                    ReorderLevel = product.ReorderLevel,
                    TrackStock = true,
                    IsActive = true,
                    PurchasePrice = product.PurchasePrice,
                    SellingPrice = product.SellingPrice
                });
            }

            // The limit is checked after a whole product is added, so a product with several
            // variants can push the list past 25; the Take below trims it back.
            if (results.Count >= 25)
                break;
        }

        return results.Take(25).ToList();
    }


    /// <summary>
    /// Maps the newest inventory audit entries to DTOs; how many and in what order is up to the
    /// repository.
    /// </summary>
    public async Task<List<InventoryAuditLogDto>> GetAuditAsync(int take = 100, CancellationToken cancellationToken = default)
    {
        var logs = await _productRepository.GetInventoryAuditAsync(take, cancellationToken);
        return logs.Select(log => new InventoryAuditLogDto
        {
            Id = log.Id,
            ProductId = log.ProductId,
            ProductVariantId = log.ProductVariantId,
            DisplayName = DisplayName(log.Product?.Name ?? string.Empty, log.ProductVariant?.Name),
            Action = log.Action,
            BeforeValue = log.BeforeValue,
            AfterValue = log.AfterValue,
            ActorName = log.ActorName,
            CreatedAt = log.CreatedAt
        }).ToList();
    }


    /// <summary>
    /// Applies a stock adjustment with the mode guard checked for the outlet before and after, then
    /// records the snapshot the repository returned.
    /// </summary>
    public Task AdjustStockAsync(InventoryAdjustmentDto request, CancellationToken ct = default) =>
        OutletOperationTransaction.RunAsync(_unitOfWork, async () =>
        {
            // Checked before the adjustment so a disallowed outlet changes no stock.
            if (_operationalGuard is not null) await _operationalGuard.EnsureCloudWriteAllowedAsync(request.OutletId, ct);
            // A null snapshot means there is nothing to record, and the recording step is skipped.
            var snapshot = await _stockMovementRepository.AdjustAsync(request, ct);
            if (_operationalGuard is not null) await _operationalGuard.EnsureCloudWriteAllowedAsync(request.OutletId, ct);
            // Keyed by the request's OperationId, so repeated requests with the same id produce
            // records with the same key.
            if (snapshot is not null && _recorder is not null)
                await _recorder.RecordAsync(
                    "StockAdjustment",
                    "Snapshot",
                    request.OperationId.ToString(),
                    snapshot, ct);
        }, ct);

    /// <summary>
    /// Moves stock between outlets; both outlets must pass the guard before the transfer and again
    /// after it.
    /// </summary>
    public Task TransferStockAsync(InventoryTransferDto request, CancellationToken ct = default) =>
        OutletOperationTransaction.RunAsync(_unitOfWork, async () =>
        {
            // Both outlets are checked, so a transfer fails if either side is not allowed to
            // write.
            if (_operationalGuard is not null)
            {
                await _operationalGuard.EnsureCloudWriteAllowedAsync(request.SourceOutletId, ct);
                await _operationalGuard.EnsureCloudWriteAllowedAsync(request.DestinationOutletId, ct);
            }
            // The transfer itself, including any balance checks, is handled by the repository.
            await TransferStockCoreAsync(request, ct);
            if (_operationalGuard is not null)
            {
                await _operationalGuard.EnsureCloudWriteAllowedAsync(request.SourceOutletId, ct);
                await _operationalGuard.EnsureCloudWriteAllowedAsync(request.DestinationOutletId, ct);
            }
        }, ct);

    /// <summary>
    /// Kept apart so the guard wrapper above stays separate from the repository call.
    /// </summary>
    private Task TransferStockCoreAsync(
        InventoryTransferDto request,
        CancellationToken cancellationToken = default)
        => _stockMovementRepository.TransferAsync(request, cancellationToken);

    /// <summary>
    /// Validates and applies HSN/SAC and GST settings to a product, writes an audit row and saves;
    /// runs inside WriteInventoryCatalogAsync.
    /// </summary>
    private async Task MapTaxCoreAsync(InventoryTaxMappingDto request, CancellationToken cancellationToken = default)
    {
        // The permission check comes before any validation, so users without it get the permission
        // message even for bad input.
        if (!_currentUser.HasPermission("gst.hsn.manage"))
            throw new BusinessRuleException("You do not have permission to update product HSN/GST mapping.");

        // A null code becomes empty and then fails the length check below.
        var normalizedHsn = request.HsnCode?.Trim() ?? string.Empty;
        // Example: " 1006 " trims to "1006" and passes; "123", "12a4" and an empty code fail.
        if ((normalizedHsn.Length is not (2 or 4 or 6 or 8)) ||
            !normalizedHsn.All(char.IsDigit))
            throw new BusinessRuleException("HSN/SAC must contain 2, 4, 6 or 8 digits.");
        // Both bounds are inclusive, so 0% and 100% are accepted.
        if (request.TaxRate is < 0 or > 100 || request.CessRate is < 0 or > 100)
            throw new BusinessRuleException("GST and cess must be between 0% and 100%.");

        // A blank GST type defaults to "CGST + SGST"; other values are trimmed but not otherwise
        // checked.
        var gstType = string.IsNullOrWhiteSpace(request.GstType) ? "CGST + SGST" : request.GstType.Trim();
        // The exempt match ignores case, so "exempt" with a 5% rate is rejected too.
        if (string.Equals(gstType, "Exempt", StringComparison.OrdinalIgnoreCase) &&
            (request.TaxRate != 0 || request.CessRate != 0))
            throw new BusinessRuleException("An exempt item must have 0% GST and 0% cess.");

        // Loaded through the update query because its changes are saved below.
        var product = await _productRepository.GetForInventoryUpdateAsync(request.ProductId, cancellationToken)
                      ?? throw new BusinessRuleException("Product not found.");
        // Only checks that the variant belongs to the product; tax fields stay product-level.
        if (request.ProductVariantId is int variantId &&
            product.Variants.All(x => x.Id != variantId))
            throw new BusinessRuleException("Selected variant was not found for this product.");

        // Captured before the fields change so the audit row holds the old and new mapping.
        var before = TaxAuditValue(product);
        // The trimmed code is stored, not the raw input.
        product.HsnCode = normalizedHsn;
        product.GstType = gstType;
        product.TaxRate = request.TaxRate;
        product.CessRate = request.CessRate;
        product.UpdatedAt = DateTime.UtcNow;
        _productRepository.Update(product);

        // Added before SaveChangesAsync so the audit row is saved together with the product
        // change.
        await AddInventoryAuditAsync(
            product,
            request.ProductVariantId,
            "GST mapping",
            before,
            TaxAuditValue(product),
            cancellationToken);
        // Saves here, before WriteInventoryCatalogAsync re-reads the product for its after
        // snapshot.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Turns a product or one of its variants on or off, audits the change and saves; runs inside
    /// WriteInventoryCatalogAsync.
    /// </summary>
    private async Task SetAvailabilityCoreAsync(
        InventoryAvailabilityDto request,
        CancellationToken cancellationToken = default)
    {
        var product = await _productRepository.GetForInventoryUpdateAsync(request.ProductId, cancellationToken)
                      ?? throw new BusinessRuleException("Product not found.");

        string before;
        // The before value is read ahead of the change. An unknown variant id gives "Inactive"
        // here, but the lookup below then throws, so that value is never saved.
        if (request.ProductVariantId is int beforeVariantId)
            before = product.Variants.FirstOrDefault(item => item.Id == beforeVariantId)?.IsActive == true
                ? "Available"
                : "Inactive";
        else
            before = product.IsActive ? "Available" : "Inactive";

        // Setting a variant leaves the product's own IsActive unchanged, and the reverse.
        if (request.ProductVariantId is int variantId)
        {
            var variant = product.Variants.FirstOrDefault(item => item.Id == variantId)
                          ?? throw new BusinessRuleException("Selected variant was not found for this product.");
            // The variant is changed in place on the loaded product, so updating the product below
            // includes it.
            variant.IsActive = request.IsActive;
        }
        else
        {
            product.IsActive = request.IsActive;
        }

        // The product's UpdatedAt changes even when only a variant was toggled.
        product.UpdatedAt = DateTime.UtcNow;
        _productRepository.Update(product);
        // The audit records the requested state even when it equals the before value.
        await AddInventoryAuditAsync(
            product,
            request.ProductVariantId,
            "Availability",
            before,
            request.IsActive ? "Available" : "Inactive",
            cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Adds an audit row for the change; the caller saves it.
    /// </summary>
    private async Task AddInventoryAuditAsync(
        Product product,
        int? productVariantId,
        string action,
        string beforeValue,
        string afterValue,
        CancellationToken cancellationToken)
    {
        // Super admins write under the product's tenant; other users write under their own tenant
        // id.
        await _productRepository.AddInventoryAuditAsync(new InventoryAuditLog
        {
            ClientTenantId = _currentUser.IsSuperAdmin ? product.ClientTenantId : _currentUser.ClientTenantId,
            ProductId = product.Id,
            ProductVariantId = productVariantId,
            Action = action,
            BeforeValue = beforeValue,
            AfterValue = afterValue,
            ActorName = _currentUser.DisplayName,
            CreatedAt = DateTime.UtcNow
        }, cancellationToken);
    }

    /// <summary>
    /// Overwrites StockQuantity on each product and variant from a single balance snapshot. The
    /// snapshot is keyed by (product id, variant id) with a null variant id for the product's own
    /// balance, and missing keys give the default value of zero.
    /// </summary>
    private async Task HydrateOutletBalancesAsync(IEnumerable<Product> products, CancellationToken token)
    {
        // One query for all balances instead of one per item.
        var snapshot = await _stockMovementRepository.GetBalanceSnapshotAsync(token);
        foreach (var product in products)
        {
            // Assigned on the loaded entities, so every builder that reads StockQuantity depends
            // on this running first.
            product.StockQuantity = snapshot.GetValueOrDefault((product.Id, null));
            foreach (var variant in product.Variants)
                variant.StockQuantity = snapshot.GetValueOrDefault((product.Id, variant.Id));
        }
    }

    /// <summary>
    /// Lazily builds one overview row per variant, or one per product when it has no variants at
    /// all. Inactive products and variants are included and marked through IsActive.
    /// </summary>
    private static IEnumerable<InventoryProductDto> InventoryItems(
        IEnumerable<Product> products,
        Dictionary<string, DateTime?> expiryLookup)
    {
        // Date part of the current UTC time, used for the expiry flags of every row.
        var today = DateTime.UtcNow.Date;

        foreach (var product in products)
        {
            // All variants are kept here, active or not, unlike the valuation, ageing and reorder
            // builders.
            var variants = product.Variants
                .OrderBy(variant => variant.Name)
                .ToList();

            // Any variant means variant rows only; the product's own balance is not shown as a
            // separate row.
            if (variants.Count > 0)
            {
                foreach (var variant in variants)
                {
                    // Looked up with key "productId:variantId", so only GRN lines for that exact
                    // variant give it an expiry date.
                    var latestExpiryDate = expiryLookup.GetValueOrDefault(
                        ReorderItemKey(product.Id, variant.Id));
                    // Low stock uses <=, so a balance equal to the reorder level is flagged; with
                    // reorder level 0, a balance of 0 is both low and out of stock. Example:
                    // balance 4, reorder level 5, price 10 gives StockValue 40 and IsLowStock
                    // true.
                    yield return new InventoryProductDto
                    {
                        TrackingMode = product.TrackingMode,
                        ProductId = product.Id,
                        ProductVariantId = variant.Id,
                        ProductName = product.Name,
                        VariantName = variant.Name,
                        DisplayName = DisplayName(product.Name, variant.Name),
                        Barcode = variant.Barcode,
                        CategoryName = product.Category?.Name ?? string.Empty,
                        HsnCode = product.HsnCode,
                        GstType = product.GstType,
                        TaxRate = product.TaxRate,
                        CessRate = product.CessRate,
                        PurchasePrice = variant.PurchasePrice,
                        SellingPrice = variant.SellingPrice,
                        StockValue = variant.StockQuantity * variant.PurchasePrice,
                        LatestExpiryDate = latestExpiryDate,
                        StockQuantity = variant.StockQuantity,
                        ReorderLevel = variant.ReorderLevel,
                        ExpiryAlertDays = product.ExpiryAlertDays,
                        TrackStock = variant.TrackStock,
                        IsLowStock = variant.TrackStock && variant.StockQuantity <= variant.ReorderLevel,
                        IsActive = product.IsActive && variant.IsActive,
                        IsTaxMapped = IsTaxMapped(product),
                        IsOutOfStock = variant.TrackStock && variant.StockQuantity <= 0,
                        IsExpired = latestExpiryDate is not null && latestExpiryDate.Value.Date < today,
                        IsNearExpiry = IsNearExpiry(latestExpiryDate, product.ExpiryAlertDays, today)
                    };
                }
                // Skips the product-level row for products that have variants.
                continue;
            }

            // The "productId:base" key matches GRN lines that have no variant.
            var originalPriceLatestExpiryDate = expiryLookup.GetValueOrDefault(
                ReorderItemKey(product.Id, null));
            yield return new InventoryProductDto
            {
                TrackingMode = product.TrackingMode,
                ProductId = product.Id,
                ProductName = product.Name,
                DisplayName = product.Name,
                Barcode = product.Barcode,
                CategoryName = product.Category?.Name ?? string.Empty,
                HsnCode = product.HsnCode,
                GstType = product.GstType,
                TaxRate = product.TaxRate,
                CessRate = product.CessRate,
                PurchasePrice = product.PurchasePrice,
                SellingPrice = product.SellingPrice,
                StockValue = product.StockQuantity * product.PurchasePrice,
                LatestExpiryDate = originalPriceLatestExpiryDate,
                StockQuantity = product.StockQuantity,
                ReorderLevel = product.ReorderLevel,
                ExpiryAlertDays = product.ExpiryAlertDays,
                TrackStock = product.TrackStock,
                IsLowStock = product.TrackStock && product.StockQuantity <= product.ReorderLevel,
                IsActive = product.IsActive,
                IsTaxMapped = IsTaxMapped(product),
                IsOutOfStock = product.TrackStock && product.StockQuantity <= 0,
                IsExpired = originalPriceLatestExpiryDate is not null &&
                            originalPriceLatestExpiryDate.Value.Date < today,
                IsNearExpiry = IsNearExpiry(
                    originalPriceLatestExpiryDate,
                    product.ExpiryAlertDays,
                    today)
            };
        }
    }

    /// <summary>
    /// Keeps, per item key, the smallest ExpiryDate among GRN lines that have one; items without
    /// dated lines have no entry and get null from GetValueOrDefault.
    /// </summary>
    private static Dictionary<string, DateTime?> LatestExpiryLookup(
        IEnumerable<GoodsReceiptNoteLine> lines)
        => lines
            .Where(line => line.ExpiryDate.HasValue)
            .GroupBy(line => ReorderItemKey(line.ProductId, line.ProductVariantId))
            .ToDictionary(group => group.Key, group => group.Min(line => line.ExpiryDate));

    /// <summary>
    /// Example: today the 1st with 7 alert days, expiries from the 1st to the 8th are near expiry;
    /// the 9th is not, an expiry before today is not (IsExpired covers that) and alert days of 0 or
    /// less never flag.
    /// </summary>
    private static bool IsNearExpiry(DateTime? expiryDate, int expiryAlertDays, DateTime today) =>
        expiryDate is not null &&
        expiryDate.Value.Date >= today &&
        expiryAlertDays > 0 &&
        expiryDate.Value.Date <= today.AddDays(expiryAlertDays);

    /// <summary>
    /// Example output: "HSN 1006 | CGST + SGST | GST 5% | Cess 0%"; a rate of 12.50 prints as 12.5
    /// and a blank HSN prints as "-".
    /// </summary>
    private static string TaxAuditValue(Product product) =>
        $"HSN {DisplayOrDash(product.HsnCode)} | {DisplayOrDash(product.GstType)} | " +
        $"GST {product.TaxRate:0.##}% | Cess {product.CessRate:0.##}%";

    /// <summary>
    /// Needs an HSN code plus either a GST type or a positive rate; an HSN with a blank type and
    /// zero rates counts as unmapped.
    /// </summary>
    private static bool IsTaxMapped(Product product) =>
        !string.IsNullOrWhiteSpace(product.HsnCode) &&
        (!string.IsNullOrWhiteSpace(product.GstType) || product.TaxRate > 0 || product.CessRate > 0);

    /// <summary>
    /// Yields valuation rows for active products only: one per active variant that tracks stock, or
    /// one product row when the product has no active variants and tracks stock itself.
    /// </summary>
    private static IEnumerable<InventoryValuationRowDto> ValuationRows(IEnumerable<Product> products)
    {
        // Inactive products are left out completely, variants included.
        foreach (var product in products.Where(product => product.IsActive))
        {
            // Only active variants decide the branch, so a product whose variants are all inactive
            // falls through to the product-level row below.
            var variants = product.Variants.Where(variant => variant.IsActive).OrderBy(variant => variant.Name).ToList();
            // A product with active variants but none tracking stock yields no rows and does not
            // fall back to its product row.
            if (variants.Count > 0)
            {
                // Quantities come from HydrateOutletBalancesAsync; cost uses purchase price and
                // retail uses selling price. Example: 10 units bought at 20 and sold at 25 give
                // cost 200, retail 250 and margin 50.
                foreach (var variant in variants.Where(variant => variant.TrackStock))
                {
                    yield return new InventoryValuationRowDto
                    {
                        ProductId = product.Id,
                        ProductVariantId = variant.Id,
                        DisplayName = DisplayName(product.Name, variant.Name),
                        CategoryName = product.Category?.Name ?? string.Empty,
                        Barcode = variant.Barcode,
                        BrandName = product.BrandName,
                        CompanyName = product.CompanyName,
                        ProductCode = product.ProductCode,
                        Uom = product.Uom,
                        HsnCode = product.HsnCode,
                        GstType = product.GstType,
                        TaxRate = product.TaxRate,
                        CessRate = product.CessRate,
                        Quantity = variant.StockQuantity,
                        ReorderLevel = variant.ReorderLevel,
                        ReorderQuantity = product.ReorderQuantity,
                        ExpiryAlertDays = product.ExpiryAlertDays,
                        PurchasePrice = variant.PurchasePrice,
                        SellingPrice = variant.SellingPrice,
                        WholesalePrice = product.WholesalePrice,
                        SpecialPrice = product.SpecialPrice,
                        CostValue = variant.StockQuantity * variant.PurchasePrice,
                        RetailValue = variant.StockQuantity * variant.SellingPrice,
                        PotentialMargin = variant.StockQuantity * (variant.SellingPrice - variant.PurchasePrice),
                        IsLowStock = variant.StockQuantity <= variant.ReorderLevel
                    };
                }
                continue;
            }

            // Reached only when there are no active variants.
            if (product.TrackStock)
            {
                yield return new InventoryValuationRowDto
                {
                    ProductId = product.Id,
                    DisplayName = product.Name,
                    CategoryName = product.Category?.Name ?? string.Empty,
                    Barcode = product.Barcode,
                    BrandName = product.BrandName,
                    CompanyName = product.CompanyName,
                    ProductCode = product.ProductCode,
                    Uom = product.Uom,
                    HsnCode = product.HsnCode,
                    GstType = product.GstType,
                    TaxRate = product.TaxRate,
                    CessRate = product.CessRate,
                    Quantity = product.StockQuantity,
                    ReorderLevel = product.ReorderLevel,
                    ReorderQuantity = product.ReorderQuantity,
                    ExpiryAlertDays = product.ExpiryAlertDays,
                    PurchasePrice = product.PurchasePrice,
                    SellingPrice = product.SellingPrice,
                    WholesalePrice = product.WholesalePrice,
                    SpecialPrice = product.SpecialPrice,
                    CostValue = product.StockQuantity * product.PurchasePrice,
                    RetailValue = product.StockQuantity * product.SellingPrice,
                    PotentialMargin = product.StockQuantity * (product.SellingPrice - product.PurchasePrice),
                    IsLowStock = product.StockQuantity <= product.ReorderLevel
                };
            }
        }
    }

    /// <summary>
    /// Yields ageing rows for active items that track stock and have a positive balance, using the
    /// same variant-or-product split as ValuationRows.
    /// </summary>
    private static IEnumerable<InventoryAgeingRowDto> AgeingRows(
        IEnumerable<Product> products,
        IEnumerable<StockMovement> movements,
        DateTime now)
    {
        // Copied to a list once so each row scans it instead of re-enumerating the source.
        var movementList = movements.ToList();
        // Inactive products give no rows.
        foreach (var product in products.Where(product => product.IsActive))
        {
            var variants = product.Variants.Where(variant => variant.IsActive).OrderBy(variant => variant.Name).ToList();
            if (variants.Count > 0)
            {
                // Items at zero or negative stock have nothing to age and are skipped.
                foreach (var variant in variants.Where(variant => variant.TrackStock && variant.StockQuantity > 0))
                {
                    yield return BuildAgeingRow(
                        product.Id,
                        variant.Id,
                        DisplayName(product.Name, variant.Name),
                        product.Category?.Name ?? string.Empty,
                        variant.Barcode,
                        product.BrandName,
                        product.CompanyName,
                        product.ProductCode,
                        product.Uom,
                        product.HsnCode,
                        product.GstType,
                        product.TaxRate,
                        product.ExpiryAlertDays,
                        variant.StockQuantity,
                        variant.PurchasePrice,
                        product.CreatedAt,
                        movementList,
                        now);
                }
                continue;
            }

            // Used only when the product has no active variants.
            if (product.TrackStock && product.StockQuantity > 0)
            {
                yield return BuildAgeingRow(
                    product.Id,
                    null,
                    product.Name,
                    product.Category?.Name ?? string.Empty,
                    product.Barcode,
                    product.BrandName,
                    product.CompanyName,
                    product.ProductCode,
                    product.Uom,
                    product.HsnCode,
                    product.GstType,
                    product.TaxRate,
                    product.ExpiryAlertDays,
                    product.StockQuantity,
                    product.PurchasePrice,
                    product.CreatedAt,
                    movementList,
                    now);
            }
        }
    }

    /// <summary>
    /// Yields reorder rows for active, tracked items with the same variant-or-product split; items
    /// that need no order are dropped.
    /// </summary>
    private static IEnumerable<InventoryReorderRowDto> ReorderRows(
        IEnumerable<Product> products,
        IEnumerable<StockMovement> movements,
        Dictionary<string, ReorderSupplierLink> supplierLookup,
        DateTime now)
    {
        // One list shared by every row so each call scans it in memory.
        var movementList = movements.ToList();
        foreach (var product in products.Where(product => product.IsActive))
        {
            var variants = product.Variants.Where(variant => variant.IsActive).OrderBy(variant => variant.Name).ToList();
            if (variants.Count > 0)
            {
                foreach (var variant in variants.Where(variant => variant.TrackStock))
                {
                    // The supplier comes from the GRN lookup with the same key format; no GRN
                    // history gives a null supplier.
                    var row = BuildReorderRow(
                        product.Id,
                        variant.Id,
                        DisplayName(product.Name, variant.Name),
                        product.Category?.Name ?? string.Empty,
                        variant.Barcode,
                        product.BrandName,
                        product.CompanyName,
                        product.ProductCode,
                        product.Uom,
                        product.HsnCode,
                        product.GstType,
                        product.TaxRate,
                        supplierLookup.GetValueOrDefault(ReorderItemKey(product.Id, variant.Id)),
                        variant.StockQuantity,
                        variant.ReorderLevel,
                        product.ReorderQuantity,
                        variant.PurchasePrice,
                        movementList,
                        now);
                    // A null row means BuildReorderRow found no need to order.
                    if (row is not null)
                        yield return row;
                }
                continue;
            }

            // Used only when the product has no active variants.
            if (product.TrackStock)
            {
                var row = BuildReorderRow(
                    product.Id,
                    null,
                    product.Name,
                    product.Category?.Name ?? string.Empty,
                    product.Barcode,
                    product.BrandName,
                    product.CompanyName,
                    product.ProductCode,
                    product.Uom,
                    product.HsnCode,
                    product.GstType,
                    product.TaxRate,
                    supplierLookup.GetValueOrDefault(ReorderItemKey(product.Id, null)),
                    product.StockQuantity,
                    product.ReorderLevel,
                    product.ReorderQuantity,
                    product.PurchasePrice,
                    movementList,
                    now);
                if (row is not null)
                    yield return row;
            }
        }
    }

    /// <summary>
    /// Decides whether an item needs ordering and how much, from its balance, reorder level and
    /// sales of the last 30 days; returns null when no order is needed. The ReorderQuantity setting
    /// is copied to the row but plays no part in the suggested quantity.
    /// </summary>
    private static InventoryReorderRowDto? BuildReorderRow(
        int productId,
        int? productVariantId,
        string displayName,
        string categoryName,
        string? barcode,
        string brandName,
        string companyName,
        string productCode,
        string uom,
        string hsnCode,
        string gstType,
        decimal taxRate,
        ReorderSupplierLink? supplier,
        int currentStock,
        int reorderLevel,
        int reorderQuantity,
        decimal purchasePrice,
        List<StockMovement> movements,
        DateTime now)
    {
        // Only movements with a Sale reference count, matched on product and variant; a null
        // variant id matches only movements without a variant.
        var sold30Days = movements
            .Where(movement => movement.ProductId == productId &&
                               movement.ProductVariantId == productVariantId &&
                               movement.ReferenceType == ReferenceType.Sale &&
                               movement.CreatedAt >= now.AddDays(-30))
            .Sum(movement => movement.Quantity);
        // Rounded to two places with Math.Round's default to-even rule. Example: 45 sold in 30
        // days gives 1.5 per day; 1 sold gives 0.03.
        var averageDailySale = Math.Round(sold30Days / 30m, 2);
        // Rounded up so any sale needs at least one unit of cover: 1.5 per day gives 11 for seven
        // days and 21 for fourteen.
        var coverDays7 = (int)Math.Ceiling(averageDailySale * 7m);
        var coverDays14 = (int)Math.Ceiling(averageDailySale * 14m);
        // With reorder level 5 and 1.5 per day, target stock is max(5, 11) = 11.
        var targetStock = Math.Max(reorderLevel, coverDays7);
        // Same example: coverage target is max(10, 21) = 21, the level the suggestion tops stock
        // up to.
        var coverageTarget = Math.Max(reorderLevel * 2, coverDays14);
        // Only reachable when the reorder level is zero or less and there were no recent sales;
        // the target then falls back to the reorder level.
        if (coverageTarget <= 0)
            coverageTarget = reorderLevel;

        // Items above the reorder level are still suggested while they sell and are within seven
        // days of cover: stock 8 with target 11 is needed, stock 12 is not.
        var needed = currentStock <= reorderLevel || (averageDailySale > 0 && currentStock <= targetStock);
        if (!needed)
            return null;

        // At least one unit is always suggested. Example: coverage target 21 and stock 8 give 13;
        // reorder level 0, no sales and stock 0 give 1.
        var deficit = Math.Max(1, coverageTarget - currentStock);
        // Zero or negative stock is Urgent, at or below reorder level is High, and the
        // sales-driven case is Watch: stock 8 with level 5 gives Watch.
        var priority = currentStock <= 0 ? "Urgent" : currentStock <= reorderLevel ? "High" : "Watch";
        return new InventoryReorderRowDto
        {
            ProductId = productId,
            ProductVariantId = productVariantId,
            DisplayName = displayName,
            CategoryName = categoryName,
            Barcode = barcode,
            BrandName = brandName,
            CompanyName = companyName,
            ProductCode = productCode,
            Uom = uom,
            HsnCode = hsnCode,
            GstType = gstType,
            TaxRate = taxRate,
            SupplierId = supplier?.SupplierId,
            SupplierName = supplier?.SupplierName ?? string.Empty,
            LastPurchasedAt = supplier?.LastPurchasedAt,
            CurrentStock = currentStock,
            ReorderLevel = reorderLevel,
            ReorderQuantity = reorderQuantity,
            Sold30Days = sold30Days,
            AverageDailySale = averageDailySale,
            SuggestedOrderQuantity = deficit,
            PurchasePrice = purchasePrice,
            EstimatedPurchaseCost = deficit * purchasePrice,
            Priority = priority,
            Reason = ReorderReason(priority, currentStock, reorderLevel, averageDailySale)
        };
    }

    /// <summary>
    /// Maps each item key to the supplier of its most recent GRN line that has a supplier.
    /// </summary>
    private static Dictionary<string, ReorderSupplierLink> LatestSupplierLookup(
        IEnumerable<GoodsReceiptNoteLine> lines)
        => lines
            .Where(line => line.GoodsReceiptNote?.Supplier is not null)
            .GroupBy(line => ReorderItemKey(line.ProductId, line.ProductVariantId))
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // Lines are ranked by CompletedAt, or GrnDate when that is null, and ties go
                    // to the higher GRN id.
                    var latest = group
                        .OrderByDescending(line => line.GoodsReceiptNote.CompletedAt ?? line.GoodsReceiptNote.GrnDate)
                        .ThenByDescending(line => line.GoodsReceiptNoteId)
                        .First();
                    // The filter above ensures GoodsReceiptNote and Supplier are set on every line
                    // reaching here.
                    return new ReorderSupplierLink(
                        latest.GoodsReceiptNote.SupplierId,
                        latest.GoodsReceiptNote.Supplier.Name,
                        latest.GoodsReceiptNote.CompletedAt ?? latest.GoodsReceiptNote.GrnDate);
                });

    /// <summary>
    /// Example: product 12 with variant 7 gives "12:7" and without a variant gives "12:base"; GRN
    /// lookups and rows must use this same format to match.
    /// </summary>
    private static string ReorderItemKey(int productId, int? productVariantId) =>
        $"{productId}:{productVariantId?.ToString() ?? "base"}";

    /// <summary>
    /// Blank names become "No supplier history" and others are trimmed, so grouping and sorting
    /// agree on one name.
    /// </summary>
    private static string SupplierName(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "No supplier history" : value.Trim();

    /// <summary>
    /// Example Watch reason: "Selling 1.5/day; nearing safety stock"; any priority other than
    /// Urgent or High gets this wording.
    /// </summary>
    private static string ReorderReason(string priority, int currentStock, int reorderLevel, decimal averageDailySale) =>
        priority switch
        {
            "Urgent" => "Out of stock",
            "High" => $"At or below reorder level {reorderLevel}",
            _ => $"Selling {averageDailySale:0.##}/day; nearing safety stock"
        };

    /// <summary>
    /// Sort key that puts Urgent rows first; an unknown priority sorts last.
    /// </summary>
    private static int ReorderPriorityOrder(string priority) =>
        priority switch
        {
            "Urgent" => 1,
            "High" => 2,
            "Watch" => 3,
            _ => 4
        };

    /// <summary>
    /// Builds one ageing row: finds the item's last sale and last receipt, counts days from the
    /// latest of those that exists, and picks a bucket and recommendation.
    /// </summary>
    private static InventoryAgeingRowDto BuildAgeingRow(
        int productId,
        int? productVariantId,
        string displayName,
        string categoryName,
        string? barcode,
        string brandName,
        string companyName,
        string productCode,
        string uom,
        string hsnCode,
        string gstType,
        decimal taxRate,
        int expiryAlertDays,
        int quantity,
        decimal purchasePrice,
        DateTime productCreatedAt,
        List<StockMovement> movements,
        DateTime now)
    {
        // Filtered per item on every call, so the cost grows with items times movements.
        var itemMovements = movements.Where(movement =>
                movement.ProductId == productId &&
                movement.ProductVariantId == productVariantId)
            .ToList();
        // Sales are picked by Sale reference, not by movement type.
        var sales = itemMovements
            .Where(movement => movement.ReferenceType == ReferenceType.Sale)
            .ToList();
        // Cast to nullable so an item with no sales gives null instead of throwing on an empty
        // sequence.
        var lastSoldAt = sales.Max(movement => (DateTime?)movement.CreatedAt);
        // Receipts are movements of type In, whatever their reference.
        var lastReceivedAt = itemMovements
            .Where(movement => movement.MovementType == StockMovementType.In)
            .Max(movement => (DateTime?)movement.CreatedAt);
        // Items with no sale yet age from the latest stock receipt, falling back to product creation.
        var agingFrom = lastSoldAt ?? lastReceivedAt ?? productCreatedAt;
        // Whole days, rounded down and never negative: a start time in the future gives 0, and
        // 45.9 days gives 45.
        var days = Math.Max(0, (int)Math.Floor((now - agingFrom).TotalDays));
        // The bucket also depends on whether the item was ever sold, not only on the day count.
        var bucket = AgeingBucket(lastSoldAt, days);

        return new InventoryAgeingRowDto
        {
            ProductId = productId,
            ProductVariantId = productVariantId,
            DisplayName = displayName,
            CategoryName = categoryName,
            Barcode = barcode,
            BrandName = brandName,
            CompanyName = companyName,
            ProductCode = productCode,
            Uom = uom,
            HsnCode = hsnCode,
            GstType = gstType,
            TaxRate = taxRate,
            ExpiryAlertDays = expiryAlertDays,
            Quantity = quantity,
            PurchasePrice = purchasePrice,
            StockValue = quantity * purchasePrice,
            LastSoldAt = lastSoldAt,
            LastReceivedAt = lastReceivedAt,
            DaysSinceLastSale = days,
            QuantitySold30Days = sales.Where(movement => movement.CreatedAt >= now.AddDays(-30))
                .Sum(movement => movement.Quantity),
            QuantitySold90Days = sales.Where(movement => movement.CreatedAt >= now.AddDays(-90))
                .Sum(movement => movement.Quantity),
            Bucket = bucket,
            Recommendation = AgeingRecommendation(bucket, lastSoldAt)
        };
    }

    /// <summary>
    /// An item never sold and older than 30 days is Dormant at once. Otherwise up to 30 days is
    /// Fresh, up to 60 Watch, up to 90 Slow and beyond Dormant. Example: never sold, received 45
    /// days ago gives Dormant; last sold 75 days ago gives Slow.
    /// </summary>
    private static string AgeingBucket(DateTime? lastSoldAt, int days) =>
        lastSoldAt is null && days > 30 ? "Dormant"
        : days <= 30 ? "Fresh"
        : days <= 60 ? "Watch"
        : days <= 90 ? "Slow"
        : "Dormant";

    /// <summary>
    /// Dormant and any unknown bucket share the last branch, which tells never-sold items from
    /// items whose sales stopped.
    /// </summary>
    private static string AgeingRecommendation(string bucket, DateTime? lastSoldAt) =>
        bucket switch
        {
            "Fresh" => "Healthy movement",
            "Watch" => "Monitor demand",
            "Slow" => "Review price or display",
            _ => lastSoldAt is null ? "No sale recorded" : "Consider discount or return"
        };

    /// <summary>
    /// Sort key for bucket summaries; an unknown bucket sorts last.
    /// </summary>
    private static int BucketOrder(string bucket) =>
        bucket switch
        {
            "Fresh" => 1,
            "Watch" => 2,
            "Slow" => 3,
            "Dormant" => 4,
            _ => 5
        };

    /// <summary>
    /// Example: "Tea" and "500g" give "Tea - 500g"; a blank or null variant name gives just "Tea".
    /// </summary>
    private static string DisplayName(string productName, string? variantName) =>
        string.IsNullOrWhiteSpace(variantName) ? productName : $"{productName} - {variantName}";

    /// <summary>
    /// Used in audit text so blank values show as "-" and others are trimmed.
    /// </summary>
    private static string DisplayOrDash(string value) =>
        string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

    /// <summary>
    /// Supplier link for one item, taken from its most recent completed GRN.
    /// </summary>
    private sealed record ReorderSupplierLink(
        int SupplierId,
        string SupplierName,
        DateTime LastPurchasedAt);
}
