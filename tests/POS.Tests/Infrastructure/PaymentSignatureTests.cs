/*
 * Checks the static helpers behind subscription billing: HMAC-SHA256 signature checks, conversion
 * of amounts into the provider's integer subunits, GST splitting by seller and buyer state, and
 * GSTIN and billing-contact validation. Every test calls the helpers directly with fixed inputs,
 * so no state is shared and no call order matters.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using POS.Infrastructure.Billing;

namespace POS.Tests.Infrastructure;

public class PaymentSignatureTests
{
    /// <summary>
    /// Builds the expected signature as lowercase hex of HMAC-SHA256, keyed by the UTF-8 secret
    /// over the UTF-8 payload; the 32-byte hash gives 64 hex characters.
    /// </summary>
    private static string Sign(string payload, string secret) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();

    [Fact]
    public void Checkout_and_webhook_signatures_verify_only_for_the_exact_payload_and_secret()
    {
        const string secret = "whsec_0123456789abcdef";
        const string payload = "order_Abc123|pay_Xyz789";
        var signature = Sign(payload, secret);
        Assert.True(RazorpaySubscriptionGateway.Verify(payload, signature, secret));
        // Hex case is not significant, so the uppercased signature must still verify.
        Assert.True(RazorpaySubscriptionGateway.Verify(payload, signature.ToUpperInvariant(), secret));
        Assert.False(RazorpaySubscriptionGateway.Verify("order_Abc123|pay_Xyz780", signature, secret));
        Assert.False(RazorpaySubscriptionGateway.Verify(payload, signature, secret + "x"));
        // Dropping the last character leaves 63 of the 64 hex digits, and that prefix must not
        // verify.
        Assert.False(RazorpaySubscriptionGateway.Verify(payload, signature[..63], secret));
        Assert.False(RazorpaySubscriptionGateway.Verify(payload, new string('g', 64), secret));
        // A signature computed correctly with an empty secret is still refused.
        Assert.False(RazorpaySubscriptionGateway.Verify(payload, Sign(payload, ""), ""));
    }

    /// <summary>
    /// The scale depends on the currency: 499 INR gives 49900 and 1180.50 gives 118050 at 100 per
    /// unit, 1500 JPY stays 1500, and 12.34 KWD gives 12340 at 1000 per unit.
    /// </summary>
    [Theory]
    [InlineData("499", "INR", 49900)]
    [InlineData("1180.50", "INR", 118050)]
    [InlineData("1500", "JPY", 1500)]
    [InlineData("12.34", "KWD", 12340)]
    public void Amounts_convert_to_provider_subunits(string amount, string currency, long expected) =>
        Assert.Equal(expected, RazorpaySubscriptionGateway.ToSubunits(decimal.Parse(amount, CultureInfo.InvariantCulture), currency));

    /// <summary>
    /// Each row must raise ArgumentException; the 12.345 KWD row is refused even though 12.34 KWD
    /// scales by 1000.
    /// </summary>
    [Theory]
    [InlineData("0", "INR")]
    [InlineData("1.005", "INR")]
    [InlineData("12.345", "KWD")]
    [InlineData("10000001", "INR")]
    public void Unpayable_amounts_are_refused(string amount, string currency) =>
        Assert.Throws<ArgumentException>(() => RazorpaySubscriptionGateway.ToSubunits(decimal.Parse(amount, CultureInfo.InvariantCulture), currency));

    [Fact]
    public void Subscription_gst_splits_inside_the_seller_state_and_charges_igst_elsewhere()
    {
        // Seller in Karnataka (29).
        var local = SubscriptionTaxPolicy.Calculate(999m, 18m, "29", "India", "Karnataka");
        // 999 at 18% is 179.82 of tax, and inside the seller's state it is halved into 89.91 CGST
        // and 89.91 SGST.
        Assert.Equal((89.91m, 89.91m, 0m, "SGST"), (local.Cgst, local.Sgst, local.Igst, local.StateTaxLabel));
        var other = SubscriptionTaxPolicy.Calculate(999m, 18m, "29", "India", "Maharashtra");
        // A buyer in another state, or a buyer outside India, takes the whole 179.82 as IGST.
        Assert.Equal((0m, 0m, 179.82m), (other.Cgst, other.Sgst, other.Igst));
        var abroad = SubscriptionTaxPolicy.Calculate(999m, 18m, "29", "Singapore", "Karnataka");
        Assert.Equal(179.82m, abroad.Igst);
        // Seller code 04 with a Chandigarh buyer labels the state share UTGST instead of SGST.
        Assert.Equal("UTGST", SubscriptionTaxPolicy.Calculate(100m, 18m, "04", "India", "Chandigarh").StateTaxLabel);
        Assert.True(SubscriptionTaxPolicy.ValidGstin("29ABCDE1234F1Z5"));
        Assert.False(SubscriptionTaxPolicy.ValidGstin("99ABCDE1234F1Z5"));
        Assert.False(SubscriptionTaxPolicy.ValidGstin("29abcde1234f1z5"));
        Assert.True(SubscriptionBillingContact.IsValid("owner@shop.example", "+919876543210"));
        // The phone must carry the + country prefix, so a bare ten-digit number fails.
        Assert.False(SubscriptionBillingContact.IsValid("owner@shop.example", "9876543210"));
        Assert.False(SubscriptionBillingContact.IsValid("not-an-email", "+919876543210"));
    }
}
