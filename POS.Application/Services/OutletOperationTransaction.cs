/*
 * Runs an async delegate inside a unit-of-work transaction, commits on success, and rolls back and
 * rethrows on any exception; the non-generic overload wraps a result-less delegate for the generic
 * path.
 */
using POS.Application.Interfaces.Repositories;

namespace POS.Application.Services;

/// <summary>Thực thi delegate trong transaction ngắn; không gói request/response handler lớn (giữ ranh giới ngữ nghĩa).</summary>
internal static class OutletOperationTransaction
{
    public static async Task<T> RunAsync<T>(
        IUnitOfWork work,
        Func<Task<T>> operation,
        CancellationToken cancellationToken)
    {
        await work.BeginTransactionAsync(cancellationToken);
        try
        {
            var result = await operation();
            // Commit sits inside the try, so a failing commit also triggers rollback.
            await work.CommitTransactionAsync(cancellationToken);
            return result;
        }
        catch
        {
            // The caller's token is not passed, so rollback still runs when the failure came from
            // cancellation.
            await work.RollbackTransactionAsync(CancellationToken.None);
            throw;
        }
    }

    public static Task RunAsync(IUnitOfWork work, Func<Task> operation, CancellationToken cancellationToken)
        => RunAsync(work, async () =>
        {
            await operation();
            // This placeholder result is discarded.
            return true;
        }, cancellationToken);
}
