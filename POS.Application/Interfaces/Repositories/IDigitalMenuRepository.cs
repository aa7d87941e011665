/*
 * Declares the reads and the one write behind a table-side digital menu: an outlet's menu, a table
 * found by outlet and table code, that table's active order, a menu product by outlet and product
 * id, a variant by product and variant id, and adding an order.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IDigitalMenuRepository
{
    Task<Outlet?> GetOutletMenuAsync(int outletId, CancellationToken cancellationToken = default);
    Task<DiningTable?> GetTableAsync(int outletId, string tableCode, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetActiveOrderAsync(int diningTableId, CancellationToken cancellationToken = default);
    Task<MenuProduct?> GetMenuProductAsync(int outletId, int productId, CancellationToken cancellationToken = default);
    Task<ProductVariant?> GetVariantAsync(int productId, int productVariantId, CancellationToken cancellationToken = default);
    Task AddOrderAsync(TableOrder order, CancellationToken cancellationToken = default);
}
