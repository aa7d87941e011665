/*
 * Declares the stock ledger contract. It locks item rows within an outlet, runs transfers and
 * adjustments, reads movements, ledgers and balances, and appends new movements. Items are keyed
 * throughout by a product id plus an optional variant id.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IStockMovementRepository
{
    /// <summary>
    /// Accepts a batch of product and optional variant pairs for a single outlet in one call.
    /// </summary>
    Task LockItemsAsync(
        int outletId,
        IEnumerable<(int ProductId, int? ProductVariantId)> items,
        CancellationToken ct = default);
    Task TransferAsync(InventoryTransferDto request, CancellationToken ct = default);
    /// <summary>
    /// Unlike TransferAsync, which returns nothing, an adjustment hands back an outlet stock
    /// adjustment snapshot.
    /// </summary>
    Task<OutletStockAdjustmentSnapshotDto> AdjustAsync(InventoryAdjustmentDto request, CancellationToken ct = default);
    Task<List<StockMovement>> GetRecentAsync(int count = 20, CancellationToken cancellationToken = default);
    Task<List<StockMovement>> GetAgeingActivityAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the product id is required; variant, outlet and end date are nullable filters.
    /// </summary>
    Task<List<StockMovement>> GetLedgerAsync(int productId, int? productVariantId, int? outletId, DateTime? toDate, CancellationToken cancellationToken = default);
    Task<int> GetBalanceAsync(int outletId, int productId, int? productVariantId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by product and optional variant, with one integer quantity per key.
    /// </summary>
    Task<Dictionary<(int ProductId, int? ProductVariantId), int>> GetBalanceSnapshotAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// take defaults to 25 when omitted.
    /// </summary>
    Task<List<InventoryBalance>> SearchBalancesAsync(int outletId, string search, int take = 25, CancellationToken cancellationToken = default);
    Task<int> GetOutletAvailableQuantityAsync(int outletId, CancellationToken cancellationToken = default);
    Task AddAsync(StockMovement movement, CancellationToken cancellationToken = default);
}
