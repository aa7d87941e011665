/*
 * Applies a verified customer's approve-or-decline decision on a published repair estimate as a
 * serializable, idempotent command. CaptureAsync resolves the jobsheet by token, tenant and
 * outlet, and treats a stored receipt with the same command id and hash as already applied.
 * Otherwise ApplyAsync updates the pending estimate and adds a history row, then a before/after
 * snapshot and the receipt are written before commit.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;

namespace POS.Infrastructure;
public static class OutletEstimateDecision
{
    public static string Hash(OutletEstimateDecisionDto e)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(e))));

    public static async Task CaptureAsync(PosDbContext db, OutletEstimateDecisionDto e, IOfflineOperationRecorder recorder, CancellationToken ct)
    {
        db.ChangeTracker.Clear();
        // Serializable isolation stops the receipt lookup, the estimate update and the receipt
        // insert from interleaving with a concurrent run of the same command.
        var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var repo = new JobsheetRepository(db);
            var id = await db.Jobsheets.Where(x => x.PublicToken == e.JobsheetToken && x.ClientTenantId == e.ClientTenantId && x.OutletId == e.OutletId).Select(x => x.Id).SingleAsync(ct);
            var before = await repo.CaptureSyncStateAsync(id, ct);
            // The lookup's result is compared with the request's jobsheet token, so a reused
            // command id cannot be replayed against a different repair.
            if (await repo.FindSaveCommandAsync(e.ClientTenantId, e.OutletId, e.Id, Hash(e), ct) is { } existing)
            {
                if (existing != e.JobsheetToken)
                    throw new InvalidOperationException("Decision receipt belongs to another repair.");
                // Committing with no changes makes a replay succeed quietly instead of failing the
                // pending-estimate check.
                await tx.CommitAsync(ct);
                return;
            }
            // Any exception skips commit, and disposing the uncommitted transaction rolls back the
            // partial writes.
            await ApplyAsync(db, id, e, ct);
            await recorder.RecordAsync("Jobsheet", "Snapshot", e.JobsheetToken.ToString(), new OutletJobsheetSnapshotDto { PublicToken = e.JobsheetToken, Action = "EstimateDecision", Actor = "Verified customer", CommandId = e.Id, CommandHash = Hash(e), Request = JsonSerializer.SerializeToElement(e), Before = before, After = await repo.CaptureSyncStateAsync(id, ct) }, ct);
            await repo.RecordSaveCommandAsync(e.ClientTenantId, e.OutletId, e.Id, Hash(e), e.JobsheetToken, ct);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    public static async Task ApplyAsync(PosDbContext db, int id, OutletEstimateDecisionDto e, CancellationToken ct)
    {
        // Requires an open transaction and accepts only the exact, case-sensitive strings Approved
        // or Declined.
        if (db.Database.CurrentTransaction == null || e.Id == Guid.Empty || e.EstimateId == Guid.Empty || e.DecidedAt == default || e.Decision is not ("Approved" or "Declined")) throw new InvalidOperationException("Invalid verified estimate decision.");
        if (!await db.Jobsheets.AnyAsync(x => x.Id == id && x.PublicToken == e.JobsheetToken && x.ClientTenantId == e.ClientTenantId && x.OutletId == e.OutletId && x.Status == "Awaiting Approval", ct))
            throw new InvalidOperationException("The repair is no longer awaiting approval; review the customer response.");
        // The update matches only a Pending, unsuperseded estimate; an already decided or replaced
        // one affects 0 rows and throws.
        if (await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.CustomerRepairEstimates SET Decision={e.Decision},DecidedAt={e.DecidedAt} WHERE Id={e.EstimateId} AND JobsheetId={id} AND ClientTenantId={e.ClientTenantId} AND Decision=N'Pending' AND SupersededAt IS NULL", ct) != 1)
            throw new InvalidOperationException("The estimate has changed; review the customer response.");
        // From and To are both Awaiting Approval, so the row logs the decision without a status
        // change; Approved gives "Customer approved the published estimate via verified mobile."
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,CreatedAt,UpdatedBy) VALUES({e.ClientTenantId},{id},N'Awaiting Approval',N'Awaiting Approval',{"Customer " + e.Decision.ToLowerInvariant() + " the published estimate via verified mobile."},{e.DecidedAt},N'Verified customer')", ct);
    }
}
