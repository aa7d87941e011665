using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Messaging;

/// <summary>
/// The customer-facing repair estimate of a jobsheet. Publishing supersedes the current estimate
/// and starts a new Pending one; the partial unique index on dbo.CustomerRepairEstimates allows
/// one current estimate per jobsheet.
/// </summary>
internal static class OutletRepairEstimate
{
    /// <summary>
    /// Identifies one publish command: the repair, the operation id and the published terms.
    /// </summary>
    public static string RequestHash(Guid publicToken, CustomerRepairEstimateDto value) =>
        OutletStockTransferStore.Hash(new { publicToken, value.OperationId, value.Amount, value.Scope });

    public static Task<Guid?> CurrentIdAsync(PosDbContext db, int tenant, int jobsheetId, CancellationToken ct) =>
        db.Database.SqlQuery<Guid?>($"SELECT Id AS Value FROM dbo.CustomerRepairEstimates WHERE JobsheetId={jobsheetId} AND ClientTenantId={tenant} AND SupersededAt IS NULL")
            .SingleOrDefaultAsync(ct);

    /// <summary>
    /// Runs inside the caller's transaction, so the superseded and the new estimate and the
    /// history line commit together.
    /// </summary>
    public static async Task PublishAsync(PosDbContext db, int tenant, int jobsheetId, CustomerRepairEstimateDto value,
        Guid? previous, DateTime occurred, string actor, CancellationToken ct)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Publishing an estimate requires a transaction.");
        if (previous is { } current)
            await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.CustomerRepairEstimates SET SupersededAt={occurred} WHERE Id={current} AND ClientTenantId={tenant} AND SupersededAt IS NULL", ct);
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.CustomerRepairEstimates(Id,JobsheetId,ClientTenantId,Amount,Scope,Decision,CreatedAt) VALUES({Guid.NewGuid()},{jobsheetId},{tenant},{value.Amount},{value.Scope.Trim()},'Pending',{occurred})", ct);
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,CreatedAt,UpdatedBy) SELECT ClientTenantId,Id,Status,Status,{$"Estimate of {value.Amount:0.00} published to the customer."},{occurred},{actor} FROM dbo.Jobsheets WHERE Id={jobsheetId} AND ClientTenantId={tenant}", ct);
    }
}
