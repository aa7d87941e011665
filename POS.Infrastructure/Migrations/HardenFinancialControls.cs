/*
 * Seeds the threshold override permission and its OWNER grant, each behind an existence check, so
 * a rerun inserts nothing twice. It then installs two finance procedures through EXEC strings,
 * because CREATE OR ALTER PROCEDURE must start its own batch. The allocation procedure serialises
 * callers per tenant and invoice with a transaction-owned application lock, and it treats a
 * repeated OperationId as already done. It records each accepted amount as an allocation plus a
 * balanced journal that debits the payment account and credits the outlet's RECEIVABLE account.
 * The recurring procedure claims due rules one per transaction, posts an expense journal for each
 * and advances its next run date.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Adds the threshold override permission and grants it to OWNER. It also defines the
/// receivable-allocation procedure and the recurring-expense posting procedure.
/// </summary>
[DbContext(typeof(PosDbContext)), Migration("20260807150000_HardenFinancialControls")]
public sealed class HardenFinancialControls : Migration
{
    /// <summary>
    /// Allocation accepts only an amount above zero and no larger than GrandTotal minus Payments
    /// minus earlier allocations. With a total of 1000, payments of 600 and 300 already allocated,
    /// 100 passes and 150 throws 51323. A lock not granted within 10000 ms throws 51320. In the
    /// recurring loop, READPAST lets concurrent runs skip rules that another run holds. A rule
    /// still due after its date advances is picked again, so each missed period gets its own
    /// journal. A rule with a missing, inactive or other-outlet account, or whose posting fails,
    /// has AutoPost switched off, and the loop moves on.
    /// </summary>
    protected override void Up(MigrationBuilder m)
    { m.Sql("""
SET XACT_ABORT ON;
IF NOT EXISTS(SELECT 1 FROM dbo.Permissions WHERE Code='accounts.threshold.override') INSERT dbo.Permissions(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES('accounts.threshold.override','Override financial approval threshold','Finance','Approve transactions above configured financial limits.',661,1);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed) SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p WHERE r.Code='OWNER' AND p.Code='accounts.threshold.override' AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions x WHERE x.RoleId=r.Id AND x.PermissionId=p.Id);
EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_AllocateReceivable
 @ClientTenantId int,@OutletId int,@InvoiceId int,@PaymentAccountId int,@Amount decimal(18,2),@AllocatedAt datetime2,@ReferenceNumber nvarchar(120),@Note nvarchar(500),@OperationId uniqueidentifier,@CreatedBy nvarchar(150)
AS BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
 BEGIN TRY BEGIN TRAN;
  DECLARE @lock int,@resource nvarchar(255)=CONCAT(''FIN-AR-'',@ClientTenantId,''-'',@InvoiceId);EXEC @lock=sys.sp_getapplock @Resource=@resource,@LockMode=''Exclusive'',@LockOwner=''Transaction'',@LockTimeout=10000;
  IF @lock<0 THROW 51320,''The invoice is busy. Please retry.'',1;
  IF EXISTS(SELECT 1 FROM dbo.ReceivableAllocations WHERE ClientTenantId=@ClientTenantId AND OperationId=@OperationId) BEGIN COMMIT;RETURN;END;
  DECLARE @GrandTotal decimal(18,2),@Paid decimal(18,2),@Allocated decimal(18,2),@Receivable int,@JournalId bigint;
  SELECT @GrandTotal=GrandTotal FROM dbo.Invoices WITH(UPDLOCK,HOLDLOCK) WHERE Id=@InvoiceId AND ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND IsSalesReturn=0;
  IF @GrandTotal IS NULL THROW 51321,''Invoice was not found for this outlet.'',1;
  IF NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts WHERE Id=@PaymentAccountId AND ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND AccountType=''Asset'' AND IsActive=1) THROW 51322,''Select an active cash or bank account owned by this outlet.'',1;
  SELECT @Paid=COALESCE(SUM(Amount),0) FROM dbo.Payments WHERE InvoiceId=@InvoiceId;
  SELECT @Allocated=COALESCE(SUM(Amount),0) FROM dbo.ReceivableAllocations WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND InvoiceId=@InvoiceId;
  IF @Amount<=0 OR @Amount>@GrandTotal-@Paid-@Allocated THROW 51323,''Allocation exceeds the invoice outstanding balance.'',1;
  SELECT @Receivable=Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''RECEIVABLE'' AND IsActive=1;
  IF @Receivable IS NULL THROW 51324,''Customer receivable account is not configured for this outlet.'',1;
  INSERT dbo.ReceivableAllocations(ClientTenantId,OutletId,InvoiceId,Amount,AllocatedAt,ReferenceNumber,Note,OperationId,CreatedBy) VALUES(@ClientTenantId,@OutletId,@InvoiceId,@Amount,@AllocatedAt,@ReferenceNumber,@Note,@OperationId,@CreatedBy);
  INSERT dbo.FinancialJournals(ClientTenantId,OutletId,TransactionGroupId,ReferenceType,ReferenceId,PostingKey,Description,OccurredAt,CreatedAt,CreatedBy) VALUES(@ClientTenantId,@OutletId,@OperationId,''ReceivableAllocation'',@InvoiceId,CONVERT(nvarchar(40),@OperationId),CONCAT(''Invoice receivable allocation '',@InvoiceId),@AllocatedAt,SYSUTCDATETIME(),@CreatedBy);SET @JournalId=SCOPE_IDENTITY();
  INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@JournalId,@PaymentAccountId,@Amount,0,''Collection received''),(@JournalId,@Receivable,0,@Amount,''Invoice receivable settled'');
  COMMIT;
 END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH END');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_PostDueRecurring
AS BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
 DECLARE @Id int;
 WHILE 1=1 BEGIN
  SET @Id=NULL;
  BEGIN TRY BEGIN TRAN;
   SELECT TOP(1) @Id=Id FROM dbo.RecurringFinancialRules WITH(UPDLOCK,READPAST,ROWLOCK) WHERE IsActive=1 AND AutoPost=1 AND NextRunDate<=CONVERT(date,SYSUTCDATETIME()) AND (EndDate IS NULL OR EndDate>=NextRunDate) ORDER BY NextRunDate,Id;
   IF @Id IS NULL BEGIN COMMIT;BREAK;END;
   DECLARE @Tenant int,@Outlet int,@Payment int,@Expense int,@Amount decimal(18,2),@Name nvarchar(160),@Due date,@Frequency nvarchar(20),@Group uniqueidentifier=NEWID(),@Journal bigint;
   SELECT @Tenant=ClientTenantId,@Outlet=OutletId,@Payment=PaymentAccountId,@Expense=ExpenseAccountId,@Amount=Amount,@Name=Name,@Due=NextRunDate,@Frequency=Frequency FROM dbo.RecurringFinancialRules WHERE Id=@Id;
   IF EXISTS(SELECT 1 FROM dbo.FinancialAccounts WHERE Id=@Payment AND ClientTenantId=@Tenant AND OutletId=@Outlet AND IsActive=1) AND EXISTS(SELECT 1 FROM dbo.FinancialAccounts WHERE Id=@Expense AND ClientTenantId=@Tenant AND OutletId=@Outlet AND IsActive=1)
   BEGIN
    INSERT dbo.FinancialJournals(ClientTenantId,OutletId,TransactionGroupId,ReferenceType,ReferenceId,PostingKey,Description,OccurredAt,CreatedAt,CreatedBy) VALUES(@Tenant,@Outlet,@Group,''RecurringExpense'',@Id,CONVERT(nvarchar(10),@Due,112),CONCAT(''Recurring expense: '',@Name),CONVERT(datetime2,@Due),SYSUTCDATETIME(),''Recurring finance worker'');SET @Journal=SCOPE_IDENTITY();
    INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@Journal,@Expense,@Amount,0,@Name),(@Journal,@Payment,0,@Amount,@Name);
    UPDATE dbo.RecurringFinancialRules SET LastPostedAt=SYSUTCDATETIME(),NextRunDate=CASE @Frequency WHEN ''Weekly'' THEN DATEADD(day,7,@Due) WHEN ''Monthly'' THEN DATEADD(month,1,@Due) WHEN ''Quarterly'' THEN DATEADD(month,3,@Due) ELSE DATEADD(year,1,@Due) END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;
   END ELSE UPDATE dbo.RecurringFinancialRules SET AutoPost=0,UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;
   COMMIT;
  END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;IF @Id IS NULL THROW;UPDATE dbo.RecurringFinancialRules SET AutoPost=0,UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;END CATCH
 END
END');
""",false); }
    /// <summary>
    /// Down drops only the two procedures. The override permission and its OWNER grants stay in
    /// place.
    /// </summary>
    protected override void Down(MigrationBuilder m)=>m.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Finance_AllocateReceivable; DROP PROCEDURE IF EXISTS dbo.usp_Finance_PostDueRecurring;",false);
}
