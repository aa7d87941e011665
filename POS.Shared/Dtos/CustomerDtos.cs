/*
 * Holds customer records and the public document a customer opens behind a token. CustomerDto is
 * the read shape: the contact, tax, address, credit and bank fields plus the tenant, the active
 * flag and the purchase figures. CustomerUpsertDto carries the same editable fields and the active
 * flag, without the tenant or any computed figure. CustomerDocumentDto holds totals and lines for
 * one invoice or repair card, with optional estimate and custom order sections; the order section
 * reuses CustomOrderReceipt and CustomOrderPhoto. None of these types has any behaviour.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// A customer with spend figures from paid, non-return invoices; LoyaltyPoints is one point per
    /// 100 spent.
    /// </summary>
    public class CustomerDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Most text fields are nullable, so an unset value is null, unlike the document types
        /// below, whose text defaults to empty.
        /// </summary>
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? Gstin { get; set; }
        public string? LegalName { get; set; }
        public string? PlaceOfSupply { get; set; }
        public string? CustomerCode { get; set; }
        public string? CustomerType { get; set; }
        public string? ContactPerson { get; set; }
        public string? AlternatePhoneNumber { get; set; }
        public string? VehicleNumber { get; set; }
        public string? Pan { get; set; }
        public string? GstRegistrationType { get; set; }
        public string? BillingAddressLine2 { get; set; }
        public string? BillingCity { get; set; }
        public string? BillingState { get; set; }
        public string? BillingPostalCode { get; set; }
        public string? BillingCountry { get; set; }
        public string? ShippingAddress { get; set; }
        public string? ShippingCity { get; set; }
        public string? ShippingState { get; set; }
        public string? ShippingPostalCode { get; set; }
        public string? ShippingCountry { get; set; }
        /// <summary>
        /// CreditDays and CreditLimit are not nullable and default to 0, so a missing value reads
        /// as zero rather than unknown.
        /// </summary>
        public int CreditDays { get; set; }
        public decimal CreditLimit { get; set; }
        public string? BankAccountHolderName { get; set; }
        public string? BankName { get; set; }
        public string? BankBranch { get; set; }
        public string? BankAccountNumber { get; set; }
        public string? BankAccountType { get; set; }
        public string? BankIfscCode { get; set; }
        public string? UpiId { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Both dates are full DateTime values, so a time of day can travel with them.
        /// </summary>
        public DateTime? DateOfBirth { get; set; }
        public DateTime? AnniversaryDate { get; set; }
        public bool IsActive { get; set; }
        public int InvoiceCount { get; set; }
        public decimal TotalSpend { get; set; }
        /// <summary>
        /// Following the one-point-per-100 rule, a TotalSpend of 2,000 matches 20 points; the value
        /// is stored here, not computed.
        /// </summary>
        public int LoyaltyPoints { get; set; }
        public DateTime? LastPurchaseAt { get; set; }
    }

    /// <summary>
    /// Create (Id 0) or update of a customer.
    /// </summary>
    public class CustomerUpsertDto
    {
        /// <summary>
        /// There is no ClientTenantId or computed figure here, so neither the tenant nor the spend
        /// figures can be set through this type.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? Gstin { get; set; }
        public string? LegalName { get; set; }
        public string? PlaceOfSupply { get; set; }
        public string? CustomerCode { get; set; }
        public string? CustomerType { get; set; }
        public string? ContactPerson { get; set; }
        public string? AlternatePhoneNumber { get; set; }
        public string? VehicleNumber { get; set; }
        public string? Pan { get; set; }
        public string? GstRegistrationType { get; set; }
        public string? BillingAddressLine2 { get; set; }
        public string? BillingCity { get; set; }
        public string? BillingState { get; set; }
        public string? BillingPostalCode { get; set; }
        public string? BillingCountry { get; set; }
        public string? ShippingAddress { get; set; }
        public string? ShippingCity { get; set; }
        public string? ShippingState { get; set; }
        public string? ShippingPostalCode { get; set; }
        public string? ShippingCountry { get; set; }
        public int CreditDays { get; set; }
        public decimal CreditLimit { get; set; }
        public string? BankAccountHolderName { get; set; }
        public string? BankName { get; set; }
        public string? BankBranch { get; set; }
        public string? BankAccountNumber { get; set; }
        public string? BankAccountType { get; set; }
        public string? BankIfscCode { get; set; }
        public string? UpiId { get; set; }
        public string? Notes { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public DateTime? AnniversaryDate { get; set; }
        /// <summary>
        /// Defaults to true here but to false on CustomerDto, so a customer made with new() for
        /// saving starts active.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// A customer-facing invoice or repair card behind a public token.
    /// </summary>
    public class CustomerDocumentDto
    {
        public string Title { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string ShopName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime Date { get; set; }
        public bool IsFinal { get; set; }
        public bool IsRefund { get; set; }
        public string Device { get; set; } = string.Empty;
        public string ReportedIssue { get; set; } = string.Empty;
        public DateTime? ExpectedDeliveryAt { get; set; }
        /// <summary>
        /// Advance, Paid and Balance are stored separately; Balance is not derived from Total and
        /// Paid here, so whoever fills the document keeps them consistent.
        /// </summary>
        public decimal Advance { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public decimal Paid { get; set; }
        public decimal Balance { get; set; }
        /// <summary>
        /// Both lists start empty, so a document with no lines or events serialises as empty lists
        /// rather than null.
        /// </summary>
        public List<CustomerDocumentLineDto> Lines { get; set; } = new();
        public List<CustomerRepairEventDto> RepairEvents { get; set; } = new();
        /// <summary>
        /// The published repair estimate awaiting the customer's decision, for repair documents.
        /// </summary>
        public CustomerRepairEstimateDto? Estimate { get; set; }
        /// <summary>
        /// Custom (cake) order details, for order documents.
        /// </summary>
        public CustomerDocumentOrderDto? CustomOrder { get; set; }
    }

    /// <summary>
    /// UpdatedAtUtc is the version the customer reviewed; an approval must send it back.
    /// </summary>
    public class CustomerDocumentOrderDto
    {
        public DateTime UpdatedAtUtc { get; set; }
        public string ApprovalStatus { get; set; } = string.Empty;
        public string DesignTitle { get; set; } = string.Empty;
        public string Flavour { get; set; } = string.Empty;
        public decimal WeightKg { get; set; }
        public string CakeMessage { get; set; } = string.Empty;
        public string FulfilmentType { get; set; } = string.Empty;
        public string ProofStatus { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public decimal DeliveryFee { get; set; }
        public List<CustomerDocumentOrderLineDto> Lines { get; set; } = new();
        /// <summary>
        /// Payments and Proofs reuse the custom order receipt and photo records, so proof images
        /// arrive inline as base64 text.
        /// </summary>
        public List<CustomOrderReceipt> Payments { get; set; } = new();
        public List<CustomOrderPhoto> Proofs { get; set; } = new();
    }

    /// <summary>
    /// LineTotal is carried rather than computed: a quantity of 2 at 250 shows 500 only if the
    /// sender sets it so.
    /// </summary>
    public sealed record CustomerDocumentOrderLineDto(string Description, decimal Quantity, decimal UnitPrice, decimal LineTotal);

    public class CustomerDocumentLineDto
    {
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Total is stored next to Quantity and UnitPrice and is not recalculated by this class.
        /// </summary>
        public decimal Total { get; set; }
    }

    public class CustomerRepairEventDto
    {
        /// <summary>
        /// Each event pairs a status text with its date; the list keeps whatever order the filler
        /// gives it.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public DateTime Date { get; set; }
    }
}
