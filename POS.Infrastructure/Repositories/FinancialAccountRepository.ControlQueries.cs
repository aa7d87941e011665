/*
 * Builds the finance governance and control views from raw SQL over one shared database context,
 * and writes period-close, audit-export and recurring-rule changes. GetGovernanceAsync runs three
 * reads in turn: a single metrics row of counts, per-outlet KPIs and closing-period progress. It
 * turns the metrics into readiness checks and packs everything into one DTO. GetControlsAsync
 * loads five independent lists for the control workspace. ClosePeriodGovernedAsync,
 * RecordAuditExportAsync and SaveRecurringExpenseCoreAsync write changes through stored procedures
 * or a MERGE. Each await finishes before the next query starts, because one EF Core context does
 * not allow overlapping operations.
 */
using POS.Shared.Dtos;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace POS.Infrastructure.Repositories;

public partial class FinancialAccountRepository
{
    public async Task<FinancialGovernanceDto> GetGovernanceAsync(int tenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken token = default)
    {
        // Every count uses a half-open range, from inclusive and to exclusive, where @to is midnight
        // after the to date, so a range from the 1st to the 31st includes everything dated on the
        // 31st itself. ClosedOverlaps instead compares whole dates inclusively on
        // both ends, so a closed period ending on the to date still counts as an overlap.
        // ReceivableDifference ignores the date range entirely: it compares all-time invoice
        // outstanding with the all-time RECEIVABLE ledger balance, and the ABS makes the sign of
        // the gap irrelevant. For example, invoices totalling 1,000 with 600 paid give 400
        // outstanding; a ledger balance of 350 yields a difference of 50.00.
        const string sql = """
SELECT
 (SELECT COUNT(*) FROM dbo.Outlets o WHERE o.ClientTenantId=@tenant AND o.IsActive=1 AND (@outlet IS NULL OR o.Id=@outlet) AND NOT EXISTS(SELECT 1 FROM dbo.PaymentAccountMappings m WHERE m.ClientTenantId=@tenant AND m.OutletId=o.Id AND m.PaymentMethod='Cash')) MissingCashMappings,
 (SELECT COUNT(*) FROM dbo.Outlets o WHERE o.ClientTenantId=@tenant AND o.IsActive=1 AND (@outlet IS NULL OR o.Id=@outlet) AND NOT EXISTS(SELECT 1 FROM dbo.PaymentAccountMappings m WHERE m.ClientTenantId=@tenant AND m.OutletId=o.Id AND m.PaymentMethod IN('Online','Card','UPI'))) MissingDigitalMappings,
 (SELECT COUNT(*) FROM dbo.BankStatementLines b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId=@tenant AND (@outlet IS NULL OR a.OutletId=@outlet) AND b.StatementDate>=@from AND b.StatementDate<@to AND ISNULL(b.MatchStatus,'') NOT IN('Matched','Ignored')) UnmatchedBankLines,
 (SELECT COUNT(*) FROM (SELECT j.Id FROM dbo.FinancialJournals j JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id WHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet) AND j.OccurredAt>=@from AND j.OccurredAt<@to GROUP BY j.Id HAVING ABS(SUM(l.DebitAmount)-SUM(l.CreditAmount))>.005) q) UnbalancedJournals,
 (SELECT COUNT(*) FROM dbo.FinancialJournals j WHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet) AND j.OccurredAt>=@from AND j.OccurredAt<@to AND NOT EXISTS(SELECT 1 FROM dbo.FinancialJournalLines l WHERE l.FinancialJournalId=j.Id)) EmptyJournals,
 (SELECT COUNT(*) FROM dbo.FinancialJournalLines l JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId WHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet) AND j.OccurredAt>=@from AND j.OccurredAt<@to AND (l.DebitAmount<0 OR l.CreditAmount<0 OR (l.DebitAmount=0 AND l.CreditAmount=0) OR (l.DebitAmount>0 AND l.CreditAmount>0))) InvalidJournalLines,
 (SELECT COUNT(*) FROM (SELECT j.ReferenceType,j.ReferenceId,j.PostingKey FROM dbo.FinancialJournals j WHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet) AND j.OccurredAt>=@from AND j.OccurredAt<@to GROUP BY j.ReferenceType,j.ReferenceId,j.PostingKey HAVING COUNT(*)>1) q) DuplicateSourcePostings,
 (SELECT COUNT(*) FROM dbo.Invoices i WHERE i.ClientTenantId=@tenant AND i.IsSalesReturn=0 AND (@outlet IS NULL OR i.OutletId=@outlet) AND i.InvoiceDate>=@from AND i.InvoiceDate<@to AND NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals j WHERE j.ClientTenantId=@tenant AND j.ReferenceType='Invoice' AND j.ReferenceId=i.Id AND j.PostingKey='REVENUE')) MissingInvoicePostings,
 (SELECT COUNT(*) FROM dbo.Payments p JOIN dbo.Invoices i ON i.Id=p.InvoiceId WHERE i.ClientTenantId=@tenant AND (@outlet IS NULL OR i.OutletId=@outlet) AND p.Method IN (1,2,3) AND p.PaymentDate>=@from AND p.PaymentDate<@to AND NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals j WHERE j.ClientTenantId=@tenant AND j.ReferenceType='Payment' AND j.ReferenceId=p.Id)) MissingPaymentPostings,
 (SELECT COUNT(*) FROM dbo.JobsheetDeliveries d WHERE d.ClientTenantId=@tenant AND (@outlet IS NULL OR d.OutletId=@outlet) AND d.DeliveredAt>=@from AND d.DeliveredAt<@to AND COALESCE(d.AdvanceAdjusted,0)+COALESCE(d.CashAmount,0)+COALESCE(d.OnlineAmount,0)+COALESCE(d.ReturnAmount,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals j WHERE j.ClientTenantId=@tenant AND j.ReferenceType='JobsheetDelivery' AND j.ReferenceId=d.Id)) MissingJobsheetPostings,
 (SELECT COUNT(*) FROM dbo.FinancialOperations f WHERE f.ClientTenantId=@tenant AND (@outlet IS NULL OR f.OutletId=@outlet) AND f.OccurredAt>=@from AND f.OccurredAt<@to AND f.Status IN('Posted','Migrated') AND NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals j WHERE j.ClientTenantId=@tenant AND j.ReferenceType='FinancialOperation' AND j.ReferenceId=CONVERT(int,f.Id) AND j.PostingKey IN('POST','MIGRATION_RESTORE'))) MissingOperationPostings,
 (SELECT COUNT(*) FROM dbo.OperatingExpenses e WHERE e.ClientTenantId=@tenant AND (@outlet IS NULL OR e.OutletId=@outlet) AND e.ExpenseDate>=@from AND e.ExpenseDate<@to AND e.IsDeleted=0 AND (e.FinancialOperationId IS NULL OR NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals j WHERE j.ClientTenantId=@tenant AND ((j.ReferenceType='FinancialOperation' AND j.ReferenceId=CONVERT(int,e.FinancialOperationId) AND j.PostingKey IN('POST','MIGRATION_RESTORE')) OR (j.ReferenceType='OperatingExpense' AND j.ReferenceId=e.Id))))) MissingExpensePostings,
 (SELECT COUNT(*) FROM dbo.AccountingPeriods p WHERE p.ClientTenantId=@tenant AND p.Status='Closed' AND p.StartDate<CONVERT(date,@to) AND p.EndDate>=CONVERT(date,@from)) ClosedOverlaps,
 ABS(CAST(COALESCE((SELECT SUM(i.GrandTotal-COALESCE(p.Paid,0)) FROM dbo.Invoices i OUTER APPLY(SELECT SUM(Amount) Paid FROM dbo.Payments p WHERE p.InvoiceId=i.Id) p WHERE i.ClientTenantId=@tenant AND i.IsSalesReturn=0 AND (@outlet IS NULL OR i.OutletId=@outlet)),0)-COALESCE((SELECT SUM(l.DebitAmount-l.CreditAmount) FROM dbo.FinancialJournalLines l JOIN dbo.FinancialAccounts a ON a.Id=l.FinancialAccountId WHERE a.ClientTenantId=@tenant AND a.Code='RECEIVABLE' AND (@outlet IS NULL OR a.OutletId=@outlet)),0) AS decimal(18,2))) ReceivableDifference,
 (SELECT COUNT(*) FROM dbo.FinancialAuditExports e WHERE e.ClientTenantId=@tenant AND (@outlet IS NULL OR e.OutletId=@outlet)) AuditCount,
 (SELECT MAX(e.CreatedAt) FROM dbo.FinancialAuditExports e WHERE e.ClientTenantId=@tenant AND (@outlet IS NULL OR e.OutletId=@outlet)) LastAuditAt
""";
        // The metrics query has no FROM clause, so it yields exactly one row, which SingleAsync
        // requires. Column aliases must match GovernanceMetrics property names. A journal is
        // unbalanced only when debits and credits differ by more than 0.005, so 100.00 against
        // 99.99 counts. Duplicate postings count groups of ReferenceType, ReferenceId and
        // PostingKey with more than one journal, so three identical postings count once. A line is
        // invalid when it is negative, zero on both sides or positive on both. Jobsheet deliveries
        // whose four amounts sum to zero are never reported as missing.
        var metrics = await db.Database.SqlQueryRaw<GovernanceMetrics>(sql,
            new SqlParameter("@tenant", tenantId),
            P("@outlet", outletId), new SqlParameter("@from", fromDate.Date), new SqlParameter("@to", toDate.Date.AddDays(1)))
            .SingleAsync(token);

        // The outlets table drives the joins, so every active outlet in scope gets a row, with
        // zeros where it has no accounts or lines. The date filter sits in the journal join rather
        // than the WHERE clause. Lines outside the range still join but leave j.Id NULL, and every
        // CASE drops them. NetResult adds credit minus debit for both income and expense accounts.
        // For example, 1,000 of income credits and 300 of expense debits give 1,000 + (0 − 300) =
        // 700. Cash and bank figures sum only in-range lines.
        const string kpiSql = """
SELECT o.Id OutletId,o.Name OutletName,
 CAST(COALESCE(SUM(CASE WHEN j.Id IS NOT NULL AND a.AccountType='Income' THEN l.CreditAmount-l.DebitAmount ELSE 0 END),0) AS decimal(18,2)) Revenue,
 CAST(COALESCE(SUM(CASE WHEN j.Id IS NOT NULL AND a.AccountType='Expense' THEN l.DebitAmount-l.CreditAmount ELSE 0 END),0) AS decimal(18,2)) Expenses,
 CAST(COALESCE(SUM(CASE WHEN j.Id IS NOT NULL AND a.AccountType='Income' THEN l.CreditAmount-l.DebitAmount WHEN j.Id IS NOT NULL AND a.AccountType='Expense' THEN l.CreditAmount-l.DebitAmount ELSE 0 END),0) AS decimal(18,2)) NetResult,
 CAST(COALESCE(SUM(CASE WHEN j.Id IS NOT NULL AND a.Code='CASH' THEN l.DebitAmount-l.CreditAmount ELSE 0 END),0) AS decimal(18,2)) CashBalance,
 CAST(COALESCE(SUM(CASE WHEN j.Id IS NOT NULL AND a.Code='BANK' THEN l.DebitAmount-l.CreditAmount ELSE 0 END),0) AS decimal(18,2)) BankBalance
FROM dbo.Outlets o LEFT JOIN dbo.FinancialAccounts a ON a.OutletId=o.Id AND a.ClientTenantId=@tenant LEFT JOIN dbo.FinancialJournalLines l ON l.FinancialAccountId=a.Id LEFT JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId AND j.OccurredAt>=@from AND j.OccurredAt<@to
WHERE o.ClientTenantId=@tenant AND o.IsActive=1 AND (@outlet IS NULL OR o.Id=@outlet) GROUP BY o.Id,o.Name ORDER BY o.Name
""";
        // Each call binds the same four values as the metrics query. The result holds one KPI row
        // per outlet, ordered by outlet name.
        var kpis = await db.Database.SqlQueryRaw<OutletFinancialKpiDto>(kpiSql,
            new SqlParameter("@tenant", tenantId), P("@outlet", outletId), new SqlParameter("@from", fromDate.Date), new SqlParameter("@to", toDate.Date.AddDays(1))).ToListAsync(token);

        // EF Core turns each interpolated value into a parameter rather than splicing text into
        // the SQL. Only periods in 'Closing' status whose dates touch the range are returned. Both
        // ends are inclusive on whole dates. RequiredHubs counts participant rows, and
        // AcknowledgedHubs counts those with an acknowledgement time. With three participants and
        // two acknowledgements the row reads 3 and 2. A period with no participants reads 0 and 0
        // because of the LEFT JOIN. Grouping by p.Id keeps same-named periods apart.
        var periods = await db.Database.SqlQuery<PeriodCloseProgressDto>($"""
SELECT p.Name,p.StartDate,p.EndDate,COUNT(s.HubId) RequiredHubs,COUNT(s.AcknowledgedAtUtc) AcknowledgedHubs
FROM dbo.AccountingPeriods p LEFT JOIN dbo.OutletPeriodCloseParticipants s ON s.CloseOperationId=p.CloseOperationId AND s.ClientTenantId=p.ClientTenantId
WHERE p.ClientTenantId={tenantId} AND p.Status=N'Closing' AND p.StartDate<={toDate.Date} AND p.EndDate>={fromDate.Date}
GROUP BY p.Id,p.Name,p.StartDate,p.EndDate ORDER BY p.StartDate
""").ToListAsync(token);

        // Each check is ready only when its count is zero; journal-completeness needs both the
        // empty and invalid counts at zero. The difference is already rounded to two decimals, so
        // the receivable check is the exception: 0.00 passes and 0.01 fails. Of the thirteen
        // checks, only digital routing is a Warning; the rest are Critical. Detail text switches
        // between a success sentence and the failing count.
        var checks = new List<FinancialReadinessCheckDto>
        {
            new() { Code="cash-routing", Name="Cash payment routing", IsReady=metrics.MissingCashMappings==0, Severity="Critical", Detail=metrics.MissingCashMappings==0?"Every selected outlet has a cash ledger route.":$"{metrics.MissingCashMappings} outlet(s) need a cash route." },
            new() { Code="digital-routing", Name="Digital payment routing", IsReady=metrics.MissingDigitalMappings==0, Severity="Warning", Detail=metrics.MissingDigitalMappings==0?"Every selected outlet has a digital ledger route.":$"{metrics.MissingDigitalMappings} outlet(s) need an online, card or UPI route." },
            new() { Code="balanced-ledger", Name="Balanced journals", IsReady=metrics.UnbalancedJournals==0, Severity="Critical", Detail=metrics.UnbalancedJournals==0?"All journals balance to zero.":$"{metrics.UnbalancedJournals} unbalanced journal(s) require correction." },
            new() { Code="journal-completeness", Name="Complete journal structure", IsReady=metrics.EmptyJournals==0 && metrics.InvalidJournalLines==0, Severity="Critical", Detail=metrics.EmptyJournals==0 && metrics.InvalidJournalLines==0 ? "Every journal contains valid one-sided debit or credit lines." : $"{metrics.EmptyJournals} empty journal(s) and {metrics.InvalidJournalLines} invalid line(s) require correction." },
            new() { Code="source-idempotency", Name="Exactly-once source posting", IsReady=metrics.DuplicateSourcePostings==0, Severity="Critical", Detail=metrics.DuplicateSourcePostings==0 ? "No source transaction was posted more than once." : $"{metrics.DuplicateSourcePostings} duplicate source posting group(s) require investigation." },
            new() { Code="invoice-sync", Name="POS invoice ledger sync", IsReady=metrics.MissingInvoicePostings==0, Severity="Critical", Detail=metrics.MissingInvoicePostings==0?"Every invoice in this period has a revenue journal.":$"{metrics.MissingInvoicePostings} invoice(s) are missing revenue postings." },
            new() { Code="receivable-reconciliation", Name="Customer outstanding reconciliation", IsReady=metrics.ReceivableDifference<.01m, Severity="Critical", Detail=metrics.ReceivableDifference<.01m?"Customer invoice balances agree with the receivable control account.":$"Customer outstanding and the receivable ledger differ by ₹{metrics.ReceivableDifference:N2}." },
            new() { Code="payment-sync", Name="Payment ledger sync", IsReady=metrics.MissingPaymentPostings==0, Severity="Critical", Detail=metrics.MissingPaymentPostings==0?"Every POS payment in this period is represented in the ledger.":$"{metrics.MissingPaymentPostings} payment(s) are missing ledger postings." },
            new() { Code="jobsheet-sync", Name="Jobsheet settlement sync", IsReady=metrics.MissingJobsheetPostings==0, Severity="Critical", Detail=metrics.MissingJobsheetPostings==0?"Every repair settlement in this period is represented in the ledger.":$"{metrics.MissingJobsheetPostings} repair settlement(s) are missing ledger postings." },
            new() { Code="operation-sync", Name="Controlled operation sync", IsReady=metrics.MissingOperationPostings==0, Severity="Critical", Detail=metrics.MissingOperationPostings==0?"Every receipt, expense, payroll and staff operation is represented in the ledger.":$"{metrics.MissingOperationPostings} controlled operation(s) are missing ledger postings." },
            new() { Code="expense-sync", Name="Operating expense sync", IsReady=metrics.MissingExpensePostings==0, Severity="Critical", Detail=metrics.MissingExpensePostings==0?"Every active report expense is linked to a balanced account posting.":$"{metrics.MissingExpensePostings} report expense(s) are not linked to ledger postings." },
            new() { Code="bank-match", Name="Statement matching", IsReady=metrics.UnmatchedBankLines==0, Severity="Critical", Detail=metrics.UnmatchedBankLines==0?"No unresolved statement lines in this period.":$"{metrics.UnmatchedBankLines} statement line(s) remain unresolved." },
            new() { Code="period-overlap", Name="Period availability", IsReady=metrics.ClosedOverlaps==0, Severity="Critical", Detail=metrics.ClosedOverlaps==0?"The selected range is available to close.":"The selected range overlaps an existing closed period." }
        };
        // MAX over no export rows returns NULL, so LastAuditSnapshotAt is null when no audit
        // export exists in scope.
        return new FinancialGovernanceDto { PeriodClosings=periods, AuditSnapshotCount=metrics.AuditCount, LastAuditSnapshotAt=metrics.LastAuditAt, OutletPerformance=kpis, Checks=checks };
    }

    /// <summary>
    /// Both dates are cut to midnight before use, so any time of day in the request is ignored.
    /// </summary>
    public async Task ClosePeriodGovernedAsync(int tenantId, GovernedPeriodCloseDto r, string user, CancellationToken token = default)
    {
        // The coordinated close request is given outlet 0. When it returns true, the close is left
        // to that path and the stored procedure below is not run.
        if (await RequestCoordinatedCloseAsync(tenantId, 0, r.StartDate.Date, r.EndDate.Date, r.Name, user, token))
            return;
        // A null Name is sent as an empty string. The tenant, dates and user go to the procedure
        // unchanged.
        await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_ClosePeriodGoverned @ClientTenantId,@StartDate,@EndDate,@Name,@UpdatedBy",
            new List<object> { new SqlParameter("@ClientTenantId", tenantId), new SqlParameter("@StartDate", r.StartDate.Date), new SqlParameter("@EndDate", r.EndDate.Date), new SqlParameter("@Name", r.Name ?? ""), new SqlParameter("@UpdatedBy", user) }, token);
    }

    /// <summary>
    /// The lifted comparison outletId &gt; 0 is false for null, zero and negatives, so all three
    /// send DBNull. Period dates are cut to midnight; the file name, hash, count and user pass
    /// through as given.
    /// </summary>
    public Task RecordAuditExportAsync(int tenantId, int? outletId, DateTime fromDate, DateTime toDate, string fileName, string hash, int recordCount, string user, CancellationToken token = default)
        => db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_RecordAuditExport @ClientTenantId,@OutletId,@PeriodFrom,@PeriodTo,@FileName,@ContentHash,@RecordCount,@CreatedBy",
            new List<object> { new SqlParameter("@ClientTenantId", tenantId), new SqlParameter("@OutletId", outletId > 0 ? (object)outletId.Value : DBNull.Value), P("@PeriodFrom", fromDate.Date), P("@PeriodTo", toDate.Date), P("@FileName", fileName), P("@ContentHash", hash), P("@RecordCount", recordCount), P("@CreatedBy", user) }, token);

    /// <summary>
    /// All five lists load one after another on the same context. Any one query failing makes the
    /// whole call fail.
    /// </summary>
    public async Task<FinancialControlWorkspaceDto> GetControlsAsync(int tenantId, int? outletId, CancellationToken token = default)
    {
        // Null, zero and negative ids all become DBNull, so @outlet IS NULL in each query matches
        // every outlet. Outlet 0 returns the whole tenant, while outlet 4 returns only rows for
        // outlet 4.
        object outlet = outletId > 0 ? (object)outletId.Value : DBNull.Value;
        // Text columns fall back to empty strings, and Frequency falls back to 'Monthly'. Date
        // columns are converted to datetime2 to fit the DTO's DateTime fields. Active rules sort
        // first, then by next run date and name.
        var recurring = await db.Database.SqlQueryRaw<RecurringExpenseDto>(
            "SELECT Id,SyncId,ClientTenantId,OutletId,COALESCE(Name,'') Name,COALESCE(Category,'') Category,Amount,PaymentAccountId,ExpenseAccountId,COALESCE(Frequency,'Monthly') Frequency,CONVERT(datetime2,NextRunDate) NextRunDate,CONVERT(datetime2,EndDate) EndDate,COALESCE(PartyName,'') PartyName,COALESCE(Note,'') Note,AutoPost,IsActive,CONVERT(datetime2,LastAttemptAt) LastAttemptAt,FailureCount,COALESCE(LastError,'') LastError FROM dbo.RecurringFinancialRules WHERE ClientTenantId=@tenant AND (@outlet IS NULL OR OutletId=@outlet) ORDER BY IsActive DESC,NextRunDate,Name",
            new SqlParameter("@tenant", tenantId), new SqlParameter("@outlet", outlet)).ToListAsync(token);
        // ActualAmount is computed per budget from journal lines on the budgeted account. Lines
        // count from PeriodStart up to midnight after PeriodEnd, so the whole last day is
        // included. Expense accounts take debit minus credit and all other accounts take credit
        // minus debit. For example, 500 debited and 50 credited to an expense account gives 450.
        // The inner join drops budgets whose account row is absent.
        var budgets = await db.Database.SqlQueryRaw<FinancialBudgetDto>(
            "SELECT b.Id,b.ClientTenantId,b.OutletId,b.FinancialAccountId,COALESCE(a.Name,'') AccountName,CONVERT(datetime2,b.PeriodStart) PeriodStart,CONVERT(datetime2,b.PeriodEnd) PeriodEnd,b.BudgetAmount,CAST(COALESCE((SELECT SUM(CASE WHEN lineAccount.AccountType='Expense' THEN l.DebitAmount-l.CreditAmount ELSE l.CreditAmount-l.DebitAmount END) FROM dbo.FinancialJournalLines l JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId JOIN dbo.FinancialAccounts lineAccount ON lineAccount.Id=l.FinancialAccountId WHERE l.FinancialAccountId=b.FinancialAccountId AND j.OccurredAt>=b.PeriodStart AND j.OccurredAt<DATEADD(day,1,b.PeriodEnd)),0) AS decimal(18,2)) ActualAmount,COALESCE(b.Note,'') Note FROM dbo.FinancialBudgets b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId=@tenant AND (@outlet IS NULL OR b.OutletId=@outlet) ORDER BY b.PeriodStart DESC,a.Name",
            new SqlParameter("@tenant", tenantId), new SqlParameter("@outlet", outlet)).ToListAsync(token);
        // Only the 100 newest allocations are returned, with Id as the tie-break for equal times.
        // PaymentAccountId is a literal 0, since the query does not read it. Allocations whose
        // invoice row is absent are dropped by the inner join.
        var allocations = await db.Database.SqlQueryRaw<ReceivableAllocationDto>(
            "SELECT TOP(100) r.Id,r.ClientTenantId,r.OutletId,r.InvoiceId,COALESCE(i.InvoiceNumber,'') InvoiceNumber,r.Amount,0 PaymentAccountId,r.AllocatedAt,COALESCE(r.ReferenceNumber,'') ReferenceNumber,COALESCE(r.Note,'') Note,r.OperationId FROM dbo.ReceivableAllocations r JOIN dbo.Invoices i ON i.Id=r.InvoiceId WHERE r.ClientTenantId=@tenant AND (@outlet IS NULL OR r.OutletId=@outlet) ORDER BY r.AllocatedAt DESC,r.Id DESC",
            new SqlParameter("@tenant", tenantId), new SqlParameter("@outlet", outlet)).ToListAsync(token);
        // Integrations are filtered by tenant only, so the outlet argument has no effect on this
        // list.
        var accountantIntegrations = await db.Database.SqlQueryRaw<AccountantIntegrationDto>(
            "SELECT Id,ClientTenantId,COALESCE(Provider,'') Provider,COALESCE(CompanyName,'') CompanyName,COALESCE(ExportFormat,'') ExportFormat,COALESCE(ExternalTenantKey,'') ExternalTenantKey,AutoExport,IsActive FROM dbo.AccountantIntegrations WHERE ClientTenantId=@tenant ORDER BY Provider",
            new SqlParameter("@tenant", tenantId)).ToListAsync(token);
        // Rows with a NULL OutletId apply tenant-wide and are included under any outlet filter.
        // Outlet 4 therefore gets its own thresholds plus the tenant-wide ones. In SQL Server's
        // ascending sort, the tenant-wide rows come first within each ActionCode.
        var thresholds = await db.Database.SqlQueryRaw<FinancialApprovalThresholdDto>(
            "SELECT Id,ClientTenantId,OutletId,COALESCE(ActionCode,'') ActionCode,ThresholdAmount,ApproverRoleId,IsActive FROM dbo.FinancialApprovalThresholds WHERE ClientTenantId=@tenant AND (@outlet IS NULL OR OutletId IS NULL OR OutletId=@outlet) ORDER BY ActionCode,OutletId",
            new SqlParameter("@tenant", tenantId), new SqlParameter("@outlet", outlet)).ToListAsync(token);
        // The five lists are returned as loaded, with no further filtering or merging.
        return new FinancialControlWorkspaceDto { RecurringExpenses=recurring, Budgets=budgets, ReceivableAllocations=allocations, AccountantIntegrations=accountantIntegrations, ApprovalThresholds=thresholds };
    }

    /// <summary>
    /// The MERGE matches on both Id and tenant, so an Id with no row for this tenant takes the
    /// insert branch. The insert lists no Id column, so the supplied Id serves only for matching.
    /// An update rewrites every editable field and UpdatedAt; an insert stamps both timestamps. A
    /// null EndDate is stored as NULL, while a null party or note becomes an empty string.
    /// NextRunDate keeps only its date. SyncId and the attempt, failure and error columns are not
    /// written here.
    /// </summary>
    private Task SaveRecurringExpenseCoreAsync(int tenantId, RecurringExpenseDto r, CancellationToken token = default)
        => Execute("""
MERGE dbo.RecurringFinancialRules t USING(SELECT @Id Id)s ON t.Id=s.Id AND t.ClientTenantId=@tenant
WHEN MATCHED THEN UPDATE SET OutletId=@outlet,Name=@name,Category=@category,Amount=@amount,PaymentAccountId=@payment,ExpenseAccountId=@expense,Frequency=@frequency,NextRunDate=@next,EndDate=@end,PartyName=@party,Note=@note,AutoPost=@auto,IsActive=@active,UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(ClientTenantId,OutletId,Name,Category,Amount,PaymentAccountId,ExpenseAccountId,Frequency,NextRunDate,EndDate,PartyName,Note,AutoPost,IsActive,CreatedAt,UpdatedAt)VALUES(@tenant,@outlet,@name,@category,@amount,@payment,@expense,@frequency,@next,@end,@party,@note,@auto,@active,SYSUTCDATETIME(),SYSUTCDATETIME());
""",
            token, P("@Id", r.Id), P("@tenant", tenantId), P("@outlet", r.OutletId), P("@name", r.Name), P("@category", r.Category), P("@amount", r.Amount), P("@payment", r.PaymentAccountId), P("@expense", r.ExpenseAccountId), P("@frequency", r.Frequency), P("@next", r.NextRunDate.Date), P("@end", (object?)r.EndDate?.Date ?? DBNull.Value), P("@party", r.PartyName ?? ""), P("@note", r.Note ?? ""), P("@auto", r.AutoPost), P("@active", r.IsActive));
}
