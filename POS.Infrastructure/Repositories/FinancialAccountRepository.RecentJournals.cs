/*
 * Returns a tenant's most recent financial journals, newest first, as one untracked EF Core query.
 * It filters by tenant, optional outlet and an inclusive date range, caps the row count, and
 * projects per-journal totals. Journals keyed MIGRATION_RESTORE are dropped, as are
 * operating-expense reversal journals whose expense's operation has such a journal.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public partial class FinancialAccountRepository : IFinancialAccountRepository
{
    public Task<List<FinancialJournalDto>> GetRecentAsync(int tenantId, int? outletId, DateTime? fromDate, DateTime? toDate, int take, CancellationToken token = default)
    {
        // A null outletId applies no outlet filter, so journals from every outlet are returned.
        var journalsQuery = db.FinancialJournals.AsNoTracking()
            .Where(x => x.ClientTenantId == tenantId && (!outletId.HasValue || x.OutletId == outletId) &&
                        x.PostingKey != "MIGRATION_RESTORE" &&
                        !(x.ReferenceType == "OperatingExpenseAdjustment" && x.Description == "Operating expense reversed" && db.OperatingExpenses.Any(e => e.Id == x.ReferenceId && e.FinancialOperationId.HasValue && db.FinancialJournals.Any(m => m.ReferenceType == "FinancialOperation" && m.ReferenceId == e.FinancialOperationId.Value && m.PostingKey == "MIGRATION_RESTORE"))));
        if (fromDate.HasValue) journalsQuery = journalsQuery.Where(x => x.OccurredAt >= fromDate.Value.Date);
        // The end bound is midnight after toDate's day, so with the strict less-than any time on
        // that day is included.
        if (toDate.HasValue) { var end = toDate.Value.Date.AddDays(1); journalsQuery = journalsQuery.Where(x => x.OccurredAt < end); }

        // Id breaks ties between equal timestamps; take is clamped, so 0 becomes 5 and 5000
        // becomes 1000.
        var query = journalsQuery.OrderByDescending(x => x.OccurredAt).ThenByDescending(x => x.Id)
            .Take(Math.Clamp(take, 5, 1000))
            .Select(x => new FinancialJournalDto
            {
                Id = x.Id,
                OutletId = x.OutletId,
                OutletName = db.Outlets.Where(o => o.Id == x.OutletId).Select(o => o.Name).FirstOrDefault() ?? "Business-wide",
                ReferenceType = x.ReferenceType,
                ReferenceId = x.ReferenceId ?? 0,
                Description = x.Description,
                OccurredAt = x.OccurredAt,
                DebitAmount = x.Lines.Sum(l => l.DebitAmount),
                CreditAmount = x.Lines.Sum(l => l.CreditAmount),
                MoneyInAmount = x.Lines.Where(l => l.FinancialAccount.Code == "CASH" || l.FinancialAccount.Code == "BANK").Sum(l => (decimal?)l.DebitAmount) ?? 0,
                MoneyOutAmount = x.Lines.Where(l => l.FinancialAccount.Code == "CASH" || l.FinancialAccount.Code == "BANK").Sum(l => (decimal?)l.CreditAmount) ?? 0
            });

        // Money in and out sum only CASH or BANK lines, and the nullable sum with ?? 0 gives 0
        // when a journal has none.
        return query.ToListAsync(token);
    }
}
