/*
 * Keeps the expense report in step with accounting entries through a trigger on
 * FinancialOperations. After each insert or update, an operation gets a new OperatingExpenses row
 * if its counter account is of type Expense, it has a payment account, and no expense is linked to
 * it yet. Every linked expense then has IsDeleted and TaxAmount refreshed from its operation. A
 * 'Reversed' status marks the expense deleted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260808133000_UnifyExpensePurposeReporting")]
public sealed class UnifyExpensePurposeReporting : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The body runs through EXEC because CREATE TRIGGER must begin its own batch, so its
        // quotes are doubled. OutletId 7 is stored as ",7,". Both TEA_SNACKS and STAFF_WELFARE
        // become 'Staff Meal', and unknown codes become 'Other'. With no note, a category of
        // OFFICE_SUPPLIES yields the description "OFFICE SUPPLIES". Later updates change only
        // IsDeleted and TaxAmount, not the amount or the category.
        migrationBuilder.Sql(@"EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_FinancialOperations_ExpenseReportSync ON dbo.FinancialOperations AFTER INSERT,UPDATE AS BEGIN SET NOCOUNT ON;
 INSERT dbo.OperatingExpenses(ClientTenantId,OutletId,OutletIdsCsv,FinancialOperationId,ExpenseDate,Category,Description,VendorName,PaymentMethod,Amount,TaxAmount,ReferenceNumber,Notes,IsRecurring,IsDeleted,CreatedAt,UpdatedAt)
 SELECT i.ClientTenantId,i.OutletId,CONCAT('','',i.OutletId,'',''),i.Id,i.OccurredAt,
  CASE i.Category
   WHEN ''TEA_SNACKS'' THEN ''Staff Meal'' WHEN ''STAFF_WELFARE'' THEN ''Staff Meal''
   WHEN ''TRAVEL_CONVEYANCE'' THEN ''Transport'' WHEN ''FUEL'' THEN ''Transport''
   WHEN ''RENT'' THEN ''Rent'' WHEN ''UTILITIES'' THEN ''Utilities''
   WHEN ''INTERNET_PHONE'' THEN ''Internet'' WHEN ''REPAIR_MAINTENANCE'' THEN ''Maintenance''
   WHEN ''HOUSEKEEPING'' THEN ''Cleaning'' WHEN ''PACKAGING'' THEN ''Packaging''
   WHEN ''COURIER_DELIVERY'' THEN ''Delivery Commission'' WHEN ''MARKETING_ADVERTISING'' THEN ''Marketing''
   WHEN ''BANK_CHARGES'' THEN ''Bank Charges'' WHEN ''COMMISSION'' THEN ''Commission''
   WHEN ''MARKETPLACE_COMMISSION'' THEN ''Marketplace Commission'' WHEN ''WASTAGE'' THEN ''Wastage''
   ELSE ''Other'' END,
  COALESCE(NULLIF(i.Note,''''),REPLACE(i.Category,''_'','' '')),COALESCE(NULLIF(i.PartyName,''''),''Accounts entry''),
  CASE WHEN p.Code=''CASH'' THEN ''Cash'' ELSE ''Bank Transfer'' END,
  i.GrossAmount,COALESCE(i.GstAmount,0),i.ReferenceNumber,CONCAT(''Synced from Accounts operation #'',i.Id),0,
  CASE WHEN i.Status=''Reversed'' THEN 1 ELSE 0 END,i.CreatedAt,SYSUTCDATETIME()
 FROM inserted i
 JOIN dbo.FinancialAccounts c ON c.Id=i.CounterAccountId AND c.AccountType=''Expense''
 JOIN dbo.FinancialAccounts p ON p.Id=i.PaymentAccountId
 WHERE NOT EXISTS(SELECT 1 FROM dbo.OperatingExpenses e WHERE e.FinancialOperationId=i.Id);

 UPDATE e SET IsDeleted=CASE WHEN i.Status=''Reversed'' THEN 1 ELSE 0 END,
  TaxAmount=COALESCE(i.GstAmount,0),UpdatedAt=SYSUTCDATETIME()
 FROM dbo.OperatingExpenses e JOIN inserted i ON i.Id=e.FinancialOperationId
 WHERE e.FinancialOperationId IS NOT NULL;
END');");
    }

    /// <summary>
    /// Rollback leaves the trigger in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
