/*
 * Creates tables for pending shared-expense corrections, their per-outlet applications and
 * per-outlet report rows, and adds all three to the tenant row-level security policy. It then
 * backfills the report rows by splitting each multi-outlet operating expense across its outlets
 * using posted journal amounts. Next it patches the expense update trigger to skip work under a
 * session flag and extends the journal identity view with a correction branch. The three Sql calls
 * run in order inside the migration transaction, because suppressTransaction is false, and the
 * backfill depends on the table created first. Rollback is refused.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// EF Core applies migrations in Migration id order, so this one runs before
/// AddOutletBrowserAddress, whose id sorts later.
/// </summary>
[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911230000_AddSharedExpenseCorrections")]
public sealed class AddSharedExpenseCorrections : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        // The filtered unique index allows at most one Pending correction per tenant and expense,
        // with any number of Complete ones. Applications are unique per tenant, outlet and
        // operation, so an operation is recorded once per outlet, and the expense index ending in
        // Id serves reads of an expense's applications in Id order. Each table gets a filter
        // predicate plus insert and update block predicates on ClientTenantId.
        m.Sql(@"CREATE TABLE dbo.SharedExpenseCorrections(
 OperationId uniqueidentifier NOT NULL PRIMARY KEY,ClientTenantId int NOT NULL,ExpenseSyncId uniqueidentifier NOT NULL,
 PayloadJson nvarchar(max) NOT NULL,PayloadHash nvarchar(64) NOT NULL,Status nvarchar(20) NOT NULL,
 LastError nvarchar(1000) NOT NULL CONSTRAINT DF_SharedExpenseCorrections_Error DEFAULT N'',
 CreatedAt datetime2 NOT NULL,CompletedAt datetime2 NULL,
 CONSTRAINT CK_SharedExpenseCorrections_Status CHECK(Status IN(N'Pending',N'Complete')));
CREATE UNIQUE INDEX UX_SharedExpenseCorrections_Pending ON dbo.SharedExpenseCorrections(ClientTenantId,ExpenseSyncId) WHERE Status=N'Pending';
CREATE TABLE dbo.SharedExpenseApplications(
 Id int IDENTITY NOT NULL PRIMARY KEY,OperationId uniqueidentifier NOT NULL,ClientTenantId int NOT NULL,OutletId int NOT NULL,
 ExpenseSyncId uniqueidentifier NOT NULL,PayloadJson nvarchar(max) NOT NULL,PayloadHash nvarchar(64) NOT NULL,AppliedAt datetime2 NOT NULL,
 CONSTRAINT UX_SharedExpenseApplications_Operation UNIQUE(ClientTenantId,OutletId,OperationId));
CREATE INDEX IX_SharedExpenseApplications_Expense ON dbo.SharedExpenseApplications(ClientTenantId,OutletId,ExpenseSyncId,Id);
CREATE TABLE dbo.SharedExpenseReportRows(
 ClientTenantId int NOT NULL,OutletId int NOT NULL,ExpenseSyncId uniqueidentifier NOT NULL,
 PayloadJson nvarchar(max) NOT NULL,Amount decimal(18,2) NOT NULL,TaxAmount decimal(18,2) NOT NULL,
 CONSTRAINT PK_SharedExpenseReportRows PRIMARY KEY(ClientTenantId,OutletId,ExpenseSyncId));
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseReportRows');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseReportRows AFTER INSERT');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseReportRows AFTER UPDATE');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseCorrections');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseCorrections AFTER INSERT');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseCorrections AFTER UPDATE');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseApplications');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseApplications AFTER INSERT');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SharedExpenseApplications AFTER UPDATE');", false);
        // Saves the caller's IsSuperAdmin session value, raises it for the backfill and restores
        // it on both the success and CATCH paths, rethrowing after a failure. Each tenant-level,
        // undeleted expense with no OutletId or FinancialOperationId fans out to the distinct
        // positive outlet ids in OutletIdsCsv; Gross is the net OPERATING_EXPENSE debit posted for
        // that outlet, or 0. Tax is split pro rata and the highest OutletId absorbs rounding: tax
        // 10, amount 90, grosses 33.33, 33.33, 33.34 give 3.33, 3.33 and 10-6.66=3.34, so each
        // Amount is 30.00. When amount plus tax is zero, every row except the highest outlet's
        // gets a NULL tax share and is not inserted.
        m.Sql(@"DECLARE @previousAdmin sql_variant=SESSION_CONTEXT(N'IsSuperAdmin');
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;
BEGIN TRY
;WITH allocations AS(
 SELECT e.Id,e.ClientTenantId,e.SyncId,e.TaxAmount,e.Amount OriginalAmount,t.OutletId,
 COALESCE((SELECT SUM(l.DebitAmount-l.CreditAmount) FROM dbo.FinancialJournals j
 JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id JOIN dbo.FinancialAccounts a ON a.Id=l.FinancialAccountId
 WHERE j.ClientTenantId=e.ClientTenantId AND j.OutletId=t.OutletId AND j.ReferenceId=e.Id
 AND j.ReferenceType IN(N'OperatingExpense',N'OperatingExpenseAdjustment') AND a.Code=N'OPERATING_EXPENSE'),0) Gross
 FROM dbo.OperatingExpenses e CROSS APPLY(SELECT DISTINCT TRY_CONVERT(int,value) OutletId FROM STRING_SPLIT(e.OutletIdsCsv,',') WHERE TRY_CONVERT(int,value)>0)t
 WHERE e.ClientTenantId IS NOT NULL AND e.OutletId IS NULL AND e.FinancialOperationId IS NULL AND e.IsDeleted=0
), taxes AS(
 SELECT *,ROUND(TaxAmount*Gross/NULLIF(OriginalAmount+TaxAmount,0),2) PartTax,
 ROW_NUMBER() OVER(PARTITION BY Id ORDER BY OutletId DESC) LastOutlet FROM allocations
), parts AS(
 SELECT *,CASE WHEN LastOutlet=1 THEN TaxAmount-SUM(CASE WHEN LastOutlet<>1 THEN PartTax ELSE 0 END) OVER(PARTITION BY Id) ELSE PartTax END AllocatedTax FROM taxes
)
INSERT dbo.SharedExpenseReportRows(ClientTenantId,OutletId,ExpenseSyncId,PayloadJson,Amount,TaxAmount)
SELECT p.ClientTenantId,p.OutletId,p.SyncId,(SELECT e.* FROM dbo.OperatingExpenses e WHERE e.Id=p.Id FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),p.Gross-p.AllocatedTax,p.AllocatedTax
FROM parts p WHERE p.AllocatedTax IS NOT NULL;
END TRY
BEGIN CATCH
 EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=@previousAdmin;
 THROW;
END CATCH;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=@previousAdmin;", false);
        // Inserts an early RETURN right after the first SET NOCOUNT ON; of the expense update
        // trigger, taken when session key SharedExpenseMaterialization is 1, then re-runs the text
        // as CREATE OR ALTER from the TRIGGER keyword on. The IS NULL test is needed because
        // CHARINDEX on a NULL definition yields NULL, which @at=0 would not catch. The view edit
        // adds a SharedExpenseCorrection branch that maps the journal's ReferenceId to the
        // application's OperationId for the same tenant and outlet. REPLACE puts this branch first
        // in every matching CASE, so it is tested before the existing branches.
        m.Sql(@"DECLARE @definition nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID(N'dbo.trg_Finance_OperatingExpenseUpdate'));
DECLARE @at int=CHARINDEX(N'SET NOCOUNT ON;',UPPER(@definition));
IF @at=0 OR @definition IS NULL THROW 51910,'Expense trigger must be reviewed before installing coordinated corrections.',1;
SET @definition=STUFF(@definition,@at+LEN(N'SET NOCOUNT ON;'),0,N' IF TRY_CONVERT(int,SESSION_CONTEXT(N''SharedExpenseMaterialization''))=1 RETURN; ');
SET @definition=N'CREATE OR ALTER '+SUBSTRING(@definition,CHARINDEX(N'TRIGGER',UPPER(@definition)),LEN(@definition));
EXEC sys.sp_executesql @definition;
DECLARE @view nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID(N'dbo.OutletJournalIdentities'));
IF @view IS NULL THROW 51911,'Journal identity view is missing.',1;
SET @view=N'CREATE OR ALTER '+SUBSTRING(@view,CHARINDEX(N'VIEW',UPPER(@view)),LEN(@view));
DECLARE @branch nvarchar(max)=N' WHEN j.ReferenceType=N''SharedExpenseCorrection'' THEN (SELECT CONVERT(nvarchar(36),a.OperationId) FROM dbo.SharedExpenseApplications a WHERE a.Id=j.ReferenceId AND a.ClientTenantId=j.ClientTenantId AND a.OutletId=j.OutletId) ';
IF CHARINDEX(N'OUTER APPLY (SELECT CASE',@view)=0 THROW 51912,'Journal identity branches must be reviewed.',1;
SET @view=REPLACE(@view,N'OUTER APPLY (SELECT CASE',N'OUTER APPLY (SELECT CASE'+@branch);
EXEC sys.sp_executesql @view;", false);
    }
    /// <summary>
    /// Rollback is refused outright, so the new tables, their rows and the rewritten trigger and
    /// view stay in place.
    /// </summary>
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain shared expense correction history and acknowledgements.");
}
