/*
 * Coordinates owner corrections of an expense shared by several outlets, in three stages kept in
 * SQL tables. RequestAsync checks the change, works out each outlet's new amount and tax from its
 * earlier share, and stores one Pending correction as JSON. Each outlet later runs ApplyAsync,
 * usually through CaptureAsync, inside a transaction: it checks that corrections arrive in order
 * and from the same baseline, records an application row and posts a reversing and a replacing
 * ledger pair. CompleteAsync writes the corrected values onto the expense and its per-outlet
 * report rows once every part has an application row. RequestAsync and ApplyAsync take the same
 * transaction-scoped lock per tenant and expense, so for any one expense they run one at a time.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure;

public sealed class SharedExpenseCoordinator(PosDbContext db, ICurrentUserContext user)
{
    /// <summary>
    /// A super admin passes for any tenant. Anyone else must belong to the requested tenant and
    /// have the role code OWNER, or an UnauthorizedAccessException is thrown.
    /// </summary>
    private void Authorize(int tenant)
    {
        if (!user.IsSuperAdmin && (user.ClientTenantId != tenant || user.RoleCode != "OWNER"))
            throw new UnauthorizedAccessException("An owner must coordinate a shared expense correction.");
    }

    /// <summary>
    /// Lists up to 500 shared expenses, newest first. An expense counts as shared when it has no
    /// single outlet, no financial operation, is not deleted and has a non-empty outlet list.
    /// RequestAsync uses the same filter.
    /// </summary>
    public async Task<List<POS.Shared.Entities.OperatingExpense>> ExpensesAsync(int tenant, CancellationToken ct)
    {
        Authorize(tenant);
        return await db.OperatingExpenses.AsNoTracking()
            .Where(x => x.ClientTenantId == tenant && x.OutletId == null && x.FinancialOperationId == null && !x.IsDeleted && x.OutletIdsCsv != "")
            .OrderByDescending(x => x.ExpenseDate).Take(500).ToListAsync(ct);
    }

    /// <summary>
    /// Returns the 100 most recent corrections for the tenant, each with its stored status and last
    /// error.
    /// </summary>
    public async Task<List<SharedExpenseCorrectionView>> HistoryAsync(int tenant, CancellationToken ct)
    {
        Authorize(tenant);
        var rows = await db.Database.SqlQuery<CorrectionRow>($@"SELECT TOP(100) PayloadJson,Status,LastError FROM dbo.SharedExpenseCorrections WHERE ClientTenantId={tenant} ORDER BY CreatedAt DESC").ToListAsync(ct);
        var result = new List<SharedExpenseCorrectionView>();
        foreach (var row in rows)
        {
            var correction = JsonSerializer.Deserialize<SharedExpenseCorrection>(row.PayloadJson)!;
            // For each correction, lists the outlets that already have an application row for its
            // OperationId.
            var remaining = await db.Database.SqlQuery<int>($@"SELECT OutletId AS Value FROM dbo.SharedExpenseApplications WHERE ClientTenantId={tenant} AND OperationId={correction.OperationId}").ToListAsync(ct);
            result.Add(new(correction, remaining, row.Status, row.LastError));
        }
        return result;
    }

    /// <summary>
    /// Records an owner's correction of a live shared expense as a Pending correction for every
    /// outlet that shares it. Each outlet's new share follows its current share of the gross
    /// (amount plus tax), rounded to paise, with the highest outlet id taking the remainder; tax is
    /// split the same way. A resent request with the same OperationId returns the stored
    /// correction. Outlets apply it when they synchronize, and CompleteAsync changes the expense
    /// once all of them have.
    /// </summary>
    public async Task<SharedExpenseCorrectionView> RequestAsync(int tenant, SharedExpenseCorrectionRequest request, CancellationToken ct)
    {
        Authorize(tenant);
        // Validation runs before any transaction opens. Example: Amount 10.005 fails the
        // two-decimal check, and an amount of 0 with tax of 0 fails the positive-gross check.
        // Because the gross must be above zero, the split below never divides by zero.
        var after = request.After ?? throw new InvalidOperationException("Enter the corrected expense.");
        if (request.OperationId == Guid.Empty || request.ExpenseSyncId == Guid.Empty)
            throw new InvalidOperationException("A retry-safe correction id and the shared expense are required.");
        if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length > 500)
            throw new InvalidOperationException("Give a reason of at most 500 characters for the correction.");
        if (after.Amount < 0 || after.TaxAmount < 0 || after.Amount + after.TaxAmount <= 0
            || decimal.Round(after.Amount, 2) != after.Amount || decimal.Round(after.TaxAmount, 2) != after.TaxAmount)
            throw new InvalidOperationException("Enter a positive corrected amount and tax with at most two decimals.");
        // The serializable transaction and the lock on the next line make two requests for the
        // same expense run one after the other. That way the Pending check and the insert cannot
        // interleave.
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await LockAsync(db, tenant, request.ExpenseSyncId, ct);
        // An OperationId that is sent again returns the stored correction with an empty outlet
        // list. It is rejected only if the stored correction belongs to a different expense.
        var stored = await db.Database.SqlQuery<CorrectionRow>($@"SELECT PayloadJson,Status,LastError FROM dbo.SharedExpenseCorrections WHERE ClientTenantId={tenant} AND OperationId={request.OperationId}").SingleOrDefaultAsync(ct);
        if (stored != null)
        {
            var existing = JsonSerializer.Deserialize<SharedExpenseCorrection>(stored.PayloadJson)!;
            if (existing.Before.SyncId != request.ExpenseSyncId)
                throw new InvalidOperationException("This correction id was already used for another expense.");
            await tx.CommitAsync(ct);
            return new(existing, [], stored.Status, stored.LastError);
        }
        var expense = await db.OperatingExpenses.AsNoTracking().SingleOrDefaultAsync(x => x.ClientTenantId == tenant && x.SyncId == request.ExpenseSyncId
            && x.OutletId == null && x.FinancialOperationId == null && !x.IsDeleted && x.OutletIdsCsv != "", ct)
            ?? throw new InvalidOperationException("The shared expense was not found.");
        // Only one Pending correction per expense is allowed, so each new correction builds on
        // fully applied history.
        if (await db.Database.SqlQuery<int>($@"SELECT COUNT(*) AS Value FROM dbo.SharedExpenseCorrections WHERE ClientTenantId={tenant} AND ExpenseSyncId={expense.SyncId} AND Status=N'Pending'").SingleAsync(ct) > 0)
            throw new InvalidOperationException("An earlier correction of this expense is still waiting for its outlets to synchronize.");
        // Entries that do not parse as plain unsigned integers become 0 and are dropped, and
        // duplicates are removed before sorting. Example: "3, 1,3,x" gives [1, 3]. Because the
        // list is ascending, the last part in the split below is the highest outlet id.
        var outlets = expense.OutletIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(x => x > 0).Distinct().Order().ToList();
        if (outlets.Count == 0) throw new InvalidOperationException("The shared expense has no outlets.");
        // An empty OutletIds list in the corrected expense skips this check. Otherwise it must
        // contain the same set of outlets, in any order.
        if (after.OutletIds.Count > 0 && !after.OutletIds.Distinct().Order().SequenceEqual(outlets))
            throw new InvalidOperationException("A correction cannot change which outlets share the expense.");
        var parts = new List<SharedExpenseCorrectionPart>();
        foreach (var outlet in outlets)
        {
            // An outlet that has applied an earlier correction takes its before values from that
            // correction's after values, and this part is chained to it through
            // PreviousOperationId. An outlet with no earlier correction uses its report row, and
            // its current ledger postings are kept so ApplyAsync can compare them later.
            var latest = await LatestAsync(db, tenant, outlet, expense.SyncId, ct);
            var part = new SharedExpenseCorrectionPart { OutletId = outlet, PreviousOperationId = latest?.Correction.OperationId };
            if (latest != null)
            {
                var previous = latest.Correction.Parts.Single(x => x.OutletId == outlet);
                part.BeforeAmount = previous.AfterAmount;
                part.BeforeTax = previous.AfterTax;
            }
            else
            {
                var row = await db.Database.SqlQuery<ShareRow>($@"SELECT Amount,TaxAmount FROM dbo.SharedExpenseReportRows WHERE ClientTenantId={tenant} AND OutletId={outlet} AND ExpenseSyncId={expense.SyncId}").SingleOrDefaultAsync(ct)
                    ?? throw new InvalidOperationException("The outlet share of this expense is missing. Reconciliation is required.");
                part.BeforeAmount = row.Amount;
                part.BeforeTax = row.TaxAmount;
                part.OriginalPostings = await OutletLegacyExpenseFacts.ReadAsync(db, tenant, outlet, expense.Id, ct);
            }
            parts.Add(part);
        }
        var beforeGross = parts.Sum(x => x.BeforeAmount + x.BeforeTax);
        var afterGross = after.Amount + after.TaxAmount;
        decimal grossLeft = afterGross, taxLeft = after.TaxAmount;
        for (var i = 0; i < parts.Count; i++)
        {
            // Worked example: the corrected values are 100.00 plus 18.00 tax (gross 118.00), and
            // the earlier gross shares are 50, 30 and 20. The first part gets 59.00 gross, 9.00
            // tax and 50.00 amount. The second gets 35.40 gross, 5.40 tax and 30.00 amount. The
            // last takes what is left: 23.60 gross and 3.60 tax. So the parts always add up
            // exactly to the corrected gross and tax.
            var last = i == parts.Count - 1;
            // Without a stored share the gross is split evenly.
            var share = beforeGross > 0 ? (parts[i].BeforeAmount + parts[i].BeforeTax) / beforeGross : 1m / parts.Count;
            var gross = last ? grossLeft : decimal.Round(afterGross * share, 2, MidpointRounding.AwayFromZero);
            var tax = last ? taxLeft : decimal.Round(after.TaxAmount * gross / afterGross, 2, MidpointRounding.AwayFromZero);
            grossLeft -= gross;
            taxLeft -= tax;
            parts[i].AfterAmount = gross - tax;
            parts[i].AfterTax = tax;
        }
        // The corrected expense starts as a copy of the stored one, so fields not set below, such
        // as SyncId and tenant, keep their values. A default ExpenseDate keeps the original date.
        var corrected = OutletSnapshotScalars.Copy(expense);
        corrected.ExpenseDate = after.ExpenseDate == default ? expense.ExpenseDate : after.ExpenseDate;
        corrected.Category = after.Category.Trim();
        corrected.Description = after.Description.Trim();
        corrected.VendorName = after.VendorName.Trim();
        corrected.PaymentMethod = after.PaymentMethod.Trim();
        corrected.Amount = after.Amount;
        corrected.TaxAmount = after.TaxAmount;
        corrected.ReferenceNumber = after.ReferenceNumber.Trim();
        corrected.Notes = after.Notes.Trim();
        corrected.IsRecurring = after.IsRecurring;
        corrected.UpdatedAt = DateTime.UtcNow;
        var correction = new SharedExpenseCorrection
        {
            OperationId = request.OperationId, Reason = request.Reason.Trim(), RequestedBy = user.DisplayName,
            Before = expense, After = corrected, Parts = parts
        };
        var payload = JsonSerializer.Serialize(correction);
        // The row is inserted as Pending, with a hash of the whole correction stored beside its
        // JSON.
        await db.Database.ExecuteSqlInterpolatedAsync($@"INSERT dbo.SharedExpenseCorrections(OperationId,ClientTenantId,ExpenseSyncId,PayloadJson,PayloadHash,Status,CreatedAt) VALUES({correction.OperationId},{tenant},{expense.SyncId},{payload},{OutletStockTransferStore.Hash(correction)},N'Pending',SYSUTCDATETIME())", ct);
        await tx.CommitAsync(ct);
        return new(correction, [], "Pending", "");
    }

    internal static async Task LockAsync(PosDbContext db, int tenant, Guid expense, CancellationToken ct)
    {
        // There is one lock name per tenant and expense. The lock is exclusive and belongs to the
        // transaction, so it is released at commit or rollback. If it is not granted within 15
        // seconds, sp_getapplock returns a negative code and error 51913 is thrown.
        var resource = $"SHARED-EXPENSE:{tenant}:{expense:D}";
        await db.Database.ExecuteSqlInterpolatedAsync($@"DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource={resource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000; IF @r<0 THROW 51913,'Shared expense is busy. Retry shortly.',1;", ct);
    }

    internal static async Task<SharedExpenseApplication?> LatestAsync(PosDbContext db, int tenant, int outlet, Guid expense, CancellationToken ct)
    {
        // The row with the highest Id is the most recently inserted application for that outlet
        // and expense. The result is null when the outlet has applied none.
        var payload = await db.Database.SqlQuery<string?>($@"SELECT TOP(1) PayloadJson AS Value FROM dbo.SharedExpenseApplications WHERE ClientTenantId={tenant} AND OutletId={outlet} AND ExpenseSyncId={expense} ORDER BY Id DESC").SingleOrDefaultAsync(ct);
        return payload == null ? null : JsonSerializer.Deserialize<SharedExpenseApplication>(payload);
    }

    /// <summary>
    /// Postings are projected to their key fields and sorted, so two sets with the same rows in a
    /// different order give the same hash.
    /// </summary>
    private static string PostingHash(IEnumerable<OutletFinancialPosting> values) => OutletStockTransferStore.Hash(values.Select(x => new { x.PostingKey, x.AccountCode, x.Debit, x.Credit, At = x.OccurredAt.Ticks }).OrderBy(x => x.PostingKey).ThenBy(x => x.AccountCode).ThenBy(x => x.Debit).ThenBy(x => x.Credit).ThenBy(x => x.At));
    private static string ExpenseHash(POS.Shared.Entities.OperatingExpense value)
    {
        // Dates are marked as UTC, and decimals are round-tripped through G29, which drops
        // trailing zeros (10.50 becomes 10.5). This lets a value read from the database and the
        // same value read from JSON hash the same.
        var copy = OutletSnapshotScalars.Copy(value);
        copy.ExpenseDate = DateTime.SpecifyKind(copy.ExpenseDate, DateTimeKind.Utc);
        copy.CreatedAt = DateTime.SpecifyKind(copy.CreatedAt, DateTimeKind.Utc);
        copy.UpdatedAt = DateTime.SpecifyKind(copy.UpdatedAt, DateTimeKind.Utc);
        copy.Amount = decimal.Parse(copy.Amount.ToString("G29", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        copy.TaxAmount = decimal.Parse(copy.TaxAmount.ToString("G29", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return OutletStockTransferStore.Hash(copy);
    }

    public static async Task<bool> ApplyAsync(PosDbContext db, SharedExpenseApplication application, int tenant, int outlet, CancellationToken ct)
    {
        // The caller's transaction is needed for two reasons. The lock below is transaction-owned,
        // and the application row and both postings must commit or roll back together.
        if (db.Database.CurrentTransaction == null) throw new InvalidOperationException("Correction and acknowledgement require one transaction.");
        var correction = application.Correction;
        // The correction must keep one SyncId and one tenant, and it must contain exactly one part
        // for this outlet.
        if (correction.OperationId == Guid.Empty || correction.Before.SyncId == Guid.Empty || correction.Before.SyncId != correction.After.SyncId
            || correction.Before.ClientTenantId != tenant || correction.After.ClientTenantId != tenant || application.OutletId != outlet
            || correction.Parts.Count(x => x.OutletId == outlet) != 1)
            throw new InvalidOperationException("Shared correction identity or outlet scope differs.");
        await LockAsync(db, tenant, correction.Before.SyncId, ct);
        var hash = OutletStockTransferStore.Hash(application);
        // If this outlet has already applied the OperationId, a matching hash returns false
        // without posting again. A different payload is rejected.
        var already = await db.Database.SqlQuery<string?>($@"SELECT PayloadHash AS Value FROM dbo.SharedExpenseApplications WHERE ClientTenantId={tenant} AND OutletId={outlet} AND OperationId={correction.OperationId}").SingleOrDefaultAsync(ct);
        if (already != null)
        {
            if (already != hash) throw new InvalidOperationException("Shared correction acknowledgement differs from accepted facts.");
            return false;
        }
        var part = correction.Parts.Single(x => x.OutletId == outlet);
        var latest = await LatestAsync(db, tenant, outlet, correction.Before.SyncId, ct);
        // The outlet's latest applied correction must be exactly the one this part was built on.
        // When both are null the check passes, and the original postings are compared instead.
        if (latest?.Correction.OperationId != part.PreviousOperationId) throw new InvalidOperationException("An earlier shared expense correction must synchronize first.");
        if (latest == null)
        {
            var original = await OutletLegacyExpenseFacts.ReadAsync(db, tenant, outlet, correction.Before.Id, ct);
            if (PostingHash(original) != PostingHash(part.OriginalPostings))
                throw new InvalidOperationException("Shared expense baseline differs from the retained outlet ledger. Reconciliation is required.");
        }
        else if (ExpenseHash(latest.Correction.After) != ExpenseHash(correction.Before)) throw new InvalidOperationException("Shared expense history changed before this correction.");
        var payload = JsonSerializer.Serialize(application);
        // AppliedAt is the correction's UpdatedAt. The Id read back next is used as the
        // ReferenceId of both postings.
        await db.Database.ExecuteSqlInterpolatedAsync($@"INSERT dbo.SharedExpenseApplications(OperationId,ClientTenantId,OutletId,ExpenseSyncId,PayloadJson,PayloadHash,AppliedAt) VALUES({correction.OperationId},{tenant},{outlet},{correction.Before.SyncId},{payload},{hash},{correction.After.UpdatedAt})", ct);
        var id = await db.Database.SqlQuery<int>($@"SELECT Id AS Value FROM dbo.SharedExpenseApplications WHERE ClientTenantId={tenant} AND OutletId={outlet} AND OperationId={correction.OperationId}").SingleAsync(ct);
        // The tender account comes from the pre-correction payment method: Cash goes to CASH and
        // any other method to BANK. The same account is used in both postings.
        var tender = correction.Before.PaymentMethod.Equals("Cash", StringComparison.OrdinalIgnoreCase) ? "CASH" : "BANK";
        var description = "Shared expense correction: " + correction.Reason;
        // Example: an earlier share of 40.00 plus 7.20 tax has 47.20 reversed at the correction
        // time. A new share of 50.00 plus 9.00 has 59.00 posted on the corrected expense date.
        var oldCredit = part.BeforeAmount + part.BeforeTax;
        var newTotal = part.AfterAmount + part.AfterTax;
        await db.Database.ExecuteSqlInterpolatedAsync($@"EXEC dbo.usp_Finance_PostPair @ClientTenantId={tenant},@OutletId={outlet},@ReferenceType=N'SharedExpenseCorrection',@ReferenceId={id},@PostingKey=N'REVERSE',@Description={description},@OccurredAt={correction.After.UpdatedAt},@DebitCode={tender},@CreditCode=N'OPERATING_EXPENSE',@Amount={oldCredit},@CreatedBy={correction.RequestedBy}", ct);
        await db.Database.ExecuteSqlInterpolatedAsync($@"EXEC dbo.usp_Finance_PostPair @ClientTenantId={tenant},@OutletId={outlet},@ReferenceType=N'SharedExpenseCorrection',@ReferenceId={id},@PostingKey=N'REPLACE',@Description={description},@OccurredAt={correction.After.ExpenseDate},@DebitCode=N'OPERATING_EXPENSE',@CreditCode={tender},@Amount={newTotal},@CreatedBy={correction.RequestedBy}", ct);
        return true;
    }

    public static async Task CaptureAsync(PosDbContext db, SharedExpenseApplication application, IOfflineOperationRecorder recorder, CancellationToken ct)
    {
        // Tracked entities are cleared before a fresh serializable transaction starts. The tenant
        // is taken from the correction itself.
        db.ChangeTracker.Clear();
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The offline operation is recorded only when ApplyAsync actually applied the correction,
        // so a replay is not recorded twice. The transaction commits either way.
        if (await ApplyAsync(db, application, application.Correction.Before.ClientTenantId!.Value, application.OutletId, ct))
            await recorder.RecordAsync("SharedExpenseCorrection", "Snapshot", application.Correction.OperationId.ToString(), application, ct);
        await tx.CommitAsync(ct);
    }

    internal static async Task CompleteAsync(PosDbContext db, SharedExpenseCorrection correction, int tenant, CancellationToken ct)
    {
        // This is safe to call repeatedly. It does nothing when the correction is already
        // Complete.
        var status = await db.Database.SqlQuery<string>($@"SELECT Status AS Value FROM dbo.SharedExpenseCorrections WHERE ClientTenantId={tenant} AND OperationId={correction.OperationId}").SingleAsync(ct);
        if (status == "Complete") return;
        var pending = await db.Database.SqlQuery<int>($@"SELECT COUNT(*) AS Value FROM dbo.SharedExpenseApplications WHERE ClientTenantId={tenant} AND OperationId={correction.OperationId}").SingleAsync(ct);
        // It returns quietly until every outlet part has an application row.
        if (pending != correction.Parts.Count) return;
        var expense = await db.OperatingExpenses.SingleAsync(x => x.ClientTenantId == tenant && x.SyncId == correction.Before.SyncId, ct);
        // The expense must still hold exactly the before values; anything else except the
        // corrected values is an error.
        if (ExpenseHash(expense) == ExpenseHash(correction.After)) return;
        if (ExpenseHash(expense) != ExpenseHash(correction.Before)) throw new InvalidOperationException("Shared expense changed outside its coordinated correction.");
        // The session flag is set only around this save. It is cleared in finally with
        // CancellationToken.None, so a cancelled call does not leave the flag on the connection.
        await db.Database.ExecuteSqlRawAsync("EXEC sys.sp_set_session_context @key=N'SharedExpenseMaterialization',@value=1;", ct);
        // SetValues copies the corrected expense's matching properties onto the tracked entity,
        // and then they are saved.
        try { db.Entry(expense).CurrentValues.SetValues(correction.After); await db.SaveChangesAsync(ct); }
        finally { await db.Database.ExecuteSqlRawAsync("EXEC sys.sp_set_session_context @key=N'SharedExpenseMaterialization',@value=NULL;", CancellationToken.None); }
        await db.Database.ExecuteSqlInterpolatedAsync($@"UPDATE dbo.SharedExpenseCorrections SET Status=N'Complete',CompletedAt=SYSUTCDATETIME(),LastError=N'' WHERE ClientTenantId={tenant} AND OperationId={correction.OperationId}", ct);
        // Each outlet's report row receives the corrected expense JSON and that outlet's new
        // amount and tax. This is the row the next RequestAsync reads only for outlets with no
        // application row.
        foreach (var part in correction.Parts)
            await db.Database.ExecuteSqlInterpolatedAsync($@"UPDATE dbo.SharedExpenseReportRows SET PayloadJson={JsonSerializer.Serialize(correction.After)},Amount={part.AfterAmount},TaxAmount={part.AfterTax} WHERE ClientTenantId={tenant} AND OutletId={part.OutletId} AND ExpenseSyncId={correction.After.SyncId}", ct);
    }

    /// <summary>
    /// These are result shapes for raw SQL queries, and their property names match the selected
    /// columns.
    /// </summary>
    private sealed class ShareRow { public decimal Amount { get; set; } public decimal TaxAmount { get; set; } }
    private sealed class CorrectionRow { public string PayloadJson { get; set; } = ""; public string Status { get; set; } = ""; public string LastError { get; set; } = ""; }
}
