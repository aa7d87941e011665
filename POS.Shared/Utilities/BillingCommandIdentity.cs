using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using POS.Shared.Exceptions;

namespace POS.Shared.Utilities
{
    /// <summary>
    /// Retry-safe billing commands: the client sends one CommandId per checkout or collection and
    /// the stored hash of its payload tells a true retry from a reused id.
    /// </summary>
    public static class BillingCommandIdentity
    {
        /// <summary>
        /// SHA-256 of the command id and the JSON payload, as 64 lower-case hex characters (the
        /// ClientCommandHash column). An empty command id is refused.
        /// </summary>
        public static string Hash(Guid commandId, object payload)
        {
            if (commandId == Guid.Empty)
            {
                throw new BusinessRuleException("A command id is required so that a retried request is not billed twice.", "Command id required");
            }

            var material = commandId.ToString("N") + "\n" + JsonSerializer.Serialize(payload);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        }

        /// <summary>
        /// Throws when a command id already used is sent again with a different payload.
        /// </summary>
        public static void Verify(string? storedHash, string requestHash)
        {
            if (!string.Equals(storedHash, requestHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new BusinessRuleException("This request id was already used for a different bill. Refresh and try again.", "Command id reused");
            }
        }
    }
}
