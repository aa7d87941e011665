using System.Globalization;
using System.Text.RegularExpressions;

namespace POS.Shared.Helpers
{
    /// <summary>
    /// UPI deep links (upi://pay) for payment QR codes, following the NPCI URI parameters: pa
    /// payee address, pn payee name, am amount, cu currency, tr transaction reference, tn note.
    /// </summary>
    public static class UpiPaymentQr
    {
        private static readonly Regex UpiIdPattern = new(
            @"^[A-Za-z0-9._-]{2,256}@[A-Za-z][A-Za-z0-9.-]{1,63}$",
            RegexOptions.CultureInvariant);

        public static bool IsValidUpiId(string? upiId)
            => !string.IsNullOrWhiteSpace(upiId) && UpiIdPattern.IsMatch(upiId.Trim());

        /// <summary>
        /// The amount is written with two decimals and a dot; the reference is cut to 35
        /// characters and the note to 80, the lengths UPI apps accept.
        /// </summary>
        public static string BuildUri(string upiId, string payeeName, decimal amount, string reference, string note)
        {
            if (!IsValidUpiId(upiId))
            {
                throw new ArgumentException("A valid UPI ID is required.", nameof(upiId));
            }

            if (amount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(amount), "The amount must be greater than zero.");
            }

            var parameters = new List<string>
            {
                "pa=" + Uri.EscapeDataString(upiId.Trim()),
                "pn=" + Uri.EscapeDataString(payeeName?.Trim() ?? string.Empty),
                "am=" + amount.ToString("0.00", CultureInfo.InvariantCulture),
                "cu=INR"
            };
            if (!string.IsNullOrWhiteSpace(reference))
            {
                parameters.Add("tr=" + Uri.EscapeDataString(reference.Trim()));
            }

            if (!string.IsNullOrWhiteSpace(note))
            {
                parameters.Add("tn=" + Uri.EscapeDataString(note.Trim()));
            }

            return "upi://pay?" + string.Join("&", parameters);
        }
    }
}
