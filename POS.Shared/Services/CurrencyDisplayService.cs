using System.Globalization;

namespace POS.Shared.Services
{
    /// <summary>
    /// Money as people read it: rupees with the symbol and Indian digit grouping (₹1,18,000.00),
    /// any other currency as its code and the amount with two decimals (USD 1,180.00).
    /// </summary>
    public static class CurrencyDisplayService
    {
        private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

        public static string FormatAmount(decimal amount, string? currency)
        {
            var code = string.IsNullOrWhiteSpace(currency) ? "INR" : currency.Trim().ToUpperInvariant();
            return code == "INR"
                ? "₹" + amount.ToString("N2", India)
                : code + " " + amount.ToString("N2", CultureInfo.InvariantCulture);
        }
    }
}
