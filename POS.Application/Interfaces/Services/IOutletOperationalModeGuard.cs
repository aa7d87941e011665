/*
 * Exposes one asynchronous per-outlet check with no return value.
 */
namespace POS.Application.Interfaces.Services;

public interface IOutletOperationalModeGuard
{
    Task EnsureCloudWriteAllowedAsync(
        int outletId,
        CancellationToken cancellationToken = default);
}
