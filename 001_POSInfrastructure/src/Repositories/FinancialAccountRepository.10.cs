using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public partial class FinancialAccountRepository : IFinancialAccountRepository
{
    public async Task<Dictionary<int, decimal>> GetBalancesAsync(CancellationToken token, int tenantId, int? outletId)
    {
        return await db.FinancialJournalLines.AsNoTracking()
            .Where(l => l.FinancialAccount.ClientTenantId == tenantId && (!outletId.HasValue || l.FinancialAccount.OutletId == outletId))
            .GroupBy(l => new { l.FinancialAccountId, l.FinancialAccount.AccountType })
            .Select(g => new { g.Key.FinancialAccountId, Balance = g.Key.AccountType == "Asset" || g.Key.AccountType == "Expense" ? g.Sum(x => x.DebitAmount - x.CreditAmount) : g.Sum(x => x.CreditAmount - x.DebitAmount) })
            .ToDictionaryAsync(x => x.FinancialAccountId, x => x.Balance, token);
    }

    public async Task<FinancialJournalPageDto> GetDailyMoneyJournalAsync(CancellationToken token, int tenantId, int? outletId, int? financialAccountId, DateTime? fromDate, DateTime? toDate, string paymentMethod, int pageNumber, int pageSize)
    {
        // Page size is held to 1 through 10000, while the returned page keeps the caller's own
        // pageNumber and pageSize.
        var sized = Math.Clamp(pageSize, 1, 10000);
        var lines = db.FinancialJournalLines.AsNoTracking()
            .Where(l => l.FinancialAccount.ClientTenantId == tenantId && (!outletId.HasValue || l.FinancialAccount.OutletId == outletId));
        if (financialAccountId.HasValue) lines = lines.Where(l => l.FinancialAccountId == financialAccountId.Value);
        if (fromDate.HasValue) lines = lines.Where(l => l.EntryDate >= fromDate.Value);
        if (toDate.HasValue) lines = lines.Where(l => l.EntryDate <= toDate.Value);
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

    private async Task MirrorRecurringRuleAsync(int tenantId, RecurringFinancialRuleDto r, CancellationToken token)
    {
        if (operationalGuard != null)
            await operationalGuard.EnsureCloudWriteAllowedAsync(r.OutletId, token);
        await LockSettingAsync(tenantId, r.OutletId, token);
        // An existing rule's identity is re-read from storage scoped to tenant and outlet, so a
        // caller cannot point a known Id at another outlet's row; SingleAsync throws when no such
        // row matches.
        var syncId = r.Id > 0
            ? await db.Database.SqlQuery<Guid>($"SELECT SyncId AS Value FROM dbo.RecurringFinancialRules WHERE Id={r.Id} AND ClientTenantId={tenantId} AND OutletId={r.OutletId}").SingleAsync(token)
            : r.SyncId;
        if (syncId == Guid.Empty)
            throw new InvalidOperationException("Recurring rule identity is required.");
        // The stored row is read before writing so created time, posting history and failure count
        // carry over and the snapshot can hold both states; before is null for a new rule.
        var before = await ReadRecurringRuleAsync(tenantId, r.OutletId, syncId, token);
        // SingleAsync throws unless the payment account is an active Asset of this tenant and
        // outlet, so a mismatched account stops the copy before anything is written.
        var paymentCode = await db.FinancialAccounts
            .Where(x => x.ClientTenantId == tenantId && x.OutletId == r.OutletId && x.Id == r.PaymentAccountId && x.IsActive && x.AccountType == "Asset")
            .Select(x => x.Code)
            .SingleAsync(token);
        var expenseCode = await db.FinancialAccounts
            .Where(x => x.ClientTenantId == tenantId && x.OutletId == r.OutletId && x.Id == r.ExpenseAccountId && x.IsActive && x.AccountType == "Expense")
            .Select(x => x.Code)
            .SingleAsync(token);
        // The expense account must be the one the category maps to, so the stored rule cannot post
        // a category against an unrelated expense code.
        if (expenseCode != ExpectedCounterCode("MoneyOut", r.Category))
            throw new InvalidOperationException("The recurring category and expense account must agree.");
        var now = DateTime.UtcNow;
        var after = new OutletRecurringRuleRow
        {
            SyncId = syncId,
            Name = r.Name,
            Category = r.Category,
            Amount = r.Amount,
            PaymentAccountCode = paymentCode,
            ExpenseAccountCode = expenseCode,
            Frequency = r.Frequency,
            NextRunDate = r.NextRunDate.Date,
            EndDate = r.EndDate?.Date,
            PartyName = r.PartyName,
            Note = r.Note,
            AutoPost = r.AutoPost,
            IsActive = r.IsActive,
            CreatedAt = before?.CreatedAt ?? now,
            UpdatedAt = now,
            LastPostedAt = before?.LastPostedAt,
            LastAttemptAt = before?.LastAttemptAt,
            FailureCount = before?.FailureCount ?? 0,
            LastError = before?.LastError ?? ""
        };
        await WriteRecurringRuleAsync(tenantId, r.OutletId, after, token);
        if (recorder != null)
            await recorder.RecordAsync("RecurringRule", "Snapshot", syncId.ToString(), new OutletRecurringSnapshotDto { ClientTenantId = tenantId, OutletId = r.OutletId, Before = before, After = after }, token);
    }
}
