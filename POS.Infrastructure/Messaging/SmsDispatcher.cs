/*
 * Runs one dispatch cycle over the dbo.SmsOutbox queue. Housekeeping SQL first expires, flags and
 * suppresses stale rows and enqueues subscription-expiry notices. A loop then claims one eligible
 * row at a time by moving it to 'Sending', re-checks it against current invoice, order and
 * permission state, builds its variables, renders them through Render, reserves budget and hands
 * the message to the transport. The outcome is written back only while the row is still 'Sending'.
 * Transient provider rejections reschedule the row and extend a provider-wide cooldown through
 * CooldownAsync.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using POS.Infrastructure.Data;
using POS.Shared.Utilities;

namespace POS.Infrastructure.Messaging;

/// <summary>
/// The environment is optional and is passed to the link builders only when the transport is a
/// LocalSmsTransport.
/// </summary>
public sealed class SmsDispatcher(PosDbContext db, ISmsTransport transport, IOptions<SmsOptions> options,
    IDataProtectionProvider protection, IHostEnvironment? environment = null)
{
    public async Task ProcessAsync(CancellationToken ct, bool? otpOnly = null)
    {
        // When otpOnly is true, reconciliation, order collection and the housekeeping batch are
        // skipped, and only the claim loop runs.
        if (otpOnly != true)
        {
            await SmsReceipts.ReconcileAsync(db, ct);
            await CustomOrderSms.CollectAsync(db, ct);
        }
        // Terminal transitions clear SecretPayload. A 'Sending' row claimed over 5 minutes ago
        // becomes 'Needs review' rather than being retried, because the provider may already have
        // it. The insert keys each notice by subscription id and EndsAt, so a renewed end date
        // gets a new key, and the NOT EXISTS under UPDLOCK,HOLDLOCK stops concurrent runs from
        // inserting the same key twice.
        if (otpOnly != true) await db.Database.ExecuteSqlRawAsync("""
UPDATE dbo.SmsOutbox SET Status='Expired',SecretPayload=NULL,Detail='The delivery window expired.'
WHERE ExpiresAt<=SYSUTCDATETIME() AND Status IN('Awaiting configuration','Pending');
UPDATE dbo.SmsOutbox SET Status='Needs review',SecretPayload=NULL,Detail='Delivery outcome is unknown. Check the provider before resending.'
WHERE Status='Sending' AND ClaimedAt<DATEADD(minute,-5,SYSUTCDATETIME());
UPDATE dbo.ApprovalOtpRequests SET ProtectedOtp=NULL WHERE ExpiresAt<=SYSUTCDATETIME() AND ProtectedOtp IS NOT NULL;
UPDATE dbo.SmsOutbox SET Status='Suppressed',SecretPayload=NULL,Detail='SMS is disabled for this client, outlet or subscription.'
WHERE Status IN('Awaiting configuration','Pending') AND dbo.fn_SmsQueueAllowed(ClientTenantId,OutletId,TemplateCode,EventKey)=0;
INSERT dbo.SmsOutbox(ClientTenantId,TemplateCode,Recipient,ShopName,DocumentType,EventKey,ExpiresAt)
SELECT s.ClientTenantId,'ZB_SUBSCRIPTION_EXPIRY',c.ContactPhone,CONVERT(varchar(20),s.EndsAt,106),'Subscription',
 CONCAT('subscription-expiry:',s.Id,':',CONVERT(varchar(33),s.EndsAt,126)),DATEADD(hour,24,SYSUTCDATETIME())
FROM dbo.TenantSubscriptions s JOIN dbo.ClientTenants c ON c.Id=s.ClientTenantId
WHERE s.Status IN('Active','Trial') AND s.EndsAt>SYSUTCDATETIME() AND s.EndsAt<=DATEADD(day,7,SYSUTCDATETIME()) AND c.IsActive=1 AND LEN(c.ContactPhone)>0
AND dbo.fn_SmsScheduledAllowed(s.ClientTenantId,NULL)=1 AND dbo.fn_SmsMessageAllowed(s.ClientTenantId,NULL,'ZB_SUBSCRIPTION_EXPIRY')=1
AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox q WITH(UPDLOCK,HOLDLOCK) WHERE q.ClientTenantId=s.ClientTenantId AND q.EventKey=CONCAT('subscription-expiry:',s.Id,':',CONVERT(varchar(33),s.EndsAt,126)));
""", ct);
        // Without a usable transport, or for DLT without an EntityId, nothing is claimed and
        // queued rows wait for a later cycle.
        if (!transport.IsAvailable || transport.ProviderCode == "DLT" && string.IsNullOrWhiteSpace(options.Value.EntityId)) return;
        var cycleStarted = System.Diagnostics.Stopwatch.StartNew();
        // The batch size is clamped, so 0 becomes 1 and 500 becomes 200. Both limits are checked
        // only before a claim, so one send (up to its 30-second timeout) can overrun the 20
        // seconds.
        for (var processed = 0; processed < Math.Clamp(options.Value.QueueBatchSize, 1, 200)
            && cycleStarted.Elapsed < TimeSpan.FromSeconds(20); processed++)
        {
            // Other providers need the single connection row (Id=1) to name them and be enabled.
            // It is checked before every claim, so disabling it mid-cycle stops the loop.
            if (transport.ProviderCode is not ("DLT" or "LocalInbox")
                && await db.Database.SqlQuery<int>(
                    $"SELECT COUNT(*) Value FROM dbo.SmsProviderConnection WHERE Id=1 AND Provider={transport.ProviderCode} AND Enabled=1")
                    .SingleAsync(ct) == 0)
                return;
            // Takes the oldest due row in the lowest Priority whose template has a route for this
            // provider and whose provider has no active cooldown. The UPDLOCK,ROWLOCK
            // UPDATE…OUTPUT claims it atomically, so concurrent dispatchers cannot take the same
            // row.
            var rows = await db.Database.SqlQueryRaw<QueuedSms>("""
;WITH nextMessage AS (
 SELECT TOP(1) q.* FROM dbo.SmsOutbox q WITH(UPDLOCK,ROWLOCK)
 WHERE q.Status IN('Awaiting configuration','Pending') AND q.ExpiresAt>SYSUTCDATETIME()
 AND q.NextAttemptAt<=SYSUTCDATETIME() AND (@Lane=-1 OR q.Priority=@Lane)
 AND NOT EXISTS(SELECT 1 FROM dbo.SmsProviderCooldown WHERE Provider=@Provider AND RetryAfter>SYSUTCDATETIME())
 AND dbo.fn_SmsQueueAllowed(q.ClientTenantId,q.OutletId,q.TemplateCode,q.EventKey)=1
 AND ((@Provider='DLT' AND EXISTS(SELECT 1 FROM dbo.SmsTemplateRegistrations t WHERE t.Code=q.TemplateCode AND t.Enabled=1 AND t.DltTemplateId<>''))
 OR (@Provider='LocalInbox' AND EXISTS(SELECT 1 FROM dbo.SmsEventModules e WHERE e.TemplateCode=q.TemplateCode))
 OR (@Provider NOT IN('DLT','LocalInbox') AND EXISTS(SELECT 1 FROM dbo.SmsProviderRoutes t WHERE t.Provider=@Provider AND t.Code=q.TemplateCode AND t.Enabled=1 AND t.ProviderTemplateId<>'')))
 ORDER BY q.Priority,q.Id
)
UPDATE nextMessage SET Status='Sending',ClaimedAt=SYSUTCDATETIME()
OUTPUT inserted.Id,inserted.ClientTenantId,inserted.OutletId,inserted.TemplateCode,inserted.Recipient,inserted.ShopName,
 inserted.DocumentType,inserted.DocumentToken,inserted.SecretPayload,inserted.AutomaticRetries,inserted.EventKey;
""", new SqlParameter("@Provider", transport.ProviderCode),
                new SqlParameter("@Lane", otpOnly == null ? -1 : otpOnly == true ? 0 : 1)).ToListAsync(ct);
            // At most one row comes back; none means nothing is eligible now.
            var row = rows.SingleOrDefault();
            if (row == null) return;
            // Until SendAsync is reached, an InvalidOperationException means a configuration
            // problem. After that point, any failure leaves the delivery outcome unknown.
            var attempted = false;
            string status, detail;
            try
            {
                // An empty result from the phone normaliser counts as an unusable number.
                var recipient = SmsValues.Phone(row.Recipient);
                if (recipient.Length == 0) throw new InvalidOperationException("Invalid customer mobile number.");
                var definition = SmsTemplateCatalog.Get(row.TemplateCode);
                // Payment reminders are re-validated at send time, because the balance may have
                // changed since they were queued.
                if (row.TemplateCode == "ZB_PAYMENT_REMINDER" && row.DocumentToken is { } paymentReminderToken)
                {
                    // Only automatic reminders, marked by their EventKey prefix, depend on the
                    // tenant having an enabled reminder policy.
                    if (row.EventKey.StartsWith("auto-reminder:", StringComparison.Ordinal) &&
                        await db.Database.SqlQuery<int>(
                            $"SELECT COUNT(*) Value FROM dbo.SmsReminderPolicies WHERE ClientTenantId={row.ClientTenantId} AND Enabled=1").SingleAsync(ct) == 0)
                    {
                        await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOutbox SET Status='Suppressed',Detail='Automatic reminders were disabled.' WHERE Id={row.Id}", ct);
                        continue;
                    }
                    // A stale or backlogged primary hub means the server's payment data may lag
                    // the outlet. The row is deferred 5 minutes instead of being sent, and
                    // housekeeping still expires it at ExpiresAt.
                    if (await db.Database.SqlQuery<int>($"""
SELECT COUNT(*) Value FROM dbo.OutletHubRegistrations WHERE ClientTenantId={row.ClientTenantId} AND OutletId={row.OutletId}
 AND IsEnabled=1 AND HubRole='Primary' AND (LastSuccessfulSyncUtc IS NULL OR LastSuccessfulSyncUtc<DATEADD(minute,-5,SYSUTCDATETIME())
 OR LastSeenAtUtc IS NULL OR LastSeenAtUtc<DATEADD(minute,-5,SYSUTCDATETIME()) OR PendingUploadCount>0 OR FailedOperationCount>0)
""").SingleAsync(ct) > 0)
                    {
                        await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOutbox SET Status='Pending',ClaimedAt=NULL,NextAttemptAt=DATEADD(minute,5,SYSUTCDATETIME()),Detail='Waiting for current outlet payment data.' WHERE Id={row.Id}", ct);
                        continue;
                    }
                    // Global query filters are bypassed here, so tenant scoping rests on the
                    // explicit ClientTenantId match.
                    var invoice = await db.Invoices.IgnoreQueryFilters().Include(x => x.Payments).Include(x => x.ReceivableAllocations)
                        .FirstOrDefaultAsync(x => x.PublicToken == row.DocumentToken && x.ClientTenantId == row.ClientTenantId, ct);
                    // Example: GrandTotal 1000 with 600 paid and 400 allocated gives 1000 <= 1000,
                    // so the reminder is superseded.
                    if (invoice == null || invoice.IsSalesReturn || invoice.PaymentStatus == POS.Shared.Enums.PaymentStatus.Waived ||
                        invoice.GrandTotal <= invoice.Payments.Sum(x => x.Amount) + invoice.ReceivableAllocations.Sum(x => x.Amount))
                    {
                        await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOutbox SET Status='Superseded',Detail='The invoice no longer has a balance due.' WHERE Id={row.Id}", ct);
                        continue;
                    }
                }
                // Order messages go out only while the order still sits in the stage the template
                // announces. The count must be exactly 1, and a proof message also needs
                // ProofStatus 'Pending'.
                if (row.DocumentType == "Order" && row.TemplateCode != "ZB_ORDER_PAYMENT")
                {
                    var orderStatus = row.TemplateCode switch
                    {
                        "ZB_ORDER_QUOTE" => "Quoted",
                        "ZB_ORDER_CONFIRMED" => "Confirmed",
                        "ZB_ORDER_PROOF" => "ProofApproval",
                        "ZB_ORDER_READY" => "Ready",
                        "ZB_ORDER_DISPATCHED" => "OutForDelivery",
                        "ZB_ORDER_COMPLETED" => "Completed",
                        "ZB_ORDER_CANCELLED" => "Cancelled",
                        _ => ""
                    };
                    if (await db.Database.SqlQuery<int>($"""
SELECT COUNT(*) Value FROM outlet.CustomOrders WHERE CustomerToken={row.DocumentToken} AND ClientTenantId={row.ClientTenantId} AND OutletId={row.OutletId} AND Status={orderStatus} AND ({orderStatus}<>'ProofApproval' OR ProofStatus='Pending')
""").SingleAsync(ct) != 1)
                    {
                        await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOutbox SET Status='Superseded',Detail='The custom order has moved to another stage.' WHERE Id={row.Id}", ct);
                        continue;
                    }
                }
                // A protected SecretPayload takes precedence over everything else. Otherwise the
                // variables depend on DocumentType, and document links need a token and a positive
                // OutletId. The throws happen before attempted is set, so these rows end as 'Needs
                // configuration'.
                var variables = row.SecretPayload != null
                    ? JsonSerializer.Deserialize<string[]>(protection.CreateProtector("Galdano.SmsPayload.v1")
                        .Unprotect(row.SecretPayload)) ?? []
                    : definition.Variables.Length == 0 ? []
                    : row.DocumentType == "Test" ? [row.ShopName]
                    : row.DocumentType == "Subscription" ? [row.ShopName, SmsShortLinks.PublicUrl(options.Value.PublicBaseUrl, "subscription", transport is LocalSmsTransport ? environment : null)]
                    : row.DocumentToken is not { } token ? throw new InvalidOperationException("Document link is missing.")
                    : row.OutletId is not > 0 ? throw new InvalidOperationException("An outlet is required for the customer link.")
                    : new[] { row.ShopName, SmsShortLinks.Url(options.Value.PublicBaseUrl,
                        await SmsShortLinks.CreateAsync(db, row.ClientTenantId, row.OutletId.Value,
                            row.DocumentType is "Repair" or "Order" ? row.DocumentType : "Invoice", token, ct),
                        transport is LocalSmsTransport ? environment : null) };
                // Render checks the variables against the template tags and throws on any
                // mismatch.
                var message = Render(definition.Content, variables, transport is LocalSmsTransport);
                var route = await SmsRouting.ResolveAsync(db, transport, row.TemplateCode, variables, ct);
                // Permission is checked again just before budget and send, so a change made after
                // the claim still stops delivery.
                if (!await SmsAccess.MessageAllowedAsync(db, row.ClientTenantId, row.OutletId, row.TemplateCode, ct))
                {
                    await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOutbox SET Status='Suppressed',SecretPayload=NULL,Detail='SMS was disabled before delivery.' WHERE Id={row.Id}", ct);
                    continue;
                }
                // Reservation is tied to the outbox row id. A refusal ends the row as 'Limit
                // reached' without sending.
                if (!await SmsBudget.ReserveAsync(db, row.Id, row.ClientTenantId, message, ct))
                {
                    await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOutbox SET Status='Limit reached',SecretPayload=NULL,Detail='Monthly segment allowance or spending cap reached, or pricing is not configured.' WHERE Id={row.Id}", ct);
                    continue;
                }
                // From here on, any exception is treated as an unknown outcome, not as a
                // configuration error.
                attempted = true;
                // A send-timeout cancellation lands in the general catch as 'Needs review',
                // because ct itself is not cancelled.
                using var sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                sendTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                // The reference combines the tenant and the outbox row id, so it is unique per
                // row.
                var result = await transport.SendAsync(new SmsDelivery($"galdano:{row.ClientTenantId}:{row.Id}",
                        options.Value.EntityId, options.Value.Header, route.TemplateId, recipient, message)
                    { Variables = route.Variables }, sendTimeout.Token);
                // Only a retryable rejection with no provider reference is retried. Example:
                // AutomaticRetries 1 and RetryAfterSeconds 10 give max(10, 60+0..5), a delay of 60
                // to 65 seconds. If the conditional update matches nothing (no longer 'Sending',
                // three retries used, or the delay outlasts ExpiresAt), the row falls through and
                // is recorded as 'Rejected'.
                if (!result.Accepted && result.Retryable && string.IsNullOrEmpty(result.ProviderReference))
                {
                    var retryAfter = Math.Clamp(result.RetryAfterSeconds, 0, 3600);
                    var automatic = row.AutomaticRetries switch { 0 => 15, 1 => 60, _ => 180 };
                    var delay = Math.Max(retryAfter, automatic + Random.Shared.Next(0, 6));
                    await CooldownAsync(delay, ct);
                    if (await db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE dbo.SmsOutbox SET Status='Pending',ClaimedAt=NULL,AutomaticRetries=AutomaticRetries+1,
 NextAttemptAt=DATEADD(second,{delay},SYSUTCDATETIME()),Detail='Provider temporarily rejected the request; retry scheduled.'
WHERE Id={row.Id} AND Status='Sending' AND AutomaticRetries<3 AND ExpiresAt>DATEADD(second,{delay},SYSUTCDATETIME());
""", ct) > 0) continue;
                }
                // This throw happens after attempted is set, so the row ends as 'Needs review'.
                if (result.ProviderReference.Length > 160 || result.Accepted && string.IsNullOrWhiteSpace(result.ProviderReference))
                    throw new InvalidOperationException("Provider acceptance requires a unique reference of at most 160 characters.");
                // The reference is stored before the final status is written.
                await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOutbox SET ProviderReference={result.ProviderReference} WHERE Id={row.Id}", ct);
                status = result.Accepted ? transport is LocalSmsTransport ? "Local inbox" : "Accepted by provider" : "Rejected";
                // A reason code is shown only if it has at most 60 ASCII letters, digits, '-' or
                // '_'. Any other code falls back to generic text.
                var provider = result.ReasonCode is { Length: <= 60 } code &&
                    code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? code : "";
                detail = result.Accepted ? "Accepted for delivery." : string.IsNullOrEmpty(provider) ? "Provider rejected the message." : $"Provider rejected the message: {provider}";
                if (result.Accepted && transport is LocalSmsTransport) detail = "Saved to the local test inbox. No SMS was sent to a phone.";
            }
            catch (InvalidOperationException) when (!attempted)
            { status = "Needs configuration"; detail = "Check the template, variables, public URL and recipient."; }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A failure after the send also holds back the whole provider for 30 seconds. If
                // ct is cancelled, the exception propagates, and the row stays 'Sending' until
                // housekeeping flags it after 5 minutes.
                status = "Needs review"; detail = "Delivery outcome is unknown. Check the provider before resending.";
                if (attempted) await CooldownAsync(30, ct);
            }
            // The Status='Sending' guard keeps this from overwriting a row that housekeeping or a
            // retry reschedule has already moved.
            await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOutbox SET Status={status},Detail={detail},SecretPayload=NULL WHERE Id={row.Id} AND Status='Sending'", ct);
            // Reconciliation runs after every processed message, not only once per cycle.
            await SmsReceipts.ReconcileAsync(db, ct);
        }
    }

    /// <summary>
    /// Upserts one cooldown row per provider and only ever extends RetryAfter. Example: an existing
    /// now+60 stays unchanged by a 30-second call. HOLDLOCK serialises concurrent merges for the
    /// same provider.
    /// </summary>
    private Task<int> CooldownAsync(int seconds, CancellationToken ct) => db.Database.ExecuteSqlInterpolatedAsync($"""
MERGE dbo.SmsProviderCooldown WITH(HOLDLOCK) t USING(SELECT {transport.ProviderCode} Provider,DATEADD(second,{seconds},SYSUTCDATETIME()) RetryAfter) s
ON t.Provider=s.Provider
WHEN MATCHED AND t.RetryAfter<s.RetryAfter THEN UPDATE SET RetryAfter=s.RetryAfter
WHEN NOT MATCHED THEN INSERT(Provider,RetryAfter) VALUES(s.Provider,s.RetryAfter);
""", ct);

    public static string Render(string content, IReadOnlyList<string> values, bool localInbox = false)
    {
        if (Regex.Matches(content, @"\{#(number|alphanumeric|url)#\}").Count != values.Count)
            throw new InvalidOperationException("Variable count mismatch.");
        // The evaluator advances index once per match, pairing the nth tag with values[n].
        var index = 0;
        return Regex.Replace(content, @"\{#(number|alphanumeric|url)#\}", match =>
        {
            var value = values[index++];
            if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl))
                throw new InvalidOperationException("Invalid variable.");
            if (match.Groups[1].Value == "number" && (value.Length > 40 || !value.All(char.IsAsciiDigit)) ||
                match.Groups[1].Value == "alphanumeric" && value.Length > 40)
                throw new InvalidOperationException("Variable does not match the registered tag.");
            if (match.Groups[1].Value == "url" && (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                uri.Scheme != "https" && (!localInbox || !uri.IsLoopback || uri.Scheme != "http") || !string.IsNullOrEmpty(uri.UserInfo)))
                throw new InvalidOperationException("Invalid URL.");
            return value;
        });
    }

    /// <summary>
    /// Receives the claim's OUTPUT columns. Property names must match those column names for
    /// SqlQueryRaw to map them.
    /// </summary>
    private sealed class QueuedSms
    {
        public long Id { get; set; }
        public int ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public string TemplateCode { get; set; } = "";
        public string Recipient { get; set; } = "";
        public string ShopName { get; set; } = "";
        public string DocumentType { get; set; } = "";
        /// <summary>
        /// Null when the row has no linked document. Link-based variables then throw unless
        /// SecretPayload supplies the values.
        /// </summary>
        public Guid? DocumentToken { get; set; }
        /// <summary>
        /// Data-protected JSON string array; it is cleared whenever the row reaches a final state.
        /// </summary>
        public string? SecretPayload { get; set; }
        /// <summary>
        /// Picks the retry backoff: 0 gives 15 seconds, 1 gives 60, and higher gives 180. The
        /// reschedule stops at 3.
        /// </summary>
        public int AutomaticRetries { get; set; }
        public string EventKey { get; set; } = "";
    }
}
