/*
 * Groups saving with explicit transactions. SaveChangesAsync returns an integer count, and begin,
 * commit and rollback let several saves share one transaction.
 */
namespace POS.Application.Interfaces.Repositories;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);
    Task CommitTransactionAsync(CancellationToken cancellationToken = default);
    Task RollbackTransactionAsync(CancellationToken cancellationToken = default);
}
