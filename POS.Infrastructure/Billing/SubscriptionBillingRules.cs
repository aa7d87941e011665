using System.Globalization;
using System.Text.RegularExpressions;
using POS.Shared.Dtos;
using POS.Shared.Utilities;

namespace POS.Infrastructure.Billing;

/// <summary>
/// The billing cycles a subscription can be bought for online.
/// </summary>
public static class SubscriptionBillingCycles
{
    public static readonly IReadOnlyList<string> Commercial = ["Monthly", "Quarterly", "Annual"];
}

/// <summary>
/// The billing contact must give both an e-mail address and a mobile number in international
/// form: "+" and 7 to 15 digits without a leading zero, for example +919876543210.
/// </summary>
public static class SubscriptionBillingContact
{
    public static bool IsValid(string? email, string? mobile)
    {
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254 || email.Any(c => c is '\r' or '\n')
            || !System.Net.Mail.MailAddress.TryCreate(email, out var address) || address.Address != email)
            return false;
        return mobile is { Length: >= 8 and <= 16 } && mobile[0] == '+' && mobile[1] != '0'
            && mobile[1..].All(char.IsAsciiDigit);
    }
}

/// <summary>
/// Dates on subscription notices and invoices are shown in India time.
/// </summary>
public static class SubscriptionBillingDate
{
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");

    /// <summary>
    /// A missing date gives an empty string.
    /// </summary>
    public static string Format(DateTime? utc, string format) => utc is null ? ""
        : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc), Zone)
            .ToString(format, CultureInfo.InvariantCulture);
}

/// <summary>
/// GST on platform subscriptions. A buyer in the seller's own state pays CGST and SGST (UTGST in a
/// union territory without a legislature), half the rate each; any other buyer, including one
/// outside India, pays IGST at the full rate. Each tax is rounded to paise.
/// </summary>
public static class SubscriptionTaxPolicy
{
    private static readonly Regex Gstin = new("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$", RegexOptions.CultureInvariant);
    private static readonly string[] UnionTerritories = ["04", "26", "31", "35", "38", "97"];

    public sealed record Taxes(decimal Cgst, decimal Sgst, decimal Igst, string StateTaxLabel);

    public static bool ValidGstin(string? value) =>
        value is not null && Gstin.IsMatch(value) && GstStateResolver.FromGstin(value) is not null;

    /// <summary>
    /// A profile needs a legal name, a full address, a valid GSTIN, a GST rate above 0 and up to
    /// 28 percent, and a SAC of 4 to 8 digits.
    /// </summary>
    public static bool ValidProfile(SubscriptionBillingProfile? profile) =>
        profile is not null
        && profile.LegalName.Trim().Length is >= 2 and <= 160
        && profile.Address.Trim().Length is >= 8 and <= 500
        && ValidGstin(profile.Gstin)
        && profile.GstPercent is > 0 and <= 28
        && profile.ServiceAccountingCode.Length is >= 4 and <= 8 && profile.ServiceAccountingCode.All(char.IsAsciiDigit);

    public static Taxes Calculate(decimal amount, decimal gstPercent, string? sellerStateCode, string? buyerCountry, string? buyerState)
    {
        var country = (buyerCountry ?? "").Trim();
        var inIndia = country.Equals("India", StringComparison.OrdinalIgnoreCase) || country.Equals("IN", StringComparison.OrdinalIgnoreCase);
        var buyerStateCode = inIndia ? GstStateResolver.ResolveCode(buyerState) : null;
        var label = sellerStateCode is not null && UnionTerritories.Contains(sellerStateCode) ? "UTGST" : "SGST";
        if (sellerStateCode is not null && buyerStateCode == sellerStateCode)
        {
            var half = decimal.Round(amount * gstPercent / 200m, 2, MidpointRounding.AwayFromZero);
            return new Taxes(half, half, 0m, label);
        }
        return new Taxes(0m, 0m, decimal.Round(amount * gstPercent / 100m, 2, MidpointRounding.AwayFromZero), label);
    }
}
