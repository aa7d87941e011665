/*
 * Links legacy operating expenses to new FinancialOperations rows. One T-SQL cursor walks each
 * undeleted, tenant-owned expense with no FinancialOperationId. For each, it resolves one outlet
 * and that outlet's active payment and OPERATING_EXPENSE accounts, then inserts a 'MoneyOut'
 * operation with status 'Migrated'. It then writes the new operation id and the outlet back onto
 * the expense. An expense whose outlet or either account cannot be found stays unlinked.
 */
using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;
/// <summary>
/// The migration id sorts after UnifyExpensePurposeReporting's, so EF Core applies this one later
/// and the trigger it disables already exists.
/// </summary>
[DbContext(typeof(PosDbContext)), Migration("20260808141000_BackfillReportExpenseOperationHistory")]
public sealed class BackfillReportExpenseOperationHistory : Migration
{
    /// <summary>
    /// The outlet is OutletId, or else the only non-empty entry of OutletIdsCsv: ",7," gives 7,
    /// while ",3,5," or an empty list gives NULL and the expense is skipped. Gross is Amount plus
    /// TaxAmount, so 100 and 18 give 118, and 18 is also stored as GstAmount. Unmatched categories
    /// become OPERATING_EXPENSE.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The sync trigger is off because, at insert time, no expense yet holds the new operation
        // id, so it could add a second expense row per operation. The variables are reset to NULL
        // before each fetch because a SELECT TOP(1) that matches nothing leaves them unchanged,
        // and the previous expense's accounts would then be reused.
        migrationBuilder.Sql(@"SET XACT_ABORT ON;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
DISABLE TRIGGER dbo.trg_FinancialOperations_ExpenseReportSync ON dbo.FinancialOperations;

DECLARE @ExpenseId int,@TenantId int,@OutletId int,@Category nvarchar(80),@Party nvarchar(160),
 @Gross decimal(18,2),@OccurredAt datetime2,@Reference nvarchar(120),@Note nvarchar(500),
 @Method nvarchar(40),@PaymentAccountId int,@CounterAccountId int,@OperationRowId bigint;
DECLARE legacy_expenses CURSOR LOCAL FAST_FORWARD FOR
 SELECT e.Id,e.ClientTenantId,
  COALESCE(e.OutletId,(SELECT CASE WHEN COUNT(*)=1 THEN MAX(TRY_CONVERT(int,value)) END FROM STRING_SPLIT(COALESCE(e.OutletIdsCsv,''),',') WHERE NULLIF(value,'') IS NOT NULL)),
  CASE e.Category WHEN 'Staff Meal' THEN 'TEA_SNACKS' WHEN 'Transport' THEN 'FUEL' WHEN 'Rent' THEN 'RENT'
   WHEN 'Utilities' THEN 'UTILITIES' WHEN 'Internet' THEN 'INTERNET_PHONE' WHEN 'Maintenance' THEN 'REPAIR_MAINTENANCE'
   WHEN 'Cleaning' THEN 'HOUSEKEEPING' WHEN 'Packaging' THEN 'PACKAGING' WHEN 'Delivery Commission' THEN 'COURIER_DELIVERY'
   WHEN 'Marketing' THEN 'MARKETING_ADVERTISING' WHEN 'Bank Charges' THEN 'BANK_CHARGES' WHEN 'Commission' THEN 'COMMISSION'
   WHEN 'Marketplace Commission' THEN 'MARKETPLACE_COMMISSION' WHEN 'Wastage' THEN 'WASTAGE' ELSE 'OPERATING_EXPENSE' END,
  COALESCE(NULLIF(e.VendorName,''),'Report expense'),e.Amount+e.TaxAmount,e.ExpenseDate,
  COALESCE(e.ReferenceNumber,''),COALESCE(NULLIF(e.Description,''),e.Notes),COALESCE(e.PaymentMethod,'Cash')
 FROM dbo.OperatingExpenses e
 WHERE e.ClientTenantId IS NOT NULL AND e.IsDeleted=0 AND e.FinancialOperationId IS NULL;
OPEN legacy_expenses;
FETCH NEXT FROM legacy_expenses INTO @ExpenseId,@TenantId,@OutletId,@Category,@Party,@Gross,@OccurredAt,@Reference,@Note,@Method;
WHILE @@FETCH_STATUS=0
BEGIN
 IF @OutletId IS NOT NULL
 BEGIN
  SELECT TOP(1) @PaymentAccountId=Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@TenantId AND OutletId=@OutletId AND Code=CASE WHEN @Method='Cash' THEN 'CASH' ELSE 'BANK' END AND IsActive=1;
  SELECT TOP(1) @CounterAccountId=Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@TenantId AND OutletId=@OutletId AND Code='OPERATING_EXPENSE' AND IsActive=1;
  IF @PaymentAccountId IS NOT NULL AND @CounterAccountId IS NOT NULL
  BEGIN
   INSERT dbo.FinancialOperations(ClientTenantId,OutletId,OperationId,OperationType,Category,StaffUserId,PartyName,GrossAmount,DeductionAmount,GstAmount,PaymentAccountId,CounterAccountId,OccurredAt,ReferenceNumber,Note,Status,CreatedAt,CreatedBy)
   VALUES(@TenantId,@OutletId,NEWID(),'MoneyOut',@Category,NULL,@Party,@Gross,0,(SELECT TaxAmount FROM dbo.OperatingExpenses WHERE Id=@ExpenseId),@PaymentAccountId,@CounterAccountId,@OccurredAt,@Reference,@Note,'Migrated',SYSUTCDATETIME(),'Expense history migration');
   SET @OperationRowId=SCOPE_IDENTITY();
   UPDATE dbo.OperatingExpenses SET OutletId=@OutletId,FinancialOperationId=@OperationRowId,UpdatedAt=SYSUTCDATETIME() WHERE Id=@ExpenseId;
  END;
 END;
 SET @PaymentAccountId=NULL;SET @CounterAccountId=NULL;SET @OutletId=NULL;
 FETCH NEXT FROM legacy_expenses INTO @ExpenseId,@TenantId,@OutletId,@Category,@Party,@Gross,@OccurredAt,@Reference,@Note,@Method;
END;
CLOSE legacy_expenses;DEALLOCATE legacy_expenses;
ENABLE TRIGGER dbo.trg_FinancialOperations_ExpenseReportSync ON dbo.FinancialOperations;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;");
    }

    /// <summary>
    /// Rollback changes nothing, so migrated operations and links remain.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
