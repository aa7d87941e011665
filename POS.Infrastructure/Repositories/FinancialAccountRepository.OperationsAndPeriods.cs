/*
 * Reads and writes a tenant's financial records in SQL Server through the EF Core context `db`.
 * Read methods run raw SQL and map the columns by alias onto DTOs. Each write method runs a
 * `dbo.usp_Finance_*` stored procedure. The two paged readers run a count query and a page query
 * with the same filters, so `TotalCount` describes the rows being paged. A null filter is sent as
 * `DBNull`, which turns off its `@x IS NULL OR ...` clause. Nothing here calls `SaveChanges`, so
 * `AddAsync` and `Update` only stage entity changes in the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces.Repositories; using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;using POS.Shared.Entities;
namespace POS.Infrastructure.Repositories;
public partial class FinancialAccountRepository:IFinancialAccountRepository
{
 /// <summary>
 /// Lists the journals that match the filters and pages them. The account filter uses `EXISTS` over
 /// the journal lines, so a journal with several lines on that account still appears only once.
 /// Sorting by `OccurredAt` and then `Id`, both descending, keeps the page order stable when two
 /// journals share a time.
 /// </summary>
 public async Task<POS.Shared.Dtos.FinancialJournalPageDto> GetJournalPageAsync(int tenantId,int? outletId,int? financialAccountId,string paymentMethod,DateTime? fromDate,DateTime? toDate,int pageNumber,int pageSize,CancellationToken token=default)
 {
  // A page number below 1 becomes 1, and the page size is held between 5 and 100: a size of 0
  // becomes 5 and a size of 500 becomes 100.
  pageNumber=Math.Max(1,pageNumber); pageSize=Math.Clamp(pageSize,5,100);
  // A whitespace-only payment method counts as no filter. `outletId` is passed through as given,
  // so 0 filters on outlet 0 instead of meaning all outlets. Both dates lose their time part, and
  // the upper bound moves to midnight at the start of the following day and is exclusive, so the
  // whole of the `toDate` day is included. Missing bounds fall back to the smallest and largest
  // values the SQL Server `datetime` type accepts.
  var outlet=(object?)outletId??DBNull.Value; var paymentMethodValue=string.IsNullOrWhiteSpace(paymentMethod)?(object)DBNull.Value:paymentMethod; var from=fromDate?.Date??new DateTime(1753,1,1); var to=toDate?.Date.AddDays(1)??new DateTime(9999,12,31);
  // EF Core needs a scalar `SqlQueryRaw` column to be named `Value`, which is why the count is
  // aliased that way.
  var count=await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) Value FROM dbo.FinancialJournals j WHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet) AND (@paymentMethod IS NULL OR j.PaymentMethod=@paymentMethod) AND (@account IS NULL OR EXISTS(SELECT 1 FROM dbo.FinancialJournalLines l WHERE l.FinancialJournalId=j.Id AND l.FinancialAccountId=@account)) AND j.OccurredAt>=@from AND j.OccurredAt<@to",new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outlet),new SqlParameter("@account",(object?)financialAccountId??DBNull.Value),new SqlParameter("@paymentMethod",paymentMethodValue),new SqlParameter("@from",from),new SqlParameter("@to",to)).SingleAsync(token);
  // Each alias must match a `FinancialJournalDto` property name. `SourceId` is converted to
  // `NVARCHAR(64)` so it maps as text, and the `COALESCE` calls turn null text into empty strings.
  // `@skip` is `(pageNumber-1)*pageSize`, so page 3 at size 20 skips 40 rows and takes the next
  // 20.
  var items=await db.Database.SqlQueryRaw<POS.Shared.Dtos.FinancialJournalDto>("SELECT j.Id,j.OutletId,COALESCE(o.Name,'') OutletName,COALESCE(j.ReferenceNumber,'') ReferenceNumber,j.OccurredAt,j.RecordedAt,COALESCE(j.SourceModule,'') SourceModule,COALESCE(j.SourceType,'') SourceType,CONVERT(NVARCHAR(64),j.SourceId) SourceId,j.ShiftId,j.PaymentMethod,COALESCE(j.PartyName,'') PartyName,COALESCE(j.Description,'') Description,j.TotalAmount,COALESCE(j.Status,'') Status,j.CreatedBy FROM dbo.FinancialJournals j JOIN dbo.Outlets o ON o.Id=j.OutletId WHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet) AND (@paymentMethod IS NULL OR j.PaymentMethod=@paymentMethod) AND (@account IS NULL OR EXISTS(SELECT 1 FROM dbo.FinancialJournalLines l WHERE l.FinancialJournalId=j.Id AND l.FinancialAccountId=@account)) AND j.OccurredAt>=@from AND j.OccurredAt<@to ORDER BY j.OccurredAt DESC,j.Id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY",new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outlet),new SqlParameter("@account",(object?)financialAccountId??DBNull.Value),new SqlParameter("@paymentMethod",paymentMethodValue),new SqlParameter("@from",from),new SqlParameter("@to",to),new SqlParameter("@skip",(pageNumber-1)*pageSize),new SqlParameter("@take",pageSize)).ToListAsync(token);
  return new(){Items=items,TotalCount=count,PageNumber=pageNumber,PageSize=pageSize};
 }
 /// <summary>
 /// Follows the same count-then-page pattern as the journal reader, over financial operations. Here
 /// the outlet filter treats a null, zero or negative id as all outlets.
 /// </summary>
 public async Task<POS.Shared.Dtos.FinancialOperationPageDto> GetOperationPageAsync(int tenantId,int? outletId,string operationType,DateTime? fromDate,DateTime? toDate,int pageNumber,int pageSize,CancellationToken token=default)
 {
  pageNumber=Math.Max(1,pageNumber); pageSize=Math.Clamp(pageSize,5,100);
  // The pattern `is > 0` is false for null, so null, 0 and negative ids all become `DBNull`.
  var outlet=outletId is > 0 ? (object?)outletId.Value : DBNull.Value;
  var type=string.IsNullOrWhiteSpace(operationType) ? (object)DBNull.Value : operationType;
  var from=fromDate?.Date ?? new DateTime(1753,1,1); var to=toDate?.Date.AddDays(1) ?? new DateTime(9999,12,31);
  var count=await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) Value FROM dbo.FinancialOperations WHERE ClientTenantId=@tenant AND (@outlet IS NULL OR OutletId=@outlet) AND (@type IS NULL OR OperationType=@type) AND OccurredAt>=@from AND OccurredAt<@to",new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outlet),new SqlParameter("@type",type),new SqlParameter("@from",from),new SqlParameter("@to",to)).SingleAsync(token);
  // The `LEFT JOIN` to `StaffUsers` keeps operations that have no staff member, and those rows get
  // an empty `StaffName`.
  var items=await db.Database.SqlQueryRaw<POS.Shared.Dtos.FinancialOperationDto>("SELECT f.Id,f.OutletId,COALESCE(o.Name,'') OutletName,COALESCE(f.OperationType,'') OperationType,COALESCE(f.Category,'') Category,f.StaffUserId,COALESCE(f.PartyName,'') PartyName,COALESCE(s.FullName,'') StaffName,f.GrossAmount,f.DeductionAmount,f.NetAmount,f.OccurredAt,COALESCE(f.ReferenceNumber,'') ReferenceNumber,COALESCE(f.Note,'') Note,COALESCE(f.Status,'') Status,COALESCE(f.CreatedBy,'') CreatedBy FROM dbo.FinancialOperations f JOIN dbo.Outlets o ON o.Id=f.OutletId LEFT JOIN dbo.StaffUsers s ON s.Id=f.StaffUserId WHERE f.ClientTenantId=@tenant AND (@outlet IS NULL OR f.OutletId=@outlet) AND (@type IS NULL OR f.OperationType=@type) AND f.OccurredAt>=@from AND f.OccurredAt<@to ORDER BY f.OccurredAt DESC,f.Id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY",new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outlet),new SqlParameter("@type",type),new SqlParameter("@from",from),new SqlParameter("@to",to),new SqlParameter("@skip",(pageNumber-1)*pageSize),new SqlParameter("@take",pageSize)).ToListAsync(token);
  return new(){Items=items,TotalCount=count,PageNumber=pageNumber,PageSize=pageSize};
 }
 /// <summary>
 /// Returns the tenant's active staff, sorted by name, with their outlet names joined into one
 /// string. `FOR XML PATH` builds text such as ", A, B", and `STUFF` removes the first two
 /// characters to give "A, B". Reading the XML through `.value` returns names with characters like
 /// &amp; unescaped. When an outlet is given, only staff assigned to it are returned, and
 /// `OutletNames` lists just that outlet.
 /// </summary>
 public Task<List<POS.Shared.Dtos.FinancialStaffDto>> GetFinancialStaffAsync(int tenantId,int? outletId,CancellationToken token=default)
=> db.Database.SqlQueryRaw<POS.Shared.Dtos.FinancialStaffDto>("SELECT s.Id,COALESCE(s.FullName,'') FullName,COALESCE(STUFF((SELECT ', '+o.Name FROM dbo.StaffUserOutlets so JOIN dbo.Outlets o ON o.Id=so.OutletId WHERE so.StaffUserId=s.Id AND (@outlet IS NULL OR o.Id=@outlet) ORDER BY o.Name FOR XML PATH(''),TYPE).value('.','nvarchar(max)'),1,2,''),'') OutletNames FROM dbo.StaffUsers s WHERE s.ClientTenantId=@tenant AND s.IsActive=1 AND (@outlet IS NULL OR EXISTS(SELECT 1 FROM dbo.StaffUserOutlets so WHERE so.StaffUserId=s.Id AND so.OutletId=@outlet)) ORDER BY s.FullName",new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? (object)outletId.Value : DBNull.Value)).ToListAsync(token);
 /// <summary>
 /// Hands the request to `CaptureFinancialCreateAsync` rather than running any procedure itself.
 /// </summary>
 public async Task PostStructuredOperationAsync(int tenantId,POS.Shared.Dtos.FinancialOperationCreateDto r,string user,CancellationToken token=default){await CaptureFinancialCreateAsync(tenantId,r,user,token);}
 /// <summary>
 /// Finds the counter account for the operation, posts the operation, then applies its taxes. The
 /// tax procedure is keyed by the same `OperationId`, so it runs second, once the operation has
 /// been posted.
 /// </summary>
 private async Task PostStructuredCoreAsync(int tenantId,POS.Shared.Dtos.FinancialOperationCreateDto r,string user,CancellationToken token)
 {
  var expectedCode=ExpectedCounterCode(r.OperationType,r.Category);
  // Looks for an active account at the operation's outlet whose code matches. When none exists the
  // result is 0, and `SingleOrDefaultAsync` throws if more than one matches.
  var counterId=await db.FinancialAccounts.AsNoTracking().Where(x=>x.ClientTenantId==tenantId&&x.OutletId==r.OutletId&&x.IsActive&&x.Code==expectedCode).Select(x=>x.Id).SingleOrDefaultAsync(token);
  // Builds the message from the code, so SALARY_EXPENSE gives "The required salary expense account
  // is not configured for this outlet."
  if(counterId<=0)throw new InvalidOperationException("The required "+expectedCode.Replace('_',' ').ToLowerInvariant()+" account is not configured for this outlet.");
  // Null text fields are sent as empty strings. A staff id that is null or not positive is sent as
  // `NULL`.
  await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_PostStructuredOperation @ClientTenantId,@OutletId,@OperationType,@Category,@StaffUserId,@PartyName,@GrossAmount,@DeductionAmount,@PaymentAccountId,@CounterAccountId,@OccurredAt,@ReferenceNumber,@Note,@OperationId,@CreatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@OutletId",r.OutletId),new SqlParameter("@OperationType",r.OperationType),new SqlParameter("@Category",r.Category??""),new SqlParameter("@StaffUserId",r.StaffUserId is > 0 ? (object)r.StaffUserId.Value : DBNull.Value),new SqlParameter("@PartyName",r.PartyName??""),new SqlParameter("@GrossAmount",r.GrossAmount),new SqlParameter("@DeductionAmount",r.DeductionAmount),new SqlParameter("@PaymentAccountId",r.PaymentAccountId),new SqlParameter("@CounterAccountId",counterId),new SqlParameter("@OccurredAt",r.OccurredAt),new SqlParameter("@ReferenceNumber",r.ReferenceNumber??""),new SqlParameter("@Note",r.Note??""),new SqlParameter("@OperationId",r.OperationId),new SqlParameter("@CreatedBy",user)},token);
  // When `TaxTreatment` is null, "Salary" is sent.
  await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_ApplyOperationTax @ClientTenantId,@OperationId,@Tds,@ProfessionalTax,@EmployeeContribution,@EmployerContribution,@Gst,@TaxTreatment,@CreatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@OperationId",r.OperationId),new SqlParameter("@Tds",r.TdsAmount),new SqlParameter("@ProfessionalTax",r.ProfessionalTaxAmount),new SqlParameter("@EmployeeContribution",r.EmployeeContributionAmount),new SqlParameter("@EmployerContribution",r.EmployerContributionAmount),new SqlParameter("@Gst",r.GstAmount),new SqlParameter("@TaxTreatment",r.TaxTreatment??"Salary"),new SqlParameter("@CreatedBy",user)},token);
 }
 /// <summary>
 /// Chooses the ledger code for the side of the entry opposite the payment account. Payroll,
 /// EmployeeAdvance and Reimbursement map by type alone and ignore the category. MoneyIn maps by
 /// category, for example LOAN_RECEIVED gives LOAN_PAYABLE, and any other category gives
 /// OTHER_INCOME. Every other type maps by category with OPERATING_EXPENSE as the fallback.
 /// Matching is exact and case-sensitive, and a null category takes the fallback.
 /// </summary>
 private static string ExpectedCounterCode(string operationType,string? category)=>operationType switch
 {
  "Payroll"=>"SALARY_EXPENSE", "EmployeeAdvance"=>"EMPLOYEE_ADVANCE", "Reimbursement"=>"OPERATING_EXPENSE",
  "MoneyIn"=>category switch{"CASH_VARIANCE"=>"CASH_VARIANCE","OWNER_CAPITAL"=>"CAPITAL","CUSTOMER_ADVANCE"=>"CUSTOMER_ADVANCE","LOAN_RECEIVED"=>"LOAN_PAYABLE","SUPPLIER_REFUND"=>"PURCHASE_RETURN",_=>"OTHER_INCOME"},
  _=>category switch{"CASH_VARIANCE"=>"CASH_VARIANCE","OWNER_DRAWING"=>"DRAWINGS","SUPPLIER_PAYMENT"=>"SUPPLIER_PAYABLE","TAX_PAYMENT"=>"OUTPUT_TAX","BANK_CHARGES"=>"BANK_FEES","OTHER_EXPENSE"=>"OTHER_EXPENSE",_=>"OPERATING_EXPENSE"}
 };
 /// <summary>
 /// Hands the reversal to `CaptureFinancialReversalAsync`.
 /// </summary>
 public Task ReverseStructuredOperationAsync(int tenantId,long id,string reason,string user,CancellationToken token=default)=>CaptureFinancialReversalAsync(tenantId,id,reason,user,token);
 private Task ReverseStructuredCoreAsync(int tenantId,long id,string reason,string user,CancellationToken token)=>db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_ReverseStructuredOperation @ClientTenantId,@Id,@Reason,@ReversedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@Id",id),new SqlParameter("@Reason",reason),new SqlParameter("@ReversedBy",user)},token);
 /// <summary>
 /// Looks accounts and outlets up by id alone, with no tenant check. The entities come back
 /// tracked, and the account has its `Outlet` loaded.
 /// </summary>
 public Task<FinancialAccount?> GetByIdAsync(int id,CancellationToken token=default)=>db.FinancialAccounts.Include(x=>x.Outlet).FirstOrDefaultAsync(x=>x.Id==id,token); public Task<Outlet?> GetOutletAsync(int id,CancellationToken token=default)=>db.Outlets.FirstOrDefaultAsync(x=>x.Id==id,token);
 /// <summary>
 /// Gives the net turnover of every account with this code, computed as credits minus debits. Lines
 /// with 500 in credits and 200 in debits give 300. A null `outletId` adds up the code across all
 /// of the tenant's outlets, and the time window is half-open, with the end excluded.
 /// </summary>
 public Task<decimal> GetAccountTurnoverAsync(int tenantId,int? outletId,string code,DateTime fromUtc,DateTime toExclusiveUtc,CancellationToken token=default)
  =>db.FinancialJournalLines.AsNoTracking().Where(l=>l.FinancialAccount.ClientTenantId==tenantId && l.FinancialAccount.Code==code && (!outletId.HasValue||l.FinancialAccount.OutletId==outletId) && l.FinancialJournal.OccurredAt>=fromUtc && l.FinancialJournal.OccurredAt<toExclusiveUtc).SumAsync(l=>l.CreditAmount-l.DebitAmount,token);
 /// <summary>
 /// Only marks the account as Added. It is inserted when the context saves.
 /// </summary>
 public Task AddAsync(FinancialAccount account,CancellationToken token=default)=>db.FinancialAccounts.AddAsync(account,token).AsTask();
 public void Update(FinancialAccount account)=>db.FinancialAccounts.Update(account);
 /// <summary>
 /// Moves `Amount` from one account to another through the procedure. A null reference number or
 /// note is sent as an empty string.
 /// </summary>
 private Task PostTransferCoreAsync(int tenantId,POS.Shared.Dtos.FinancialTransferRequestDto r,string user,CancellationToken token=default)=>db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_Transfer @ClientTenantId,@FromAccountId,@ToAccountId,@Amount,@OccurredAt,@OperationId,@ReferenceNumber,@Note,@CreatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@FromAccountId",r.FromAccountId),new SqlParameter("@ToAccountId",r.ToAccountId),new SqlParameter("@Amount",r.Amount),new SqlParameter("@OccurredAt",r.OccurredAt),new SqlParameter("@OperationId",r.OperationId),new SqlParameter("@ReferenceNumber",r.ReferenceNumber??""),new SqlParameter("@Note",r.Note??""),new SqlParameter("@CreatedBy",user)},token);
 /// <summary>
 /// Posts one amount as a debit to one account and a credit to another.
 /// </summary>
 private Task PostManualJournalCoreAsync(int tenantId,POS.Shared.Dtos.ManualJournalRequestDto r,string user,CancellationToken token=default)=>db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_ManualJournal @ClientTenantId,@DebitAccountId,@CreditAccountId,@Amount,@OccurredAt,@OperationId,@ReferenceNumber,@Description,@CreatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@DebitAccountId",r.DebitAccountId),new SqlParameter("@CreditAccountId",r.CreditAccountId),new SqlParameter("@Amount",r.Amount),new SqlParameter("@OccurredAt",r.OccurredAt),new SqlParameter("@OperationId",r.OperationId),new SqlParameter("@ReferenceNumber",r.ReferenceNumber??""),new SqlParameter("@Description",r.Description??""),new SqlParameter("@CreatedBy",user)},token);
 /// <summary>
 /// Lists the payment-method-to-account mappings, sorted by outlet name and then method. The inner
 /// joins drop any mapping whose outlet or account row is missing.
 /// </summary>
 public Task<List<POS.Shared.Dtos.PaymentAccountMappingDto>> GetMappingsAsync(int tenantId,CancellationToken token=default)=>db.Database.SqlQueryRaw<POS.Shared.Dtos.PaymentAccountMappingDto>("SELECT m.ClientTenantId,m.OutletId,COALESCE(o.Name,'') OutletName,COALESCE(m.PaymentMethod,'') PaymentMethod,m.FinancialAccountId,COALESCE(a.Name,'') AccountName FROM dbo.PaymentAccountMappings m JOIN dbo.Outlets o ON o.Id=m.OutletId JOIN dbo.FinancialAccounts a ON a.Id=m.FinancialAccountId WHERE m.ClientTenantId=@tenant ORDER BY o.Name,m.PaymentMethod",new SqlParameter("@tenant",tenantId)).ToListAsync(token);
 private Task SaveMappingCoreAsync(int tenantId,POS.Shared.Dtos.PaymentAccountMappingDto r,string user,CancellationToken token=default)=>db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_SavePaymentMapping @ClientTenantId,@OutletId,@PaymentMethod,@FinancialAccountId,@UpdatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@OutletId",r.OutletId),new SqlParameter("@PaymentMethod",r.PaymentMethod??""),new SqlParameter("@FinancialAccountId",r.FinancialAccountId),new SqlParameter("@UpdatedBy",user)},token);
 /// <summary>
 /// Returns the periods newest first. A period with a null status is reported as Open.
 /// </summary>
 public Task<List<POS.Shared.Dtos.AccountingPeriodDto>> GetPeriodsAsync(int tenantId,CancellationToken token=default)=>db.Database.SqlQueryRaw<POS.Shared.Dtos.AccountingPeriodDto>("SELECT Id,StartDate,EndDate,COALESCE(Name,'') Name,COALESCE(Status,'Open') Status,ClosedAt,COALESCE(ClosedBy,'') ClosedBy FROM dbo.AccountingPeriods WHERE ClientTenantId=@tenant ORDER BY StartDate DESC",new SqlParameter("@tenant",tenantId)).ToListAsync(token);
 /// <summary>
 /// When `ClosePeriod` is set, `RequestCoordinatedCloseAsync` is tried first. If it returns true,
 /// the procedure is skipped.
 /// </summary>
 public async Task SavePeriodAsync(int tenantId,POS.Shared.Dtos.AccountingPeriodUpsertDto r,string user,CancellationToken token=default)
 {
  if(r.ClosePeriod && await RequestCoordinatedCloseAsync(tenantId,r.Id,r.StartDate.Date,r.EndDate.Date,r.Name,user,token)) return;
  // Reached for every save that does not close a period, and for a close that the coordinated path
  // declined. Both dates are cut to their date part before they are sent.
  await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_SavePeriod @ClientTenantId,@Id,@StartDate,@EndDate,@Name,@ClosePeriod,@UpdatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@Id",r.Id),new SqlParameter("@StartDate",r.StartDate.Date),new SqlParameter("@EndDate",r.EndDate.Date),new SqlParameter("@Name",r.Name??""),new SqlParameter("@ClosePeriod",r.ClosePeriod),new SqlParameter("@UpdatedBy",user)},token);
 }
 /// <summary>
 /// Returns reconciliations newest first. Null balances and differences come back as 0, and a null
 /// status comes back as Draft.
 /// </summary>
 public Task<List<POS.Shared.Dtos.BankReconciliationDto>> GetReconciliationsAsync(int tenantId,CancellationToken token=default)=>db.Database.SqlQueryRaw<POS.Shared.Dtos.BankReconciliationDto>("SELECT r.Id,r.FinancialAccountId,COALESCE(a.Name,'') AccountName,r.StatementDate,COALESCE(r.LedgerBalance,0) LedgerBalance,COALESCE(r.StatementBalance,0) StatementBalance,COALESCE(r.Difference,0) Difference,COALESCE(r.Status,'Draft') Status,COALESCE(r.Note,'') Note FROM dbo.BankReconciliations r JOIN dbo.FinancialAccounts a ON a.Id=r.FinancialAccountId WHERE r.ClientTenantId=@tenant ORDER BY r.StatementDate DESC,r.Id DESC",new SqlParameter("@tenant",tenantId)).ToListAsync(token);
 /// <summary>
 /// Sends the statement date as a date only, together with the `Complete` flag. That flag, and the
 /// user, go to the procedure unchanged.
 /// </summary>
 private Task SaveReconciliationCoreAsync(int tenantId,POS.Shared.Dtos.BankReconciliationSaveDto r,string user,CancellationToken token=default)=>db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_SaveReconciliation @ClientTenantId,@FinancialAccountId,@StatementDate,@StatementBalance,@Note,@Complete,@UpdatedBy",new object[]{new SqlParameter("@ClientTenantId",tenantId),new SqlParameter("@FinancialAccountId",r.FinancialAccountId),new SqlParameter("@StatementDate",r.StatementDate.Date),new SqlParameter("@StatementBalance",r.StatementBalance),new SqlParameter("@Note",r.Note??""),new SqlParameter("@Complete",r.Complete),new SqlParameter("@UpdatedBy",user)},token);
}
