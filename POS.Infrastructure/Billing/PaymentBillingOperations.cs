/*
 * Checks whether a payment notice can be sent by email or SMS under the configured mode, then
 * delivers it. In local preview it saves the notice as a JSON file; otherwise it sends SMS through
 * the platform SMS transport, or email through the Resend HTTP API. SendAsync calls Ready first
 * and throws on any failure, so every send repeats the same checks. The notice Id names the
 * preview file and builds the provider keys, so a retry of one notice reuses the same key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Services;
using POS.Infrastructure.Messaging;
using POS.Infrastructure.Data;
using POS.Shared;
using System.Net.Http.Json;
using System.Text.Json;

namespace POS.Infrastructure.Billing;

/// <summary>
/// Status is "Preview", "Accepted" or "Failed" here; Retryable and RetryAfterSeconds are set only
/// for SMS rejections and email rate limits.
/// </summary>
public sealed record PaymentNoticeResult(string Status, string Reference, string Detail, bool Retryable = false, int RetryAfterSeconds = 0);

public sealed class PaymentNotificationTransport(IHttpClientFactory clients, ISmsTransport sms, IOptions<PaymentNotificationOptions> settings, IOptions<SmsOptions> smsSettings, IHostEnvironment environment) : IPaymentNotificationTransport
{
    private PaymentNotificationOptions Options => settings.Value;
    /// <summary>
    /// Checks run in order and the first failure returns its message, so channel, mode and
    /// recipient format are judged before any provider configuration.
    /// </summary>
    public (bool Ready, string Detail) Ready(string channel, bool test, string recipient)
    {
        if (channel is not ("Email" or "SMS")) return (false, "Unsupported notification channel");
        if (Options.Mode is not ("LocalPreview" or "External")) return (false, "Payment notifications are disabled; configure the platform sender");
        // SMS numbers must be 8 to 16 characters: a '+', then digits with a nonzero first digit.
        // "+919876543210" passes and "+0919876543" fails. The length test runs first, so
        // recipient[1] always exists.
        if ((channel == "Email" && !ValidEmail(recipient)) || (channel == "SMS" && (recipient.Length < 8 || recipient.Length > 16 || recipient[0] != '+' || recipient[1] == '0' || !recipient.Substring(1).All(char.IsAsciiDigit)))) return (false, "A valid billing recipient is required for this channel");
        // Local preview is ready only in Development with test set, and it never looks at provider
        // settings.
        if (Options.Mode == "LocalPreview") return environment.IsDevelopment() && test ? (true, "Development preview; nothing is sent") : (false, "Local preview requires Development and Test Mode");
        if (Options.Mode != "External") return (false, "Payment notifications are disabled; configure the platform sender");
        // External test sends need AllowExternalTestDelivery and an allow-listed recipient. Emails
        // are matched ignoring case; mobiles must match exactly.
        if (test && (!Options.AllowExternalTestDelivery || !(channel == "Email" ? Options.TestRecipientEmails.Contains(recipient, StringComparer.OrdinalIgnoreCase) : Options.TestRecipientMobiles.Contains(recipient, StringComparer.Ordinal)))) return (false, "External Test Mode delivery requires an explicitly allowed test recipient");
        if (channel == "Email") return Options.EmailProvider == "Resend" && Options.EmailApiKey.Length > 0 && ValidEmail(Options.FromEmail) && (Options.ReplyToEmail == "" || ValidEmail(Options.ReplyToEmail)) ? (true, "") : (false, "Configure the Resend sender, verified domain and private API key");
        if (channel != "SMS") return (false, "Unsupported notification channel");
        if (!Options.SmsTemplateApproved) return (false, "Confirm MSG91/DLT approval before enabling the renewal SMS template");
        if (!sms.IsAvailable || sms.ProviderCode == "LocalInbox") return (false, "Configure the platform SMS provider");
        // The template id must be 1 to 80 ASCII letters or digits. There must be exactly two
        // variable names, distinct ignoring case, each up to 40 letters, digits or underscores,
        // and neither may be "mobiles" or "CRQID".
        if (Options.SmsTemplateId.Length is < 1 or > 80 || !Options.SmsTemplateId.All(char.IsAsciiLetterOrDigit) || Options.SmsVariableNames.Length != 2 || Options.SmsVariableNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2 || Options.SmsVariableNames.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 40 || !x.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') || x.Equals("mobiles", StringComparison.OrdinalIgnoreCase) || x.Equals("CRQID", StringComparison.OrdinalIgnoreCase))) return (false, "Configure the approved renewal SMS template and its two variable names");
        // Any number not starting with +91 needs InternationalSmsEnabled.
        if (!recipient.StartsWith("+91", StringComparison.Ordinal) && !Options.InternationalSmsEnabled) return (false, "International SMS requires a provider-enabled route; email remains available");
        return (true, "");
    }
    private static bool ValidEmail(string value) => System.Net.Mail.MailAddress.TryCreate(value, out var address) && address.Address == value && !value.Any(c => c is '\r' or '\n');
    public async Task<PaymentNoticeResult> SendAsync(PaymentNotice n, CancellationToken ct)
    {
        var readiness = Ready(n.Channel, n.IsTest, n.Recipient);
        if (!readiness.Ready) throw new InvalidOperationException(readiness.Detail);
        if (Options.Mode == "LocalPreview")
        {
            var directory = Path.Combine(environment.ContentRootPath, "App_Data", "payment-notification-preview");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, n.Id.ToString("N") + ".json");
            // An existing file is left untouched, so a repeated send verifies and returns the
            // stored notice.
            if (!File.Exists(path))
            {
                // The JSON is written to a uniquely named temp file, then moved without overwrite,
                // so the final path never holds a partial file. If a concurrent attempt wins the
                // move, the IOException is swallowed because the path now exists.
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await using var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true);
                    // The cid logo reference is replaced with an inline data URI, so the saved
                    // HTML shows the logo with no attachment.
                    await JsonSerializer.SerializeAsync(file, new { Saved = true, n.Id, n.Channel, n.Recipient, n.Subject, Html = n.Html.Replace("cid:galdano-logo", "data:image/png;base64," + Convert.ToBase64String(SubscriptionInvoiceRenderer.BrandLogo())), Sms = n.SmsText, n.InvoiceNumber, Pdf = Convert.ToBase64String(n.InvoicePdf) }, cancellationToken: ct);
                    // The stream is closed before File.Move renames the file.
                    await file.DisposeAsync();
                    File.Move(temporary, path, false);
                }
                catch (IOException) when (File.Exists(path))
                {
                    // An earlier attempt already completed.
                }
            }
            // The stored file is read back and its Id, Channel and InvoiceNumber are compared, so
            // a file that differs from this notice throws instead of being reported as saved.
            await using var reader = File.OpenRead(path);
            using var stored = await JsonDocument.ParseAsync(reader, cancellationToken: ct);
            if (stored.RootElement.GetProperty("Id").GetGuid() != n.Id || stored.RootElement.GetProperty("Channel").GetString() != n.Channel || stored.RootElement.GetProperty("InvoiceNumber").GetString() != n.InvoiceNumber) throw new IOException("The saved preview does not match this immutable notice");
            return new PaymentNoticeResult("Preview", "local-" + n.Id.ToString("N"), "Saved locally; no SMS or email sent");
        }
        if (n.Channel == "SMS")
        {
            if (n.SmsValues.Length != 2) throw new InvalidOperationException("The renewal SMS requires exactly expiry date and portal URL");
            // The key comes from the notice Id, and the recipient is passed without its leading
            // '+'.
            var delivery = await sms.SendAsync(new SmsDelivery("platform-payment:" + n.Id.ToString("N"), smsSettings.Value.EntityId, smsSettings.Value.Header, Options.SmsTemplateId, n.Recipient.TrimStart('+'), n.SmsText)
            {
                Variables = Options.SmsVariableNames.Zip(n.SmsValues).ToDictionary(x => x.First, x => x.Second)
            }, ct);
            return delivery.Accepted ? new PaymentNoticeResult("Accepted", delivery.ProviderReference, "SMS provider accepted the request; delivery is not yet confirmed") : new PaymentNoticeResult("Failed", "", "SMS provider rejected the request", delivery.Retryable, delivery.RetryAfterSeconds);
        }
        using var client = clients.CreateClient("Platform.PaymentEmail");
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.resend.com/emails");
        request.Headers.Authorization = new("Bearer", Options.EmailApiKey);
        // Every retry of one notice sends the same Idempotency-Key.
        request.Headers.Add("Idempotency-Key", "platform-payment:" + n.Id.ToString("N"));
        // WhenWritingNull leaves out reply_to when it is empty. The logo attachment's content_id
        // matches the cid used in the HTML.
        request.Content = JsonContent.Create(new { from = "GaldaNo <" + Options.FromEmail + ">", to = new[] { n.Recipient }, reply_to = string.IsNullOrWhiteSpace(Options.ReplyToEmail) ? null : Options.ReplyToEmail, subject = n.Subject, html = n.Html, attachments = new object[] { new { filename = n.InvoiceNumber + ".pdf", content = Convert.ToBase64String(n.InvoicePdf) }, new { filename = "galdano.png", content = Convert.ToBase64String(SubscriptionInvoiceRenderer.BrandLogo()), content_id = "galdano-logo" } } }, options: new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
        using var response = await client.SendAsync(request, ct);
        // A 429 response is a retryable failure, with a delay of 60 seconds.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests) return new("Failed", "", "Email provider rate limit; retry scheduled", true, 60);
        // A 5xx response throws instead of returning Failed, because the provider may already have
        // accepted the email.
        if ((int)response.StatusCode >= 500) throw new HttpRequestException("Email acceptance is uncertain");
        // Any other non-success status is a non-retryable failure.
        if (!response.IsSuccessStatusCode) return new PaymentNoticeResult("Failed", "", "Email provider rejected the request; check sender configuration");
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
        // A success response must carry an id that parses as a Guid; otherwise acceptance cannot
        // be confirmed, so it throws.
        if (!document.RootElement.TryGetProperty("id", out var id) || !Guid.TryParse(id.GetString(), out var accepted)) throw new HttpRequestException("Email provider returned an unrecognized acceptance reference");
        return new PaymentNoticeResult("Accepted", accepted.ToString(), "Email provider accepted the request; delivery is not yet confirmed");
    }
}
