/*
 * Declares storage access for parked bills keyed by Guid and listed per outlet. Recall and removal
 * go through Try-methods that return a bool and record who acted, by optional user and staff ids
 * plus a name, and when.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IParkedBillRepository
{
    Task<List<ParkedBill>> GetAllAsync(int outletId, CancellationToken cancellationToken = default);
    Task<ParkedBill?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default);
    Task AddAsync(ParkedBill parkedBill, CancellationToken cancellationToken = default);
    Task<bool> TryClaimForRecallAsync(Guid id, int? userId, int? staffUserId, string recalledByName, DateTime recalledAt, CancellationToken cancellationToken = default);
    Task<bool> TryMarkRemovedAsync(Guid id, int? userId, int? staffUserId, string removedByName, DateTime removedAt, CancellationToken cancellationToken = default);
    void Update(ParkedBill parkedBill);
}
