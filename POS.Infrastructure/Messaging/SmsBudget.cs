/*
 * Counts the SMS segments a text needs and reserves monthly budget for one outbox message.
 * ReserveAsync sizes the message with Segments first. Then, in one serializable transaction, it
 * checks the outbox row, any existing reservation and the tenant's spend cap before a guarded
 * insert.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Messaging;

public static class SmsBudget
{
    private const string Basic7 = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
    private const string Extended7 = "\f^{}\\[~]|€";

    public static int Segments(string text)
    {
        // GSM 7-bit counting applies only if every char is in the basic or extension set.
        // Otherwise UTF-16 units are counted against 70 and 67.
        bool gsm = text.All(c => Basic7.Contains(c) || Extended7.Contains(c));
        int units = gsm ? text.Sum(c => Extended7.Contains(c) ? 2 : 1) : text.Length;
        if (units <= (gsm ? 160 : 70)) return 1;
        // Multi-part segments hold less: 161 basic chars fill 153, then 8, giving 2 segments.
        int limit = gsm ? 153 : 67, total = 1, used = 0;
        // Walking by runes keeps a surrogate pair or an extension char's two units inside one
        // segment.
        foreach (var r in text.EnumerateRunes())
        {
            int add = gsm ? (Extended7.Contains((char)r.Value) ? 2 : 1) : r.Utf16SequenceLength;
            if (used + add > limit) { total++; used = 0; }
            used += add;
        }
        return total;
    }

    public static async Task<bool> ReserveAsync(PosDbContext db,long id,int tenant,string message,CancellationToken ct)
    {
        int segments = Segments(message);
        // Serializable isolation plus UPDLOCK and HOLDLOCK on the budget row hold the lock until
        // commit, so reservations for one tenant queue behind each other.
        await using IDbContextTransaction tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var caps=await db.Database.SqlQuery<decimal>($"""
            SELECT MonthlySpendLimit Value FROM dbo.SmsClientBudgets WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant}
            """).ToListAsync(ct);
        // A tenant with no budget row gets a cap of 0 and is refused below; more than one row
        // throws.
        decimal cap=caps.SingleOrDefault();
        int exists=await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SmsOutbox WHERE Id={id} AND ClientTenantId={tenant} AND dbo.fn_SmsQueueAllowed(ClientTenantId,OutletId,TemplateCode,EventKey)=1").SingleAsync(ct);
        if(exists==0) { await tx.CommitAsync(ct);return false; }
        int reserved=await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SmsUsageReservations WHERE OutboxId={id} AND ClientTenantId={tenant}").SingleAsync(ct);
        // An existing reservation for this outbox id returns true without charging again.
        if(reserved>0) { await tx.CommitAsync(ct);return true; }
        if(cap<=0m) { await tx.CommitAsync(ct);return false; }
        // The plan comes from the tenant's subscription ordered Active, GracePeriod, PastDue,
        // Trial, then newest id. A row is inserted only when the plan has a price and both monthly
        // totals stay within limits. For example, with a price of 0.25, 3 segments add 0.75; with
        // 9.50 already spent against a cap of 10 the total exceeds it, so nothing is inserted.
        int inserted=await db.Database.ExecuteSqlInterpolatedAsync($"""
INSERT dbo.SmsUsageReservations(OutboxId,ClientTenantId,MonthStart,Segments,ReservedCost)
SELECT q.Id,q.ClientTenantId,DATEFROMPARTS(YEAR(SYSUTCDATETIME()),MONTH(SYSUTCDATETIME()),1),{segments},{segments}*l.SegmentPrice
FROM dbo.SmsOutbox q
CROSS APPLY(SELECT TOP(1) PlanCode FROM dbo.TenantSubscriptions WHERE ClientTenantId=q.ClientTenantId
ORDER BY CASE Status WHEN 'Active' THEN 0 WHEN 'GracePeriod' THEN 1 WHEN 'PastDue' THEN 2 WHEN 'Trial' THEN 3 ELSE 4 END,Id DESC) s
JOIN dbo.SmsPlanLimits l WITH(HOLDLOCK) ON l.PlanCode=s.PlanCode
CROSS APPLY(SELECT COALESCE(SUM(Segments),0) Segments,COALESCE(SUM(ReservedCost),0) Cost FROM dbo.SmsUsageReservations
WHERE ClientTenantId=q.ClientTenantId AND MonthStart=DATEFROMPARTS(YEAR(SYSUTCDATETIME()),MONTH(SYSUTCDATETIME()),1)) used
WHERE q.Id={id} AND q.ClientTenantId={tenant} AND dbo.fn_SmsQueueAllowed(q.ClientTenantId,q.OutletId,q.TemplateCode,q.EventKey)=1
AND l.SegmentPrice IS NOT NULL AND used.Segments+{segments}<=l.MonthlySegments AND used.Cost+{segments}*l.SegmentPrice<={cap};
""",ct);
        // Each return path commits, which releases the locks.
        await tx.CommitAsync(ct);
        return inserted==1;
    }
}
