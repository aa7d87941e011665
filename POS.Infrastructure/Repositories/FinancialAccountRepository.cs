/*
 * Handles a tenant's financial accounts: it asks for accounting-period closes, imports bank
 * statements once per batch, reconciles cash counts, and reads accounts and their balances. A
 * period close runs in one serializable transaction under a per-tenant application lock. It marks
 * the period Closing and records which primary hubs take part. A bank import checks its input and
 * hashes a normalized copy of the request. A repeat of the same batch id returns quietly when the
 * hash matches and throws when it doesn't. A new batch is imported and read back, then its command
 * row is written and, if a recorder exists, an offline snapshot is recorded.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Entities;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using POS.Shared.Dtos;
using POS.Application.Interfaces.Services;
using POS.Shared.Services;
namespace POS.Infrastructure.Repositories;
public partial class FinancialAccountRepository(PosDbContext db, IOfflineOperationRecorder? recorder=null, IOutletOperationalModeGuard? operationalGuard=null) : IFinancialAccountRepository
{
    /// <summary>
    /// Returns false and changes nothing when no primary hub registration has claimed authority or
    /// has data ready. Otherwise it returns true, including when the period was already Closing,
    /// because the SQL RETURN ends the batch without an error.
    /// </summary>
    async Task<bool> RequestCoordinatedCloseAsync(int tenant,int id,DateTime start,DateTime end,string name,string actor,CancellationToken ct)
    {
        // Serializable isolation with HOLDLOCK keeps the set of qualifying registrations fixed
        // until commit. This way the participants inserted later match the rows counted here.
        using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        if(await db.Database.SqlQuery<int>($"SELECT COUNT(*) AS Value FROM dbo.OutletHubRegistrations WITH(HOLDLOCK) WHERE ClientTenantId={tenant} AND HubRole=N'Primary' AND (AuthorityClaimed=1 OR OperationalDataReady=1)").SingleAsync(ct)==0)
        {await tx.CommitAsync(ct);return false;}
        // The lock is owned by the transaction, so commit releases it, and waiting longer than 15
        // seconds throws 51433. A positive id replaces the passed dates with the stored ones;
        // otherwise the period is looked up by exact dates. The overlap check rejects any other
        // period in range, or this same period if it is already Closed. For example, an existing
        // Jan 1–31 period and a request for Jan 15–Feb 14 with id 0 throws 51434. Pending receipts
        // or corrections dated in range block the close, but JSON dates that fail to parse become
        // NULL and do not block.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
DECLARE @result int,@resource nvarchar(255)=CONCAT(N'finance:close:',{tenant});
EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000;
IF @result<0 THROW 51433,'Accounting close is busy; retry.',1;
DECLARE @period int={id},@start date={start},@end date={end},@close uniqueidentifier=NEWID();
IF @end<@start THROW 51434,'Invalid accounting period.',1;
IF @period>0
BEGIN
 IF NOT EXISTS(SELECT 1 FROM dbo.AccountingPeriods WITH(UPDLOCK,HOLDLOCK) WHERE Id=@period AND ClientTenantId={tenant}) THROW 51434,'Accounting period was not found.',1;
 SELECT @start=StartDate,@end=EndDate FROM dbo.AccountingPeriods WHERE Id=@period;
END
ELSE SELECT @period=Id FROM dbo.AccountingPeriods WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND StartDate=@start AND EndDate=@end;
IF EXISTS(SELECT 1 FROM dbo.AccountingPeriods WHERE Id=@period AND Status=N'Closing') RETURN;
IF EXISTS(SELECT 1 FROM dbo.AccountingPeriods WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND StartDate<=@end AND EndDate>=@start AND (Id<>ISNULL(@period,0) OR Status=N'Closed'))
 THROW 51434,'This range overlaps an existing accounting period.',1;
IF EXISTS(SELECT 1 FROM dbo.OutletGatewayEvidence WHERE ClientTenantId={tenant} AND ProcessingStatus<>N'Applied' AND CONVERT(date,TRY_CONVERT(datetime2,JSON_VALUE(PayloadJson,'$.ReceivedAt'))) BETWEEN @start AND @end)
 THROW 51435,'Post pending verified gateway receipts before requesting period close.',1;
IF EXISTS(SELECT 1 FROM dbo.SharedExpenseCorrections WHERE ClientTenantId={tenant} AND Status=N'Pending'
 AND (CONVERT(date,TRY_CONVERT(datetime2,JSON_VALUE(PayloadJson,'$.After.ExpenseDate'))) BETWEEN @start AND @end
 OR CONVERT(date,CreatedAt) BETWEEN @start AND @end))
 THROW 51915,'Complete pending shared expense corrections before closing this period.',1;
IF ISNULL(@period,0)=0
BEGIN
 INSERT dbo.AccountingPeriods(ClientTenantId,StartDate,EndDate,Name,Status,ClosedAt,ClosedBy,CreatedAt,UpdatedAt,CloseOperationId)
 VALUES({tenant},@start,@end,{name??""},N'Closing',NULL,{actor},SYSUTCDATETIME(),SYSUTCDATETIME(),@close);
END
ELSE UPDATE dbo.AccountingPeriods SET Status=N'Closing',CloseOperationId=@close,ClosedAt=NULL,ClosedBy={actor},UpdatedAt=SYSUTCDATETIME() WHERE Id=@period;
INSERT dbo.OutletPeriodCloseParticipants(CloseOperationId,ClientTenantId,OutletId,HubId)
SELECT @close,ClientTenantId,OutletId,HubId FROM dbo.OutletHubRegistrations WHERE ClientTenantId={tenant} AND HubRole=N'Primary' AND (AuthorityClaimed=1 OR OperationalDataReady=1);
""",ct);
        await tx.CommitAsync(ct);return true;
    }
    public Task ImportBankStatementAsync(int tenantId, BankStatementImportDto request, CancellationToken token = default) =>
        InTransaction(async () =>
        {
            // Zero lines and 5,001 lines are both rejected, as is an empty batch id.
            if (request.ImportBatchId == Guid.Empty || request.Lines.Count is 0 or > 5_000)
                throw new InvalidOperationException("A bank import needs a stable batch identity and 1–5,000 lines.");
            // SingleAsync throws when the account is missing or belongs to another tenant.
            var account = await db.FinancialAccounts.AsNoTracking()
                .SingleAsync(x => x.Id == request.FinancialAccountId && x.ClientTenantId == tenantId, token);
            // `is not > 0` rejects both a null outlet and a non-positive one.
            if (account.OutletId is not > 0 || account.AccountType != "Asset") throw new InvalidOperationException("Select an outlet bank account.");
            if (operationalGuard is not null) await operationalGuard.EnsureCloudWriteAllowedAsync(account.OutletId.Value, token);
            await LockSettingAsync(tenantId, account.OutletId.Value, token);
            // The JSON round-trip makes a separate copy, so the normalizing below leaves the
            // caller's request unchanged. The unchanged request is what gets imported.
            var input = JsonSerializer.Deserialize<BankStatementImportDto>(JsonSerializer.Serialize(request))!;
            // Zeroing the account id and dropping the time of day make the hash depend on content.
            // A statement sent again at 10:30 and at 14:00 hashes the same; the account is
            // identified by its Code instead.
            input.ClientTenantId = tenantId; input.FinancialAccountId = 0; input.StatementDate = input.StatementDate.Date;
            foreach (var line in input.Lines) line.MatchStatus = "";
            // The hash is an uppercase hex SHA-256 of the canonical JSON of the account code
            // together with the normalized request.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(BillingRequestFingerprint.CanonicalJson(new { account.Code, Request = input }))));
            var stored = await db.Database.SqlQuery<string?>($"SELECT RequestHash AS Value FROM dbo.FinancialSyncCommands WHERE ClientTenantId={tenantId} AND OperationId={request.ImportBatchId}").SingleOrDefaultAsync(token);
            // The same batch id with the same hash is a replay and returns without importing
            // again; a different hash throws.
            if (stored is not null) { if (stored != hash) throw new InvalidOperationException("Bank import identity already belongs to different content."); return; }
            // Lines that exist with no command row belong to a batch that was never hashed, so the
            // import refuses to proceed.
            if (await db.Database.SqlQuery<int>($"SELECT COUNT(*) AS Value FROM dbo.BankStatementLines WHERE ClientTenantId={tenantId} AND ImportBatchId={request.ImportBatchId}").SingleAsync(token) != 0)
                throw new InvalidOperationException("This legacy bank batch has no verified request identity.");
            await ImportBankStatementCoreAsync(tenantId, request, token);
            // The rows are read back inside the same transaction, so they include the lines just
            // imported along with any journal keys they matched.
            var rows = await ReadBankBatchAsync(tenantId, account.OutletId.Value, request.ImportBatchId, token);
            // Throwing here stops the import before the command row is written, so no later retry
            // is treated as a completed replay.
            if (rows.Any(x => x.MatchStatus == "Matched" && string.IsNullOrWhiteSpace(x.JournalKey)))
                throw new InvalidOperationException("A matched journal has no supported sync identity; bank import was rolled back.");
            // Storing the hash sends later retries of this batch id down the replay path above.
            await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.FinancialSyncCommands(ClientTenantId,OutletId,OperationId,Kind,RequestHash) VALUES({tenantId},{account.OutletId},{request.ImportBatchId},N'BankStatement',{hash})", token);
            if (recorder is not null) await recorder.RecordAsync("BankStatement", "Snapshot", request.ImportBatchId.ToString(), new OutletBankStatementSnapshotDto {
                ClientTenantId = tenantId, OutletId = account.OutletId.Value, AccountCode = account.Code, ImportBatchId = request.ImportBatchId, RequestHash = hash, Lines = rows }, token);
        }, token);

    /// <summary>
    /// The outlet is filtered through the account join. The LEFT JOIN keeps unmatched lines, which
    /// have a null JournalKey, and ordering by Id returns the lines in insertion order.
    /// </summary>
    public Task<List<OutletBankStatementRow>> ReadBankBatchAsync(int tenant,int outlet,Guid batch,CancellationToken ct)=>
        db.Database.SqlQuery<OutletBankStatementRow>($"""
SELECT CONVERT(datetime2,b.StatementDate) StatementDate,b.TransactionDate,b.Description,b.ReferenceNumber,b.DebitAmount,b.CreditAmount,b.MatchStatus,k.JournalKey,b.CreatedAt
FROM dbo.BankStatementLines b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId
LEFT JOIN dbo.OutletJournalIdentities k ON k.Id=b.MatchedJournalId AND k.ClientTenantId=b.ClientTenantId AND k.OutletId=a.OutletId
WHERE b.ClientTenantId={tenant} AND a.OutletId={outlet} AND b.ImportBatchId={batch}
ORDER BY b.Id
""").ToListAsync(ct);

    /// <summary>
    /// The physical count is posted as a cash-variance operation inside one transaction, so its
    /// application lock and the posting commit together.
    /// </summary>
    public async Task<CashCountReconciliationResultDto> ReconcileCashCountAsync(int tenantId, CashCountReconciliationRequestDto request, string user, CancellationToken cancellationToken = default)
    {
        CashCountReconciliationResultDto? result = null;
        // The closure captures the result, so it is only available after the transaction has
        // finished.
        await InTransaction(async () => result = await CaptureCashCountVarianceAsync(tenantId, request, user, cancellationToken), cancellationToken);
        return result ?? throw new InvalidOperationException("Cash reconciliation did not produce a result.");
    }
    /// <summary>
    /// Sums debit minus credit over every journal line of the account, returning 0.00 when there
    /// are none. For example, debits of 500 and credits of 120 give 380.00.
    /// </summary>
    Task<decimal> CashBalanceAsync(int accountId, CancellationToken cancellationToken) => db.Database.SqlQuery<decimal>($"""
SELECT CAST(COALESCE(SUM(line.DebitAmount-line.CreditAmount),0) AS decimal(18,2)) AS Value
FROM dbo.FinancialJournalLines line
WHERE line.FinancialAccountId={accountId}
""").SingleAsync(cancellationToken);
    /// <summary>
    /// SingleAsync throws unless exactly one CASH account matches the id, tenant and outlet.
    /// </summary>
    Task<string> CashAccountNameAsync(int tenantId, CashCountReconciliationRequestDto request, CancellationToken cancellationToken) => db.Database.SqlQuery<string>($"""
SELECT Name AS Value FROM dbo.FinancialAccounts
WHERE Id={request.CashAccountId} AND ClientTenantId={tenantId} AND OutletId={request.OutletId} AND Code=N'CASH'
""").SingleAsync(cancellationToken);
    public Task EnsureTenantAccountsAsync(int tenantId,CancellationToken token=default)=>
        db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_EnsureTenantAccounts @ClientTenantId",new[]{new SqlParameter("@ClientTenantId",tenantId)},token);
    /// <summary>
    /// A null outletId returns the accounts of all outlets. Results are sorted by outlet name, then
    /// account type, then name.
    /// </summary>
    public Task<List<FinancialAccount>> GetAccountsAsync(int tenantId,int? outletId,CancellationToken token=default)=>
        db.FinancialAccounts.AsNoTracking().Include(x=>x.Outlet).Where(x=>x.ClientTenantId==tenantId && (!outletId.HasValue || x.OutletId==outletId)).OrderBy(x=>x.Outlet.Name).ThenBy(x=>x.AccountType).ThenBy(x=>x.Name).ToListAsync(token);
    public async Task<Dictionary<int,decimal>> GetAccountBalancesAsync(int tenantId,int? outletId,CancellationToken token=default)
    {
        // The opened flag records whether this method opened the connection. Only then is it
        // closed, so a connection EF already holds open, such as one inside a transaction, stays
        // open.
        var connection=db.Database.GetDbConnection();bool opened=connection.State!=System.Data.ConnectionState.Open;
        if(opened)await connection.OpenAsync(token);try
        {
            await using var command=connection.CreateCommand();command.CommandText="EXEC dbo.usp_Finance_TrialBalanceByAccount @ClientTenantId,@OutletId";
            // A null outlet is passed as DBNull.
            command.Parameters.Add(new SqlParameter("@ClientTenantId",tenantId));command.Parameters.Add(new SqlParameter("@OutletId",(object?)outletId??DBNull.Value));
            // If the procedure returns an AccountId more than once, the later row overwrites the
            // earlier one.
            await using var reader=await command.ExecuteReaderAsync(token);var result=new Dictionary<int,decimal>();
            while(await reader.ReadAsync(token))result[Convert.ToInt32(reader["AccountId"])]=Convert.ToDecimal(reader["Balance"]);return result;
        }finally{if(opened)await connection.CloseAsync();}
    }
}
