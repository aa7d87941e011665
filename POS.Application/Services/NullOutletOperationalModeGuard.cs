/*
 * Guard that allows every cloud write: it completes immediately for any outlet without checking
 * anything.
 */
using POS.Application.Interfaces.Services;

namespace POS.Application.Services;

public sealed class NullOutletOperationalModeGuard : IOutletOperationalModeGuard
{
    public Task EnsureCloudWriteAllowedAsync(int outletId, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
