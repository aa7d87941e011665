/*
 * Rewrites one subquery in the OutletJournalIdentities view. Journals of operations marked
 * Migrated by the expense history migration take the matching expense's SyncId as their identity,
 * while other operations keep their OperationId.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911190000_AlignMigratedExpenseJournalIdentity")]
public sealed class AlignMigratedExpenseJournalIdentity : Migration
{
    /// <summary>
    /// The current view text is read and the old subquery is replaced by exact match. If the view
    /// or that text is missing, error 51900 stops the migration with nothing changed. Everything
    /// before VIEW is replaced with CREATE OR ALTER so the edited definition can be executed.
    /// </summary>
    protected override void Up(MigrationBuilder m)
        => m.Sql(@"DECLARE @definition nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID(N'dbo.OutletJournalIdentities'));
DECLARE @original nvarchar(max)=N'(SELECT CONVERT(nvarchar(36),f.OperationId) FROM dbo.FinancialOperations f WHERE f.Id=j.ReferenceId AND f.ClientTenantId=j.ClientTenantId AND f.OutletId=j.OutletId)';
DECLARE @replacement nvarchar(max)=N'(SELECT CONVERT(nvarchar(36),CASE WHEN f.Status=N''Migrated'' AND f.CreatedBy=N''Expense history migration'' THEN e.SyncId ELSE f.OperationId END) FROM dbo.FinancialOperations f LEFT JOIN dbo.OperatingExpenses e ON e.FinancialOperationId=f.Id AND e.ClientTenantId=f.ClientTenantId AND e.OutletId=f.OutletId WHERE f.Id=j.ReferenceId AND f.ClientTenantId=j.ClientTenantId AND f.OutletId=j.OutletId)';
IF @definition IS NULL OR CHARINDEX(@original,@definition)=0 THROW 51900,'Financial journal identity definition differs. Review the migration before continuing.',1;
SET @definition=REPLACE(@definition,@original,@replacement);
DECLARE @viewAt int=CHARINDEX(N'VIEW',UPPER(@definition));
IF @viewAt=0 THROW 51901,'Financial journal identity view header is missing.',1;
SET @definition=N'CREATE OR ALTER '+SUBSTRING(@definition,@viewAt,LEN(@definition));
EXEC sys.sp_executesql @definition;", false);
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Preserve stable historical expense identities.");
}
