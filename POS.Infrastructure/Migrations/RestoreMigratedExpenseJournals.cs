/*
 * Inserts a two-line MIGRATION_RESTORE journal for each Migrated financial operation that an
 * operating expense links to and that has no such journal yet. The journal debits the operation's
 * counter account and credits its payment account for NetAmount. It runs in one transaction with
 * the IsSuperAdmin session key set. A journal that fails its balance check, or any other error,
 * rolls back all restores, clears the key and rethrows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260808142000_RestoreMigratedExpenseJournals")]
public sealed class RestoreMigratedExpenseJournals : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(Sql);

    /// <summary>
    /// Down does nothing, so the restored journals remain after a rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }

    /// <summary>
    /// When the expense description is NULL or empty, the journal description falls back to the
    /// category with underscores turned into spaces, so category office_supplies gives "Migrated
    /// expense · office supplies". The NOT EXISTS on the posting key keeps a rerun from restoring
    /// an operation that already has its journal. SCOPE_IDENTITY takes the new journal's id from
    /// this scope only, so inserts made by triggers do not change it. ReferenceId is the bigint
    /// operation id converted to int, so an id beyond the int range raises an error and rolls
    /// everything back.
    /// </summary>
    private const string Sql = """
SET XACT_ABORT ON;
SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
BEGIN TRY
 BEGIN TRAN;
 DECLARE @Id bigint,@TenantId int,@OutletId int,@OperationId uniqueidentifier,@PaymentAccountId int,
  @CounterAccountId int,@Amount decimal(18,2),@OccurredAt datetime2,@Description nvarchar(300),@JournalId bigint;
 DECLARE migrated CURSOR LOCAL FAST_FORWARD FOR
  SELECT f.Id,f.ClientTenantId,f.OutletId,f.OperationId,f.PaymentAccountId,f.CounterAccountId,
   f.NetAmount,f.OccurredAt,CONCAT('Migrated expense · ',COALESCE(NULLIF(e.Description,''),REPLACE(f.Category,'_',' ')))
  FROM dbo.FinancialOperations f WITH(UPDLOCK,HOLDLOCK)
  JOIN dbo.OperatingExpenses e ON e.FinancialOperationId=f.Id
  WHERE f.Status='Migrated'
   AND NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals j WHERE j.ClientTenantId=f.ClientTenantId
    AND j.ReferenceType='FinancialOperation' AND j.ReferenceId=CONVERT(int,f.Id) AND j.PostingKey='MIGRATION_RESTORE');
 OPEN migrated;
 FETCH NEXT FROM migrated INTO @Id,@TenantId,@OutletId,@OperationId,@PaymentAccountId,@CounterAccountId,@Amount,@OccurredAt,@Description;
 WHILE @@FETCH_STATUS=0
 BEGIN
  INSERT dbo.FinancialJournals(ClientTenantId,OutletId,TransactionGroupId,ReferenceType,ReferenceId,PostingKey,Description,OccurredAt,CreatedAt,CreatedBy)
  VALUES(@TenantId,@OutletId,@OperationId,'FinancialOperation',CONVERT(int,@Id),'MIGRATION_RESTORE',@Description,@OccurredAt,SYSUTCDATETIME(),'Expense history migration');
  SET @JournalId=SCOPE_IDENTITY();
  INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo)
  VALUES(@JournalId,@CounterAccountId,@Amount,0,@Description),(@JournalId,@PaymentAccountId,0,@Amount,@Description);
  IF ABS((SELECT SUM(DebitAmount-CreditAmount) FROM dbo.FinancialJournalLines WHERE FinancialJournalId=@JournalId))>.005
   THROW 51420,'Migrated expense journal did not balance.',1;
  FETCH NEXT FROM migrated INTO @Id,@TenantId,@OutletId,@OperationId,@PaymentAccountId,@CounterAccountId,@Amount,@OccurredAt,@Description;
 END;
 CLOSE migrated;DEALLOCATE migrated;
 COMMIT;
 EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
END TRY
BEGIN CATCH
 IF CURSOR_STATUS('local','migrated')>=0 CLOSE migrated;
 IF CURSOR_STATUS('local','migrated')>-3 DEALLOCATE migrated;
 IF @@TRANCOUNT>0 ROLLBACK;
 EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
 THROW;
END CATCH;
""";
}
