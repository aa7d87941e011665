/*
 * Removes migration-restore journals for expenses that already have their own balanced journal,
 * then posts a repair journal for each live expense that has no posted journal at all. Before
 * committing it checks that every repair journal balances. The MIGRATION_RESTORE journals it
 * targets are the ones RestoreMigratedExpenseJournals inserts. The whole script runs as one
 * serializable transaction with the IsSuperAdmin session key set, and any error rolls it back,
 * clears the key and rethrows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260808143000_ReconcileExpenseLedgerPostings")]
public sealed class ReconcileExpenseLedgerPostings : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(Sql);

    /// <summary>
    /// Down does nothing, so deleted restore journals stay deleted and posted repair journals
    /// remain after a rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }

    /// <summary>
    /// A source journal counts as balanced only if it has at least two lines whose debits minus
    /// credits come within 0.005 in absolute value. Debits of 1180.00 against credits of 1180.00
    /// qualify; credits of 1179.99 do not. Lines are deleted before their journal headers so no
    /// line is left pointing at a removed journal. The gap search joins journal lines, so a journal
    /// header with no lines does not count as posted and its expense is picked up for repair.
    /// UPDLOCK,HOLDLOCK keeps the selected expenses locked until commit. Each repair posts Amount
    /// plus TaxAmount, uses Cash when PaymentMethod is NULL, and passes the key EXPENSE_REPAIR. The
    /// final check inspects journals whose key begins with EXPENSE_REPAIR- and throws 51430, which
    /// undoes everything.
    /// </summary>
    private const string Sql = """
SET XACT_ABORT ON;
SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
BEGIN TRY
 BEGIN TRAN;

 -- 20260808142000 restored an accounting operation for migrated report expenses.
 -- Those expenses normally already own an OperatingExpense journal. Retaining both
 -- journals doubles the expense debit and cash/bank credit. Remove only the restore
 -- copy when the source expense journal is demonstrably present and balanced.
 DECLARE @DuplicateRestores TABLE(JournalId bigint PRIMARY KEY);
 INSERT @DuplicateRestores(JournalId)
 SELECT DISTINCT restoreJournal.Id
 FROM dbo.OperatingExpenses e
 JOIN dbo.FinancialOperations f ON f.Id=e.FinancialOperationId AND f.Status='Migrated'
 JOIN dbo.FinancialJournals restoreJournal ON restoreJournal.ClientTenantId=f.ClientTenantId
  AND restoreJournal.ReferenceType='FinancialOperation'
  AND restoreJournal.ReferenceId=CONVERT(int,f.Id)
  AND restoreJournal.PostingKey='MIGRATION_RESTORE'
 WHERE EXISTS(
  SELECT 1
  FROM dbo.FinancialJournals sourceJournal
  JOIN dbo.FinancialJournalLines sourceLine ON sourceLine.FinancialJournalId=sourceJournal.Id
  WHERE sourceJournal.ClientTenantId=e.ClientTenantId
   AND sourceJournal.ReferenceType='OperatingExpense'
   AND sourceJournal.ReferenceId=e.Id
  GROUP BY sourceJournal.Id
  HAVING COUNT(*)>=2 AND ABS(SUM(sourceLine.DebitAmount-sourceLine.CreditAmount))<=.005
 );
 DELETE l FROM dbo.FinancialJournalLines l JOIN @DuplicateRestores d ON d.JournalId=l.FinancialJournalId;
 DELETE j FROM dbo.FinancialJournals j JOIN @DuplicateRestores d ON d.JournalId=j.Id;

 -- Repair genuine gaps. This procedure is posting-key idempotent and produces the
 -- debit to the expense account plus the matching cash/bank credit. Expenses backed
 -- by a structured-operation journal are deliberately excluded.
 DECLARE @ExpenseId int,@TenantId int,@OutletId int,@OutletCsv nvarchar(400),
  @Amount decimal(18,2),@Method nvarchar(40),@OccurredAt datetime2;
 DECLARE missing_expenses CURSOR LOCAL FAST_FORWARD FOR
 SELECT e.Id,e.ClientTenantId,e.OutletId,e.OutletIdsCsv,e.Amount+e.TaxAmount,
  COALESCE(e.PaymentMethod,'Cash'),e.ExpenseDate
 FROM dbo.OperatingExpenses e WITH(UPDLOCK,HOLDLOCK)
 WHERE e.ClientTenantId IS NOT NULL AND e.IsDeleted=0
  AND NOT EXISTS(
   SELECT 1 FROM dbo.FinancialJournals j
   JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id
   WHERE j.ClientTenantId=e.ClientTenantId
    AND ((j.ReferenceType='OperatingExpense' AND j.ReferenceId=e.Id)
      OR (e.FinancialOperationId IS NOT NULL AND j.ReferenceType='FinancialOperation'
       AND j.ReferenceId=CONVERT(int,e.FinancialOperationId) AND j.PostingKey IN('POST','MIGRATION_RESTORE')))
  );
 OPEN missing_expenses;
 FETCH NEXT FROM missing_expenses INTO @ExpenseId,@TenantId,@OutletId,@OutletCsv,@Amount,@Method,@OccurredAt;
 WHILE @@FETCH_STATUS=0
 BEGIN
  EXEC dbo.usp_Finance_PostExpense @ExpenseId,@TenantId,@OutletId,@OutletCsv,@Amount,@Method,@OccurredAt,'EXPENSE_REPAIR',0;
  FETCH NEXT FROM missing_expenses INTO @ExpenseId,@TenantId,@OutletId,@OutletCsv,@Amount,@Method,@OccurredAt;
 END;
 CLOSE missing_expenses; DEALLOCATE missing_expenses;

 -- Refuse to finish with a partially posted repair journal.
 IF EXISTS(
  SELECT 1 FROM dbo.FinancialJournals j
  JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id
  WHERE j.PostingKey LIKE 'EXPENSE_REPAIR-%'
  GROUP BY j.Id HAVING COUNT(*)<2 OR ABS(SUM(l.DebitAmount-l.CreditAmount))>.005
 ) THROW 51430,'Expense ledger reconciliation produced an invalid journal.',1;

 COMMIT;
 EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
END TRY
BEGIN CATCH
 IF CURSOR_STATUS('local','missing_expenses')>=0 CLOSE missing_expenses;
 IF CURSOR_STATUS('local','missing_expenses')>-3 DEALLOCATE missing_expenses;
 IF @@TRANCOUNT>0 ROLLBACK;
 EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
 THROW;
END CATCH;
""";
}
