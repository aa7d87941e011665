/*
 * Records physical cash-count variances and supplier payments for a tenant's outlet. Cash counting
 * is serialized per tenant, outlet and cash account through a transaction-owned SQL application
 * lock. If the same OperationId comes back with identical details, the earlier posted operation is
 * replayed. Otherwise the counted-minus-ledger difference is posted as a CASH_VARIANCE money-in or
 * money-out operation through CaptureFinancialCreateAsync. Supplier payment resolves the
 * supplier's SyncId and the outlet's SUPPLIER_PAYABLE account, then hands CaptureJournalAsync a
 * delegate that checks the outstanding balance and calls PaySupplierCoreAsync.
 */
namespace POS.Infrastructure.Repositories;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using System.Globalization;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

public partial class FinancialAccountRepository : IFinancialAccountRepository
{
    private sealed partial class GovernanceMetrics
    {
        /// <summary>
        /// Plain settable values with no logic of their own; ReceivableDifference and LastAuditAt
        /// are the only members that are not int, and LastAuditAt stays null until something
        /// assigns it.
        /// </summary>
        public int UnmatchedBankLines { get; set; }
        public int UnbalancedJournals { get; set; }
        public int EmptyJournals { get; set; }
        public int InvalidJournalLines { get; set; }
        public int DuplicateSourcePostings { get; set; }
        public int MissingInvoicePostings { get; set; }
        public int MissingPaymentPostings { get; set; }
        public int MissingJobsheetPostings { get; set; }
        public int MissingOperationPostings { get; set; }
        public int MissingExpensePostings { get; set; }
        public int ClosedOverlaps { get; set; }
        public decimal ReceivableDifference { get; set; }
        public int AuditCount { get; set; }
        public DateTime? LastAuditAt { get; set; }
    }

    /// <summary>
    /// Holds an operation's OperationId with its outlet and an optional ReversedAt time, as data
    /// only.
    /// </summary>
    private sealed class ReversalIdentity
    {
        public Guid OperationId { get; set; }
        public int OutletId { get; set; }
        public DateTime? ReversedAt { get; set; }
    }
    /// <summary>
    /// The result reports the ledger balance before and after, and the signed difference, positive
    /// for an overage and negative for a shortage. It also reports whether an adjustment was posted
    /// by this call or by an earlier one.
    /// </summary>
    public async Task<CashCountReconciliationResultDto> CaptureCashCountVarianceAsync(int tenantId, CashCountReconciliationRequestDto request, string? user,
        CancellationToken cancellationToken = default)
    {
        CashCountReconciliationResultDto result;
        // With no guard configured this check is skipped entirely.
        if (operationalGuard is not null)
        {
            await operationalGuard.EnsureCloudWriteAllowedAsync(request.OutletId, cancellationToken);
        }

        // This runs before the application lock is taken, so it is not serialized by that lock.
        await db.Database.ExecuteSqlInterpolatedAsync($"EXEC dbo.usp_Finance_EnsureTenantAccounts @ClientTenantId={tenantId}", cancellationToken);

        // Serialize the same outlet's physical-count workflow so that one
        // operation either posts once or replays from the durable identity.
        var lockResource = $"GaldaNo.CashCount:{tenantId}:{request.OutletId}:{request.CashAccountId}";
        // Because the lock owner is the transaction, the lock lasts until that transaction ends,
        // not just this statement; a negative sp_getapplock result, such as a timeout after 10000
        // ms, raises error 51000.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            DECLARE @result int;
            EXEC @result=sys.sp_getapplock @Resource={lockResource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
            IF @result<0 THROW 51000,'Cash reconciliation is busy. Retry the same cash-count operation.',1;
            """, cancellationToken);
        // The count is stored as invariant two-decimal text in PartyName, so 95 becomes "Physical
        // count 95.00", and this text is part of what a replay must match.
        var counted = $"Physical count {request.CountedAmount.ToString("0.00", CultureInfo.InvariantCulture)}";
        var existing = await db.Database.SqlQuery<CashCountOperationRow>($"""
            SELECT TOP(1) Id,OutletId,OperationId,OperationType,Category,PaymentAccountId,GrossAmount,
                   COALESCE(PartyName,N'') PartyName,COALESCE(ReferenceNumber,N'') ReferenceNumber,
                   COALESCE(Note,N'') Note,COALESCE(Status,N'') Status
            FROM dbo.FinancialOperations
            WHERE ClientTenantId={tenantId} AND OperationId={request.OperationId}
            """).SingleOrDefaultAsync(cancellationToken);
        if (existing is not null)
        {
            // Any difference in outlet, account, category, counted text, reference or reason means
            // the OperationId is being reused for another request, so the replay is refused.
            if (existing.OutletId != request.OutletId || existing.PaymentAccountId != request.CashAccountId ||
                !string.Equals(existing.Category, "CASH_VARIANCE", StringComparison.Ordinal) ||
                !string.Equals(existing.PartyName, counted, StringComparison.Ordinal) ||
                !string.Equals(existing.ReferenceNumber, request.ReferenceNumber, StringComparison.Ordinal) ||
                !string.Equals(existing.Note, request.Reason, StringComparison.Ordinal))
                throw new InvalidOperationException("This cash-count operation identity already belongs to a different request.");
            // Only a row whose status is exactly Posted is replayed; any other status is rejected.
            if (!string.Equals(existing.Status, "Posted", StringComparison.Ordinal))
                throw new InvalidOperationException("This cash-count adjustment was reversed. Start a new physical cash count.");
            // The stored amount is unsigned, so its sign comes from OperationType. For example, a
            // MoneyOut of 5.00 with a count of 95.00 gives a difference of -5.00 and a
            // reconstructed before-balance of 100.00. LedgerAmountAfter is the current balance,
            // which may have moved since the original posting.
            var existingDifference = existing.OperationType == "MoneyIn" ? existing.GrossAmount : -existing.GrossAmount;
            result = new()
            {
                OutletId = request.OutletId,
                CashAccountId = request.CashAccountId,
                CashAccountName = await CashAccountNameAsync(tenantId, request, cancellationToken),
                LedgerAmountBefore = request.CountedAmount - existingDifference,
                CountedAmount = request.CountedAmount,
                Difference = existingDifference,
                LedgerAmountAfter = await CashBalanceAsync(request.CashAccountId, cancellationToken),
                AdjustmentDirection = existingDifference > 0 ? "Cash overage" : "Cash shortage",
                OperationId = request.OperationId,
                AdjustmentPosted = true,
                WasAlreadyPosted = true
            };
            return result;
        }

        // This check comes after the replay path, so a repeated request still replays while shifts
        // are open.
        if (await db.ShiftSessions.AnyAsync(x => x.ClientTenantId == tenantId && x.OutletId == request.OutletId &&
            x.ClosedAt == null, cancellationToken))
            throw new InvalidOperationException("Close every open shift for this outlet before reconciling its total physical cash.");

        // Re-read the selected account from the database; never trust the UI's local snapshot.
        var selectedCash = await db.Database.SqlQuery<CashAccountRow>($"""
            SELECT Id,Name FROM dbo.FinancialAccounts WITH(UPDLOCK,HOLDLOCK)
            WHERE Id={request.CashAccountId} AND ClientTenantId={tenantId} AND OutletId={request.OutletId}
              AND Code=N'CASH' AND AccountType=N'Asset' AND IsActive=1
            """).SingleOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("Select the active system cash account for this outlet.");

        // The account row was read under UPDLOCK and HOLDLOCK, so it stays locked for the rest of
        // the transaction while the balance is read and the adjustment is posted.
        var before = await CashBalanceAsync(selectedCash.Id, cancellationToken);
        // The difference is rounded to cents away from zero: a count of 95.00 against a ledger of
        // 100.005 gives -5.005, which rounds to -5.01.
        var difference = decimal.Round(request.CountedAmount - before, 2, MidpointRounding.AwayFromZero);
        // A zero difference posts nothing and reports the ledger balance as both before and after;
        // WasAlreadyPosted keeps its default.
        if (difference == 0)
        {
            result = new()
            {
                OutletId = request.OutletId,
                CashAccountId = selectedCash.Id,
                CashAccountName = selectedCash.Name,
                LedgerAmountBefore = before,
                CountedAmount = request.CountedAmount,
                Difference = 0,
                LedgerAmountAfter = before,
                AdjustmentDirection = "No adjustment",
                OperationId = request.OperationId,
                AdjustmentPosted = false
            };
            return result;
        }


        // The absolute difference is posted with its direction: a positive difference becomes
        // MoneyIn (an overage) and a negative one becomes MoneyOut (a shortage). The request's
        // OperationId is the key later replays are looked up by.
        await CaptureFinancialCreateAsync(tenantId, new()
        {
            ClientTenantId = tenantId,
            OutletId = request.OutletId,
            OperationType = difference > 0 ? "MoneyIn" : "MoneyOut",
            Category = "CASH_VARIANCE",
            PartyName = counted,
            GrossAmount = Math.Abs(difference),
            PaymentAccountId = selectedCash.Id,
            OccurredAt = DateTime.UtcNow,
            ReferenceNumber = request.ReferenceNumber,
            Note = request.Reason,
            OperationId = request.OperationId,
            TaxTreatment = "None"
        }, user, cancellationToken);

        // The balance is re-read after posting and must equal the count exactly; any other value
        // throws instead of returning a result.
        var after = await CashBalanceAsync(selectedCash.Id, cancellationToken);
        if (after != request.CountedAmount)
            throw new InvalidOperationException("Cash changed while it was being reconciled. The adjustment was rolled back; recount and retry the same operation.");
        result = new()
        {
            OutletId = request.OutletId,
            CashAccountId = selectedCash.Id,
            CashAccountName = selectedCash.Name,
            LedgerAmountBefore = before,
            CountedAmount = request.CountedAmount,
            Difference = difference,
            LedgerAmountAfter = after,
            AdjustmentDirection = difference > 0 ? "Cash overage" : "Cash shortage",
            OperationId = request.OperationId,
            AdjustmentPosted = true
        };
        return result;
    }

    /// <summary>
    /// SingleAsync throws if the supplier is not the tenant's, or if the outlet does not have
    /// exactly one SUPPLIER_PAYABLE account.
    /// </summary>
    public async Task PaySupplierAsync(int tenantId, SupplierPaymentRequestDto r, string user, CancellationToken token = default)
    {
        var supplierSyncId = await db.Suppliers.Where(x => x.Id == r.SupplierId && x.ClientTenantId == tenantId)
            .Select(x => x.SyncId)
            .SingleAsync(token);
        var payableAccountId = await db.FinancialAccounts
            .Where(x => x.ClientTenantId == tenantId && x.OutletId == r.OutletId && x.Code == "SUPPLIER_PAYABLE")
            .Select(x => x.Id)
            .SingleAsync(token);
        // The payable account and the chosen financial account are passed as the journal's two
        // accounts; a null reference or note is sent as an empty string.
        await CaptureJournalAsync(tenantId, payableAccountId, r.FinancialAccountId,
            new()
            {
                Kind = "SupplierPayment",
                OperationId = r.OperationId,
                Amount = r.Amount,
                OccurredAt = r.PaymentDate,
                SupplierSyncId = supplierSyncId,
                ReferenceNumber = r.ReferenceNumber ?? "",
                Description = r.Note ?? "",
                Actor = user,
            },
             // Instantiate the commit delegate after the required-account query.
             // Calling another awaited query while constructing its argument makes
             // EF reject concurrent access to the provider's single DbContext.
             async () =>
             {
                 // Outstanding is measured as of the payment date; paying exactly that amount is
                 // allowed, and only a larger amount is rejected before PaySupplierCoreAsync runs.
                 var outstanding = await GetSupplierOutstandingAsync(tenantId, r.OutletId, r.SupplierId, r.PaymentDate, token);
                 if (r.Amount > outstanding) throw new InvalidOperationException("Payment exceeds the supplier outstanding balance.");
                 await PaySupplierCoreAsync(tenantId, r, user, token);
             }, token);
    }
}
