/*
 * Moves credit-approval one-time codes between the approval table and the SMS outbox for a single
 * tenant and outlet. PendingAsync first expires stale outbox rows and codes. It then returns live
 * approvals that still have a pending 'credit:' outbox row, with their codes unprotected, and
 * AcknowledgeAsync marks those rows relayed. AcceptAsync takes a batch of approvals and queues one
 * protected message per eligible approver phone under 'hub-credit:' keys. Resending identical
 * content is skipped, while reusing an approval id with changed content is refused.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Messaging;

public static class HubCreditSms
{
    /// <summary>
    /// Row shape for the raw SQL query; the property names match the selected columns.
    /// </summary>
    private sealed class PendingCredit
    {
        public Guid Id { get; set; }
        public string ProtectedOtp { get; set; } = "";
        public decimal Amount { get; set; }
        public DateTime ExpiresAt { get; set; }
        public int ApproverRoleId { get; set; }
    }

    public static async Task<List<HubCreditSmsDto>> PendingAsync(
        PosDbContext db, IDataProtectionProvider protection, int tenant,
        int outlet, CancellationToken ct)
    {
        // Clearing expired codes here keeps the query below from ever unprotecting a code that is
        // past its expiry.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE dbo.SmsOutbox SET Status='Expired',SecretPayload=NULL,Detail='Local OTP delivery window expired.'
            WHERE ClientTenantId={tenant} AND OutletId={outlet} AND TemplateCode='ZB_CREDIT_APPROVAL_AMOUNT_OTP'
             AND ExpiresAt<=SYSUTCDATETIME() AND Status IN('Pending','Awaiting configuration');
            UPDATE dbo.ApprovalOtpRequests SET ProtectedOtp=NULL WHERE ClientTenantId={tenant} AND OutletId={outlet} AND ExpiresAt<=SYSUTCDATETIME();
            """, ct);
        // Returns at most 50 unconsumed, unexpired approvals with a stored code, oldest first.
        // Each must have a pending or unconfigured outbox row whose key starts with 'credit:' and
        // the approval id.
        var requests = await db.Database.SqlQuery<PendingCredit>($"""
            SELECT TOP(50) a.Id,a.ProtectedOtp,a.Amount,a.ExpiresAt,a.ApproverRoleId
            FROM dbo.ApprovalOtpRequests a
            WHERE a.ClientTenantId={tenant} AND a.OutletId={outlet} AND a.ActionCode='payment.credit'
             AND a.ConsumedAt IS NULL AND a.ExpiresAt>SYSUTCDATETIME() AND a.ProtectedOtp IS NOT NULL
             AND EXISTS(SELECT 1 FROM dbo.SmsOutbox q WHERE q.ClientTenantId=a.ClientTenantId AND q.OutletId=a.OutletId
             AND q.EventKey LIKE CONCAT('credit:',CONVERT(nvarchar(36),a.Id),':%') AND q.TemplateCode='ZB_CREDIT_APPROVAL_AMOUNT_OTP'
             AND q.Status IN('Pending','Awaiting configuration')) ORDER BY a.CreatedAt;
            """).ToListAsync(ct);
        // Unprotect succeeds only with the same purpose string that protected ProtectedOtp, and it
        // throws on any value it cannot read.
        var provider = protection.CreateProtector("Galdano.CreditApprovalOtp.v1");
        return requests.Select(x => new HubCreditSmsDto(
            x.Id, provider.Unprotect(x.ProtectedOtp), x.Amount, x.ExpiresAt,
            x.ApproverRoleId)).ToList();
    }

    /// <summary>
    /// Marks every pending row for the approval as relayed and drops its secret payload, so the
    /// code no longer sits in the outbox.
    /// </summary>
    public static Task AcknowledgeAsync(
        PosDbContext db, int tenant, int outlet, Guid id, CancellationToken ct) =>
        db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE dbo.SmsOutbox SET Status='Relayed',SecretPayload=NULL,Detail='Accepted by Cloud queue; this is not a delivery receipt.'
            WHERE ClientTenantId={tenant} AND OutletId={outlet} AND EventKey LIKE {$"credit:{id:D}:%"}
             AND TemplateCode='ZB_CREDIT_APPROVAL_AMOUNT_OTP' AND Status IN('Pending','Awaiting configuration');
            """, ct);

    public static async Task AcceptAsync(
        PosDbContext db, IDataProtectionProvider protection, int tenant,
        int outlet, IReadOnlyList<HubCreditSmsDto> requests, CancellationToken ct)
    {
        // Duplicate approval ids within one batch are refused, as are batches of more than 50.
        if (requests.Count > 50 || requests.Select(x => x.ApprovalId).Distinct().Count() != requests.Count)
            throw new InvalidOperationException(
                "Submit at most 50 distinct credit delivery requests.");
        var now = DateTime.UtcNow;
        // Codes must be exactly six ASCII digits. Amounts must be positive with at most two
        // decimals, so 12.50 passes and 12.345 fails. Expiry must be more than five minutes ahead
        // of this server's clock.
        if (requests.Any(x => x.ApprovalId == Guid.Empty || x.ApproverRoleId <= 0
            || x.Otp is null || x.Otp.Length != 6 || !x.Otp.All(char.IsAsciiDigit)
            || x.Amount <= 0m || x.Amount > 9_999_999_999_999_999.99m
            || decimal.Round(x.Amount, 2) != x.Amount
            || x.ExpiresAt <= now.AddMinutes(5)))
            throw new InvalidOperationException(
                "Invalid credit delivery request or expiry. Check the Primary clock.");
        // Serializable isolation plus the locked counts mean a failure on any request rolls back
        // the whole batch. Disposing the transaction without committing discards the rows already
        // queued for earlier requests.
        await using var tx = await db.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        foreach (var request in requests.Where(x => x.ExpiresAt > now))
        {
            var prefix = $"hub-credit:{outlet}:{request.ApprovalId:D}:%";
            // Ticks and the fixed two-decimal amount keep the fingerprint stable for identical
            // content. Any changed field other than the code changes the hash and so the key; the
            // code itself stays out of the key and travels only in the protected payload.
            var material = FormattableString.Invariant(
                $"{request.ApprovalId:D}|{request.Amount:0.00}|{request.ExpiresAt.Ticks}|{request.ApproverRoleId}");
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
            // Keys are prefix, fingerprint, colon, then phone, so the fingerprint separates
            // identical resends from changed content.
            var commandPrefix = $"hub-credit:{outlet}:{request.ApprovalId:D}:{fingerprint}:";
            var existing = await db.Database.SqlQuery<int>($"""
                SELECT COUNT(*) Value FROM dbo.SmsOutbox WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND EventKey LIKE {prefix}
                """).SingleAsync(ct);
            // The locked count covers every row for this approval. When all of them carry the
            // current fingerprint, the request is a resend and is skipped. Any row with another
            // fingerprint, such as an earlier send of 500.00 now sent as 600.00, makes the batch
            // fail.
            if (existing > 0)
            {
                var modified = await db.Database.SqlQuery<int>($"""
                    SELECT COUNT(*) Value FROM dbo.SmsOutbox WHERE ClientTenantId={tenant} AND EventKey LIKE {prefix} AND EventKey NOT LIKE {commandPrefix + "%"}
                    """).SingleAsync(ct);
                if (modified > 0)
                    throw new InvalidOperationException(
                        "The credit delivery identity was reused with different content.");
                continue;
            }
            // The payload is a JSON array of code, approval id without hyphens and invariant
            // two-decimal amount, protected under its own purpose string.
            var payload = protection.CreateProtector("Galdano.SmsPayload.v1").Protect(
                JsonSerializer.Serialize(new[] { request.Otp,
                    request.ApprovalId.ToString("N"),
                    request.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) }));
            // Recipients come from two sources. The first is active staff assigned to the outlet
            // whose role is the requested approver role with an active rule requiring credit
            // approval. The second is the tenant contact phone, when the tenant is active and that
            // role's code is OWNER in any case. DISTINCT and UNION merge duplicate numbers. Rows
            // are added only for an active, undeleted outlet, and empty phones are dropped.
            await db.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,EventKey,SecretPayload,ExpiresAt)
                SELECT {tenant},{outlet},'ZB_CREDIT_APPROVAL_AMOUNT_OTP',p.Phone,o.Name,
                 CONCAT({commandPrefix},p.Phone),{payload},{request.ExpiresAt}
                FROM dbo.Outlets o CROSS APPLY (
                 SELECT DISTINCT su.PhoneNumber Phone FROM dbo.StaffUsers su
                 JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId=su.Id
                 JOIN dbo.ApprovalRules ar ON ar.ApproverRoleId=su.RoleId AND ar.ActionCode='payment.credit' AND ar.IsActive=1 AND ar.RequiresApproval=1
                 WHERE su.ClientTenantId={tenant} AND su.IsActive=1 AND suo.OutletId={outlet} AND ar.ApproverRoleId={request.ApproverRoleId}
                 UNION SELECT c.ContactPhone FROM dbo.ClientTenants c
                 WHERE c.Id={tenant} AND c.IsActive=1 AND EXISTS(SELECT 1 FROM dbo.ApprovalRules ar JOIN dbo.Roles r ON r.Id=ar.ApproverRoleId
                 WHERE ar.ActionCode='payment.credit' AND ar.IsActive=1 AND ar.RequiresApproval=1 AND UPPER(r.Code)='OWNER' AND ar.ApproverRoleId={request.ApproverRoleId})
                ) p WHERE o.Id={outlet} AND o.ClientTenantId={tenant} AND o.IsActive=1 AND o.IsDeleted=0 AND LEN(p.Phone)>0
                 AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant}
                 AND EventKey=CONCAT({commandPrefix},p.Phone));
                """, ct);
            var queued = await db.Database.SqlQuery<int>($"""
                SELECT COUNT(*) Value FROM dbo.SmsOutbox WHERE ClientTenantId={tenant} AND EventKey LIKE {prefix}
                """).SingleAsync(ct);
            // No matching recipient means nothing was queued, and the throw rolls back the whole
            // batch.
            if (queued == 0)
                throw new InvalidOperationException(
                    "No eligible credit approver mobile number is configured in Cloud.");
        }
        await tx.CommitAsync(ct);
    }
}
