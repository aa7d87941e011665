using System.Text.RegularExpressions;

namespace POS.Shared.Utilities
{
    /// <summary>
    /// Builds the receipt item name from the outlet's ProductNameTemplate, for example
    /// "{Product} - {Variant}". Placeholders: {Product}, {Variant}, {FoodType}, {Brand},
    /// {Category} and {Code}. Separators left around an empty placeholder are dropped, so a
    /// product with no variant prints as the product name alone.
    /// </summary>
    public static class ProductDisplayNameFormatter
    {
        public const string DefaultTemplate = "{Product} - {Variant}";
        private const int MaxTemplateLength = 240;
        private const int MaxNameLength = 500;
        private static readonly string[] Placeholders = { "Product", "Variant", "FoodType", "Brand", "Category", "Code" };
        private static readonly Regex PlaceholderPattern = new(@"\{(?<name>[^{}]*)\}", RegexOptions.CultureInvariant);

        /// <summary>
        /// A blank template becomes the default. Throws ArgumentException for an unknown
        /// placeholder, a template without {Product} or one longer than 240 characters.
        /// </summary>
        public static string NormalizeTemplate(string? template)
        {
            var value = string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template.Trim();
            if (value.Length > MaxTemplateLength)
            {
                throw new ArgumentException($"The product name template can have at most {MaxTemplateLength} characters.");
            }

            var normalized = PlaceholderPattern.Replace(value, match =>
            {
                var name = match.Groups["name"].Value.Trim();
                var known = Placeholders.FirstOrDefault(item => item.Equals(name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"Unknown product name placeholder {{{name}}}. Use {string.Join(", ", Placeholders.Select(item => "{" + item + "}"))}.");
                return "{" + known + "}";
            });
            if (!normalized.Contains("{Product}", StringComparison.Ordinal))
            {
                throw new ArgumentException("The product name template must contain {Product}.");
            }

            return normalized;
        }

        public static string Format(
            string? template,
            string? productName,
            string? variantName,
            string? foodType,
            string? brandName,
            string? categoryName,
            string? productCode)
        {
            string normalized;
            try
            {
                normalized = NormalizeTemplate(template);
            }
            catch (ArgumentException)
            {
                normalized = DefaultTemplate;
            }

            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Product"] = productName?.Trim() ?? string.Empty,
                ["Variant"] = variantName?.Trim() ?? string.Empty,
                ["FoodType"] = foodType?.Trim() ?? string.Empty,
                ["Brand"] = brandName?.Trim() ?? string.Empty,
                ["Category"] = categoryName?.Trim() ?? string.Empty,
                ["Code"] = productCode?.Trim() ?? string.Empty
            };

            // Each literal run between placeholders is kept only when a non-empty value stands on
            // both sides of it, e.g. "Tea - " with no variant gives "Tea".
            var parts = new List<(bool IsValue, string Text)>();
            var position = 0;
            foreach (Match match in PlaceholderPattern.Matches(normalized))
            {
                if (match.Index > position)
                {
                    parts.Add((false, normalized[position..match.Index]));
                }

                parts.Add((true, values[match.Groups["name"].Value]));
                position = match.Index + match.Length;
            }

            if (position < normalized.Length)
            {
                parts.Add((false, normalized[position..]));
            }

            var builder = new System.Text.StringBuilder();
            for (var index = 0; index < parts.Count; index++)
            {
                var part = parts[index];
                if (part.IsValue)
                {
                    builder.Append(part.Text);
                    continue;
                }

                var before = parts.Take(index).Where(item => item.IsValue).Select(item => item.Text).LastOrDefault();
                var after = parts.Skip(index + 1).Where(item => item.IsValue).Select(item => item.Text).FirstOrDefault();
                if (before is not "" && after is not "")
                {
                    builder.Append(part.Text);
                }
            }

            var name = builder.ToString().Trim();
            if (name.Length == 0)
            {
                name = values["Product"];
            }

            return name.Length <= MaxNameLength ? name : name[..MaxNameLength];
        }
    }
}
