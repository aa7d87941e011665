/*
 * Reads and writes repair jobsheets in SQL Server, mixing EF Core LINQ for list and lookup queries
 * with parameterized raw SQL and stored procedures for the workflow steps: status changes, repair
 * items, finalizing, delivery and receivable collection. The save and collection commands are made
 * idempotent. A transaction-owned app lock plus a recorded request hash lets a retried command
 * return its earlier result, and a reused command id with different facts is rejected. A sync
 * snapshot captures a locked jobsheet and all its child rows as JSON inside the caller's
 * transaction. The snapshot can be reduced to a canonical string for comparison, and its
 * timestamps can be copied back onto matching rows.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Entities;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq.Expressions;
using POS.Shared.Dtos;
using POS.Shared.Services;
using System.Security.Cryptography;

namespace POS.Infrastructure.Repositories;

/// <summary>
/// Holds no state beyond the injected PosDbContext. Methods that add or update entities only stage
/// changes, so the caller must save them, while the raw SQL and procedure calls execute
/// immediately.
/// </summary>
public class JobsheetRepository(PosDbContext db) : IJobsheetRepository
{
 // SQL Server collation used for free-text matching.
 // CI = case-insensitive, AI = accent-insensitive.
 const string SearchCollation = "Latin1_General_100_CI_AI";

 /// <summary>
 /// Returns one page plus the total match count and per-status tab counts. The settled-id query is
 /// composed into the LINQ filters through Contains, so everything runs as SQL on the server. For
 /// example, a delivery balance of 500 with 499.995 paid leaves 0.005, which is within 0.01 and
 /// counts as settled.
 /// </summary>
 public async Task<(List<Jobsheet> Items,int TotalCount,Dictionary<string,int> StatusCounts)> GetPageAsync(string? search,int? outletId,string? paymentStatus,string? jobsheetStatus,int pageNumber,int pageSize,CancellationToken cancellationToken=default)
 {
  // A delivered jobsheet is settled when its delivery left nothing outstanding or the
  // receivable payments have covered the balance to within 0.01.
  var settled = db.Database.SqlQuery<int>($"SELECT d.JobsheetId AS Value FROM dbo.JobsheetDeliveries d OUTER APPLY(SELECT SUM(x.Amount) Paid FROM dbo.JobsheetReceivablePayments x WHERE x.JobsheetId=d.JobsheetId)p WHERE d.IsOutstanding=0 OR d.BalanceAmount-COALESCE(p.Paid,0)<=0.01");
  // Each filter is skipped when its argument is null or any unrecognized value, because the
  // comparison with "paid", "closed" and so on is then false. The "paid" and "pending" filters
  // only ever return Delivered jobsheets.
  var query = db.Jobsheets.AsNoTracking()
   .Include(x=>x.Outlet)
   .Where(x=>string.IsNullOrWhiteSpace(search)||x.JobsheetNumber.Contains(search)
    ||x.CustomerName.Contains(search)||x.Mobile.Contains(search))
   .Where(x=>!outletId.HasValue||x.OutletId==outletId)
   .Where(x=>paymentStatus!="paid"||x.Status=="Delivered"&&settled.Contains(x.Id))
   .Where(x=>paymentStatus!="pending"||x.Status=="Delivered"&&!settled.Contains(x.Id))
   .Where(x=>jobsheetStatus!="closed"||x.Status=="Delivered")
   .Where(x=>jobsheetStatus!="active"||x.Status!="Delivered")
   .Where(x=>jobsheetStatus!="cancelled"||x.Status=="Cancelled")
   .Where(x=>jobsheetStatus!="rejected"||x.Status=="Rejected");
  // Independent, unfiltered tenant-visible status facts power the operator
  // tabs. Counting the paged `query` would make every tab collapse to the
  // first page's filtered count.
  var countsByStatus=await db.Jobsheets
   .Where(x=>!outletId.HasValue||x.OutletId==outletId)
   .GroupBy(x=>x.Status)
   .Select(x=>new{x.Key,Count=x.Count()})
   .ToDictionaryAsync(x=>x.Key,x=>x.Count,cancellationToken);
  // The total counts every row that passes the filters, not just those on the page, so the UI can
  // compute the number of pages.
  var totalCount=await query.CountAsync(cancellationToken);
  // Ordering on the boolean puts non-delivered jobsheets (false) before delivered ones, with the
  // newest first within each group. Page 3 with size 20 skips 40 rows and takes the next 20.
  var items=await query.OrderBy(x=>x.Status=="Delivered").ThenByDescending(x=>x.CreatedAt)
   .Skip((pageNumber-1)*pageSize).Take(pageSize).ToListAsync(cancellationToken);
  // These counts honour only the outlet filter and ignore search, payment and status filters.
  // "Waiting" combines two statuses, so 3 Promised and 2 Repaired give Waiting = 5.
  int promisedCount=countsByStatus.TryGetValue("Promised",out int promised)?promised:0;
  int repairedCount=countsByStatus.TryGetValue("Repaired",out int repaired)?repaired:0;
  return(items,totalCount,
   new Dictionary<string,int>
   {
    ["Received"]=countByStatus("Received"),
    ["InRepair"]=countByStatus("InRepair"),
    ["PendingApproval"]=countByStatus("PendingApproval"),
    ["QualityCheck"]=countByStatus("QualityCheck"),
    ["Waiting"]=promisedCount+repairedCount,
    ["Promised"]=promisedCount,
    ["Repaired"]=repairedCount,
    ["Delivered"]=countByStatus("Delivered"),
    ["Cancelled"]=countByStatus("Cancelled"),
    ["Rejected"]=countByStatus("Rejected")
   });
  // This is a local function, so it can be declared after the return and still be used above. A
  // status with no rows yields 0 instead of a missing key.
  int countByStatus(string status)=>countsByStatus.TryGetValue(status,out int count)?count:0;
 }

 /// <summary>
 /// Every jobsheet matching the search and outlet, in the same order as the paged list.
 /// </summary>
 public Task<List<Jobsheet>> GetAsync(string? search,int? outletId,CancellationToken cancellationToken=default)=>
  db.Jobsheets.AsNoTracking()
   .Include(x=>x.Outlet)
   .Where(x=>string.IsNullOrWhiteSpace(search)||x.JobsheetNumber.Contains(search)
    ||x.CustomerName.Contains(search)||x.Mobile.Contains(search))
   .Where(x=>!outletId.HasValue||x.OutletId==outletId)
   .OrderBy(x=>x.Status=="Delivered").ThenByDescending(x=>x.CreatedAt)
   .ToListAsync(cancellationToken);
 /// <summary>
 /// Returns one summary row per existing jobsheet id. Ids with no jobsheet row simply produce no
 /// row.
 /// </summary>
 public async Task<List<JobsheetPaymentSummaryDto>> GetPaymentSummariesAsync(IEnumerable<int> jobsheetIds,CancellationToken cancellationToken=default)
 {
  // Duplicates and non-positive ids are dropped first. If nothing remains, the method returns an
  // empty list without touching the database.
  int[] ids=[.. jobsheetIds.Distinct().Where(id=>id>0)];
  if(ids.Length==0)
   return new List<JobsheetPaymentSummaryDto>();
  // One named parameter per id: `@id0, @id1, ...`.
  object[] parameters=ids
   .Select((id,index)=>(object)new SqlParameter($"@id{index}",id))
   .ToArray();
  // The names are generated from the same indexes as the parameters, so "@id0,@id1" lines up with
  // their values. Only the placeholder names enter the SQL text.
  string keyList=string.Join(',',ids.Select((_,index)=>$"@id{index}"));
  // OutstandingBalance is non-zero only for an outstanding delivery and is clamped at zero; a
  // balance of 300 with 120 paid gives 180, and with 350 paid gives 0. IsPaymentSettled needs a
  // delivery row, so an undelivered jobsheet reads as unsettled.
  string sql=$"SELECT j.Id JobsheetId,"+
   "CAST(CASE WHEN d.IsOutstanding=1 THEN "+
   "CASE WHEN d.BalanceAmount-COALESCE(p.Paid,0)>0 "+
   "THEN d.BalanceAmount-COALESCE(p.Paid,0) ELSE 0 END ELSE 0 END AS decimal(18,2)) "+
   "OutstandingBalance,"+
   "CAST(CASE WHEN d.Id IS NOT NULL AND "+
   "(d.IsOutstanding=0 OR d.BalanceAmount-COALESCE(p.Paid,0)<=0.01) "+
   "THEN 1 ELSE 0 END AS bit) IsPaymentSettled "+
   "FROM dbo.Jobsheets j LEFT JOIN dbo.JobsheetDeliveries d ON d.JobsheetId=j.Id "+
   "OUTER APPLY(SELECT SUM(x.Amount) Paid FROM dbo.JobsheetReceivablePayments x "+
   "WHERE x.JobsheetId=j.Id)p "+
   $"WHERE j.Id IN ({keyList})";
  // The column aliases must match the DTO property names, since SqlQueryRaw maps results by name.
  return await db.Database.SqlQueryRaw<JobsheetPaymentSummaryDto>(sql,parameters)
   .ToListAsync(cancellationToken);
 }
 /// <summary>
 /// This query is tracked, unlike the list queries, so edits to the returned entity are picked up
 /// on save. Tenant query filters still apply here.
 /// </summary>
 public Task<Jobsheet?> GetByIdAsync(int id,CancellationToken cancellationToken=default)=>db.Jobsheets.Include(x=>x.Outlet).FirstOrDefaultAsync(x=>x.Id==id,cancellationToken);
 // The public repair receipt is a cross-tenant QR destination by design.
 // It receives the public token, opts out of tenant/outlet query filters.
 // Never reuse this method for an ordinary tenant route without its own scope.
 public Task<Jobsheet?> GetPublicAsync(Guid token,CancellationToken cancellationToken=default)=>
  db.Jobsheets.IgnoreQueryFilters().AsNoTracking().Include(x=>x.Outlet)
  .FirstOrDefaultAsync(x=>x.PublicToken==token,cancellationToken);
 /// <summary>
 /// Inactive outlets come back as null, just like unknown ids.
 /// </summary>
 public Task<POS.Shared.Entities.Outlet?> GetOutletAsync(int id,CancellationToken cancellationToken=default)=>db.Outlets.FirstOrDefaultAsync(x=>x.Id==id&&x.IsActive,cancellationToken);
 /// <summary>
 /// A null tenant id skips the tenant filter, and the rows are ordered by outlet name.
 /// </summary>
 public Task<List<JobsheetSeriesSettings>> GetSeriesAsync(int? clientTenantId=null,CancellationToken cancellationToken=default)=>db.JobsheetSeriesSettings.Include(x=>x.Outlet).Where(x=>clientTenantId==null||x.ClientTenantId==clientTenantId).OrderBy(x=>x.Outlet.Name).ToListAsync(cancellationToken);
 /// <summary>
 /// UPDLOCK with HOLDLOCK keeps the outlet's series row locked until the surrounding transaction
 /// ends. Concurrent numbering for the same outlet therefore waits instead of reading the same next
 /// number, which is why a transaction is required.
 /// </summary>
 public Task<JobsheetSeriesSettings?> GetSeriesForUpdateAsync(int outletId,CancellationToken cancellationToken=default){if(db.Database.CurrentTransaction==null)throw new InvalidOperationException("Jobsheet numbering requires an active transaction.");return db.JobsheetSeriesSettings.FromSqlInterpolated($"SELECT * FROM dbo.JobsheetSeriesSettings WITH (UPDLOCK,HOLDLOCK) WHERE OutletId={outletId}").SingleOrDefaultAsync(cancellationToken);}
 /// <summary>
 /// EF Core compares a nullable parameter with C# null semantics, so a null outletId matches rows
 /// whose OutletId is null.
 /// </summary>
 public Task<JobsheetTemplateSettings?> GetTemplateAsync(int? outletId,int? clientTenantId=null,CancellationToken cancellationToken=default)=>db.JobsheetTemplateSettings.FirstOrDefaultAsync(x=>x.OutletId==outletId&&(clientTenantId==null||x.ClientTenantId==clientTenantId),cancellationToken);
 /// <summary>
 /// Only stages the insert; no row exists until the caller saves changes.
 /// </summary>
 public Task AddAsync(Jobsheet jobsheet,CancellationToken cancellationToken=default)=>db.Jobsheets.AddAsync(jobsheet,cancellationToken).AsTask();
 public void Update(Jobsheet jobsheet)=>db.Jobsheets.Update(jobsheet);
 /// <summary>
 /// Deletes only a tenant's still-Received jobsheet that has no status history, repair items or
 /// delivery. It returns the rows affected, so 0 means the jobsheet was missing, belonged to
 /// another tenant or was no longer untouched.
 /// </summary>
 public Task<int> DeletePristineAsync(int id,int clientTenantId,CancellationToken cancellationToken=default)=>db.Database.ExecuteSqlRawAsync(
  "DELETE j FROM dbo.Jobsheets j WHERE j.Id=@id AND j.ClientTenantId=@tenantId AND j.Status=N'Received' "+
  "AND NOT EXISTS(SELECT 1 FROM dbo.JobsheetStatusHistory h WHERE h.JobsheetId=j.Id) "+
  "AND NOT EXISTS(SELECT 1 FROM dbo.JobsheetRepairItems r WHERE r.JobsheetId=j.Id) "+
  "AND NOT EXISTS(SELECT 1 FROM dbo.JobsheetDeliveries d WHERE d.JobsheetId=j.Id)",new object[]{new SqlParameter("@id",id),new SqlParameter("@tenantId",clientTenantId)},cancellationToken);
 /// <summary>
 /// An Id of 0 means a new row to insert; any other Id is marked for update. Both wait for the
 /// caller's save.
 /// </summary>
 public async Task SaveSeriesAsync(JobsheetSeriesSettings settings,CancellationToken cancellationToken=default){if(settings.Id==0)await db.JobsheetSeriesSettings.AddAsync(settings,cancellationToken);else db.JobsheetSeriesSettings.Update(settings);}
 public async Task SaveTemplateAsync(JobsheetTemplateSettings settings,CancellationToken cancellationToken=default){if(settings.Id==0)await db.JobsheetTemplateSettings.AddAsync(settings,cancellationToken);else db.JobsheetTemplateSettings.Update(settings);}
 public Task<List<JobsheetRepairProductDto>> SearchRepairProductsAsync(int outletId,string search,CancellationToken token=default)
 {
  // Returns at most 30 in-stock lines for one outlet. Each product is joined either per active
  // variant or, when it has no variant, to its variant-less inventory row, and only positive
  // available quantities are kept. Exact barcode hits sort first, then product and variant names.
  const string sql="SELECT TOP(30) p.Id ProductId,v.Id ProductVariantId,"+
   "COALESCE(v.Name,'') VariantName,"+
   "p.Name ProductName,COALESCE(NULLIF(v.Barcode,''),NULLIF(p.Barcode,''),p.UniversalBarcode,'') Barcode,"+
   "CONVERT(int,ib.Quantity-ib.ReservedQuantity) AvailableQuantity,"+
   "COALESCE(v.SellingPrice,p.SellingPrice) UnitPrice "+
   "FROM dbo.Products p LEFT JOIN dbo.ProductVariants v ON v.ProductId=p.Id AND v.IsActive=1 "+
   "JOIN dbo.InventoryBalances ib ON ib.OutletId=@outletId AND ib.ProductId=p.Id "+
   "AND ((ib.ProductVariantId=v.Id) OR(ib.ProductVariantId IS NULL AND v.Id IS NULL)) "+
   "WHERE "+
   "p.IsActive=1 AND ib.Quantity-ib.ReservedQuantity>0 "+
   "AND (@search='%%' OR p.Name COLLATE Latin1_General_100_CI_AI LIKE @search "+
   "OR p.Barcode LIKE @search OR p.UniversalBarcode LIKE @search "+
   "OR v.Name COLLATE Latin1_General_100_CI_AI LIKE @search OR v.Barcode LIKE @search) "+
   "ORDER BY CASE WHEN p.Barcode=REPLACE(@search,'%','') OR "+
   "p.UniversalBarcode=REPLACE(@search,'%','') OR v.Barcode=REPLACE(@search,'%','') THEN 0 ELSE 1 END,"+
   "p.Name,v.Name";
  // A null or blank search becomes "%%", which matches the shortcut in the SQL and lists
  // everything. " 8901 " becomes "%8901%", and the ORDER BY strips the % signs to test for an
  // exact barcode "8901".
  string normalized=($"%{(search??string.Empty).Trim()}%");
  return db.Database.SqlQueryRaw<JobsheetRepairProductDto>(sql,new object[]{new SqlParameter("@outletId",outletId),new SqlParameter("@search",normalized)}).ToListAsync(token);
 }
 /// <summary>
 /// Newest history entries come first.
 /// </summary>
 public Task<List<JobsheetStatusHistoryDto>> GetHistoryAsync(int id,CancellationToken token=default)=>
  db.Database.SqlQueryRaw<JobsheetStatusHistoryDto>("SELECT Id,FromStatus,ToStatus,Comment,CreatedAt,UpdatedBy FROM dbo.JobsheetStatusHistory WHERE JobsheetId=@id ORDER BY CreatedAt DESC",new SqlParameter("@id",id)).ToListAsync(token);
 /// <summary>
 /// Items come back in insertion order by Id.
 /// </summary>
 public Task<List<JobsheetRepairItemDto>> GetRepairItemsAsync(int id,CancellationToken token=default)=>
  db.Database.SqlQueryRaw<JobsheetRepairItemDto>("SELECT Id,ProductId,ProductVariantId,ProductName,VariantName,Quantity,UnitPrice,LineTotal FROM dbo.JobsheetRepairItems WHERE JobsheetId=@id ORDER BY Id",new SqlParameter("@id",id)).ToListAsync(token);
 /// <summary>
 /// Null is returned when no delivery exists. A null BargainAmount reads as 0 and a null
 /// IsOutstanding reads as false.
 /// </summary>
 public Task<JobsheetDeliveryDto?> GetDeliveryAsync(int id,CancellationToken token=default)=>
  db.Database.SqlQueryRaw<JobsheetDeliveryDto>(
   "SELECT TOP(1) Id,JobsheetId,RepairAmount,PartsAmount,AdvanceAdjusted,CashAmount,OnlineAmount,ReturnAmount,"+
   "COALESCE(BargainAmount,0) BargainAmount,BalanceAmount,CAST(COALESCE(IsOutstanding,CONVERT(bit,0)) AS bit) IsOutstanding,"+
   "Comment,DeliveredAt,DeliveredBy FROM dbo.JobsheetDeliveries WHERE JobsheetId=@id",new SqlParameter("@id",id)).FirstOrDefaultAsync(token);
 /// <summary>
 /// COALESCE makes the sum 0 when no rows exist, so FirstAsync always has a row to read.
 /// </summary>
 public Task<decimal> GetVerifiedGatewayPaymentsAsync(int id,CancellationToken token=default)=>
  db.Database.SqlQueryRaw<decimal>("SELECT COALESCE(SUM(Amount),0) AS Value FROM dbo.JobsheetGatewayPayments WHERE JobsheetId=@id",new SqlParameter("@id",id)).FirstAsync(token);
 public Task<decimal> GetReceivablePaymentsAsync(int id,CancellationToken token=default)=>
  db.Database.SqlQueryRaw<decimal>("SELECT COALESCE(SUM(Amount),0) AS Value FROM dbo.JobsheetReceivablePayments WHERE JobsheetId=@id",new SqlParameter("@id",id)).FirstAsync(token);
 /// <summary>
 /// Null comment and faults are sent as empty strings, and a missing expected date as SQL NULL.
 /// Clearing the change tracker afterwards detaches every tracked entity, so later reads see what
 /// the procedure wrote, and any unsaved tracked edits are discarded.
 /// </summary>
 public async Task UpdateStatusAsync(int tenantId,JobsheetStatusUpdateDto r,string user,CancellationToken token=default){await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Jobsheet_UpdateStatus @ClientTenantId,@JobsheetId,@Status,@Comment,@ObservedFaults,@ExpectedDeliveryAt,@UpdatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@JobsheetId",r.JobsheetId),new SqlParameter("@Status",r.Status),new SqlParameter("@Comment",r.Comment??""),new SqlParameter("@ObservedFaults",r.ObservedFaults??""),new SqlParameter("@ExpectedDeliveryAt",(object?)r.ExpectedDeliveryAt??DBNull.Value),new SqlParameter("@UpdatedBy",user)},token);db.ChangeTracker.Clear();}
 /// <summary>
 /// A missing variant is sent as SQL NULL. Afterwards the change tracker is cleared, as in the
 /// status update, so tracked entities reload.
 /// </summary>
 public async Task AddRepairItemAsync(int tenantId,JobsheetRepairItemAddDto r,string user,CancellationToken token=default){await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Jobsheet_AddRepairItem @ClientTenantId,@JobsheetId,@ProductId,@ProductVariantId,@Quantity,@UnitPrice,@UpdatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@JobsheetId",r.JobsheetId),new SqlParameter("@ProductId",r.ProductId),new SqlParameter("@ProductVariantId",(object?)r.ProductVariantId??DBNull.Value),new SqlParameter("@Quantity",r.Quantity),new SqlParameter("@UnitPrice",r.UnitPrice),new SqlParameter("@UpdatedBy",user)},token);db.ChangeTracker.Clear();}
 /// <summary>
 /// The finalized items go to the procedure as one JSON string produced by System.Text.Json.
 /// </summary>
 public async Task FinalizeRepairAsync(int tenantId,JobsheetRepairFinalizeDto r,string user,CancellationToken token=default){await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Jobsheet_FinalizeRepair @ClientTenantId,@JobsheetId,@Status,@Comment,@ItemsJson,@UpdatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@JobsheetId",r.JobsheetId),new SqlParameter("@Status",r.Status),new SqlParameter("@Comment",r.Comment??""),new SqlParameter("@ItemsJson",JsonSerializer.Serialize(r.Items)),new SqlParameter("@UpdatedBy",user)},token);db.ChangeTracker.Clear();}
 /// <summary>
 /// The procedure receives the payment split, the outstanding flag and the bargain amount. The
 /// tracker is cleared afterwards, as with the other workflow calls.
 /// </summary>
 public async Task DeliverAsync(int tenantId,JobsheetDeliveryRequestDto r,string user,CancellationToken token=default){await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Jobsheet_Deliver @ClientTenantId,@JobsheetId,@CashAmount,@OnlineAmount,@ReturnAmount,@IsOutstanding,@BargainAmount,@Comment,@DeliveredBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@JobsheetId",r.JobsheetId),new SqlParameter("@CashAmount",r.CashAmount),new SqlParameter("@OnlineAmount",r.OnlineAmount),new SqlParameter("@ReturnAmount",r.ReturnAmount),new SqlParameter("@IsOutstanding",r.IsOutstanding),new SqlParameter("@BargainAmount",r.BargainAmount),new SqlParameter("@Comment",r.Comment??""),new SqlParameter("@DeliveredBy",user)},token);db.ChangeTracker.Clear();}
 /// <summary>
 /// Unlike the other workflow calls, this one leaves the change tracker as it is.
 /// </summary>
 public Task CollectReceivableAsync(int tenantId,JobsheetReceivablePaymentDto r,string user,CancellationToken token=default)=>db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Jobsheet_CollectReceivable @ClientTenantId,@JobsheetId,@Amount,@Method,@Reference,@ReceivedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@JobsheetId",r.JobsheetId),new SqlParameter("@Amount",r.Amount),new SqlParameter("@Method",r.Method??""),new SqlParameter("@Reference",r.ReferenceNumber??""),new SqlParameter("@ReceivedBy",user)},token);
 /// <summary>
 /// Returns shared rows with a null tenant plus the tenant's own, system rows first. With a null
 /// tenantId only the shared rows match, because "= NULL" is never true in SQL.
 /// </summary>
 public Task<List<RepairFaultDefinitionDto>> GetFaultDefinitionsAsync(int? tenantId,CancellationToken token=default)=>
  db.Database.SqlQueryRaw<RepairFaultDefinitionDto>("SELECT Id,Name,IsSystem FROM dbo.RepairFaultDefinitions WHERE IsActive=1 AND (ClientTenantId IS NULL OR ClientTenantId=@tenantId) ORDER BY IsSystem DESC,Name",new SqlParameter("@tenantId",(object?)tenantId??DBNull.Value)).ToListAsync(token);
 /// <summary>
 /// Single throws unless the procedure returns exactly one row.
 /// </summary>
 public async Task<RepairFaultDefinitionDto> AddFaultDefinitionAsync(int tenantId,string name,CancellationToken token=default)=>(await db.Database.SqlQueryRaw<RepairFaultDefinitionDto>("EXEC dbo.usp_Jobsheet_AddFaultDefinition @ClientTenantId,@Name",new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@Name",name)).ToListAsync(token)).Single();
 /// <summary>
 /// Call this first in the save transaction. A returned token means this command already ran with
 /// the same outlet and hash, so the earlier result can be reused; null means the save is new and
 /// must be followed by RecordSaveCommandAsync in the same transaction.
 /// </summary>
 public async Task<Guid?> FindSaveCommandAsync(int tenantId,int outletId,Guid commandId,string hash,CancellationToken ct=default)
 {
  // The 64-character length matches a hex-encoded SHA-256 hash.
  if(commandId==Guid.Empty||hash.Length!=64||db.Database.CurrentTransaction is null)
   throw new InvalidOperationException("A jobsheet command identity and active transaction are required.");
  // The lock name is scoped to tenant and command id, so unrelated commands never wait on each
  // other.
  string resource=$"JOB-SAVE:{tenantId}:{commandId:D}";
  // sp_getapplock returns a negative code when the lock is not granted within 10 seconds or fails.
  // The THROW turns that into a SQL error, and the Transaction owner frees the lock at commit or
  // rollback.
  await db.Database.ExecuteSqlInterpolatedAsync($"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={resource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;\r\nIF @result<0 THROW 51425,'Jobsheet save is busy; retry.',1;",ct);
  // The lock hints keep the receipt row, or its absence, fixed until the transaction ends.
  var receipt=await db.Database.SqlQuery<SaveReceipt>($"SELECT PublicToken,OutletId,RequestHash FROM dbo.JobsheetSaveCommands WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenantId} AND OperationId={commandId}").SingleOrDefaultAsync(ct);
  // A matching command id with a different outlet or hash is refused rather than answered with the
  // earlier token.
  if(receipt!=null&&(receipt.OutletId!=outletId||receipt.RequestHash!=hash))
   throw new InvalidOperationException("Jobsheet command was reused with different facts.");
  return receipt?.PublicToken;
 }
 /// <summary>
 /// Writes the receipt that a later FindSaveCommandAsync with the same tenant and command id will
 /// read.
 /// </summary>
 public Task RecordSaveCommandAsync(int tenantId,int outletId,Guid commandId,string hash,Guid publicToken,CancellationToken ct=default)
  =>db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.JobsheetSaveCommands(ClientTenantId,OutletId,OperationId,RequestHash,PublicToken) VALUES({tenantId},{outletId},{commandId},{hash},{publicToken})",ct);
 /// <summary>
 /// SqlQuery maps these properties by column name.
 /// </summary>
 private sealed class SaveReceipt{public Guid PublicToken{get;set;}public int OutletId{get;set;}public string RequestHash{get;set;}="";}
 /// <summary>
 /// The result is the uppercase hex SHA-256 of the JSON text from
 /// BillingRequestFingerprint.CanonicalJson over the jobsheet and payment facts. Any change in
 /// amount, method, reference, token, tenant or outlet changes the hash.
 /// </summary>
 static string CollectionHash(Jobsheet job,JobsheetReceivablePaymentDto request)
  =>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(BillingRequestFingerprint.CanonicalJson(new{Kind="JobsheetCollection",job.PublicToken,job.ClientTenantId,job.OutletId,request.Amount,Method=request.Method,Ref=request.ReferenceNumber}))));
 public async Task<bool> IsCollectionRecordedAsync(Jobsheet job,JobsheetReceivablePaymentDto request,CancellationToken ct=default)
 {
  // Transaction-owned app lock, not a DB table lock: it serializes retries
  // for this one command identity and is released when the caller commits or
  // rolls back.
  if(db.Database.CurrentTransaction is null||request.OperationId==Guid.Empty)
   throw new InvalidOperationException("A collection command identity and active transaction are required.");
  // Same lock pattern as the save command, under a separate prefix and error number.
  string resource=$"JOB-COLLECT:{job.ClientTenantId}:{request.OperationId:D}";
  await db.Database.ExecuteSqlInterpolatedAsync($"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={resource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;\r\nIF @result<0 THROW 51410,'Could not lock the jobsheet collection command.',1;",ct);
  // The hash is computed after the lock is held, so the comparison below sees any row committed by
  // an earlier retry.
  string hash=CollectionHash(job,request);
  // True means this collection was already recorded with the same facts, so the caller should skip
  // it. False means it must run and then call RecordCollectionAsync in the same transaction.
  string? existing=await db.Database.SqlQuery<string>($"SELECT RequestHash AS Value FROM dbo.FinancialSyncCommands WHERE ClientTenantId={job.ClientTenantId} AND OperationId={request.OperationId}").SingleOrDefaultAsync(ct);
  if(existing!=null&&existing!=hash)
   throw new InvalidOperationException("The collection command was reused with different facts.");
  return existing!=null;
 }
 /// <summary>
 /// Recomputes the hash the same way as IsCollectionRecordedAsync, so later lookups compare equal
 /// for identical requests.
 /// </summary>
 public Task RecordCollectionAsync(Jobsheet job,JobsheetReceivablePaymentDto request,CancellationToken ct=default)
  =>db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.FinancialSyncCommands(ClientTenantId,OutletId,OperationId,Kind,RequestHash) VALUES({job.ClientTenantId},{job.OutletId},{request.OperationId},N'JobsheetCollection',{CollectionHash(job,request)})",ct);
 // The locked repair job and every workflow child and posting, in stable
 // order. Captured through the current ambient transaction.
 public async Task<OutletJobsheetStateDto> CaptureSyncStateAsync(int id,CancellationToken ct=default)
 {
  // The update locks and the raw commands below depend on running inside the caller's transaction.
  if(db.Database.CurrentTransaction is null)throw new InvalidOperationException("Jobsheet capture requires the business transaction.");
  // An id of 0 skips the lookup. Otherwise the jobsheet row stays locked until the transaction
  // ends, and the result is not tracked.
  Jobsheet? job=id==0?null:await db.Jobsheets.FromSqlInterpolated($"SELECT * FROM dbo.Jobsheets WITH(UPDLOCK,HOLDLOCK) WHERE Id={id}").AsNoTracking().SingleOrDefaultAsync(ct);
  var state=new OutletJobsheetStateDto{Job=job==null?null:OutletSnapshotScalars.Copy(job)};
  foreach(var query in SyncQueries)
  {
   // With no jobsheet, every table still gets an empty list, so both states have the same keys.
   if(job==null){state.Facts[query.Key]=[];continue;}
   await using var command=db.Database.GetDbConnection().CreateCommand();
   // ADO.NET commands created on the EF connection must be enlisted in its transaction explicitly,
   // or SqlClient refuses to run them while a local transaction is pending.
   command.Transaction=db.Database.CurrentTransaction.GetDbTransaction();
   // FOR JSON PATH turns the ordered rows into a JSON array, and INCLUDE_NULL_VALUES keeps null
   // columns as keys so rows stay comparable.
   command.CommandText=query.Value+" FOR JSON PATH,INCLUDE_NULL_VALUES";Add(command,"@job",id);
   // SQL Server can split FOR JSON output across several rows, so all rows are concatenated before
   // parsing. No rows at all yields an empty list.
   var json=new System.Text.StringBuilder();await using var reader=await command.ExecuteReaderAsync(ct);
   while(await reader.ReadAsync(ct))json.Append(reader.GetString(0));
   // Exact tables, key order and null values; no entity normalization.
   state.Facts[query.Key]=json.Length==0?[]:System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string,System.Text.Json.JsonElement>>>(json.ToString())??[];
  }
  return state;
 }
 // Raw identifiers (and, on request, timestamps) are removed before comparison.
 internal static string CanonicalState(OutletJobsheetStateDto state,bool omitDates=false)
 {
  // Works on a JSON node tree so keys can be removed at any depth.
  var value=System.Text.Json.JsonSerializer.SerializeToNode(state)!;
  void remove(System.Text.Json.Nodes.JsonNode? n)
  {
   if(n is System.Text.Json.Nodes.JsonObject o)
   {
    foreach(var k in o.Select(x=>x.Key).ToArray())
    {
     // Keys are copied to an array first because removing from a JsonObject while enumerating it
     // would fail. Since && binds tighter than ||, date keys are removed only when omitDates is
     // true, while identifier keys are always removed.
     if(k is "Id" or "JobsheetId" or "ReferenceId" or "FinancialJournalId"
       or "FinancialAccountId" or "TransactionGroupId" or "Outlet"
       ||omitDates&&k is "CreatedAt" or "UpdatedAt" or "OccurredAt" or "ReceivedAt" or "DeliveredAt") o.Remove(k); else remove(o[k]);
    }
   }
   else if(n is System.Text.Json.Nodes.JsonArray a) foreach(var x in a)remove(x);
  }
  // The walk recurses into the nested objects and arrays of the Job and every Facts list.
  remove(value);
  // The stripped tree is turned back into a JsonElement for
  // BillingRequestFingerprint.CanonicalJson, so equal snapshots give equal strings.
  return BillingRequestFingerprint.CanonicalJson(System.Text.Json.JsonSerializer.SerializeToElement(value));
 }
 /// <summary>
 /// Rows are matched by list index, so both states must come from the ordered SyncQueries. The
 /// actual state needs at least as many rows per table as the expected one, or the indexer throws.
 /// </summary>
 internal async Task RestoreSyncDatesAsync(OutletJobsheetStateDto expected,OutletJobsheetStateDto actual,CancellationToken ct)
 {
  // Copies the expected timestamps onto the matching rows, by position,
  // inside the still-open transaction.
  foreach(string t in SyncQueries.Keys)for(int n=0;n<expected.Facts[t].Count;n++)
  {
   // Only the date keys present in the expected row are written; a row without any is skipped.
   var dateFacts=expected.Facts[t][n].Where(p=>p.Key is "CreatedAt" or "UpdatedAt"or "OccurredAt" or "ReceivedAt" or "DeliveredAt").ToArray();
   if(dateFacts.Length==0)continue;
   await using var cmd=db.Database.GetDbConnection().CreateCommand();
   cmd.Transaction=db.Database.CurrentTransaction!.GetDbTransaction();
   // The table name comes from the fixed SyncQueries keys, and each column becomes a numbered
   // parameter. For example, CreatedAt and UpdatedAt give "[CreatedAt]=@d0,[UpdatedAt]=@d1".
   cmd.CommandText="UPDATE dbo.["+t+"] SET "+string.Join(",",dateFacts.Select((x,i)=>$"[{x.Key}]=@d{i}"))+" WHERE Id=@id";
   // The actual row's Id is used, since the expected state's ids can differ.
   Add(cmd,"@id",actual.Facts[t][n]["Id"].GetInt64());
   // A JSON null restores SQL NULL; any other value must parse as a date.
   for(int i=0;i<dateFacts.Length;i++)Add(cmd,"@d"+i,dateFacts[i].Value.ValueKind==JsonValueKind.Null?DBNull.Value:dateFacts[i].Value.GetDateTime());
   await cmd.ExecuteNonQueryAsync(ct);
  }
 }
 static void Add(System.Data.Common.DbCommand command,string name,object value)
 {
  var p=command.CreateParameter();p.ParameterName=name;p.Value=value;
  // SqlClient maps a DateTime to the datetime type by default, which rounds to about 3 ms. Forcing
  // DateTime2 keeps full precision, so restored timestamps compare equal.
  if(value is DateTime)p.DbType=DbType.DateTime2;command.Parameters.Add(p);
 }
 internal static readonly Dictionary<string,string> SyncQueries=new()
 {
  ["JobsheetStatusHistory"]="SELECT h.* FROM dbo.JobsheetStatusHistory h WHERE h.JobsheetId=@job ORDER BY h.Id",
  ["JobsheetRepairItems"]="SELECT h.* FROM dbo.JobsheetRepairItems h WHERE h.JobsheetId=@job ORDER BY h.Id",
  ["JobsheetDeliveries"]="SELECT h.* FROM dbo.JobsheetDeliveries h WHERE h.JobsheetId=@job ORDER BY h.Id",
  ["JobsheetGatewayPayments"]="SELECT h.* FROM dbo.JobsheetGatewayPayments h WHERE h.JobsheetId=@job ORDER BY h.Id",
  ["JobsheetReceivablePayments"]="SELECT h.* FROM dbo.JobsheetReceivablePayments h WHERE h.JobsheetId=@job ORDER BY h.Id",
  // Select only repair-owned inventory effects of this jobsheet's tenant and outlet.
  ["StockMovements"]="SELECT h.* FROM dbo.StockMovements h JOIN dbo.Jobsheets j ON j.Id=@job AND h.ClientTenantId=j.ClientTenantId AND h.OutletId=j.OutletId WHERE h.ReferenceId=@job AND h.Reason IN(N'Repair part issued to jobsheet',N'Repair parts finalized') ORDER BY h.Id",
  ["FinancialJournals"]="SELECT h.* FROM dbo.FinancialJournals h WHERE (h.ReferenceType=N'Jobsheet' AND h.ReferenceId=@job) OR (h.ReferenceType=N'JobsheetDelivery' AND h.ReferenceId IN(SELECT Id FROM dbo.JobsheetDeliveries WHERE JobsheetId=@job)) OR (h.ReferenceType=N'JobsheetReceivablePayment' AND h.ReferenceId IN(SELECT Id FROM dbo.JobsheetReceivablePayments WHERE JobsheetId=@job)) ORDER BY h.ReferenceType,h.ReferenceId,h.PostingKey",
  ["FinancialJournalLines"]="SELECT h.*,a.Code AccountCode FROM dbo.FinancialJournalLines h JOIN dbo.FinancialAccounts a ON a.Id=h.FinancialAccountId JOIN dbo.FinancialJournals j ON j.Id=h.FinancialJournalId WHERE (j.ReferenceType=N'Jobsheet' AND j.ReferenceId=@job) OR (j.ReferenceType=N'JobsheetDelivery' AND j.ReferenceId IN(SELECT Id FROM dbo.JobsheetDeliveries WHERE JobsheetId=@job)) OR (j.ReferenceType=N'JobsheetReceivablePayment' AND j.ReferenceId IN(SELECT Id FROM dbo.JobsheetReceivablePayments WHERE JobsheetId=@job)) ORDER BY j.ReferenceType,j.ReferenceId,j.PostingKey,a.Code"
 };
}
