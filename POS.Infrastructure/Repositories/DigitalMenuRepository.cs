/*
 * Reads the data a table-side menu and ordering flow needs from the EF Core context. It loads an
 * active outlet with its active tables and active menus' available products, finds a table by
 * code, finds a table's open order, picks a product on an outlet's menu, and checks a variant
 * against its product. New table orders are only staged by AddOrderAsync, so the caller must save
 * the context to persist them.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class DigitalMenuRepository : IDigitalMenuRepository
{
    private readonly PosDbContext _dbContext;

    public DigitalMenuRepository(PosDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The Menus and Products filtered includes appear twice so that both Category and Variants
    /// hang off the same product; EF Core merges repeated filtered includes only when their filters
    /// are identical, so editing one filter means editing both. An inactive or unknown outlet gives
    /// null.
    /// </summary>
    public Task<Outlet?> GetOutletMenuAsync(int outletId, CancellationToken cancellationToken = default) =>
        _dbContext.Outlets
            .Include(outlet => outlet.DiningTables.Where(table => table.IsActive))
            .Include(outlet => outlet.Menus.Where(menu => menu.IsActive))
            .ThenInclude(menu => menu.Products.Where(product => product.IsAvailable))
            .ThenInclude(menuProduct => menuProduct.Product)
            .ThenInclude(product => product.Category)
            .Include(outlet => outlet.Menus.Where(menu => menu.IsActive))
            .ThenInclude(menu => menu.Products.Where(product => product.IsAvailable))
            .ThenInclude(menuProduct => menuProduct.Product)
            .ThenInclude(product => product.Variants.Where(variant => variant.IsActive))
            .FirstOrDefaultAsync(outlet => outlet.Id == outletId && outlet.IsActive, cancellationToken);

    /// <summary>
    /// A table is found only within the given outlet and only while active, so the same code can
    /// exist at different outlets.
    /// </summary>
    public Task<DiningTable?> GetTableAsync(int outletId, string tableCode, CancellationToken cancellationToken = default) =>
        _dbContext.DiningTables
            .Include(table => table.Outlet)
            .FirstOrDefaultAsync(
                table => table.OutletId == outletId && table.Code == tableCode && table.IsActive,
                cancellationToken);

    /// <summary>
    /// An order counts as open while ClosedAt is null; with no ordering, if several open orders
    /// exist for one table, which one is returned is not fixed.
    /// </summary>
    public Task<TableOrder?> GetActiveOrderAsync(int diningTableId, CancellationToken cancellationToken = default) =>
        _dbContext.TableOrders
            .Include(order => order.DiningTable)
            .Include(order => order.Items)
            .ThenInclude(item => item.Product)
            .Include(order => order.Items)
            .ThenInclude(item => item.ProductVariant)
            .FirstOrDefaultAsync(order => order.DiningTableId == diningTableId && order.ClosedAt == null, cancellationToken);

    /// <summary>
    /// When a product sits on several active menus of the outlet, the menu with the lowest Priority
    /// wins, then the lowest DisplayOrder; for example, a row at Priority 1 with DisplayOrder 5 is
    /// chosen over one at Priority 2 with DisplayOrder 1.
    /// </summary>
    public Task<MenuProduct?> GetMenuProductAsync(int outletId, int productId, CancellationToken cancellationToken = default) =>
        _dbContext.MenuProducts
            .Include(menuProduct => menuProduct.Menu)
            .Include(menuProduct => menuProduct.Product)
            .ThenInclude(product => product.Variants.Where(variant => variant.IsActive))
            .Where(menuProduct =>
                menuProduct.ProductId == productId &&
                menuProduct.IsAvailable &&
                menuProduct.Menu != null &&
                menuProduct.Menu.OutletId == outletId &&
                menuProduct.Menu.IsActive &&
                menuProduct.Product != null &&
                menuProduct.Product.IsActive)
            .OrderBy(menuProduct => menuProduct.Menu.Priority)
            .ThenBy(menuProduct => menuProduct.DisplayOrder)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Matching on both ids means a variant id that belongs to another product gives null.
    /// </summary>
    public Task<ProductVariant?> GetVariantAsync(int productId, int productVariantId, CancellationToken cancellationToken = default) =>
        _dbContext.ProductVariants.FirstOrDefaultAsync(
            variant => variant.ProductId == productId && variant.Id == productVariantId && variant.IsActive,
            cancellationToken);

    public Task AddOrderAsync(TableOrder order, CancellationToken cancellationToken = default) =>
        _dbContext.TableOrders.AddAsync(order, cancellationToken).AsTask();
}
