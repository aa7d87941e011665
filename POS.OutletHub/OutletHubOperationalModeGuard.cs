using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.OutletHub;

/// <summary>
/// On the Hub, a write for an outlet is allowed only for the outlet this ready Primary serves,
/// by a user of its tenant, and not while a required Hub update is pending.
/// </summary>
public sealed class OutletHubOperationalModeGuard(
    OutletHubStateStore stateStore,
    OutletHubRuntimeState runtimeState,
    ICurrentUserContext currentUser,
    PosDbContext dbContext) : IOutletOperationalModeGuard
{
    public async Task EnsureCloudWriteAllowedAsync(int outletId, CancellationToken cancellationToken = default)
    {
        var scope = await stateStore.GetOperationalScopeAsync(dbContext, cancellationToken);
        if (!scope.Configured || !scope.OperationalDataReady)
        {
            throw new BusinessRuleException(
                "Wait for this Outlet Hub to finish pairing and its first Cloud sync before saving outlet changes.",
                "Outlet Hub is not ready");
        }

        if (scope.Role == OutletHubRoles.ReadReplica)
        {
            throw new BusinessRuleException(
                "Read Replica Hubs are read-only. Save this change on the outlet's Primary Hub.",
                "Read Replica is read-only");
        }

        if (scope.OutletId != outletId || (!currentUser.IsSuperAdmin && currentUser.ClientTenantId != scope.ClientTenantId))
        {
            throw new BusinessRuleException(
                "This Outlet Hub saves changes only for its own outlet. Use Cloud or that outlet's Hub for other outlets.",
                "Different outlet");
        }

        if (runtimeState.GetUpdate().Required)
        {
            throw new BusinessRuleException(
                "A required Outlet Hub update is available. New local writes are paused until the Hub is upgraded.",
                "Outlet Hub update required");
        }
    }
}
