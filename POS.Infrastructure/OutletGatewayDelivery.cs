/*
 * Posts a payment gateway's verified payment to an invoice or a jobsheet inside a serializable
 * transaction, and keeps one idempotency row per tenant and evidence public id.
 * CaptureOnPrimaryAsync clears tracking, opens the transaction, lets PostAsync post, and hands the
 * filled snapshot to the offline recorder only when PostAsync reports a first-time post. With
 * replay set, PostAsync also demands that the snapshot's stored balances and journal lines equal
 * what this database computes. Hash fingerprints the evidence for the idempotency check and for
 * VerifyCloudEvidenceAsync.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace POS.Infrastructure;

public static class OutletGatewayDelivery
{
    /// <summary>
    /// The fingerprint is the uppercase hex SHA-256 of the evidence's JSON form, so any changed
    /// property value gives a different hash.
    /// </summary>
    public static string Hash(OutletGatewayEvidenceDto evidence) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(evidence))));

    public static async Task CaptureOnPrimaryAsync(PosDbContext db, OutletGatewayEvidenceDto evidence,
        IOfflineOperationRecorder recorder, CancellationToken ct)
    {
        // Dropping already tracked entities means the SaveChangesAsync inside PostAsync writes
        // only the payment added there.
        db.ChangeTracker.Clear();
        // The recorder call comes before CommitAsync, so if it throws, the transaction is disposed
        // uncommitted and the posting is rolled back with it.
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var snapshot = new OutletGatewaySnapshotDto { Evidence = evidence };
        // A false result means this evidence was already applied with the same hash, so nothing is
        // recorded and the empty transaction just commits.
        if (await PostAsync(db, snapshot, replay: false, ct))
            await recorder.RecordAsync("GatewayPayment", "Snapshot", evidence.PublicId.ToString(), snapshot, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// UPDLOCK and HOLDLOCK keep the matched evidence row locked until the transaction ends. The
    /// call throws when no row matches all four keys or when the stored PayloadHash differs from
    /// Hash(e).
    /// </summary>
    internal static async Task VerifyCloudEvidenceAsync(PosDbContext db, OutletGatewayEvidenceDto e, CancellationToken ct)
    {
        var hash = await db.Database.SqlQuery<string>($"SELECT PayloadHash AS Value FROM dbo.OutletGatewayEvidence WITH(UPDLOCK,HOLDLOCK) WHERE PublicId={e.PublicId} AND ClientTenantId={e.ClientTenantId} AND OutletId={e.OutletId} AND PaymentOrderId={e.PaymentOrderId}")
            .SingleOrDefaultAsync(ct);
        if (hash is null || hash != Hash(e))
            throw new InvalidOperationException("Cloud has no matching verified payment evidence.");
    }

    /// <summary>
    /// Returns true after a new posting and false when the same evidence was already applied. It
    /// throws on invalid input, identity reuse, over-payment, an unbalanced journal or, when
    /// replaying, any mismatch with the snapshot.
    /// </summary>
    internal static async Task<bool> PostAsync(PosDbContext db, OutletGatewaySnapshotDto s, bool replay, CancellationToken ct)
    {
        var e = s.Evidence;
        // Amounts must be positive with at most two decimals: 10.50 passes, while 10.505 fails
        // because rounding changes it.
        if (db.Database.CurrentTransaction is null || e.PublicId == Guid.Empty || e.DocumentToken == Guid.Empty
            || e.PaymentOrderId <= 0 || e.ClientTenantId <= 0 || e.OutletId <= 0 || e.Amount <= 0
            || decimal.Round(e.Amount, 2) != e.Amount || e.ReceivedAt == default)
            throw new InvalidOperationException("Invalid gateway evidence.");
        // The app lock is per tenant and evidence id and is owned by the transaction, so it is
        // released at commit or rollback. A wait longer than 10 000 ms or any other negative
        // result raises error 51420.
        var lockName = $"GATEWAY:{e.ClientTenantId}:{e.PublicId:D}";
        await db.Database.ExecuteSqlInterpolatedAsync($@"DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={lockName},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
IF @result<0 THROW 51420,'Gateway receipt is busy; retry.',1;", ct);
        var hash = Hash(e);
        // This row is inserted only at the end of a successful post. Finding it with an equal hash
        // means already applied; a different hash means the id was reused with other facts.
        var existing = await db.Database.SqlQuery<string>($"SELECT RequestHash AS Value FROM dbo.FinancialSyncCommands WHERE ClientTenantId={e.ClientTenantId} AND OperationId={e.PublicId}")
            .SingleOrDefaultAsync(ct);
        if (existing is not null)
        {
            if (existing != hash) throw new InvalidOperationException("Gateway evidence identity was reused with different facts.");
            return false;
        }
        // The UTR number is preferred, and a blank one falls back to the provider's transaction
        // id.
        var utr = string.IsNullOrWhiteSpace(e.UtrNumber) ? e.ProviderTransactionId : e.UtrNumber;
        decimal paid = 0, amount = 0;
        long receiptId;
        string reference;
        List<OutletFinancialPosting> postings;

        if (e.DocumentType == "Invoice")
        {
            var invoice = await db.Invoices.FromSqlInterpolated($"SELECT * FROM dbo.Invoices WITH(UPDLOCK,HOLDLOCK) WHERE PublicToken={e.DocumentToken} AND ClientTenantId={e.ClientTenantId} AND OutletId={e.OutletId} AND IsSalesReturn=0").SingleAsync(ct);
            // Already paid is direct payments plus receivable allocations, e.g. 300 + 200 = 500
            // against a 1000 total.
            paid = await db.Payments.Where(x => x.InvoiceId == invoice.Id).SumAsync(x => (decimal?)x.Amount, ct) ?? 0;
            var cleared = await db.Database.SqlQuery<decimal>(
                $"SELECT CONVERT(decimal(18,2),COALESCE(SUM(Amount),0)) AS Value FROM dbo.ReceivableAllocations WHERE ClientTenantId={e.ClientTenantId} AND InvoiceId={invoice.Id}").SingleAsync(ct);
            paid += cleared;
            amount = invoice.GrandTotal;
            CheckBalance(s, paid, amount, replay);
            var payment = new Payment { InvoiceId = invoice.Id, Amount = e.Amount, Method = Shared.Enums.PaymentMethod.Online, ReferenceNumber = utr, PaymentDate = e.ReceivedAt, ClientCommandId = e.PublicId, ClientCommandHash = hash };
            db.Payments.Add(payment);
            // With a total of 1000 and 500 paid, an evidence amount of 500 gives Paid and 300
            // gives Partial. CheckBalance has already rejected anything above the balance.
            invoice.PaymentStatus = paid + e.Amount >= amount ? Shared.Enums.PaymentStatus.Paid : Shared.Enums.PaymentStatus.Partial;
            await db.SaveChangesAsync(ct);
            // The payment id exists only after SaveChangesAsync and becomes the ReferenceId that
            // the journal query below filters on.
            receiptId = payment.Id;
            reference = "Payment";
        }
        else if (e.DocumentType == "Jobsheet")
        {
            var job = await db.Jobsheets.FromSqlInterpolated($"SELECT * FROM dbo.Jobsheets WITH(UPDLOCK,HOLDLOCK) WHERE PublicToken={e.DocumentToken} AND ClientTenantId={e.ClientTenantId} AND OutletId={e.OutletId}").SingleAsync(ct);
            if (job.Status is "Delivered" or "Cancelled") throw new InvalidOperationException("Verified payment needs review: the jobsheet is already closed.");
            // The jobsheet total is the sum of its repair lines, and paid is the advance plus
            // earlier gateway payments.
            amount = await db.Database.SqlQuery<decimal>($"SELECT CONVERT(decimal(18,2),COALESCE(SUM(LineTotal),0)) AS Value FROM dbo.JobsheetRepairItems WHERE JobsheetId={job.Id}").SingleAsync(ct);
            var advance = job.AdvanceAmount;
            var collected = await db.Database.SqlQuery<decimal>($"SELECT CONVERT(decimal(18,2),COALESCE(SUM(Amount),0)) AS Value FROM dbo.JobsheetGatewayPayments WHERE JobsheetId={job.Id}").SingleAsync(ct);
            paid = advance + collected;
            CheckBalance(s, paid, amount, replay);
            // The tender account prefers a Upi mapping over Online and otherwise falls back to the
            // BANK account; a missing tender or CUSTOMER_ADVANCE account raises 51421 before
            // anything is inserted.
            await db.Database.ExecuteSqlInterpolatedAsync($@"DECLARE @tender int,@advance int;
SELECT TOP(1) @tender=FinancialAccountId FROM dbo.PaymentAccountMappings WHERE ClientTenantId={e.ClientTenantId} AND OutletId={e.OutletId} AND PaymentMethod IN(N'Upi',N'Online') ORDER BY CASE WHEN PaymentMethod=N'Upi' THEN 0 ELSE 1 END;
IF @tender IS NULL SELECT @tender=Id FROM dbo.FinancialAccounts WHERE ClientTenantId={e.ClientTenantId} AND OutletId={e.OutletId} AND Code=N'BANK';
SELECT @advance=Id FROM dbo.FinancialAccounts WHERE ClientTenantId={e.ClientTenantId} AND OutletId={e.OutletId} AND Code=N'CUSTOMER_ADVANCE';
IF @tender IS NULL OR @advance IS NULL THROW 51421,'Gateway financial accounts are not ready.',1;
INSERT dbo.JobsheetGatewayPayments(ClientTenantId,OutletId,JobsheetId,PaymentOrderId,Amount,UtrNumber,ReceivedAt)
VALUES({e.ClientTenantId},{e.OutletId},{job.Id},{e.PaymentOrderId},{e.Amount},{utr},{e.ReceivedAt});
EXEC dbo.usp_Finance_PostAccounts {e.ClientTenantId},{e.OutletId},N'PaymentOrder',{e.PaymentOrderId},N'GATEWAY_RECEIPT',N'Verified jobsheet payment',{e.ReceivedAt},@tender,@advance,{e.Amount},{e.ConfirmedBy};", ct);
            receiptId = e.PaymentOrderId;
            reference = "PaymentOrder";
        }
        else throw new InvalidOperationException("Unsupported gateway document type.");

        // Ordering by posting key, then account code, keeps the list's JSON stable, so a replay
        // can compare it with the Primary's list.
        postings = await db.Database.SqlQuery<OutletFinancialPosting>($@"SELECT j.PostingKey,a.Code AccountCode,l.DebitAmount Debit,l.CreditAmount Credit,j.OccurredAt
FROM dbo.FinancialJournals j JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id JOIN dbo.FinancialAccounts a ON a.Id=l.FinancialAccountId
WHERE j.ClientTenantId={e.ClientTenantId} AND j.OutletId={e.OutletId} AND j.ReferenceType={reference} AND j.ReferenceId={receiptId}
ORDER BY j.PostingKey,a.Code").ToListAsync(ct);
        // At least two lines are required, and the debit total and the credit total must each
        // equal the evidence amount.
        if (postings.Count < 2 || postings.Sum(x => x.Debit) != e.Amount || postings.Sum(x => x.Credit) != e.Amount)
            throw new InvalidOperationException("Gateway payment did not produce a balanced receipt journal.");
        if (replay && JsonSerializer.Serialize(postings) != JsonSerializer.Serialize(s.Postings))
            throw new InvalidOperationException("Gateway receipt account mapping or journal differs from the Primary.");
        // These fields are filled only after every check passes, and on the Primary they become
        // the values a later replay must reproduce.
        s.BeforePaid = paid;
        s.DocumentAmount = amount;
        s.AfterPaid = paid + e.Amount;
        s.Postings = postings;
        // This row marks the evidence as applied, so the next call with the same id returns false
        // or throws.
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.FinancialSyncCommands(ClientTenantId,OutletId,OperationId,Kind,RequestHash) VALUES({e.ClientTenantId},{e.OutletId},{e.PublicId},N'GatewayEvidence',{hash})", ct);
        return true;
    }

    /// <summary>
    /// With a total of 1000 and 800 paid, an evidence amount of 300 gives 1100, which exceeds the
    /// total and throws. When replaying, before, total and after must each equal the snapshot.
    /// </summary>
    private static void CheckBalance(OutletGatewaySnapshotDto s, decimal paid, decimal amount, bool replay)
    {
        if (paid + s.Evidence.Amount > amount)
            throw new InvalidOperationException("Verified payment exceeds the current document balance; reconcile or refund it before posting.");
        if (replay && (s.BeforePaid != paid || s.DocumentAmount != amount || s.AfterPaid != paid + s.Evidence.Amount))
            throw new InvalidOperationException("Gateway document balance differs from the Primary.");
    }
}
