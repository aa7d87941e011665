/*
 * Writes each outgoing SMS as a JSON file in a local folder instead of sending it. The constructor
 * refuses to build unless the host is in Development, local mode is selected and the public base
 * URL is loopback. It also creates the folder. Each send maps its idempotency key to one file
 * name, so a repeated send reports success without rewriting the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace POS.Infrastructure.Messaging;

/// <summary>
/// Development-only transport enabled by its explicit local mode. It writes a
/// JSON envelope containing the formatted message to a local folder for
/// inspection without external delivery.
/// </summary>
public sealed class LocalSmsTransport : ISmsTransport
{
    private readonly string _directory;

    public string ProviderCode => "LocalInbox";
    public bool IsAvailable => true;

    public LocalSmsTransport(
        IHostEnvironment environment, IOptions<SmsOptions> options)
    {
        // Local mode is on when UseLocalInbox is set or Provider equals "LocalInbox" in any case.
        if (!environment.IsDevelopment() || (!options.Value.UseLocalInbox
            && !options.Value.Provider.Equals(
                "LocalInbox", StringComparison.OrdinalIgnoreCase))
            || !Uri.TryCreate(options.Value.PublicBaseUrl, UriKind.Absolute, out var baseUrl)
            || !baseUrl.IsLoopback)
            throw new InvalidOperationException(
                "The local SMS inbox requires Development and a localhost public URL.");
        // The built link is discarded, so this call matters only if it throws, which stops
        // construction.
        SmsShortLinks.Url(
            options.Value.PublicBaseUrl, "Local123", environment);
        _directory = Path.Combine(
            environment.ContentRootPath, "App_Data", "sms-local-inbox");
        Directory.CreateDirectory(_directory);
    }

    public async Task<SmsDeliveryResult> SendAsync(
        SmsDelivery delivery, CancellationToken ct)
    {
        // Hashing gives a 64-character hex name that is safe for the file system, and an equal key
        // always yields the same file.
        var key = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(delivery.IdempotencyKey)));
        var path = Path.Combine(_directory, key + ".json");
        try
        {
            // CreateNew fails when the file exists; only that case is swallowed below, and other
            // IO errors propagate.
            await using var stream = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, true);
            await JsonSerializer.SerializeAsync(stream, new
            {
                local = true,
                capturedAtUtc = DateTime.UtcNow,
                recipient = delivery.Recipient,
                message = delivery.Message,
                templateId = delivery.TemplateId
            }, cancellationToken: ct);
        }
        catch (IOException) when (File.Exists(path))
        {
            // A repeated delivery of the same message finds its file already written.
        }
        // The provider id depends only on the key, so a repeated send returns the same id as the
        // first.
        return new SmsDeliveryResult(true, "local-" + key, "");
    }
}
