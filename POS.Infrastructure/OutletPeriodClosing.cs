/*
 * Coordinates closing an accounting period across outlet hubs by recording, checking and
 * acknowledging sequence checkpoints called fences. CaptureFencesAsync writes a fence per closing
 * period inside the caller's transaction. ReadFencesAsync lists the fences of periods still in
 * Closing status. AcknowledgeAsync records one hub's acknowledgment of a fence and, once every
 * participant has acknowledged and the period passes its checks, moves the period to Closed in the
 * same serializable transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;

namespace POS.Infrastructure;
public static class OutletPeriodClosing
{
    /// <summary>
    /// Runs on the caller's connection and transaction, so the fence insert commits or rolls back
    /// with the caller's work. It does nothing unless configuration row Id=1 marks this hub as
    /// Primary for the given tenant and outlet.
    /// </summary>
    public static async Task CaptureFencesAsync(SqlConnection c, SqlTransaction tx, int tenant, int outlet, CancellationToken ct)
    {
        // UPDLOCK,HOLDLOCK keep the locks from the MAX reads until the transaction ends, so no
        // concurrent writer can take a lock that conflicts with those reads while the fence is
        // written. Empty tables give checkpoint 0. NOT EXISTS inserts at most one fence per close
        // operation, so repeated calls never move an existing fence.
        await using var command=new SqlCommand("IF EXISTS(SELECT 1 FROM dbo.OutletHubConfiguration WHERE Id=1 AND HubRole=N'Primary' AND ClientTenantId=@tenant AND OutletId=@outlet)\r\nBEGIN\r\n DECLARE @legacy bigint,@feature bigint;\r\n SELECT @legacy=ISNULL(MAX(LocalSequence),0) FROM dbo.OutletSyncOutbox WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@tenant AND OutletId=@outlet;\r\n SELECT @feature=ISNULL(MAX(Sequence),0) FROM outlet_sync.Journal WITH(UPDLOCK,HOLDLOCK);\r\n INSERT dbo.OutletPeriodCloseFences(CloseOperationId,ClientTenantId,OutletId,LegacyCheckpoint,FeatureCheckpoint)\r\n SELECT p.CloseOperationId,@tenant,@outlet,@legacy,@feature FROM dbo.AccountingPeriods p\r\n WHERE p.ClientTenantId=@tenant AND p.Status=N'Closing' AND p.CloseOperationId IS NOT NULL\r\n AND NOT EXISTS(SELECT 1 FROM dbo.OutletPeriodCloseFences f WHERE f.CloseOperationId=p.CloseOperationId);\r\nEND;",c,tx);
        command.Parameters.AddWithValue("@tenant",tenant);command.Parameters.AddWithValue("@outlet",outlet);await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Opens its own connection and sets session context (tenant, IsSuperAdmin 0) before selecting.
    /// The join drops fences whose period has left Closing status.
    /// </summary>
    public static async Task<List<OutletPeriodCloseFenceDto>> ReadFencesAsync(string connectionString,int tenant,int outlet,CancellationToken ct)
    {
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var command=new SqlCommand("EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant;\r\nEXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;\r\nSELECT f.CloseOperationId,f.LegacyCheckpoint,f.FeatureCheckpoint FROM dbo.OutletPeriodCloseFences f\r\nJOIN dbo.AccountingPeriods p ON p.CloseOperationId=f.CloseOperationId AND p.ClientTenantId=f.ClientTenantId AND p.Status=N'Closing'\r\nWHERE f.ClientTenantId=@tenant AND f.OutletId=@outlet ORDER BY f.CloseOperationId;",c);
        command.Parameters.AddWithValue("@tenant",tenant);command.Parameters.AddWithValue("@outlet",outlet);var result=new List<OutletPeriodCloseFenceDto>();
        await using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))result.Add(new(reader.GetGuid(0),reader.GetInt64(1),reader.GetInt64(2)));
        return result;
    }
    public static async Task<bool> AcknowledgeAsync(string connectionString,string hub,int tenant,int outlet,OutletPeriodCloseFenceDto fence,CancellationToken ct)
    {
        // Rejects an empty operation id or negative checkpoints before opening a connection.
        if(fence.CloseOperationId==Guid.Empty || fence.LegacyCheckpoint<0 || fence.FeatureCheckpoint<0)throw new InvalidOperationException("Invalid accounting close checkpoint.");
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // Every non-throwing path selects exactly one row: bit 0 for any unmet condition, or bit 1
        // with the period's dates. Error 51431 means the hub is not a participant, and 51432 means
        // an already acknowledged checkpoint would change. The hub passes only if it has applied
        // everything up to the fence. For example, with legacy fence 40, an applied maximum of 40
        // and operation 37 still pending, the result is 0. The period-wide checks reject unapplied
        // gateway evidence received in the period, bank lines not Matched or Ignored, and journals
        // whose debits and credits differ by more than 0.005.
        await using var command=new SqlCommand("EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant;\r\nEXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;\r\nDECLARE @period int;\r\nSELECT @period=Id FROM dbo.AccountingPeriods WITH(UPDLOCK,HOLDLOCK) WHERE CloseOperationId=@close AND ClientTenantId=@tenant AND Status=N'Closing';\r\nIF @period IS NULL BEGIN SELECT CAST(0 AS bit); RETURN; END;\r\nIF NOT EXISTS(SELECT 1 FROM dbo.OutletPeriodCloseParticipants WITH(UPDLOCK,HOLDLOCK) WHERE CloseOperationId=@close AND ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub)\r\n THROW 51431,'This Hub is not a participant in the accounting close.',1;\r\nIF EXISTS(SELECT 1 FROM dbo.OutletPeriodCloseParticipants WHERE CloseOperationId=@close AND HubId=@hub AND AcknowledgedAtUtc IS NOT NULL AND (LegacyCheckpoint<>@legacy OR FeatureCheckpoint<>@feature))\r\n THROW 51432,'An acknowledged close checkpoint cannot change.',1;\r\nIF ISNULL((SELECT MAX(LocalSequence) FROM dbo.OutletCloudSyncOperations WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub AND ProcessingStatus=N'Applied'),0)<@legacy\r\n OR EXISTS(SELECT 1 FROM dbo.OutletCloudSyncOperations WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub AND LocalSequence<=@legacy AND ProcessingStatus<>N'Applied')\r\n OR ISNULL((SELECT MAX(LastSequence) FROM outlet_sync.Receipts WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub),0)<@feature\r\n BEGIN SELECT CAST(0 AS bit); RETURN; END;\r\nUPDATE dbo.OutletPeriodCloseParticipants SET LegacyCheckpoint=@legacy,FeatureCheckpoint=@feature,AcknowledgedAtUtc=COALESCE(AcknowledgedAtUtc,SYSUTCDATETIME()) WHERE CloseOperationId=@close AND HubId=@hub;\r\nIF EXISTS(SELECT 1 FROM dbo.OutletPeriodCloseParticipants WHERE CloseOperationId=@close AND AcknowledgedAtUtc IS NULL)\r\n BEGIN SELECT CAST(0 AS bit); RETURN; END;\r\nDECLARE @start date,@end date;\r\nSELECT @start=StartDate,@end=EndDate FROM dbo.AccountingPeriods WHERE Id=@period;\r\nIF EXISTS(SELECT 1 FROM dbo.OutletGatewayEvidence WHERE ClientTenantId=@tenant AND ProcessingStatus<>N'Applied'\r\n AND CONVERT(date,TRY_CONVERT(datetime2,JSON_VALUE(PayloadJson,'$.ReceivedAt'))) BETWEEN @start AND @end)\r\n OR EXISTS(SELECT 1 FROM dbo.BankStatementLines WHERE ClientTenantId=@tenant AND StatementDate BETWEEN @start AND @end AND ISNULL(MatchStatus,'') NOT IN('Matched','Ignored'))\r\n OR EXISTS(SELECT 1 FROM dbo.FinancialJournals j JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id WHERE j.ClientTenantId=@tenant AND CONVERT(date,j.OccurredAt) BETWEEN @start AND @end GROUP BY j.Id HAVING ABS(SUM(l.DebitAmount)-SUM(l.CreditAmount))>.005)\r\n BEGIN SELECT CAST(0 AS bit); RETURN; END;\r\nSELECT CAST(1 AS bit),@start,@end;",c,tx){CommandTimeout=60};
        command.Parameters.AddWithValue("@tenant",tenant);command.Parameters.AddWithValue("@outlet",outlet);command.Parameters.AddWithValue("@hub",hub);command.Parameters.AddWithValue("@close",fence.CloseOperationId);command.Parameters.AddWithValue("@legacy",fence.LegacyCheckpoint);command.Parameters.AddWithValue("@feature",fence.FeatureCheckpoint);
        // Only the first column is read when the result is 0, because that row carries no dates.
        DateTime start=default,end=default;bool closed;await using(var reader=await command.ExecuteReaderAsync(ct)){await reader.ReadAsync(ct);closed=reader.GetBoolean(0);if(closed){start=reader.GetDateTime(1);end=reader.GetDateTime(2);}}
        if(closed)
        {
            // The EF context reuses the open connection and enlists in the same transaction, so
            // the governance read and the status update stay under the serializable locks.
            var options=new DbContextOptionsBuilder<PosDbContext>().UseSqlServer(c).Options;await using var db=new PosDbContext(options,null,null);await db.Database.UseTransactionAsync(tx,ct);
            var repository=new FinancialAccountRepository(db,null,null);
            var governance=await repository.GetGovernanceAsync(tenant,null,start,end,ct);
            // The Status=N'Closing' filter leaves a period that is no longer closing unchanged.
            closed=governance.IsReadyToClose;if(closed)await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.AccountingPeriods SET Status=N'Closed',ClosedAt=SYSUTCDATETIME(),UpdatedAt=SYSUTCDATETIME() WHERE CloseOperationId={fence.CloseOperationId} AND ClientTenantId={tenant} AND Status=N'Closing'",ct);
        }
        // The commit also runs when the result is false, so this hub's acknowledgment persists
        // even while other participants are pending.
        await tx.CommitAsync(ct);return closed;
    }
}
