using System.Globalization;

namespace POS.Shared.Utilities
{
    /// <summary>
    /// The standard pack weights offered as variant names, and the order that puts weight names
    /// first by mass, lightest first.
    /// </summary>
    public static class ProductVariantWeightNames
    {
        public static IReadOnlyList<string> All { get; } =
            ["50 g", "100 g", "200 g", "250 g", "500 g", "750 g", "1 kg", "2 kg", "5 kg"];

        /// <summary>
        /// The mass in grams of a name such as "250 g" or "1.5 kg"; any other name sorts after every
        /// weight.
        /// </summary>
        public static decimal SortOrder(string? name)
        {
            var parts = (name ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !decimal.TryParse(parts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                return decimal.MaxValue;
            return parts[1].ToLowerInvariant() switch
            {
                "mg" => amount / 1000m,
                "g" or "gm" => amount,
                "kg" => amount * 1000m,
                _ => decimal.MaxValue
            };
        }
    }
}
