/*
 * Keeps dbo.OperatingExpenses and dbo.FinancialOperations in step through the nullable
 * FinancialOperationId link. Inserting an unlinked expense posts Amount+TaxAmount through
 * dbo.usp_Finance_PostExpense (100 and 18 post 118). Updating one posts the old values under a
 * 'REV' prefix plus UpdatedAt with flag 1, then the new values under 'NEW' with flag 0. An
 * operation whose counter account has type Expense is copied into the report table, with outlet 5
 * stored as ',5,'. Later updates to that operation rewrite only the copy's IsDeleted, TaxAmount
 * and UpdatedAt. Copies carry a link, and both expense triggers skip linked rows, so copies are
 * not posted back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;
/// <summary>
/// Creates the link between report expenses and accounts operations, three triggers, and a one-off
/// copy of existing expense operations into the report table.
/// </summary>
[DbContext(typeof(PosDbContext)), Migration("20260808130000_SynchronizeAccountExpensesWithReports")]
public sealed class SynchronizeAccountExpensesWithReports : Migration
{
    /// <summary>
    /// Order matters: the column must exist before the triggers that read it are created, and the
    /// sync trigger exists before the backfill runs.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Guarded so a rerun against a database that already has the column does not fail.
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.OperatingExpenses','FinancialOperationId') IS NULL
 ALTER TABLE dbo.OperatingExpenses ADD FinancialOperationId bigint NULL;");
        // The filtered unique index lets any number of unlinked rows keep NULL while allowing each
        // accounts operation at most one report expense. The NOT EXISTS checks in the sync trigger
        // and the backfill rely on this one-to-one link.
        migrationBuilder.Sql(@"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.OperatingExpenses') AND name='UX_OperatingExpenses_FinancialOperationId')
 CREATE UNIQUE INDEX UX_OperatingExpenses_FinancialOperationId ON dbo.OperatingExpenses(FinancialOperationId) WHERE FinancialOperationId IS NOT NULL;

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_OperatingExpense ON dbo.OperatingExpenses AFTER INSERT AS BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Csv nvarchar(400),@Amount decimal(18,2),@Method nvarchar(40),@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,OutletIdsCsv,Amount+TaxAmount,PaymentMethod,ExpenseDate FROM inserted WHERE ClientTenantId IS NOT NULL AND IsDeleted=0 AND FinancialOperationId IS NULL;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At;
 WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_Finance_PostExpense @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At,''EXPENSE'',0;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At;END CLOSE c;DEALLOCATE c;END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_OperatingExpenseUpdate ON dbo.OperatingExpenses AFTER UPDATE AS BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Csv nvarchar(400),@Amount decimal(18,2),@Method nvarchar(40),@At datetime2,@Updated datetime2,@Prefix nvarchar(40);
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT d.Id,d.ClientTenantId,d.OutletId,d.OutletIdsCsv,d.Amount+d.TaxAmount,d.PaymentMethod,i.UpdatedAt FROM deleted d JOIN inserted i ON i.Id=d.Id WHERE d.ClientTenantId IS NOT NULL AND d.IsDeleted=0 AND d.FinancialOperationId IS NULL;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@Updated;WHILE @@FETCH_STATUS=0 BEGIN SET @Prefix=CONCAT(''REV'',FORMAT(@Updated,''yyyyMMddHHmmssfff''));EXEC dbo.usp_Finance_PostExpense @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@Updated,@Prefix,1;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@Updated;END CLOSE c;DEALLOCATE c;
 DECLARE n CURSOR LOCAL FAST_FORWARD FOR SELECT i.Id,i.ClientTenantId,i.OutletId,i.OutletIdsCsv,i.Amount+i.TaxAmount,i.PaymentMethod,i.ExpenseDate,i.UpdatedAt FROM inserted i WHERE i.ClientTenantId IS NOT NULL AND i.IsDeleted=0 AND i.FinancialOperationId IS NULL;
 OPEN n;FETCH NEXT FROM n INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At,@Updated;WHILE @@FETCH_STATUS=0 BEGIN SET @Prefix=CONCAT(''NEW'',FORMAT(@Updated,''yyyyMMddHHmmssfff''));EXEC dbo.usp_Finance_PostExpense @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At,@Prefix,0;FETCH NEXT FROM n INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At,@Updated;END CLOSE n;DEALLOCATE n;END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_FinancialOperations_ExpenseReportSync ON dbo.FinancialOperations AFTER INSERT,UPDATE AS BEGIN SET NOCOUNT ON;
 INSERT dbo.OperatingExpenses(ClientTenantId,OutletId,OutletIdsCsv,FinancialOperationId,ExpenseDate,Category,Description,VendorName,PaymentMethod,Amount,TaxAmount,ReferenceNumber,Notes,IsRecurring,IsDeleted,CreatedAt,UpdatedAt)
 SELECT i.ClientTenantId,i.OutletId,CONCAT('','',i.OutletId,'',''),i.Id,i.OccurredAt,
  CASE i.Category WHEN ''TEA_SNACKS'' THEN ''Staff Meal'' WHEN ''STAFF_WELFARE'' THEN ''Staff Meal'' WHEN ''TRAVEL_CONVEYANCE'' THEN ''Transport'' WHEN ''FUEL'' THEN ''Transport'' WHEN ''PACKAGING'' THEN ''Packaging'' WHEN ''MARKETING_ADVERTISING'' THEN ''Marketing'' WHEN ''BANK_CHARGES'' THEN ''Bank Charges'' WHEN ''RENT'' THEN ''Rent'' WHEN ''UTILITIES'' THEN ''Utilities'' WHEN ''INTERNET_PHONE'' THEN ''Internet'' WHEN ''REPAIR_MAINTENANCE'' THEN ''Maintenance'' WHEN ''HOUSEKEEPING'' THEN ''Cleaning'' WHEN ''SALARY'' THEN ''Salary'' ELSE ''Other'' END,
  COALESCE(NULLIF(i.Note,''''),REPLACE(i.Category,''_'','' '')),COALESCE(NULLIF(i.PartyName,''''),''Accounts entry''),CASE WHEN p.Code=''CASH'' THEN ''Cash'' ELSE ''Bank Transfer'' END,i.GrossAmount,COALESCE(i.GstAmount,0),i.ReferenceNumber,CONCAT(''Synced from Accounts operation #'',i.Id),0,CASE WHEN i.Status=''Reversed'' THEN 1 ELSE 0 END,i.CreatedAt,SYSUTCDATETIME()
 FROM inserted i JOIN dbo.FinancialAccounts c ON c.Id=i.CounterAccountId AND c.AccountType=''Expense'' JOIN dbo.FinancialAccounts p ON p.Id=i.PaymentAccountId
 WHERE NOT EXISTS(SELECT 1 FROM dbo.OperatingExpenses e WHERE e.FinancialOperationId=i.Id);
 UPDATE e SET IsDeleted=CASE WHEN i.Status=''Reversed'' THEN 1 ELSE 0 END,TaxAmount=COALESCE(i.GstAmount,0),UpdatedAt=SYSUTCDATETIME()
 FROM dbo.OperatingExpenses e JOIN inserted i ON i.Id=e.FinancialOperationId WHERE e.FinancialOperationId IS NOT NULL;END');

INSERT dbo.OperatingExpenses(ClientTenantId,OutletId,OutletIdsCsv,FinancialOperationId,ExpenseDate,Category,Description,VendorName,PaymentMethod,Amount,TaxAmount,ReferenceNumber,Notes,IsRecurring,IsDeleted,CreatedAt,UpdatedAt)
SELECT f.ClientTenantId,f.OutletId,CONCAT(',',f.OutletId,','),f.Id,f.OccurredAt,
 CASE f.Category WHEN 'TEA_SNACKS' THEN 'Staff Meal' WHEN 'STAFF_WELFARE' THEN 'Staff Meal' WHEN 'TRAVEL_CONVEYANCE' THEN 'Transport' WHEN 'FUEL' THEN 'Transport' WHEN 'PACKAGING' THEN 'Packaging' WHEN 'MARKETING_ADVERTISING' THEN 'Marketing' WHEN 'BANK_CHARGES' THEN 'Bank Charges' WHEN 'RENT' THEN 'Rent' WHEN 'UTILITIES' THEN 'Utilities' WHEN 'INTERNET_PHONE' THEN 'Internet' WHEN 'REPAIR_MAINTENANCE' THEN 'Maintenance' WHEN 'HOUSEKEEPING' THEN 'Cleaning' WHEN 'SALARY' THEN 'Salary' ELSE 'Other' END,
 COALESCE(NULLIF(f.Note,''),REPLACE(f.Category,'_',' ')),COALESCE(NULLIF(f.PartyName,''),'Accounts entry'),CASE WHEN p.Code='CASH' THEN 'Cash' ELSE 'Bank Transfer' END,f.GrossAmount,COALESCE(f.GstAmount,0),f.ReferenceNumber,CONCAT('Synced from Accounts operation #',f.Id),0,CASE WHEN f.Status='Reversed' THEN 1 ELSE 0 END,f.CreatedAt,SYSUTCDATETIME()
FROM dbo.FinancialOperations f JOIN dbo.FinancialAccounts c ON c.Id=f.CounterAccountId AND c.AccountType='Expense' JOIN dbo.FinancialAccounts p ON p.Id=f.PaymentAccountId
WHERE NOT EXISTS(SELECT 1 FROM dbo.OperatingExpenses e WHERE e.FinancialOperationId=f.Id);");
    }
    /// <summary>
    /// Drops the three triggers. Rows created by the sync are deleted because they
    /// reference the column being dropped, so report expenses copied from accounts are lost on
    /// rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The triggers are dropped first because they read FinancialOperationId, so keeping them
        // after the column is gone would make later inserts and updates fail. The index is dropped
        // before the column because SQL Server refuses to drop a column that an index still uses.
        // After this runs, neither expense trigger exists, so report expenses no longer reach
        // dbo.usp_Finance_PostExpense. Rows without a link are kept.
        migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS dbo.trg_FinancialOperations_ExpenseReportSync;
DROP TRIGGER IF EXISTS dbo.trg_Finance_OperatingExpense;
DROP TRIGGER IF EXISTS dbo.trg_Finance_OperatingExpenseUpdate;
DELETE FROM dbo.OperatingExpenses WHERE FinancialOperationId IS NOT NULL;
DROP INDEX IF EXISTS UX_OperatingExpenses_FinancialOperationId ON dbo.OperatingExpenses;
ALTER TABLE dbo.OperatingExpenses DROP COLUMN FinancialOperationId;");
    }
}
