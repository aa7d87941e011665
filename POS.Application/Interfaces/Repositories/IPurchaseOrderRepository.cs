/*
 * Declares storage for purchase orders, readable by Guid identity, int id or order number, or as a
 * recent list of 100 by default. GetLastPurchaseOrderNumberAsync returns a nullable string that a
 * caller can build the next order number from.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IPurchaseOrderRepository
{
    Task<PurchaseOrder?> GetByIdentityAsync(Guid identity, CancellationToken cancellationToken = default);
    Task<List<PurchaseOrder>> GetRecentAsync(int take = 100, CancellationToken cancellationToken = default);
    Task<PurchaseOrder?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<PurchaseOrder?> GetByNumberAsync(string purchaseOrderNumber, CancellationToken cancellationToken = default);
    Task<string?> GetLastPurchaseOrderNumberAsync(CancellationToken cancellationToken = default);
    Task AddAsync(PurchaseOrder purchaseOrder, CancellationToken cancellationToken = default);
    void Update(PurchaseOrder purchaseOrder);
}
