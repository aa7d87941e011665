using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace POS.Shared.Services
{
    /// <summary>
    /// The user, tenant, outlet and Hub a print lease was issued for, and the key the print bridge
    /// proves possession with.
    /// </summary>
    public sealed class OutletPrintIdentity
    {
        public string HubId { get; set; } = string.Empty;

        public int TenantId { get; set; }

        public int OutletId { get; set; }

        public int UserId { get; set; }

        public int? StaffUserId { get; set; }

        public DateTime ExpiresAtUtc { get; set; }

        /// <summary>
        /// Hex HMAC key derived from the lease; never sent over the wire by the Hub.
        /// </summary>
        public string ProofKey { get; set; } = string.Empty;
    }

    public sealed record OutletPrintProofResponse(string Proof);

    public class OutletPrintProofRequest
    {
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// 64 hex characters chosen by the caller.
        /// </summary>
        public string Nonce { get; set; } = string.Empty;
    }

    /// <summary>
    /// A local print lease: "ZPB1." + base64url(JSON claims) + "." + base64url(HMAC-SHA256 over the
    /// first two parts), keyed by the hex SHA-256 of the Hub token, so only holders of that token
    /// can issue or verify it.
    /// </summary>
    public static class OutletPrintLease
    {
        public const string Prefix = "ZPB1.";

        public static string Issue(string secretHash, OutletPrintIdentity identity)
        {
            var claims = new LeaseClaims(identity.HubId, identity.TenantId, identity.OutletId, identity.UserId,
                identity.StaffUserId, new DateTimeOffset(DateTime.SpecifyKind(identity.ExpiresAtUtc, DateTimeKind.Utc)).ToUnixTimeSeconds());
            var body = Prefix + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
            return body + "." + Base64Url(Sign(secretHash, body));
        }

        /// <summary>
        /// The identity of a well-formed, correctly signed lease that has not expired at nowUtc;
        /// null for anything else.
        /// </summary>
        public static OutletPrintIdentity? Read(string secretHash, string token, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(token) || !token.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return null;
            }

            var separator = token.LastIndexOf('.');
            if (separator <= Prefix.Length)
            {
                return null;
            }

            var body = token[..separator];
            try
            {
                var signature = FromBase64Url(token[(separator + 1)..]);
                if (!CryptographicOperations.FixedTimeEquals(signature, Sign(secretHash, body)))
                {
                    return null;
                }

                var claims = JsonSerializer.Deserialize<LeaseClaims>(FromBase64Url(body[Prefix.Length..]));
                if (claims is null || string.IsNullOrEmpty(claims.Hub) || claims.User <= 0)
                {
                    return null;
                }

                var expires = DateTimeOffset.FromUnixTimeSeconds(claims.Exp).UtcDateTime;
                if (expires <= nowUtc)
                {
                    return null;
                }

                return new OutletPrintIdentity
                {
                    HubId = claims.Hub,
                    TenantId = claims.Tenant,
                    OutletId = claims.Outlet,
                    UserId = claims.User,
                    StaffUserId = claims.Staff,
                    ExpiresAtUtc = expires,
                    ProofKey = Convert.ToHexString(Sign(secretHash, "ZPB1-proof." + body))
                };
            }
            catch (Exception exception) when (exception is FormatException or JsonException or ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Hex HMAC-SHA256 of the nonce under the lease's proof key; hex case in the nonce does not
        /// matter.
        /// </summary>
        public static string Proof(string proofKey, string nonce) =>
            Convert.ToHexString(HMACSHA256.HashData(Convert.FromHexString(proofKey), Encoding.UTF8.GetBytes(nonce.ToUpperInvariant())));

        private static byte[] Sign(string secretHash, string value) =>
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(secretHash), Encoding.UTF8.GetBytes(value));

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromBase64Url(string value)
        {
            var text = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        }

        private sealed record LeaseClaims(string Hub, int Tenant, int Outlet, int User, int? Staff, long Exp);
    }
}
