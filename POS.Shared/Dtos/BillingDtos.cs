/*
 * Shared data shapes for subscription billing: a seller GST profile, a checkout request and the
 * checkout order that results, the payment confirmation that follows, queued payment notices, and
 * a filtered collections report. A checkout order and its notices are tied together by checkout
 * ids. SubscriptionBillingStatus bundles the profile, the payment list and the notices for one
 * view. PlatformBillingFilter selects the rows of a PlatformBillingOverview, which holds
 * PlatformBillingPayment rows and PlatformBillingGroup breakdowns. Every member is an
 * auto-property, so all totals, checks and links between these types are set by the code that
 * fills them.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// The platform seller's GST billing profile for subscription invoices. Revision guards
    /// concurrent saves.
    /// </summary>
    public class SubscriptionBillingProfile
    {
        public string LegalName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Gstin { get; set; } = string.Empty;
        /// <summary>
        /// GstPercent defaults to 18 and ServiceAccountingCode to a fixed code, so a profile made
        /// with new() carries these values until saved ones replace them; Revision starts as
        /// Guid.Empty.
        /// </summary>
        public decimal GstPercent { get; set; } = 18m;
        public string ServiceAccountingCode { get; set; } = "9983";
        public bool RequiresEInvoice { get; set; }
        public Guid Revision { get; set; }
    }

    /// <summary>
    /// Country and state arrive both as names and as codes, so the caller must keep each name and
    /// code pair in step; nothing here checks them against each other.
    /// </summary>
    public class SubscriptionCheckoutRequest
    {
        /// <summary>
        /// Nullable here, unlike PlatformBillingPayment.ClientTenantId, so a request may leave the
        /// tenant out.
        /// </summary>
        public int? ClientTenantId { get; set; }
        /// <summary>
        /// OperationId is supplied by the caller for each checkout attempt and is Guid.Empty if the
        /// caller never sets it.
        /// </summary>
        public Guid OperationId { get; set; }
        public string PlanCode { get; set; } = string.Empty;
        public string BillingCycle { get; set; } = string.Empty;
        public string BillingName { get; set; } = string.Empty;
        public string BillingAddress { get; set; } = string.Empty;
        public string BillingCountry { get; set; } = string.Empty;
        public string BillingCountryCode { get; set; } = string.Empty;
        public string BillingState { get; set; } = string.Empty;
        public string BillingStateCode { get; set; } = string.Empty;
        public string BillingCity { get; set; } = string.Empty;
        public string BillingGstin { get; set; } = string.Empty;
        /// <summary>
        /// BillingEmail and BillingMobile are the only nullable texts on the request, while the
        /// checkout order returns them as strings that default to empty.
        /// </summary>
        public string? BillingEmail { get; set; }
        public string? BillingMobile { get; set; }
    }

    /// <summary>
    /// One subscription checkout order as the owner and the platform see it.
    /// </summary>
    public class SubscriptionCheckoutDto
    {
        public Guid Id { get; set; }
        public string PlanName { get; set; } = string.Empty;
        public string BillingCycle { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public decimal Subtotal { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Cgst, Sgst and Igst sit beside Tax as separate figures; this class does not enforce that
        /// they add up to Tax or that Subtotal plus Tax equals Total.
        /// </summary>
        public decimal Cgst { get; set; }
        public decimal Sgst { get; set; }
        public decimal Igst { get; set; }
        public string StateTaxLabel { get; set; } = string.Empty;
        /// <summary>
        /// AmountSubunits is a whole-number long kept apart from the decimal Total, so the code
        /// that sets one must keep the other consistent.
        /// </summary>
        public long AmountSubunits { get; set; }
        public string BillingName { get; set; } = string.Empty;
        public string BillingEmail { get; set; } = string.Empty;
        public string BillingMobile { get; set; } = string.Empty;
        public string KeyId { get; set; } = string.Empty;
        public string ProviderOrderId { get; set; } = string.Empty;
        public string PaymentId { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool IsTestMode { get; set; }
        /// <summary>
        /// Nullable, so "no refund figure" (null) stays distinct from a recorded refund of zero.
        /// </summary>
        public decimal? RefundedTotal { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// PaidAt and ServiceEndsAt are nullable while CreatedAt and ExpiresAt are not, so an order
        /// can exist without either of these two times.
        /// </summary>
        public DateTime? PaidAt { get; set; }
        public DateTime? ServiceEndsAt { get; set; }
    }

    public class SubscriptionPaymentConfirmation
    {
        public int? ClientTenantId { get; set; }
        public Guid CheckoutId { get; set; }
        public string PaymentId { get; set; } = string.Empty;
        /// <summary>
        /// Signature travels with PaymentId as plain text; the class does no checking of either.
        /// </summary>
        public string Signature { get; set; } = string.Empty;
    }

    public class SubscriptionBillingStatus
    {
        public string ActiveKeyId { get; set; } = string.Empty;
        public string PortalUrl { get; set; } = string.Empty;
        public bool CanCheckout { get; set; }
        public bool IsTestMode { get; set; }
        public bool InternationalEnabled { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Profile and both lists start as new instances rather than null, so a status made with
        /// new() can be read and serialised without null checks.
        /// </summary>
        public SubscriptionBillingProfile Profile { get; set; } = new();
        public List<SubscriptionCheckoutDto> Payments { get; set; } = new();
        public List<PaymentNotificationDto> Notifications { get; set; } = new();
    }

    /// <summary>
    /// One queued payment-confirmation notice (Email or SMS) of a checkout.
    /// </summary>
    public class PaymentNotificationDto
    {
        public Guid Id { get; set; }
        public Guid CheckoutId { get; set; }
        public string Channel { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public int Attempts { get; set; }
        public string Detail { get; set; } = string.Empty;
        public string ProviderReference { get; set; } = string.Empty;
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Defaults to "[]", an empty JSON array, so a fresh notice parses to no history entries
        /// instead of failing on empty text.
        /// </summary>
        public string HistoryJson { get; set; } = "[]";
    }

    /// <summary>
    /// Each channel has a ready flag plus a free-text detail beside it.
    /// </summary>
    public class PaymentNotificationReadiness
    {
        public string Mode { get; set; } = string.Empty;
        public bool EmailReady { get; set; }
        public bool SmsReady { get; set; }
        public string EmailDetail { get; set; } = string.Empty;
        public string SmsDetail { get; set; } = string.Empty;
    }

    /// <summary>
    /// Filter of the platform collections report. Dates are India calendar days.
    /// </summary>
    public class PlatformBillingFilter
    {
        /// <summary>
        /// From and To are nullable, so either end of the date range may be left unset.
        /// </summary>
        public DateOnly? From { get; set; }
        public DateOnly? To { get; set; }
        public bool TestMode { get; set; }
        /// <summary>
        /// Currency defaults to "INR", and with Page 1 and PageSize 25 an untouched filter asks for
        /// the first page of 25 rows.
        /// </summary>
        public string Currency { get; set; } = "INR";
        public int? ClientTenantId { get; set; }
        public string Search { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string PlanCode { get; set; } = string.Empty;
        public string BillingCycle { get; set; } = string.Empty;
        /// <summary>
        /// Each amount bound is nullable and can be omitted on its own.
        /// </summary>
        public decimal? MinAmount { get; set; }
        public decimal? MaxAmount { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 25;
    }

    public class PlatformBillingPayment
    {
        public Guid Id { get; set; }
        public int ClientTenantId { get; set; }
        public string ClientName { get; set; } = string.Empty;
        public string ClientCode { get; set; } = string.Empty;
        public string PlanName { get; set; } = string.Empty;
        public string BillingCycle { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public string PaymentId { get; set; } = string.Empty;
        public decimal Total { get; set; }
        /// <summary>
        /// Captured and Refunded are carried beside Total; Refunded is nullable so a row can have
        /// no refund figure at all.
        /// </summary>
        public decimal Captured { get; set; }
        public decimal? Refunded { get; set; }
        public DateTime RecordedAt { get; set; }
        public string EmailStatus { get; set; } = string.Empty;
        public string SmsStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pairs a payment count with an amount; the overview uses this one shape for both its Plans
    /// and Months breakdowns.
    /// </summary>
    public class PlatformBillingGroup
    {
        public string Name { get; set; } = string.Empty;
        public int Payments { get; set; }
        public decimal Amount { get; set; }
    }

    public class PlatformBillingOverview
    {
        public string Currency { get; set; } = string.Empty;
        public bool TestMode { get; set; }
        public int Total { get; set; }
        public decimal GrossCaptured { get; set; }
        public decimal RecordedRefunds { get; set; }
        /// <summary>
        /// GrossCaptured, RecordedRefunds and NetCollected are independent fields; the class does
        /// not compute NetCollected from the other two.
        /// </summary>
        public decimal NetCollected { get; set; }
        public decimal InvoicedSubtotal { get; set; }
        public decimal InvoicedTax { get; set; }
        public int PaidClients { get; set; }
        public int CapturedPayments { get; set; }
        public int ReviewPayments { get; set; }
        /// <summary>
        /// ReviewPayments and UnknownRefunds are plain counts set when the overview is built; they
        /// are not derived from the Payments list.
        /// </summary>
        public int UnknownRefunds { get; set; }
        public List<PlatformBillingPayment> Payments { get; set; } = new();
        public List<PlatformBillingGroup> Plans { get; set; } = new();
        public List<PlatformBillingGroup> Months { get; set; } = new();
    }
}
