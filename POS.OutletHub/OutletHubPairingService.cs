/*
 * Issues short-lived pairing tickets for an outlet hub and lets each be redeemed once. Create
 * stores only the SHA-256 hash of a random six-digit code under a new session ID. It returns the
 * plain code, a pairing URI carrying hub, API address, session, code and app, and that URI as a
 * PNG QR data URL. Consume later removes the ticket, checks the code against the hash in fixed
 * time and hands back the ticket's app code. Both methods first sweep out expired tickets, and all
 * tickets share one concurrent dictionary keyed case-insensitively by session ID.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using POS.Shared.Dtos;
using QRCoder;

namespace POS.OutletHub;

public sealed class OutletHubPairingService
{
    private readonly ConcurrentDictionary<string, PairingTicket> _tickets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shorter form for a hub without name or outlet details: the role defaults to Primary and the
    /// name and outlet fields are empty.
    /// </summary>
    public OutletHubPairingSessionDto Create(
        string hubId,
        string localApiBaseUrl,
        string appCode,
        TimeSpan lifetime) =>
        Create(hubId, string.Empty, "Primary", string.Empty, string.Empty, localApiBaseUrl, appCode, lifetime);

    public OutletHubPairingSessionDto Create(
        string hubId,
        string hubName,
        string hubRole,
        string outletCode,
        string outletName,
        string localApiBaseUrl,
        string appCode,
        TimeSpan lifetime)
    {
        RemoveExpired();
        appCode = NormalizeAppCode(appCode);
        var sessionId = Guid.NewGuid().ToString("N");
        // The upper bound is exclusive, so the code always has six digits, from 100000 to 999999.
        var pairingCode = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
        var expiresAt = DateTime.UtcNow.Add(lifetime);
        // Only the hash is kept, while the plain code leaves in the returned DTO and URI, so a
        // stored ticket cannot give the code back.
        _tickets[sessionId] = new(Hash(pairingCode), appCode, expiresAt);
        var pairingUri =
            $"galdano://hub-pair?hub={Uri.EscapeDataString(hubId)}&url={Uri.EscapeDataString(localApiBaseUrl)}&session={sessionId}&code={pairingCode}&app={Uri.EscapeDataString(appCode)}";
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(pairingUri, QRCodeGenerator.ECCLevel.Q);
        var qrCode = new PngByteQRCode(data);
        // Eight pixels per QR module, with the first RGB triple for dark modules and white for
        // light ones.
        var png = qrCode.GetGraphic(8, [20, 83, 45], [255, 255, 255]);
        return new()
        {
            HubId = hubId,
            HubName = hubName,
            HubRole = OutletHubRoles.Normalize(hubRole),
            OutletCode = outletCode,
            OutletName = outletName,
            SessionId = sessionId,
            PairingCode = pairingCode,
            PairingUri = pairingUri,
            QrImageDataUrl = "data:image/png;base64," + Convert.ToBase64String(png),
            AppCode = appCode,
            AppName = SubscriptionAppCodes.DisplayName(appCode),
            ExpiresAtUtc = expiresAt
        };
    }

    /// <summary>
    /// Returns true with the ticket's app code only when the code matches a live ticket; appCode
    /// stays empty on every false return.
    /// </summary>
    public bool Consume(string? sessionId, string? code, out string appCode)
    {
        appCode = string.Empty;
        RemoveExpired();
        var id = sessionId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(id))
        {
            // Without a session ID the ticket is located by its code alone, comparing hashes in
            // fixed time.
            var codeHash = Hash(code?.Trim() ?? string.Empty);
            id = _tickets.FirstOrDefault(item =>
                CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(item.Value.CodeHash),
                    Convert.FromHexString(codeHash))).Key ?? string.Empty;
            // A code that matches no live ticket uses up every live session.
            if (id.Length == 0)
            {
                _tickets.Clear();
                return false;
            }
        }

        // The ticket is removed before the code is checked, so each session gets one attempt
        // whether or not the code is right. An entry that expired after the sweep above still
        // fails here.
        if (!_tickets.TryRemove(id, out var ticket) || ticket.ExpiresAtUtc <= DateTime.UtcNow)
        {
            return false;
        }

        var isValid = CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(ticket.CodeHash),
            Convert.FromHexString(Hash(code?.Trim() ?? string.Empty)));
        if (isValid)
            appCode = ticket.AppCode;
        return isValid;
    }

    /// <summary>
    /// Enumerating a ConcurrentDictionary while removing entries from it is permitted, so this
    /// sweep needs no lock.
    /// </summary>
    private void RemoveExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var item in _tickets.Where(item => item.Value.ExpiresAtUtc <= now))
            _tickets.TryRemove(item.Key, out _);
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes; comparisons convert it back to the 32 raw
    /// bytes.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Trims and upper-cases the code, and any value not listed in SubscriptionAppCodes.All becomes
    /// CAPTAIN.
    /// </summary>
    private static string NormalizeAppCode(string? appCode)
    {
        var normalized = appCode?.Trim().ToUpperInvariant() ?? string.Empty;
        return SubscriptionAppCodes.All.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            ? normalized
            : "CAPTAIN";
    }

    private sealed record PairingTicket(string CodeHash, string AppCode, DateTime ExpiresAtUtc);
}
