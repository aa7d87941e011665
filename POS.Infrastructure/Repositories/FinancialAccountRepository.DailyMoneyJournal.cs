/*
 * Builds one page of journal lines for a tenant's money view, plus a summary of cash, bank and
 * payment-provider accounts. Lines are filtered by their account's tenant and outlet, then by
 * optional account, date range and payment method. They are counted, then returned newest first. A
 * line reads as Money In with its debit as amount when the debit is positive, otherwise as Money
 * Out with its credit. The summary is a separate query that shares only the tenant and outlet
 * filters with the page.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public partial class FinancialAccountRepository : IFinancialAccountRepository
{
    /// <summary>
    /// A line with debit 0 and credit 50 comes out as Money Out of 50, while one with debit 20
    /// reads as Money In of 20.
    /// </summary>
    public async Task<FinancialJournalPageDto> GetDailyMoneyJournalAsync(CancellationToken token, int tenantId, int? outletId, int? financialAccountId, DateTime? fromDate, DateTime? toDate, string paymentMethod, int pageNumber, int pageSize)
    {
        // Page size is held to 1 through 10000, while the returned page keeps the caller's own
        // pageNumber and pageSize.
        var sized = Math.Clamp(pageSize, 1, 10000);
        // Tenant and outlet are taken from the line's account, so a null outletId keeps lines from
        // every outlet of the tenant.
        var lines = db.FinancialJournalLines.AsNoTracking()
            .Where(l => l.FinancialAccount.ClientTenantId == tenantId && (!outletId.HasValue || l.FinancialAccount.OutletId == outletId));
        if (financialAccountId.HasValue) lines = lines.Where(l => l.FinancialAccountId == financialAccountId.Value);
        // Both date bounds compare EntryDate exactly as given, with no truncation to whole days.
        if (fromDate.HasValue) lines = lines.Where(l => l.EntryDate >= fromDate.Value);
        if (toDate.HasValue) lines = lines.Where(l => l.EntryDate <= toDate.Value);
        // Only the parameter is trimmed, so the stored PaymentMethod must equal the trimmed text.
        if (!string.IsNullOrWhiteSpace(paymentMethod)) lines = lines.Where(l => l.PaymentMethod == paymentMethod.Trim());
        // The total counts every filtered line before paging, so the client can work out the page
        // count.
        var total = await lines.CountAsync(token);
        // Id breaks ties between lines on the same entry date so paging stays stable.
        var items = await lines.OrderByDescending(l => l.EntryDate).ThenByDescending(l => l.Id)
            .Skip((Math.Max(pageNumber, 1) - 1) * sized).Take(sized)
            .Select(l => new FinancialJournalDto(
                l.Id, l.FinancialAccountId, l.FinancialAccount.Code, l.FinancialAccount.Name, l.EntryDate,
                l.DebitAmount > 0 ? "Money In" : "Money Out", l.DebitAmount > 0 ? l.DebitAmount : l.CreditAmount, l.Description, "",
                l.FinancialAccount.AccountType == "Asset" && l.FinancialAccount.IsCashAccount,
                l.ContraFinancialAccountId ?? 0, l.ContraFinancialAccount != null ? l.ContraFinancialAccount.Name : "",
                l.ContraFinancialAccount != null && l.ContraFinancialAccount.AccountType == "Asset" && l.ContraFinancialAccount.IsCashAccount,
                l.ContraFinancialAccount != null ? l.ContraFinancialAccount.DrawerSessionId : null, l.PostedAtUtc, 0,
                "Cash", null, string.IsNullOrWhiteSpace(l.Description) ? "Cash Account" : l.Description, l.DrawerSessionId))
            .ToListAsync(token);
        // Cash accounts and asset Cash on Hand accounts sort first under key "0" and the rest
        // under "1", each group by name. Each account's totals cover all of its journal lines,
        // ignoring the page's date, account and payment filters.
        var sum = await db.FinancialAccounts.AsNoTracking()
            .Where(x => x.ClientTenantId == tenantId && (x.IsCashAccount || x.AccountType == "Asset" && (x.AccountSubType == "Bank" || x.AccountSubType == "Payment Provider")) && (!outletId.HasValue || x.OutletId == outletId))
            .OrderBy(x => x.AccountType == "Asset" && (x.AccountSubType == "Cash on Hand" || x.IsCashAccount) ? "0" : "1").ThenBy(x => x.Name)
            .Select(x => new FinancialCashbookAccountSummaryDto(
                x.Id, x.Code, x.Name, x.IsCashAccount ? "Cash" : x.AccountSubType == "Bank" ? "Bank" : "Provider",
                db.FinancialJournalLines.Where(y => y.FinancialAccountId == x.Id).Sum(y => y.DebitAmount),
                db.FinancialJournalLines.Where(y => y.FinancialAccountId == x.Id).Sum(y => y.CreditAmount),
                db.FinancialJournalLines.Where(y => y.FinancialAccountId == x.Id).Sum(y => y.DebitAmount - y.CreditAmount),
                x.LastPaidAt, x.LastPaidAmount))
            .ToListAsync(token);
        return new FinancialJournalPageDto(items, total, pageNumber, pageSize, sum);
    }
}
