/*
 * Carries settings as plain property bags: currency choice, per-outlet invoice and KOT numbering,
 * receipt and document templates, and coupon quote requests. Read shapes and upsert shapes come in
 * pairs. The read shapes add display-only fields such as outlet names and number previews. The
 * upsert shapes hold only editable values and take starting defaults from property initializers.
 * None of these classes validates a range or checks that fields agree; each value stays as it was
 * set.
 */
namespace POS.Shared.Dtos
{
    public class CurrencySettingsDto
    {
        public string CurrencyCode { get; set; } = "INR";

        public string CurrencySymbol { get; set; } = "₹";

        public string CurrencyName { get; set; } = "Indian Rupee";
    }

    /// <summary>
    /// The write shape carries only the code, so an upsert cannot set the symbol or name that
    /// CurrencySettingsDto reports.
    /// </summary>
    public class CurrencySettingsUpsertDto
    {
        public string CurrencyCode { get; set; } = "INR";
    }

    /// <summary>
    /// Read view of one outlet's series. OutletName, OutletCode and the two preview strings appear
    /// only here, not in InvoiceSeriesSettingsUpsertDto.
    /// </summary>
    public class InvoiceSeriesSettingsDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public string OutletName { get; set; } = string.Empty;

        public string OutletCode { get; set; } = string.Empty;

        public string InvoicePrefix { get; set; } = string.Empty;

        public string InvoiceDateToken { get; set; } = string.Empty;

        public long NextInvoiceNumber { get; set; }

        public int InvoicePadding { get; set; }

        public string KotPrefix { get; set; } = string.Empty;

        public string KotDateToken { get; set; } = string.Empty;

        public long NextKotNumber { get; set; }

        public int KotPadding { get; set; }

        /// <summary>
        /// ResetFrequency is free text. The upsert defaults it to "Never", and nothing here limits
        /// it to a fixed set.
        /// </summary>
        public string ResetFrequency { get; set; } = string.Empty;

        public bool IsActive { get; set; }

        /// <summary>
        /// The previews are for display. The upsert shape has no matching field, so they are never
        /// part of a save request.
        /// </summary>
        public string InvoicePreview { get; set; } = string.Empty;

        public string KotPreview { get; set; } = string.Empty;
    }

    /// <summary>
    /// Id and OutletId have no initializer and start at 0. The other defaults give prefix INV with
    /// padding 6 and prefix KOT with padding 4, both counters starting at 1, active, with
    /// ResetFrequency "Never".
    /// </summary>
    public class InvoiceSeriesSettingsUpsertDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public string InvoicePrefix { get; set; } = "INV";

        public string InvoiceDateToken { get; set; } = string.Empty;

        public long NextInvoiceNumber { get; set; } = 1;

        public int InvoicePadding { get; set; } = 6;

        public string KotPrefix { get; set; } = "KOT";

        public string KotDateToken { get; set; } = string.Empty;

        public long NextKotNumber { get; set; } = 1;

        public int KotPadding { get; set; } = 4;

        public string ResetFrequency { get; set; } = "Never";

        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Invoice and receipt template of a client, optionally for one outlet; the defaults match the
    /// read fallbacks.
    /// </summary>
    public class ReceiptTemplateSettingsDto
    {
        public int ClientTenantId { get; set; }

        public int? OutletId { get; set; }

        public string BusinessName { get; set; } = string.Empty;

        public string AddressLine1 { get; set; } = string.Empty;

        public string AddressLine2 { get; set; } = string.Empty;

        public string PhoneNumber { get; set; } = string.Empty;

        public string TaxNumberLabel { get; set; } = string.Empty;

        public string TaxNumber { get; set; } = string.Empty;

        public string FooterText { get; set; } = string.Empty;

        /// <summary>
        /// Holds brace placeholders such as {Product} and {Variant} as literal text; PaymentQrNote
        /// keeps {document} the same way. This class substitutes nothing.
        /// </summary>
        public string ProductNameTemplate { get; set; } = "{Product} - {Variant}";

        public string PromotionFooter { get; set; } = "Billing powered by GaldaNo";

        public string LayoutMode { get; set; } = "Thermal";

        public string ContentStyle { get; set; } = "Balanced";

        /// <summary>
        /// ShowQrCode, ShowPaymentQr and ShowBankDetails start false. Every other Show flag and
        /// every Enable flag starts true, so a fresh template shows no QR code and no bank block
        /// until they are switched on.
        /// </summary>
        public bool ShowQrCode { get; set; }

        public string QrCodeMode { get; set; } = "Invoice verification";

        public string QrCodeValue { get; set; } = string.Empty;

        public bool ShowPaymentQr { get; set; }

        public string PaymentQrUpiId { get; set; } = string.Empty;

        public string PaymentQrPayeeName { get; set; } = string.Empty;

        public string PaymentQrNote { get; set; } = "Payment for {document}";

        public bool PaymentQrOnInvoice { get; set; } = true;

        public bool PaymentQrOnJobsheet { get; set; } = true;

        public string DocumentTitle { get; set; } = "TAX INVOICE";

        public string BusinessSpecialization { get; set; } = string.Empty;

        public string EstimateDocumentTitle { get; set; } = "ESTIMATE / QUOTATION";

        public string EstimateFooterText { get; set; } = string.Empty;

        public string EstimateTermsAndConditions { get; set; } = string.Empty;

        public int EstimateValidityDays { get; set; } = 7;

        public string Email { get; set; } = string.Empty;

        public string Website { get; set; } = string.Empty;

        public string BankName { get; set; } = string.Empty;

        public string BankAccountName { get; set; } = string.Empty;

        public string BankAccountNumber { get; set; } = string.Empty;

        public string BankIfsc { get; set; } = string.Empty;

        public string TermsAndConditions { get; set; } = string.Empty;

        public bool ShowOutletName { get; set; } = true;

        public bool ShowCustomerName { get; set; } = true;

        public bool ShowServiceMode { get; set; } = true;

        public bool ShowPaymentDetails { get; set; } = true;

        public bool ShowReprintLabel { get; set; } = true;

        public bool ShowHsnCode { get; set; } = true;

        public bool ShowAmountInWords { get; set; } = true;

        public bool ShowBankDetails { get; set; }

        public bool ShowSignatureBlocks { get; set; } = true;

        public bool ShowBuyerAddress { get; set; } = true;

        public bool ShowBuyerGstin { get; set; } = true;

        public bool ShowOrderDetails { get; set; } = true;

        public bool ShowVehicleDetails { get; set; } = true;

        public bool ShowUnitColumn { get; set; } = true;

        public bool ShowTaxBreakdown { get; set; } = true;

        public bool ShowEstimateAdvance { get; set; } = true;

        public bool ShowEstimateBalance { get; set; } = true;

        public bool ShowCustomerSignature { get; set; } = true;

        public string DefaultPaperProfile { get; set; } = "Thermal80";

        public string PrintTemplate { get; set; } = "Standard";

        /// <summary>
        /// Print defaults are density 3, font scale 100 and 32 characters per line. SafeWidthMm has
        /// no initializer and starts at 0.
        /// </summary>
        public int PrintDensity { get; set; } = 3;

        public int FontScale { get; set; } = 100;

        public int LineWidthChars { get; set; } = 32;

        public int SafeWidthMm { get; set; }

        public bool EnableThermalReceipt { get; set; } = true;

        public bool EnableProfessionalInvoice { get; set; } = true;

        public bool EnableEstimate { get; set; } = true;

        public bool EnableKot { get; set; } = true;

        public bool EnableJobsheet { get; set; } = true;
    }

    /// <summary>
    /// SubTotal is sent alongside the items rather than derived from their LineSubTotal values
    /// here. CustomerId is optional, while CustomerPhone is a non-null string that defaults to
    /// empty.
    /// </summary>
    public class CouponRedemptionQuoteDto
    {
        public int OutletId { get; set; }

        public string Code { get; set; } = string.Empty;

        public string CustomerPhone { get; set; } = string.Empty;

        public decimal SubTotal { get; set; }

        public int? CustomerId { get; set; }

        public List<CouponRedemptionItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// One bill line offered to a coupon quote, so category and product coupons can be priced.
    /// </summary>
    public class CouponRedemptionItemDto
    {
        public int ProductId { get; set; }

        /// <summary>
        /// CategoryId may be null, while ProductId is a plain int that starts at 0.
        /// </summary>
        public int? CategoryId { get; set; }

        public decimal LineSubTotal { get; set; }
    }
}
