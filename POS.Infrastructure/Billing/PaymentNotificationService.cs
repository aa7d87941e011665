/*
 * Queues, lists, retries and sends payment-confirmation notices by email and SMS for activated
 * subscription checkouts, and works only when not running as an outlet hub. EnqueueAsync adds one
 * row per channel inside the caller's activation transaction. ProcessAsync later expires stale
 * rows, takes up to ten due rows, checks each against its checkout order, claims it with a fresh
 * claim id, sends it through the transport and records the result only while that claim still
 * holds. Each of these state changes adds a JSON entry to the row's HistoryJson, and the
 * administrator methods first pass through Admin.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Services;

namespace POS.Infrastructure.Billing;

/// <summary>
/// Payload handed to the transport: SmsValues carries the template variables in the order Build
/// fills them, and InvoicePdf is empty for non-email channels.
/// </summary>
public sealed record PaymentNotice(Guid Id,
    bool IsTest, string Channel, string Recipient, string Subject, string Html,
    string SmsText, string[] SmsValues, byte[] InvoicePdf, string InvoiceNumber);


/// <summary>
/// Of these settings this service reads only Mode, SmsPortalUrl and the two test recipient lists.
/// </summary>
public sealed class PaymentNotificationOptions
{
    /// <summary>
    /// Readiness compares this with "LocalPreview", which then supplies placeholder recipients when
    /// the matching test list is empty.
    /// </summary>
    public string Mode { get; set; } = "Disabled";
    public string EmailProvider { get; set; } = "Resend";
    public string EmailApiKey { get; set; } = "";
    public string FromEmail { get; set; } = "";
    public string ReplyToEmail { get; set; } = "";
    public bool SmsTemplateApproved { get; set; }
    public string SmsTemplateId { get; set; } = "";
    /// <summary>
    /// The defaults line up with the two values Build puts in SmsValues: the dd/MM/yyyy end date
    /// first, then the SMS URL.
    /// </summary>
    public string[] SmsVariableNames { get; set; } = ["valid_until", "url"];
    /// <summary>
    /// Build throws unless this is an absolute https URL with no user info and a non-loopback host.
    /// </summary>
    public string SmsPortalUrl { get; set; } = "https://galdano.com/subscription";
    public bool AllowExternalTestDelivery { get; set; }
    public bool InternationalSmsEnabled { get; set; }
    public string[] TestRecipientEmails { get; set; } = [];
    public string[] TestRecipientMobiles { get; set; } = [];
}

public sealed class PaymentNotificationService(
    PosDbContext db,
    IPaymentNotificationTransport transport,
    IOptions<PaymentNotificationOptions> options,
    IOptions<SubscriptionRazorpayOptions> billing,
    ICurrentUserContext user,
    IConfiguration configuration,
    IOutletHubTransactionBarrier? hubHost = null)
{
    /// <summary>
    /// Target of the joined SELECT in ProcessAsync, so property names must match its column
    /// aliases; InvoiceNumber and PaymentId arrive as empty strings rather than null.
    /// </summary>
    private sealed class QueueRow
    {
        public Guid Id { get; set; }

        public Guid CheckoutId { get; set; }

        public int ClientTenantId { get; set; }

        public string Channel { get; set; } = "";

        public int Attempts { get; set; }

        public bool IsTestMode { get; set; }

        public string OrderStatus { get; set; } = "";

        public string QuoteJson { get; set; } = "";

        public string InvoiceNumber { get; set; } = "";

        public DateTime? PaidAt { get; set; }

        public DateTime? ServiceEndsAt { get; set; }

        public string PaymentId { get; set; } = "";
    }

    /// <summary>
    /// True when a hub barrier is injected or the OutletHub:Enabled setting is on; either one
    /// disables every operation here.
    /// </summary>
    private bool IsHub => hubHost is not null || configuration.GetValue<bool>("OutletHub:Enabled");

    /// <summary>
    /// Guard for the administrator methods: the caller must be a super admin, and the hub check
    /// runs second.
    /// </summary>
    private void Admin()
    {
        if (!user.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only GaldaNo administrators can manage payment notices.");
        if (IsHub) throw new InvalidOperationException("Payment notifications are Cloud-only.");
    }

    /// <summary>
    /// Requires an open transaction so the notice rows commit or roll back with the activation. The
    /// insert crosses the order with the Email and SMS channels, only for an Activated order of
    /// that tenant with an invoice number. UPDLOCK,HOLDLOCK keep the NOT EXISTS check locked until
    /// commit, so concurrent callers cannot add the same checkout and channel twice; a first call
    /// inserts two rows, a repeat inserts none.
    /// </summary>
    public static Task EnqueueAsync(PosDbContext db, Guid checkout, int tenant, CancellationToken ct)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Payment notices must commit with verified activation.");
        return db.Database.ExecuteSqlInterpolatedAsync($"""
INSERT dbo.SubscriptionPaymentNotifications(ClientTenantId,CheckoutId,Channel)
SELECT o.ClientTenantId,o.Id,c.Channel FROM dbo.SubscriptionCheckoutOrders o CROSS JOIN(VALUES('Email'),('SMS'))c(Channel)
WHERE o.Id={checkout} AND o.ClientTenantId={tenant} AND o.Status='Activated' AND o.InvoiceNumber IS NOT NULL
AND NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPaymentNotifications n WITH(UPDLOCK,HOLDLOCK) WHERE n.CheckoutId=o.Id AND n.Channel=c.Channel);
""", ct);
    }

    /// <summary>
    /// Returns every channel row for the checkout, sorted by channel name so Email comes before
    /// SMS.
    /// </summary>
    public async Task<List<PaymentNotificationDto>> ListAsync(Guid checkout, CancellationToken ct)
    {
        Admin();
        return await db.Database.SqlQuery<PaymentNotificationDto>($"""
SELECT Id,CheckoutId,Channel,Status,Attempts,Detail,ProviderReference,UpdatedAt,HistoryJson FROM dbo.SubscriptionPaymentNotifications WHERE CheckoutId={checkout} ORDER BY Channel
""").ToListAsync(ct);
    }

    /// <summary>
    /// Asks the transport about both channels using the billing test mode and the first configured
    /// test recipient; with an empty list the recipient is a placeholder in LocalPreview mode and
    /// an empty string otherwise.
    /// </summary>
    public PaymentNotificationReadiness Readiness()
    {
        Admin();
        bool test = billing.Value.TestMode;
        var email = transport.Ready("Email", test,
            options.Value.TestRecipientEmails.FirstOrDefault() ?? (options.Value.Mode == "LocalPreview" ? "preview@example.test" : ""));
        var sms = transport.Ready("SMS", test,
            options.Value.TestRecipientMobiles.FirstOrDefault() ?? (options.Value.Mode == "LocalPreview" ? "+919000090000" : ""));
        return new PaymentNotificationReadiness
        {
            Mode = options.Value.Mode, EmailReady = email.Ready, SmsReady = sms.Ready,
            EmailDetail = email.Detail, SmsDetail = sms.Detail
        };
    }

    public async Task RetryAsync(Guid id, CancellationToken ct)
    {
        Admin();
        // Caps the actor name at 100 characters before it enters the history entry.
        string actor = user.DisplayName.Length > 100 ? user.DisplayName[..100] : user.DisplayName;
        string actorEntry = JsonSerializer.Serialize(new { At = DateTime.UtcNow, Status = "Retry requested", Detail = actor });
        // Only Failed or WaitingConfiguration rows of a still-activated order with fewer than five
        // attempts match. Attempts is not reset, so a row at four attempts gets one more claim;
        // NextAttemptAt becomes now so the next ProcessAsync pass picks it up.
        int updated = await db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE n SET Status='Pending',NextAttemptAt=SYSUTCDATETIME(),UpdatedAt=SYSUTCDATETIME(),
 Detail='Administrator requested retry after configuration or rejection review.',
 HistoryJson=JSON_MODIFY(n.HistoryJson,'append $',JSON_QUERY({actorEntry}))
FROM dbo.SubscriptionPaymentNotifications n JOIN dbo.SubscriptionCheckoutOrders o ON o.Id=n.CheckoutId AND o.ClientTenantId=n.ClientTenantId
WHERE n.Id={id} AND n.Status IN('Failed','WaitingConfiguration') AND o.Status='Activated' AND n.Attempts<5;
""", ct);
        // Zero rows covers an unknown id as well as a row in a non-retryable state.
        if (updated != 1)
            throw new InvalidOperationException("Only rejected or unconfigured notices with fewer than five attempts can be retried. Uncertain or accepted sends require provider review and cannot be resent here.");
    }

    public async Task ProcessAsync(CancellationToken ct)
    {
        if (IsHub) return;
        // Both history entries are built once per pass and shared by every row each sweep touches.
        string interrupted = JsonSerializer.Serialize(new
        { At = DateTime.UtcNow, Status = "Unknown", Detail = "Interrupted delivery" });
        string expired = JsonSerializer.Serialize(new
        { At = DateTime.UtcNow, Status = "Suppressed", Detail = "Expired delivery window" });
        // First sweep: a row left in Sending more than five minutes after its claim becomes
        // Unknown, never Pending, because the provider may already have received it. Second sweep:
        // Pending or WaitingConfiguration rows created over seven days ago become Suppressed.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE dbo.SubscriptionPaymentNotifications SET Status='Unknown',UpdatedAt=SYSUTCDATETIME(),
 Detail='Worker interrupted during delivery; inspect the provider log before any resend.',
 HistoryJson=JSON_MODIFY(HistoryJson,'append $',JSON_QUERY({interrupted}))
WHERE Status='Sending' AND ClaimedAt<DATEADD(minute,-5,SYSUTCDATETIME());
UPDATE dbo.SubscriptionPaymentNotifications SET Status='Suppressed',UpdatedAt=SYSUTCDATETIME(),
 Detail='Notification aged beyond seven days; no stale success message was sent.',
 HistoryJson=JSON_MODIFY(HistoryJson,'append $',JSON_QUERY({expired}))
WHERE Status IN('Pending','WaitingConfiguration') AND CreatedAt<DATEADD(day,-7,SYSUTCDATETIME());
""", ct);
        // At most ten due rows per pass, earliest NextAttemptAt first with Id as tie-breaker.
        var rows = await db.Database.SqlQueryRaw<QueueRow>("""
SELECT TOP(10) n.Id,n.CheckoutId,n.ClientTenantId,n.Channel,n.Attempts,o.IsTestMode,o.Status OrderStatus,
 o.QuoteJson,COALESCE(o.InvoiceNumber,'') InvoiceNumber,o.PaidAt,o.ServiceEndsAt,COALESCE(o.PaymentId,'') PaymentId
FROM dbo.SubscriptionPaymentNotifications n JOIN dbo.SubscriptionCheckoutOrders o ON o.Id=n.CheckoutId AND o.ClientTenantId=n.ClientTenantId
WHERE n.Status IN('Pending','WaitingConfiguration') AND n.NextAttemptAt<=SYSUTCDATETIME()
ORDER BY n.NextAttemptAt,n.Id
""").ToListAsync(ct);
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            var quote = JsonSerializer.Deserialize<SubscriptionBillingService.BillingQuote>(row.QuoteJson)!;
            // Email rows go to the buyer email; any other channel uses the buyer mobile.
            string recipient = row.Channel == "Email" ? quote.BuyerEmail : quote.BuyerMobile;
            // Re-checks the enqueue conditions, since the order may have changed after the row was
            // queued.
            if (row.OrderStatus != "Activated" || row.InvoiceNumber == "" || row.PaidAt is null)
            {
                await UnclaimedState(row.Id, "Suppressed", "Payment is no longer activated; no success notice sent.", ct);
                continue;
            }
            if (row.Attempts >= 5)
            {
                await UnclaimedState(row.Id, "Failed", "Maximum delivery attempts reached; retain evidence for support.", ct);
                continue;
            }
            // An empty contact is final for this row; it is marked Failed without a claim or an
            // attempt.
            if (string.IsNullOrWhiteSpace(recipient))
            {
                await UnclaimedState(row.Id, "Failed", "The historical payment has no billing contact for this channel.", ct);
                continue;
            }
            // A transport that is not ready parks the row as WaitingConfiguration; UnclaimedState
            // sets it due again five minutes later.
            var readiness = transport.Ready(row.Channel, row.IsTestMode, recipient);
            if (!readiness.Ready)
            {
                await UnclaimedState(row.Id, "WaitingConfiguration", readiness.Detail, ct);
                continue;
            }
            // Build runs before the claim, so its configuration exceptions end the whole pass
            // while the row stays unclaimed.
            var notice = Build(row, quote, recipient);
            Guid claim = Guid.NewGuid();
            string claimHistory = JsonSerializer.Serialize(new { At = DateTime.UtcNow, Status = "Sending", Claim = claim });
            // The claim repeats the selection filters, so only one worker can move a row to
            // Sending. Attempts rises here, which means an interrupted send still counts toward
            // the limit of five.
            int claimed = await db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE n SET Status='Sending',ClaimId={claim},ClaimedAt=SYSUTCDATETIME(),Attempts=Attempts+1,UpdatedAt=SYSUTCDATETIME(),
 HistoryJson=JSON_MODIFY(n.HistoryJson,'append $',JSON_QUERY({claimHistory}))
FROM dbo.SubscriptionPaymentNotifications n JOIN dbo.SubscriptionCheckoutOrders o ON o.Id=n.CheckoutId AND o.ClientTenantId=n.ClientTenantId
WHERE n.Id={row.Id} AND n.Status IN('Pending','WaitingConfiguration') AND n.NextAttemptAt<=SYSUTCDATETIME() AND n.Attempts<5 AND o.Status='Activated';
""", ct);
            // Another worker or a changed order took the row; it is skipped without sending.
            if (claimed != 1) continue;
            PaymentNoticeResult outcome;
            try
            {
                // Linked to ct and capped at 30 seconds, so either one cancels the send.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                outcome = await transport.SendAsync(notice, timeout.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                or JsonException or IOException)
            {
                outcome = new("Unknown", "", "Delivery outcome is uncertain; inspect provider evidence before any resend", false, 0);
            }
            catch (Exception)
            {
                outcome = new("Unknown", "", "Delivery interrupted; inspect provider evidence before any resend", false, 0);
            }
            // Saving uses its own 10-second token instead of ct, so a result is still recorded
            // after the caller cancels.
            using var save = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // row.Attempts is the count before this claim, so only the first three sends can be
            // automatically retried: a retryable result at 0 or 1 returns to Pending, while at 2
            // it keeps the transport status.
            bool retry = outcome.Retryable && row.Attempts < 2;
            // Any status outside the known set is stored as Unknown.
            string status = retry ? "Pending" :
                (outcome.Status is "Pending" or "Preview" or "Accepted" or "Failed" or "Unknown" ? outcome.Status : "Unknown");
            // A reference over 150 characters is dropped entirely, while detail is truncated to
            // 250.
            string reference = outcome.Reference.Length <= 150 ? outcome.Reference : "";
            string detail = outcome.Detail.Length <= 250 ? outcome.Detail : outcome.Detail[..250];
            if (outcome.Retryable && !retry)
                detail = "Provider temporarily rejected the request; automatic retry limit reached. Administrator review required.";
            string entry = JsonSerializer.Serialize(new { At = DateTime.UtcNow, Status = status, Reference = reference, Detail = detail, Claim = claim });
            // Example: Attempts 1 and RetryAfterSeconds 0 gives max(0, 60) = 60 seconds; a
            // RetryAfterSeconds of 7200 is clamped to 3600.
            int wait = Math.Clamp(Math.Max(outcome.RetryAfterSeconds, 30 * (row.Attempts + 1)), 30, 3600);
            // Matching on Sending and this claim id drops the write if the five-minute sweep has
            // already marked the row Unknown.
            await db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE dbo.SubscriptionPaymentNotifications SET Status={status},ProviderReference={reference},Detail={detail},UpdatedAt=SYSUTCDATETIME(),
 NextAttemptAt=DATEADD(second,{wait},SYSUTCDATETIME()),
 HistoryJson=JSON_MODIFY(HistoryJson,'append $',JSON_QUERY({entry}))
WHERE Id={row.Id} AND Status='Sending' AND ClaimId={claim};
""", save.Token);
        }
    }

    /// <summary>
    /// Touches only Pending or WaitingConfiguration rows and makes them due again in five minutes.
    /// History gains an entry only when the status changes, because the CASE reads the pre-update
    /// Status, so a row that keeps waiting updates Detail without growing its history.
    /// </summary>
    private Task UnclaimedState(Guid id, string status, string detail, CancellationToken ct)
        => db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE dbo.SubscriptionPaymentNotifications SET Status={status},Detail={detail},UpdatedAt=SYSUTCDATETIME(),
 NextAttemptAt=DATEADD(minute,5,SYSUTCDATETIME()),
 HistoryJson=CASE WHEN Status<>{status} THEN JSON_MODIFY(HistoryJson,'append $',JSON_QUERY({JsonSerializer.Serialize(new { At = DateTime.UtcNow, Status = status, Detail = detail })})) ELSE HistoryJson END
WHERE Id={id} AND Status IN('Pending','WaitingConfiguration');
""", ct);

    private PaymentNotice Build(QueueRow row, SubscriptionBillingService.BillingQuote q, string recipient)
    {
        // Every value interpolated into the HTML passes through this encoder.
        string E(string s) => WebUtility.HtmlEncode(s);
        // Invoice data handed to the PDF renderer, always marked Activated because only activated
        // orders reach Build.
        var details = new SubscriptionCheckoutDto
        {
            Id = row.CheckoutId, InvoiceNumber = row.InvoiceNumber, PaymentId = row.PaymentId, IsTestMode = row.IsTestMode,
            PlanName = q.Plan.Name, BillingCycle = q.Cycle, Currency = q.Plan.Currency, Subtotal = q.Subtotal, Tax = q.Tax,
            Total = q.Total, PaidAt = row.PaidAt, ServiceEndsAt = row.ServiceEndsAt, Status = "Activated"
        };
        string amount = CurrencyDisplayService.FormatAmount(q.Total, q.Plan.Currency);
        string valid = SubscriptionBillingDate.Format(row.ServiceEndsAt, "dd MMM yyyy");
        string portal = billing.Value.PortalUrl;
        // Because && binds tighter than ||, the URL must parse, have no user info, and use https;
        // plain http is accepted only for a loopback URL on a test-mode order.
        if (!Uri.TryCreate(portal, UriKind.Absolute, out var portalUri) || portalUri.UserInfo != ""
            || portalUri.Scheme != "https" && (!row.IsTestMode || !portalUri.IsLoopback || portalUri.Scheme != "http"))
            throw new InvalidOperationException("Configure the secure subscription portal URL.");
        string html = $$"""
<!doctype html><html><body style="margin:0;background:#edf4f3;font-family:Arial,sans-serif;color:#173743;padding:24px">
<table role="presentation" style="max-width:620px;width:100%;margin:auto;background:white;border-radius:20px;border:1px solid #dce8e6"><tr><td style="padding:32px;border-top:6px solid #0b8a80">
<img src="cid:galdano-logo" width="170" alt="GaldaNo"><p style="color:#008574;font-size:12px;letter-spacing:2px">PAYMENT CONFIRMED</p>
<h1 style="font-size:28px">Thank you for choosing GaldaNo</h1>
{{(row.IsTestMode ? "<p style=\"padding:12px;background:#fff2ce;color:#765100\">TEST MODE · No real money was collected.</p>" : "")}}
<p>Hello {{E(q.BuyerName)}}, your payment has been verified and your subscription is active.</p>
<table style="width:100%;background:#f1faf7;padding:20px;border-radius:12px;line-height:2"><tr><td>Plan</td><td><b>{{E(q.Plan.Name)}} · {{E(q.Cycle)}}</b></td></tr>
<tr><td>Total paid</td><td><b>{{E(amount)}}</b></td></tr><tr><td>Invoice</td><td>{{E(row.InvoiceNumber)}}</td></tr>
<tr><td>Valid until</td><td>{{E(valid)}}</td></tr></table>
<p>Your invoice PDF is attached. Keep this email for your records.</p>
<p><a href="{{E(portal)}}" style="display:inline-block;background:#087d72;color:white;text-decoration:none;padding:14px 22px;border-radius:10px">Manage subscription</a></p>
<p style="font-size:12px;color:#708790">Payment reference: {{E(row.PaymentId)}}<br>GaldaNo · Powered by Syrenix Software</p>
</td></tr></table></body></html>
""";
        string smsUrl = options.Value.SmsPortalUrl;
        // Stricter than the email link: https and a non-loopback host are required even for test
        // orders.
        if (!Uri.TryCreate(smsUrl, UriKind.Absolute, out var smsUri) || smsUri.Scheme != "https"
            || smsUri.UserInfo != "" || smsUri.IsLoopback)
            throw new InvalidOperationException("Configure the public HTTPS subscription URL for the approved renewal SMS");
        string[] vars = [SubscriptionBillingDate.Format(row.ServiceEndsAt, "dd/MM/yyyy"), smsUrl];
        // The plain text embeds the same two values as vars, so it matches the template variables.
        string sms = "Thank you for renewing your Galdano subscription. Your plan is valid until " + vars[0] + ". View details: " + smsUrl;
        // Test orders get a "[TEST] " subject prefix, and the invoice PDF is rendered only for the
        // Email channel.
        return new(row.Id, row.IsTestMode, row.Channel, recipient, (row.IsTestMode ? "[TEST] " : "") + "Payment confirmed · " + row.InvoiceNumber,
            html, sms, vars, row.Channel == "Email" ? SubscriptionInvoiceRenderer.Pdf(q, details) : [], row.InvoiceNumber);
    }
}
