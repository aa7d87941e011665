using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class PurchaseOrderRepository : IPurchaseOrderRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public PurchaseOrderRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Non-super-admins with a tenant see only that tenant's orders. A super admin, or a user with
    /// no tenant id, gets the unfiltered set.
    /// </summary>
    private IQueryable<PurchaseOrder> ScopedOrders() => _currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.PurchaseOrders.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.PurchaseOrders;

    /// <summary>
    /// The full graph the service maps: outlet, supplier and each line's product and variant.
    /// </summary>
    private IQueryable<PurchaseOrder> Detailed() => ScopedOrders()
        .Include(x => x.Outlet)
        .Include(x => x.Supplier)
        .Include(x => x.Lines).ThenInclude(x => x.Product)
        .Include(x => x.Lines).ThenInclude(x => x.ProductVariant);

    public Task<PurchaseOrder?> GetByIdentityAsync(Guid identity, CancellationToken cancellationToken = default)
        => Detailed().SingleOrDefaultAsync(x => x.SyncId == identity, cancellationToken);

    /// <summary>
    /// Newest order date first; the id breaks ties so the order is stable.
    /// </summary>
    public Task<List<PurchaseOrder>> GetRecentAsync(int take = 100, CancellationToken cancellationToken = default)
        => Detailed().AsNoTracking().AsSplitQuery()
            .OrderByDescending(x => x.OrderDate).ThenByDescending(x => x.Id)
            .Take(take)
            .ToListAsync(cancellationToken);

    public Task<PurchaseOrder?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        => Detailed().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<PurchaseOrder?> GetByNumberAsync(string purchaseOrderNumber, CancellationToken cancellationToken = default)
        => Detailed().FirstOrDefaultAsync(x => x.PurchaseOrderNumber == purchaseOrderNumber, cancellationToken);

    /// <summary>
    /// Taken across every outlet the caller can see, because the sequence is shared and only the
    /// prefix names the outlet; the most recently created order holds the last number.
    /// </summary>
    public Task<string?> GetLastPurchaseOrderNumberAsync(CancellationToken cancellationToken = default)
        => ScopedOrders()
            .OrderByDescending(x => x.Id)
            .Select(x => x.PurchaseOrderNumber)
            .FirstOrDefaultAsync(cancellationToken);

    public Task AddAsync(PurchaseOrder purchaseOrder, CancellationToken cancellationToken = default)
        => _dbContext.PurchaseOrders.AddAsync(purchaseOrder, cancellationToken).AsTask();

    public void Update(PurchaseOrder purchaseOrder)
        => _dbContext.PurchaseOrders.Update(purchaseOrder);
}
