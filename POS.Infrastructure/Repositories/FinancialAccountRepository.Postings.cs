/*
 * Records a tenant's financial commands through raw SQL: budget, integration and threshold
 * upserts, receivable allocations, and journal-posting commands that must not be applied twice.
 * Plain writes go through Execute, which retries on lock conflicts. Transfers and manual journals
 * go through CaptureJournalAsync, and structured operations go through
 * CaptureFinancialCreateAsync. Both run inside InTransaction, take an application lock on tenant
 * plus operation id, and compare a SHA-256 hash of the canonical request with the stored one so
 * that a replay returns quietly. After posting, the journal path reads the lines back and checks
 * them, then stores the hash. The shared db context, the optional operationalGuard and the
 * optional recorder are used throughout.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces.Repositories;
using System.Security.Cryptography;
using System.Text;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Services;

namespace POS.Infrastructure.Repositories;
public partial class FinancialAccountRepository:IFinancialAccountRepository{
/// <summary>
/// The MERGE key is tenant, outlet, account and the period bounds. Both bounds are cut to .Date, so
/// two saves that differ only in time of day update the same row. A null note is stored as an empty
/// string.
/// </summary>
Task SaveBudgetCoreAsync(int tenantId,FinancialBudgetDto r,CancellationToken token=default)=>Execute("MERGE dbo.FinancialBudgets t USING(SELECT @tenant ClientTenantId,@outlet OutletId,@account FinancialAccountId,@start PeriodStart,@end PeriodEnd)s ON t.ClientTenantId=s.ClientTenantId AND t.OutletId=s.OutletId AND t.FinancialAccountId=s.FinancialAccountId AND t.PeriodStart=s.PeriodStart AND t.PeriodEnd=s.PeriodEnd WHEN MATCHED THEN UPDATE SET BudgetAmount=@amount,Note=@note,UpdatedAt=SYSUTCDATETIME() WHEN NOT MATCHED THEN INSERT(ClientTenantId,OutletId,FinancialAccountId,PeriodStart,PeriodEnd,BudgetAmount,Note,CreatedAt,UpdatedAt)VALUES(@tenant,@outlet,@account,@start,@end,@amount,@note,SYSUTCDATETIME(),SYSUTCDATETIME());",token,P("@tenant",tenantId),P("@outlet",r.OutletId),P("@account",r.FinancialAccountId),P("@start",r.PeriodStart.Date),P("@end",r.PeriodEnd.Date),P("@amount",r.BudgetAmount),P("@note",r.Note??""));
/// <summary>
/// The work is done by the stored procedure, and the operation id is passed through to it. Null
/// reference and note become empty strings, and lock conflicts are retried by Execute.
/// </summary>
async Task AllocateReceivableCoreAsync(int tenantId,ReceivableAllocationDto r,string user,CancellationToken token=default)=>await Execute("EXEC dbo.usp_Finance_AllocateReceivable @ClientTenantId,@OutletId,@InvoiceId,@PaymentAccountId,@Amount,@AllocatedAt,@ReferenceNumber,@Note,@OperationId,@CreatedBy",token,P("@ClientTenantId",tenantId),P("@OutletId",r.OutletId),P("@InvoiceId",r.InvoiceId),P("@PaymentAccountId",r.PaymentAccountId),P("@Amount",r.Amount),P("@AllocatedAt",r.AllocatedAt),P("@ReferenceNumber",r.ReferenceNumber??""),P("@Note",r.Note??""),P("@OperationId",r.OperationId),P("@CreatedBy",user));
/// <summary>
/// Rows are keyed on tenant plus provider, so each tenant keeps one row per provider. A missing
/// export format falls back to "XML".
/// </summary>
public Task SaveAccountantIntegrationAsync(int tenantId,AccountantIntegrationDto r,CancellationToken token=default)=>Execute("MERGE dbo.AccountantIntegrations t USING(SELECT @tenant ClientTenantId,@provider Provider)s ON t.ClientTenantId=s.ClientTenantId AND t.Provider=s.Provider WHEN MATCHED THEN UPDATE SET CompanyName=@company,ExportFormat=@format,ExternalTenantKey=@key,AutoExport=@auto,IsActive=@active,UpdatedAt=SYSUTCDATETIME() WHEN NOT MATCHED THEN INSERT(ClientTenantId,Provider,CompanyName,ExportFormat,ExternalTenantKey,AutoExport,IsActive,CreatedAt,UpdatedAt)VALUES(@tenant,@provider,@company,@format,@key,@auto,@active,SYSUTCDATETIME(),SYSUTCDATETIME());",token,P("@tenant",tenantId),P("@provider",r.Provider),P("@company",r.CompanyName??""),P("@format",r.ExportFormat??"XML"),P("@key",r.ExternalTenantKey??""),P("@auto",r.AutoExport),P("@active",r.IsActive));
/// <summary>
/// A positive Id updates only a row that belongs to this tenant; an Id from another tenant matches
/// nothing and inserts nothing. Any Id of zero or less inserts a new row. A null outlet or approver
/// role is stored as NULL.
/// </summary>
public Task SaveApprovalThresholdAsync(int tenantId,FinancialApprovalThresholdDto r,CancellationToken token=default)=>Execute("IF @id>0 UPDATE dbo.FinancialApprovalThresholds SET OutletId=@outlet,ActionCode=@action,ThresholdAmount=@amount,ApproverRoleId=@role,IsActive=@active,UpdatedAt=SYSUTCDATETIME() WHERE Id=@id AND ClientTenantId=@tenant ELSE INSERT dbo.FinancialApprovalThresholds(ClientTenantId,OutletId,ActionCode,ThresholdAmount,ApproverRoleId,IsActive,CreatedAt,UpdatedAt)VALUES(@tenant,@outlet,@action,@amount,@role,@active,SYSUTCDATETIME(),SYSUTCDATETIME());",token,P("@id",r.Id),P("@tenant",tenantId),P("@outlet",r.OutletId!=null?r.OutletId.Value:DBNull.Value),P("@action",r.ActionCode),P("@amount",r.ThresholdAmount),P("@role",r.ApproverRoleId!=null?r.ApproverRoleId.Value:DBNull.Value),P("@active",r.IsActive));
/// <summary>
/// Returns the affected-row count. SQL Server errors 1205 (deadlock victim) and 1222 (lock request
/// timeout) are retried while attempt is below 4, so the fourth failure propagates. The wait is
/// 75·attempt² ms plus 20–89 ms of jitter: attempt 1 waits 95–164 ms, attempt 2 waits 320–389 ms
/// and attempt 3 waits 695–764 ms.
/// </summary>
async Task<int> Execute(string sql,CancellationToken token,params SqlParameter[] parameters)
{
    var attempt=1;
    while(true)
    {
        try{return await db.Database.ExecuteSqlRawAsync(sql,parameters,token);}
        catch(SqlException e) when((e.Number==1205||e.Number==1222)&&attempt<4)
        {await Task.Delay(TimeSpan.FromMilliseconds((75*attempt*attempt)+Random.Shared.Next(20,90)),token);}
        // This is reached only after a caught retryable error, because success returns from inside
        // the try.
        attempt++;
    }
}
/// <summary>
/// A null value becomes DBNull so that SqlClient sends SQL NULL.
/// </summary>
static SqlParameter P(string name,object value)=>new(name,value??DBNull.Value);
/// <summary>
/// Returns the receipt SyncId and amount of each allocation made by the tenant's supplier payment
/// with this operation id. The interpolated values are sent as SQL parameters.
/// </summary>
public async Task<List<OutletSupplierAllocationDto>> ReadSupplierAllocationsAsync(int tenant,Guid operation,CancellationToken ct)=>await db.Database.SqlQuery<OutletSupplierAllocationDto>($"SELECT g.SyncId ReceiptSyncId,a.Amount FROM dbo.SupplierPaymentAllocations a\r\nJOIN dbo.SupplierPayments p ON p.Id=a.SupplierPaymentId JOIN dbo.GoodsReceiptNotes g ON g.Id=a.GoodsReceiptNoteId\r\nWHERE p.ClientTenantId={tenant} AND p.OperationId={operation}").ToListAsync(ct);
/// <summary>
/// The destination account is debited and the source account is credited. The core posting runs
/// only inside CaptureJournalAsync's checks.
/// </summary>
public Task PostTransferAsync(int tenantId,FinancialTransferRequestDto r,string user,CancellationToken token=default)=>CaptureJournalAsync(tenantId,r.ToAccountId,r.FromAccountId,new()
{Kind="Transfer",OperationId=r.OperationId,Amount=r.Amount,OccurredAt=r.OccurredAt,ReferenceNumber=r.ReferenceNumber??"",Description=r.Note??"",Actor=user},()=>PostTransferCoreAsync(tenantId,r,user,token),token);
/// <summary>
/// The same capture path as transfers, with the caller naming the debit and credit accounts
/// directly.
/// </summary>
public Task PostManualJournalAsync(int tenantId,ManualJournalRequestDto r,string user,CancellationToken token=default)=>CaptureJournalAsync(tenantId,r.DebitAccountId,r.CreditAccountId,new()
{Kind="ManualJournal",OperationId=r.OperationId,Amount=r.Amount,OccurredAt=r.OccurredAt,ReferenceNumber=r.ReferenceNumber??"",Description=r.Description??"",Actor=user},()=>PostManualJournalCoreAsync(tenantId,r,user,token),token);
/// <summary>
/// Each row is one journal line. Only the branch whose literal equals kind can match, so an unknown
/// kind returns an empty list. Transfer, OpeningBalance and SupplierPayment journals are found
/// through their source table's OperationId. ManualJournal and ReceivableAllocation journals are
/// found through PostingKey equal to the operation id as text.
/// </summary>
public async Task<List<OutletFinancialPosting>> ReadJournalCommandPostingsAsync(int tenant,int outlet,Guid operation,string kind,CancellationToken ct)=>await db.Database.SqlQuery<OutletFinancialPosting>($"SELECT j.PostingKey,a.Code AccountCode,l.DebitAmount Debit,l.CreditAmount Credit,j.OccurredAt\r\nFROM dbo.FinancialJournals j JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id\r\nJOIN dbo.FinancialAccounts a ON a.Id=l.FinancialAccountId\r\nWHERE j.ClientTenantId={tenant} AND j.OutletId={outlet} AND\r\n (({kind}=N'Transfer' AND j.ReferenceType=N'AccountTransfer' AND j.ReferenceId IN\r\n   (SELECT Id FROM dbo.FinancialTransfers WHERE ClientTenantId={tenant} AND OperationId={operation}))\r\n OR ({kind}=N'ManualJournal' AND j.ReferenceType=N'ManualJournal' AND j.PostingKey=CONVERT(nvarchar(36),{operation}))\r\n OR ({kind}=N'OpeningBalance' AND j.ReferenceType=N'OpeningBalance' AND j.ReferenceId IN\r\n   (SELECT Id FROM dbo.FinancialOpeningBalances WHERE ClientTenantId={tenant} AND OperationId={operation}))\r\n OR ({kind}=N'SupplierPayment' AND j.ReferenceType=N'SupplierPayment' AND j.ReferenceId IN\r\n   (SELECT Id FROM dbo.SupplierPayments WHERE ClientTenantId={tenant} AND OperationId={operation}))\r\n OR ({kind}=N'ReceivableAllocation' AND j.ReferenceType=N'ReceivableAllocation' AND j.PostingKey=CONVERT(nvarchar(36),{operation})))").ToListAsync(ct);
/// <summary>
/// The order matters: validate, resolve the accounts, take the lock, check for a replay, post,
/// verify, then record the hash. The lock is owned by the transaction, so it is released only at
/// commit or rollback.
/// </summary>
Task CaptureJournalAsync(int tenant,int debitId,int creditId,OutletJournalCommandSnapshotDto snapshot,Func<Task> post,CancellationToken ct)=>InTransaction(async()=>
{
    if(snapshot.OperationId==Guid.Empty||snapshot.Amount<=0||snapshot.OccurredAt==default||debitId==creditId)
    throw new InvalidOperationException("A dated financial command with distinct accounts and a positive amount is required.");
    // Both accounts are loaded in one query filtered by tenant, so an account id from another
    // tenant counts as missing.
    var accounts=await db.FinancialAccounts.AsNoTracking().Where(x=>x.ClientTenantId==tenant&&(x.Id==debitId||x.Id==creditId)).ToListAsync(ct);
    var debit=accounts.SingleOrDefault(x=>x.Id==debitId);var credit=accounts.SingleOrDefault(x=>x.Id==creditId);
    // The debit account's outlet must be positive and equal to the credit account's outlet.
    if(debit==null||credit==null||debit.OutletId==null||debit.OutletId<=0||debit.OutletId!=credit.OutletId)
    throw new InvalidOperationException("Both accounts must belong to the same outlet. Cross-outlet postings require a coordinated settlement.");
    // Account codes are stored instead of ids, so the hash depends on the codes.
    snapshot.ClientTenantId=tenant;snapshot.OutletId=debit.OutletId.Value;snapshot.DebitAccountCode=debit.Code;snapshot.CreditAccountCode=credit.Code;
    if(operationalGuard!=null)await operationalGuard.EnsureCloudWriteAllowedAsync(snapshot.OutletId,ct);
    var q=$"GaldaNo.JournalCommand:{tenant}:{snapshot.OperationId}";
    // Concurrent calls with the same tenant and operation wait up to 10 s here. A negative
    // sp_getapplock result (timeout, deadlock or error) raises error 51000 and aborts the
    // transaction.
    await db.Database.ExecuteSqlInterpolatedAsync($"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={q},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;\r\nIF @result<0 THROW 51000,'Journal command is busy. Retry its original identity.',1;",ct);
    var hash=JournalCommandHash(snapshot);
    var existing=await db.Database.SqlQuery<string>($"SELECT RequestHash AS Value FROM dbo.FinancialSyncCommands WHERE ClientTenantId={tenant} AND OperationId={snapshot.OperationId}").SingleOrDefaultAsync(ct);
    // A matching stored hash means this is a replay, so it returns without posting. A different
    // hash rejects the call. Because this check runs before the active-account check, a replay
    // still succeeds after an account is deactivated.
    if(existing!=null){if(existing!=hash)throw new InvalidOperationException("Journal command identity already belongs to a different request.");return;}
    if(!debit.IsActive||!credit.IsActive)throw new InvalidOperationException("Posting accounts must be active.");
    // Journal lines that already exist without a sync-command row cannot be matched to a request,
    // so posting stops.
    if((await ReadJournalCommandPostingsAsync(tenant,snapshot.OutletId,snapshot.OperationId,snapshot.Kind,ct)).Count!=0)throw new InvalidOperationException("This operation already has legacy postings without a verified request identity.");
    await post();
    // The postings are read back from the database instead of trusting the core method.
    snapshot.Postings=await ReadJournalCommandPostingsAsync(tenant,snapshot.OutletId,snapshot.OperationId,snapshot.Kind,ct);
    if(snapshot.Kind=="SupplierPayment")snapshot.SupplierAllocations=await ReadSupplierAllocationsAsync(tenant,snapshot.OperationId,ct);
    // The allocations must add up to exactly the command amount.
    if(snapshot.Kind=="SupplierPayment"&& snapshot.SupplierAllocations.Sum(x=>x.Amount)!=snapshot.Amount)
    throw new InvalidOperationException("Supplier payment cannot exceed the unallocated receipt balance.");
    // A valid result has exactly two lines. For amount 50, the debits sum to 50 and the credits
    // sum to 50, for example one line of 50/0 and one of 0/50.
    if(snapshot.Postings.Count!=2||snapshot.Postings.Sum(x=>x.Debit)!=snapshot.Amount||snapshot.Postings.Sum(x=>x.Credit)!=snapshot.Amount)
    throw new InvalidOperationException("Journal postings do not match the accepted command.");
    // The hash is inserted in the same transaction as the postings, so a later failure rolls back
    // both.
    await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.FinancialSyncCommands(ClientTenantId,OutletId,OperationId,Kind,RequestHash) VALUES({tenant},{snapshot.OutletId},{snapshot.OperationId},{snapshot.Kind},{hash})",ct);
    if(recorder!=null)await recorder.RecordAsync("JournalCommand","Snapshot",snapshot.OperationId.ToString(),snapshot,ct);
},ct);
/// <summary>
/// The hash covers canonical JSON of the chosen fields; Actor is left out, so the same request from
/// another user counts as a replay. OccurredAt is reset to Unspecified kind, so equal clock values
/// hash the same whatever DateTimeKind they arrived with. The result is 64 hex characters.
/// </summary>
static string JournalCommandHash(OutletJournalCommandSnapshotDto s)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(BillingRequestFingerprint.CanonicalJson(new{s.ClientTenantId,s.OutletId,s.OperationId,s.Kind,s.DebitAccountCode,s.CreditAccountCode,s.Amount,OccurredAt=DateTime.SpecifyKind(s.OccurredAt,DateTimeKind.Unspecified),s.ReferenceNumber,s.Description,s.OpeningAccountCode,s.OpeningAmount,s.SupplierSyncId,s.InvoiceNumber}))));
/// <summary>
/// If a transaction is already open, the action joins it and this method neither commits nor rolls
/// back, leaving that to the owner of the outer transaction.
/// </summary>
async Task InTransaction(Func<Task> action,CancellationToken ct){var transaction=db.Database.CurrentTransaction==null?await db.Database.BeginTransactionAsync(ct):null;
// Rollback is called without the token so that cancellation cannot stop it.
try{await action();if(transaction!=null)await transaction.CommitAsync(ct);}catch{if(transaction!=null)await transaction.RollbackAsync();throw;}finally{if(transaction!=null)await transaction.DisposeAsync();}}
/// <summary>
/// Returns the journal lines that reference the tenant's FinancialOperations row for this operation
/// id.
/// </summary>
public async Task<List<OutletFinancialPosting>> ReadOperationPostingsAsync(int tenant,Guid operation,CancellationToken ct)=>await db.Database.SqlQuery<OutletFinancialPosting>($"SELECT j.PostingKey,a.Code AccountCode,l.DebitAmount Debit,l.CreditAmount Credit,j.OccurredAt\r\nFROM dbo.FinancialOperations f JOIN dbo.FinancialJournals j ON j.ReferenceType=N'FinancialOperation' AND j.ReferenceId=f.Id AND j.ClientTenantId=f.ClientTenantId\r\nJOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id JOIN dbo.FinancialAccounts a ON a.Id=l.FinancialAccountId\r\nWHERE f.ClientTenantId={tenant} AND f.OperationId={operation}").ToListAsync(ct);
Task CaptureFinancialCreateAsync(int tenant,FinancialOperationCreateDto request,string actor,CancellationToken ct)=>InTransaction(async()=>
{
    if(operationalGuard!=null)await operationalGuard.EnsureCloudWriteAllowedAsync(request.OutletId,ct);
    // A JSON round trip copies the request, so setting the tenant and counter account below leaves
    // the caller's object unchanged.
    var r=System.Text.Json.JsonSerializer.Deserialize<FinancialOperationCreateDto>(System.Text.Json.JsonSerializer.Serialize(request))!;
    r.ClientTenantId=tenant;
    var expectedCode=ExpectedCounterCode(r.OperationType,r.Category);
    // The counter account is resolved on the server from the expected code, replacing any value
    // the client supplied. SingleAsync throws when there is no active match or more than one.
    r.CounterAccountId=await db.FinancialAccounts.Where(x=>x.ClientTenantId==tenant&&x.OutletId==r.OutletId&&x.Code==expectedCode&&x.IsActive).Select(x=>x.Id).SingleAsync(ct);
    // The payment account must be active and belong to the same tenant and outlet. Its code is
    // kept for the snapshot.
    var paymentCode=await db.FinancialAccounts.Where(x=>x.Id==r.PaymentAccountId&&x.ClientTenantId==tenant&&x.OutletId==r.OutletId&&x.IsActive).Select(x=>x.Code).SingleAsync(ct);
    if(r.OperationId==Guid.Empty)throw new InvalidOperationException("A financial operation identity is required.");
    var q=$"GaldaNo.FinancialCommand:{tenant}:{r.OperationId}";
    await db.Database.ExecuteSqlInterpolatedAsync($"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={q},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;\r\nIF @result<0 THROW 51000,'Financial operation is busy. Retry its original identity.',1;",ct);
    // The hash covers the whole copied request, including the tenant and the resolved counter
    // account.
    var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(POS.Shared.Services.BillingRequestFingerprint.CanonicalJson(r))));
    var existing=await db.Database.SqlQuery<string>($"SELECT SyncCommandHash AS Value FROM dbo.FinancialOperations WHERE ClientTenantId={tenant} AND OperationId={r.OperationId}").SingleOrDefaultAsync(ct);
    // A matching hash means this is a replay, so it returns without posting. A different hash
    // rejects the call.
    if(existing!=null){if(existing!=hash)throw new InvalidOperationException("Financial operation identity already belongs to a different request.");return;}
    await PostStructuredCoreAsync(tenant,r,actor,ct);
    // The hash is stored on the operation row inside the same transaction as the posting.
    await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.FinancialOperations SET SyncCommandHash={hash} WHERE ClientTenantId={tenant} AND OperationId={r.OperationId}",ct);
    // The snapshot records both account codes and the postings read back from the database.
    if(recorder!=null)await recorder.RecordAsync("FinancialOperation","Snapshot",r.OperationId.ToString(),new OutletFinancialSnapshotDto{Request=r,OperationId=r.OperationId,OutletId=r.OutletId,ClientTenantId=tenant,Actor=actor,PaymentAccountCode=paymentCode,CounterAccountCode=expectedCode,Postings=await ReadOperationPostingsAsync(tenant,r.OperationId,ct)},ct);
},ct);
}
