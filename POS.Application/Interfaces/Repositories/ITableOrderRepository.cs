/*
 * Declares storage for dining tables and table orders. External orders can be listed by status,
 * accepted, rejected or marked food ready. Kot numbers are issued per outlet and optional client
 * tenant, and replayed Kot numbers are registered in the same scope.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface ITableOrderRepository
{
    Task<List<DiningTable>> GetTablesAsync(CancellationToken cancellationToken = default);
    Task<List<TableOrder>> GetExternalOrdersAsync(string status, int take, CancellationToken cancellationToken = default);
    /// <summary>
    /// outletId defaults to null, so a table code can be looked up without an outlet scope.
    /// </summary>
    Task<DiningTable?> GetTableByCodeAsync(string code, int? outletId = null, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetActiveOrderAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetOrderByIdAsync(int orderId, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetPendingExternalOrderByTableCodeAsync(string tableCode, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetMergeTargetOrderAsync(int diningTableId, int sourceOrderId, CancellationToken cancellationToken = default);
    Task<bool> HasActiveOrderForTableAsync(int diningTableId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The Try methods return a bool rather than nothing, so callers must check whether the state
    /// change was applied.
    /// </summary>
    Task<bool> TryAcceptExternalOrderAsync(int orderId, DateTime acceptedAt, CancellationToken cancellationToken = default);
    Task<bool> TryRejectExternalOrderAsync(int orderId, DateTime rejectedAt, CancellationToken cancellationToken = default);
    Task<bool> TryMarkExternalOrderFoodReadyAsync(int orderId, DateTime readyAt, CancellationToken cancellationToken = default);
    Task<string> GetNextKotNumberAsync(int outletId, int? clientTenantId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Registers a Kot number carried by a replayed operation, in the same outlet and tenant scope
    /// that GetNextKotNumberAsync uses.
    /// </summary>
    Task RegisterReplayedKotNumberAsync(int outletId, int? clientTenantId, string kotNumber, CancellationToken cancellationToken = default);
    Task AddOrderAsync(TableOrder order, CancellationToken cancellationToken = default);
}
