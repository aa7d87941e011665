/*
 * Reads the journal lines posted for one operating expense, together with its adjustment journals,
 * as rows of posting key, account code, debit, credit and time.
 */
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure;

public static class OutletLegacyExpenseFacts
{
    /// <summary>
    /// The rows are filtered by tenant, outlet and expense id, and the query has no ORDER BY.
    /// </summary>
    public static Task<List<OutletFinancialPosting>> ReadAsync(PosDbContext db, int tenant, int outlet, int expense, CancellationToken ct)
        => db.Database.SqlQuery<OutletFinancialPosting>($@"SELECT j.PostingKey,a.Code AccountCode,l.DebitAmount Debit,l.CreditAmount Credit,j.OccurredAt
FROM dbo.FinancialJournals j JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id JOIN dbo.FinancialAccounts a ON a.Id=l.FinancialAccountId
WHERE j.ClientTenantId={tenant} AND j.OutletId={outlet} AND j.ReferenceId={expense} AND j.ReferenceType IN(N'OperatingExpense',N'OperatingExpenseAdjustment')").ToListAsync(ct);
}
