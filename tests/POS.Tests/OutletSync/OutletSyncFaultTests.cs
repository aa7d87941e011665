using System.Data.Common;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using POS.Api;
using POS.Api.Controllers;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Tests.Admin;

namespace POS.Tests.OutletSync;

/// <summary>
/// Outlet sync faults that show without SQL Server. The tenant context on Cloud snapshots, the
/// upload selection behind a failed operation and the worker's forced refresh all start at SQL
/// Server, so only the replay flag is observed here.
/// </summary>
public class OutletSyncFaultTests
{
    /// <summary>
    /// Reads the replay state when a connection opens, as the tenant session interceptor does when
    /// it sets OutletFinancialReplay.
    /// </summary>
    private sealed class ReplayAtOpen(IOutletReplayContext replay) : DbConnectionInterceptor
    {
        public (bool IsReplay, Guid? OperationId)? Seen { get; private set; }

        public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            Seen = (replay.IsReplay, replay.OperationId);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task A_replayed_snapshot_is_imported_under_the_replay_flag()
    {
        var replay = new OutletReplayContext();
        var probe = new ReplayAtOpen(replay);
        await using var db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlite("Data Source=:memory:").AddInterceptors(probe).Options);
        var environment = Fake<IPosDatabaseEnvironment>.Create().Object;
        var controller = new OutletSyncController(environment, null!, null!, replay, null!,
            new OutletTransactionImporter(db), null!, null!, null!);
        var operation = new OutletSyncOperationDto
        {
            OperationId = Guid.NewGuid(), EntityType = "Invoice", Action = "Create", OccurredAtUtc = DateTime.UtcNow
        };
        var apply = typeof(OutletSyncController).GetMethod("ApplyOperationAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;

        // The importer opens its transaction, then stops on SQLite where SQL Server is needed.
        await Assert.ThrowsAnyAsync<Exception>(() => (Task<int?>)apply.Invoke(controller,
            [null!, operation, new OutletOfflineOperationEnvelopeDto { ClientTenantId = 3, OutletId = 12 }, 12, CancellationToken.None])!);

        Assert.Equal((true, (Guid?)operation.OperationId), probe.Seen);
        Assert.False(replay.IsReplay);
    }
}
