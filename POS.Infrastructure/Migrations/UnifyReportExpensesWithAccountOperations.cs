/*
 * Backfills accounts operations for older report expenses and then replaces the trigger that
 * projects accounts operations back into report expenses, all in one SQL batch run by Up. Only
 * non-deleted expenses that have a tenant, an outlet and no FinancialOperationId are walked. Each
 * new operation's identity is written back onto its expense, so the link runs from expense to
 * operation. The trigger is re-enabled before it is replaced. The replacement adds a report row
 * only when the counter account's AccountType is Expense and no expense already points at the
 * operation, and it keeps Amount, TaxAmount and IsDeleted in step on every insert or update.
 */
using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;
/// <summary>
/// Links older report-created expenses to new accounts operations marked 'Migrated', then changes
/// the sync trigger so report Amount excludes GST.
/// </summary>
[DbContext(typeof(PosDbContext)), Migration("20260808140000_UnifyReportExpensesWithAccountOperations")]
public sealed class UnifyReportExpensesWithAccountOperations : Migration
{
    /// <summary>
    /// The sync trigger is disabled while audit operations are inserted. Otherwise each insert
    /// would create a second report expense for a row that already has one.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each cursor row becomes one MoneyOut operation only when an active payment account (CASH
        // when the method is exactly 'Cash', otherwise BANK) and an active counter account both
        // exist for its tenant and outlet; otherwise the expense keeps a null
        // FinancialOperationId. Both account variables are reset to NULL on each pass because a
        // SELECT assignment leaves them unchanged when no row matches, which would reuse the
        // previous expense's accounts. For example, Amount 100 and TaxAmount 18 give GrossAmount
        // 118 and GstAmount 18, and the rewritten trigger maps that back to Amount 100 and
        // TaxAmount 18.
        migrationBuilder.Sql(@"SET XACT_ABORT ON;

-- Existing report-created expenses already have balanced journals. Add an
-- audit operation only; do not repost money or change account balances.
DISABLE TRIGGER dbo.trg_FinancialOperations_ExpenseReportSync ON dbo.FinancialOperations;
DECLARE @ExpenseId int,@TenantId int,@OutletId int,@Category nvarchar(80),@Party nvarchar(160),
        @Gross decimal(18,2),@OccurredAt datetime2,@Reference nvarchar(120),@Note nvarchar(500),
        @Method nvarchar(40),@PaymentAccountId int,@CounterAccountId int,@OperationRowId bigint;
DECLARE legacy_expenses CURSOR LOCAL FAST_FORWARD FOR
 SELECT e.Id,e.ClientTenantId,e.OutletId,
  CASE e.Category
   WHEN 'Staff Meal' THEN 'TEA_SNACKS' WHEN 'Transport' THEN 'FUEL'
   WHEN 'Rent' THEN 'RENT' WHEN 'Utilities' THEN 'UTILITIES'
   WHEN 'Internet' THEN 'INTERNET_PHONE' WHEN 'Maintenance' THEN 'REPAIR_MAINTENANCE'
   WHEN 'Cleaning' THEN 'HOUSEKEEPING' WHEN 'Packaging' THEN 'PACKAGING'
   WHEN 'Delivery Commission' THEN 'COURIER_DELIVERY' WHEN 'Marketing' THEN 'MARKETING_ADVERTISING'
   WHEN 'Bank Charges' THEN 'BANK_CHARGES' WHEN 'Commission' THEN 'COMMISSION'
   WHEN 'Marketplace Commission' THEN 'MARKETPLACE_COMMISSION' WHEN 'Wastage' THEN 'WASTAGE'
   ELSE 'OPERATING_EXPENSE' END,
  COALESCE(NULLIF(e.VendorName,''),'Report expense'),e.Amount+e.TaxAmount,e.ExpenseDate,
  COALESCE(e.ReferenceNumber,''),COALESCE(NULLIF(e.Description,''),e.Notes),COALESCE(e.PaymentMethod,'Cash')
 FROM dbo.OperatingExpenses e
 WHERE e.ClientTenantId IS NOT NULL AND e.OutletId IS NOT NULL AND e.IsDeleted=0 AND e.FinancialOperationId IS NULL;
OPEN legacy_expenses;
FETCH NEXT FROM legacy_expenses INTO @ExpenseId,@TenantId,@OutletId,@Category,@Party,@Gross,@OccurredAt,@Reference,@Note,@Method;
WHILE @@FETCH_STATUS=0
BEGIN
 SELECT TOP(1) @PaymentAccountId=Id FROM dbo.FinancialAccounts
 WHERE ClientTenantId=@TenantId AND OutletId=@OutletId AND Code=CASE WHEN @Method='Cash' THEN 'CASH' ELSE 'BANK' END AND IsActive=1;
 SELECT TOP(1) @CounterAccountId=Id FROM dbo.FinancialAccounts
 WHERE ClientTenantId=@TenantId AND OutletId=@OutletId AND Code=CASE WHEN @Category='OTHER_EXPENSE' THEN 'OTHER_EXPENSE' ELSE 'OPERATING_EXPENSE' END AND IsActive=1;
 IF @PaymentAccountId IS NOT NULL AND @CounterAccountId IS NOT NULL
 BEGIN
  INSERT dbo.FinancialOperations(ClientTenantId,OutletId,OperationId,OperationType,Category,StaffUserId,PartyName,
   GrossAmount,DeductionAmount,GstAmount,PaymentAccountId,CounterAccountId,OccurredAt,ReferenceNumber,Note,Status,CreatedAt,CreatedBy)
  VALUES(@TenantId,@OutletId,NEWID(),'MoneyOut',@Category,NULL,@Party,@Gross,0,(SELECT TaxAmount FROM dbo.OperatingExpenses WHERE Id=@ExpenseId),@PaymentAccountId,@CounterAccountId,
   @OccurredAt,@Reference,@Note,'Migrated',SYSUTCDATETIME(),'Expense history migration');
  SET @OperationRowId=SCOPE_IDENTITY();
  UPDATE dbo.OperatingExpenses SET FinancialOperationId=@OperationRowId,UpdatedAt=SYSUTCDATETIME() WHERE Id=@ExpenseId;
 END;
 SET @PaymentAccountId=NULL;SET @CounterAccountId=NULL;
 FETCH NEXT FROM legacy_expenses INTO @ExpenseId,@TenantId,@OutletId,@Category,@Party,@Gross,@OccurredAt,@Reference,@Note,@Method;
END;
CLOSE legacy_expenses;DEALLOCATE legacy_expenses;
ENABLE TRIGGER dbo.trg_FinancialOperations_ExpenseReportSync ON dbo.FinancialOperations;

-- GrossAmount is the full cash/bank movement. The report projection separates
-- eligible GST so P&L receives the pre-tax expense and input GST stays an asset.
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_FinancialOperations_ExpenseReportSync ON dbo.FinancialOperations AFTER INSERT,UPDATE AS BEGIN SET NOCOUNT ON;
 INSERT dbo.OperatingExpenses(ClientTenantId,OutletId,OutletIdsCsv,FinancialOperationId,ExpenseDate,Category,Description,VendorName,PaymentMethod,Amount,TaxAmount,ReferenceNumber,Notes,IsRecurring,IsDeleted,CreatedAt,UpdatedAt)
 SELECT i.ClientTenantId,i.OutletId,CONCAT('','',i.OutletId,'',''),i.Id,i.OccurredAt,
  CASE i.Category WHEN ''TEA_SNACKS'' THEN ''Staff Meal'' WHEN ''STAFF_WELFARE'' THEN ''Staff Meal'' WHEN ''TRAVEL_CONVEYANCE'' THEN ''Transport'' WHEN ''FUEL'' THEN ''Transport'' WHEN ''RENT'' THEN ''Rent'' WHEN ''UTILITIES'' THEN ''Utilities'' WHEN ''INTERNET_PHONE'' THEN ''Internet'' WHEN ''REPAIR_MAINTENANCE'' THEN ''Maintenance'' WHEN ''HOUSEKEEPING'' THEN ''Cleaning'' WHEN ''PACKAGING'' THEN ''Packaging'' WHEN ''COURIER_DELIVERY'' THEN ''Delivery Commission'' WHEN ''MARKETING_ADVERTISING'' THEN ''Marketing'' WHEN ''BANK_CHARGES'' THEN ''Bank Charges'' WHEN ''COMMISSION'' THEN ''Commission'' WHEN ''MARKETPLACE_COMMISSION'' THEN ''Marketplace Commission'' WHEN ''WASTAGE'' THEN ''Wastage'' ELSE ''Other'' END,
  COALESCE(NULLIF(i.Note,''''),REPLACE(i.Category,''_'','' '')),COALESCE(NULLIF(i.PartyName,''''),''Accounts entry''),
  CASE WHEN p.Code=''CASH'' THEN ''Cash'' ELSE ''Bank Transfer'' END,
  i.GrossAmount-COALESCE(i.GstAmount,0),COALESCE(i.GstAmount,0),i.ReferenceNumber,CONCAT(''Synced from Accounts operation #'',i.Id),0,
  CASE WHEN i.Status=''Reversed'' THEN 1 ELSE 0 END,i.CreatedAt,SYSUTCDATETIME()
 FROM inserted i JOIN dbo.FinancialAccounts c ON c.Id=i.CounterAccountId AND c.AccountType=''Expense'' JOIN dbo.FinancialAccounts p ON p.Id=i.PaymentAccountId
 WHERE NOT EXISTS(SELECT 1 FROM dbo.OperatingExpenses e WHERE e.FinancialOperationId=i.Id);
 UPDATE e SET IsDeleted=CASE WHEN i.Status=''Reversed'' THEN 1 ELSE 0 END,
  Amount=i.GrossAmount-COALESCE(i.GstAmount,0),TaxAmount=COALESCE(i.GstAmount,0),UpdatedAt=SYSUTCDATETIME()
 FROM dbo.OperatingExpenses e JOIN inserted i ON i.Id=e.FinancialOperationId WHERE e.FinancialOperationId IS NOT NULL;
END');");
    }

    /// <summary>
    /// Leaves the audit operations, links and revised trigger in place on rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
