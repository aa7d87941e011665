using Microsoft.EntityFrameworkCore.Diagnostics;

namespace POS.Infrastructure.Data;

/// <summary>
/// Registered only by an Outlet Hub: an EF Core interceptor that makes every local save wait for
/// the hub's synchronisation. Its presence also marks the process as a hub.
/// </summary>
public interface IOutletHubTransactionBarrier : IInterceptor
{
}
