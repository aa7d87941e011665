using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Messaging;

public static class SmsShortLinks
{
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
    /// <summary>
    /// Each of the 8 characters is drawn independently from 62 symbols with a cryptographic
    /// generator, so a code has 62^8 (about 2.2e14) possible values.
    /// </summary>
    public static string NewCode() => string.Create(8, 0, (span, _) => { for (var i = 0; i < span.Length; i++) span[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]; });
    /// <summary>
    /// Null, empty or any length other than 8 fails; only ASCII letters and digits pass.
    /// </summary>
    public static bool ValidCode(string? code) => code?.Length == 8 && code.All(char.IsAsciiLetterOrDigit);
    public static string Url(string origin, string code, IHostEnvironment? environment = null)
    {
        // Checked before building the URL so only well-formed codes are ever placed in the query
        // string.
        if (!ValidCode(code)) throw new InvalidOperationException("Invalid short-link code.");
        return PublicUrl(origin, "ZIPPBL?c=" + code, environment);
    }
    public static string PublicUrl(string origin, string path, IHostEnvironment? environment = null)
    {
        Uri? uri = null;
        // Only in Development with an absolute loopback http or https origin does the link point
        // at the local host.
        var local = environment?.IsDevelopment() == true && Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback && uri.Scheme is "http" or "https";
        // The local shortcut needs a bare origin with no path, user info, query or fragment;
        // anything else goes through the public builder.
        return local && uri!.AbsolutePath == "/" && string.IsNullOrEmpty(uri.UserInfo + uri.Query + uri.Fragment)
            ? uri.GetLeftPart(UriPartial.Authority) + "/" + path.TrimStart('/') : SmsValues.PublicUrl(origin, path);
    }

    /// <summary>
    /// Returns 48 hours after the first Completed or Cancelled event; with no such event the result
    /// is 9999-12-31, so the order never expires.
    /// </summary>
    internal static Task<DateTime> OrderDeadlineAsync(PosDbContext db, int tenant, int outlet,
        Guid token, CancellationToken ct)
        => db.Database.SqlQuery<DateTime>($@"
SELECT COALESCE(DATEADD(hour,48,MIN(e.ChangedAtUtc)),CONVERT(datetime2,'9999-12-31')) Value
FROM outlet.CustomOrders o LEFT JOIN outlet.CustomOrderStatusEvents e ON e.CustomOrderId=o.Id
 AND e.ClientTenantId=o.ClientTenantId AND e.OutletId=o.OutletId AND e.ToStatus IN('Completed','Cancelled')
WHERE o.CustomerToken={token} AND o.ClientTenantId={tenant} AND o.OutletId={outlet}")
            .SingleAsync(ct);

    /// <summary>
    /// Returns the one short-link code of a document, creating it on first use. A repair link
    /// lasts until the repair's closure expiry (open repairs never expire); invoice and order links
    /// last 90 days. A revoked or expired link is not reopened here: the owner renews it.
    /// </summary>
    internal static async Task<string> CreateAsync(PosDbContext db, int tenant, int outlet, string documentType,
        Guid token, CancellationToken ct)
    {
        if (documentType is not ("Repair" or "Invoice" or "Order") || token == Guid.Empty)
            throw new InvalidOperationException("Invalid customer document.");
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The NOT EXISTS runs under UPDLOCK,HOLDLOCK inside the single INSERT statement, so
                // two concurrent shares of one document cannot both insert.
                await db.Database.ExecuteSqlInterpolatedAsync($@"
INSERT dbo.CustomerShortLinks(Code,ClientTenantId,OutletId,DocumentType,DocumentToken,ExpiresAt)
SELECT {NewCode()},{tenant},{outlet},{documentType},{token},
 CASE WHEN {documentType}='Repair' THEN COALESCE((SELECT j.CustomerLinkExpiresAt FROM dbo.Jobsheets j WHERE j.PublicToken={token} AND j.ClientTenantId={tenant}),CONVERT(datetime2,'9999-12-31'))
 ELSE DATEADD(day,90,SYSUTCDATETIME()) END
WHERE NOT EXISTS(SELECT 1 FROM dbo.CustomerShortLinks WITH(UPDLOCK,HOLDLOCK)
 WHERE ClientTenantId={tenant} AND DocumentType={documentType} AND DocumentToken={token});", ct);
                break;
            }
            // A newly drawn code can collide with an existing one; another code is drawn.
            catch (Microsoft.Data.SqlClient.SqlException e) when (e.Number is 2601 or 2627 && attempt < 2)
            {
            }
        }
        var link = await db.Database.SqlQuery<ShortLinkRow>($"SELECT Id,Code,ClientTenantId,OutletId,DocumentType,DocumentToken,ExpiresAt,RevokedAt FROM dbo.CustomerShortLinks WHERE ClientTenantId={tenant} AND DocumentType={documentType} AND DocumentToken={token}").SingleAsync(ct);
        if (link.RevokedAt is not null)
            throw new InvalidOperationException("This customer link was revoked. Renew it from customer links before sharing again.");
        if (link.ExpiresAt <= DateTime.UtcNow)
            throw new InvalidOperationException("The customer access window for this document has closed.");
        return link.Code;
    }
}
