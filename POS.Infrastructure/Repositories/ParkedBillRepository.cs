/*
 * Stores parked bills for the current tenant and moves them out of the Open status. Reads go
 * through ScopedParkedBills, which limits rows to the user's tenant unless the user is a super
 * admin or has no tenant id. Recalling and removing share one conditional bulk update that only
 * touches a bill still marked Open, so when two callers race for the same bill only one of them
 * gets true.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class ParkedBillRepository : IParkedBillRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public ParkedBillRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }
    private IQueryable<ParkedBill> ScopedParkedBills()
    { var q = _dbContext.ParkedBills.AsQueryable(); if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId != null) q = q.Where(x => x.ClientTenantId == _currentUser.ClientTenantId); return q; }

    /// <summary>
    /// Lists only the outlet's bills that are still Open, newest parked first, with the customer
    /// and each item's product and variant loaded.
    /// </summary>
    public Task<List<ParkedBill>> GetAllAsync(int outletId, CancellationToken cancellationToken = default)
        => ScopedParkedBills()
            .Include(x => x.Customer)
            .Include(x => x.Items)
                .ThenInclude(x => x.Product)
            .Include(x => x.Items)
                .ThenInclude(x => x.ProductVariant)
            .Where(x => x.OutletId == outletId && x.Status == "Open")
            .OrderByDescending(x => x.ParkedAt)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Unlike GetAllAsync, this returns a bill in any status and does not load the customer.
    /// </summary>
    public Task<ParkedBill?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => ScopedParkedBills()
            .Include(x => x.Items)
                .ThenInclude(x => x.Product)
            .Include(x => x.Items)
                .ThenInclude(x => x.ProductVariant)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default)
        => _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == outletId, cancellationToken);

    public Task AddAsync(ParkedBill parkedBill, CancellationToken cancellationToken = default)
        => _dbContext.ParkedBills.AddAsync(parkedBill, cancellationToken).AsTask();

    public Task<bool> TryClaimForRecallAsync(
        Guid id,
        int? userId,
        int? staffUserId,
        string recalledByName,
        DateTime recalledAt,
        CancellationToken cancellationToken = default)
        => TryUpdateStatusAsync(id, "Recalled", userId, staffUserId, recalledByName, recalledAt, cancellationToken);

    public Task<bool> TryMarkRemovedAsync(
        Guid id,
        int? userId,
        int? staffUserId,
        string removedByName,
        DateTime removedAt,
        CancellationToken cancellationToken = default)
        => TryUpdateStatusAsync(id, "Removed", userId, staffUserId, removedByName, removedAt, cancellationToken);

    public void Update(ParkedBill parkedBill)
        => _dbContext.ParkedBills.Update(parkedBill);

    private async Task<bool> TryUpdateStatusAsync(
        Guid id,
        string status,
        int? userId,
        int? staffUserId,
        string actorName,
        DateTime utcNow,
        CancellationToken cancellationToken)
    {
        // ExecuteUpdateAsync runs one UPDATE in the database at once, without SaveChanges and
        // without changing entities the context already tracks; the Status check in its WHERE
        // clause is what makes the claim atomic.
        var affectedRows = await ScopedParkedBills()
            .Where(x => x.Id == id && x.Status == "Open")
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(x => x.Status, status)
                    .SetProperty(x => x.UpdatedAt, utcNow)
                    .SetProperty(x => x.RecalledByUserId, x => status == "Recalled" ? userId : x.RecalledByUserId)
                    .SetProperty(x => x.RecalledByStaffUserId, x => status == "Recalled" ? staffUserId : x.RecalledByStaffUserId)
                    .SetProperty(x => x.RecalledByName, x => status == "Recalled" ? actorName : x.RecalledByName)
                    .SetProperty(x => x.RecalledAt, x => status == "Recalled" ? utcNow : x.RecalledAt)
                    .SetProperty(x => x.RemovedByUserId, x => status == "Removed" ? userId : x.RemovedByUserId)
                    .SetProperty(x => x.RemovedByStaffUserId, x => status == "Removed" ? staffUserId : x.RemovedByStaffUserId)
                    .SetProperty(x => x.RemovedByName, x => status == "Removed" ? actorName : x.RemovedByName)
                    .SetProperty(x => x.RemovedAt, x => status == "Removed" ? utcNow : x.RemovedAt),
                cancellationToken);

        // False means no row left Open: the id does not exist, belongs to another tenant, or was
        // already recalled or removed.
        return affectedRows > 0;
    }
}
