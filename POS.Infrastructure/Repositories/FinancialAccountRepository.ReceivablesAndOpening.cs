/*
 * Posts two kinds of ledger entries for a tenant's outlet: applying a payment against an invoice's
 * receivable, and setting an account's opening balance against that outlet's opening equity
 * account. Each method first looks up the account ids it needs. It then passes the debit account,
 * the credit account and a journal description to CaptureJournalAsync, together with a callback
 * that performs the underlying write.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace POS.Infrastructure.Repositories
{
    public partial class FinancialAccountRepository : IFinancialAccountRepository
    {
        public async Task AllocateReceivableAsync(int tenantId, ReceivableAllocationDto r, string user, CancellationToken token = default)
        {
            // SingleAsync throws when the invoice is missing or belongs to another tenant or
            // outlet, so nothing is posted for a mismatched invoice.
            var invoice = await db.Invoices.Where(x => x.Id == r.InvoiceId && x.ClientTenantId == tenantId && x.OutletId == r.OutletId).Select(x => x.InvoiceNumber).SingleAsync(token);
            // Expects exactly one RECEIVABLE account per outlet. The payment account is debited
            // and this account credited.
            var ar = await db.FinancialAccounts.Where(x => x.ClientTenantId == tenantId && x.OutletId == r.OutletId && x.Code == "RECEIVABLE").Select(x => x.Id).SingleAsync(token);
            await CaptureJournalAsync(tenantId, r.PaymentAccountId, ar, new() { Kind = "ReceivableAllocation", OperationId = r.OperationId, Amount = r.Amount, OccurredAt = r.AllocatedAt, InvoiceNumber = invoice, ReferenceNumber = r.ReferenceNumber ?? "", Description = r.Note ?? "", Actor = user }, async () =>
            {
                await AllocateReceivableCoreAsync(tenantId, r, user, token);
                // Recomputes the status from all payments plus this tenant's allocations. For
                // example, GrandTotal 1000, payments 600 and allocations 400 reach the total,
                // giving 3; with allocations 300 it stays 2.
                await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE i SET PaymentStatus=CASE WHEN\r\n COALESCE((SELECT SUM(Amount) FROM dbo.Payments p WHERE p.InvoiceId=i.Id),0)\r\n +COALESCE((SELECT SUM(Amount) FROM dbo.ReceivableAllocations a WHERE a.InvoiceId=i.Id AND a.ClientTenantId={tenantId}),0)>=i.GrandTotal\r\n THEN 3 ELSE 2 END FROM dbo.Invoices i WHERE i.Id={r.InvoiceId} AND i.ClientTenantId={tenantId} AND i.OutletId={r.OutletId};", token);
            }, token);
        }

        public async Task SetOpeningBalanceAsync(int tenantId, OpeningBalanceRequestDto r, string user, CancellationToken token = default)
        {
            var account = await db.FinancialAccounts.AsNoTracking().SingleAsync(x => x.ClientTenantId == tenantId && x.Id == r.FinancialAccountId, token);
            if (account.OutletId is not > 0 || account.Code == "OPENING_EQUITY" || r.Amount == 0) throw new InvalidOperationException("Select an outlet account and a nonzero opening balance.");
            if (operationalGuard is not null) await operationalGuard.EnsureCloudWriteAllowedAsync(account.OutletId!.Value, token);
            // Creates the outlet's equity account on first use. UPDLOCK and HOLDLOCK keep
            // concurrent calls from inserting it twice, which would make the SingleAsync below
            // throw.
            await db.Database.ExecuteSqlInterpolatedAsync($"IF NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenantId} AND OutletId={account.OutletId} AND Code=N'OPENING_EQUITY')\r\nINSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt)\r\nVALUES({tenantId},{account.OutletId},N'OPENING_EQUITY',N'Opening balance equity',N'Equity',N'INR',1,1,SYSUTCDATETIME(),SYSUTCDATETIME());", token);
            var equity = await db.FinancialAccounts.Where(x => x.ClientTenantId == tenantId && x.OutletId == account.OutletId && x.Code == "OPENING_EQUITY").Select(x => x.Id).SingleAsync(token);
            var increase = account.AccountType is "Asset" or "Expense";
            // An Asset with Amount 500 debits the account and credits equity. A Liability with
            // 500, or an Asset with -500, debits equity instead. The journal amount is always
            // positive, while OpeningAmount keeps the sign.
            var debit = increase == r.Amount > 0;
            await CaptureJournalAsync(tenantId, debit ? account.Id : equity, debit ? equity : account.Id, new() { Kind = "OpeningBalance", OperationId = r.OperationId, Amount = Math.Abs(r.Amount), OccurredAt = r.AsOfDate.Date, OpeningAccountCode = account.Code, OpeningAmount = r.Amount, Description = r.Note ?? "", Actor = user }, () => SetOpeningBalanceCoreAsync(tenantId, r, user, token), token);
        }
    }
}
