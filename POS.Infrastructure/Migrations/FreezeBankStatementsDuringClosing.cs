/*
 * Adds a trigger that freezes bank statement lines by the same rule as journals. Any insert,
 * update or delete whose statement date falls in a Closed period, or in a Closing period outside
 * outlet financial replay, fails with 51430.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911140000_FreezeBankStatementsDuringClosing")]
public sealed class FreezeBankStatementsDuringClosing : Migration
{
    /// <summary>
    /// Old and new rows are both checked, so moving a line's date out of a frozen period also
    /// fails. StatementDate is compared to the period bounds directly, with no date conversion.
    /// </summary>
    protected override void Up(MigrationBuilder m)
        => m.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Finance_PeriodStatementGuard ON dbo.BankStatementLines AFTER INSERT,UPDATE,DELETE AS
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT 1 FROM (SELECT ClientTenantId,StatementDate FROM inserted UNION SELECT ClientTenantId,StatementDate FROM deleted) b
 JOIN dbo.AccountingPeriods p WITH(HOLDLOCK) ON p.ClientTenantId=b.ClientTenantId AND b.StatementDate BETWEEN p.StartDate AND p.EndDate
 WHERE p.Status=N'Closed' OR (p.Status=N'Closing' AND ISNULL(TRY_CONVERT(int,SESSION_CONTEXT(N'OutletFinancialReplay')),0)<>1))
 THROW 51430,'The statement period is frozen or closed. Cancel closing through Cloud before changing statement matches.',1;
END;", false);
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Keep accounting statement freeze protection.");
}
