/*
 * Defines the data that goes over the wire for sales. It covers a create request for an invoice or
 * sales return with its lines and split payments, a later payment against an invoice, list and
 * detail read models, a counter checkout quote request and its priced result, and an accounting
 * readiness result. InvoiceDetailDto inherits every header field of InvoiceListDto and adds only
 * the line and payment lists. CreateInvoiceItemDto is reused by the create request, the quote
 * request and the quote result, so a quoted line has the same shape a create request takes.
 * BillAssignmentDto.From is the only method: it turns four raw assignment values into one
 * normalised assignment.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// A new invoice or sales return. CommandId makes a retry of the same checkout return the
    /// invoice already saved instead of a second one.
    /// </summary>
    public class CreateInvoiceDto
    {
        public Guid CommandId { get; set; }
        /// <summary>
        /// Nullable here, while CounterCheckoutQuoteRequest.OutletId is a plain int, so a create
        /// request can arrive without an outlet.
        /// </summary>
        public int? OutletId { get; set; }
        public int? CustomerId { get; set; }
        public DateTime InvoiceDate { get; set; }
        /// <summary>
        /// ServiceMode is free text with an empty default, and nothing in this type limits its
        /// values.
        /// </summary>
        public string ServiceMode { get; set; } = string.Empty;
        /// <summary>
        /// AssignedTo, AssignedRole, AssignedStaffUserId and AssignedStaffName are the four inputs
        /// of BillAssignmentDto.From. Here the two strings default to empty, not to the "Counter
        /// Desk" default that BillAssignmentDto uses.
        /// </summary>
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        /// <summary>
        /// A sales return uses the same type as a sale. IsSalesReturn flags it, OriginalInvoiceId
        /// names an earlier invoice by id, and the Refund fields further down say how the money
        /// goes back.
        /// </summary>
        public bool IsSalesReturn { get; set; }
        public int? OriginalInvoiceId { get; set; }
        /// <summary>
        /// These are two header-level reductions kept apart, in addition to the per-line
        /// CreateInvoiceItemDto.Discount. InvoiceListDto keeps the same split.
        /// </summary>
        public decimal Discount { get; set; }
        public decimal BargainDiscount { get; set; }
        /// <summary>
        /// Both coupon fields are optional. InvoiceListDto carries the same code and name pair.
        /// </summary>
        public string? CouponCode { get; set; }
        public string? CouponName { get; set; }
        public decimal Tax { get; set; }
        /// <summary>
        /// Nullable, so a request can leave out the total it expects. Tax beside it is a plain
        /// decimal that defaults to zero.
        /// </summary>
        public decimal? ExpectedGrandTotal { get; set; }
        /// <summary>
        /// AmountPaid and PaymentMethod describe a single tender, while Payments can hold several
        /// CreateInvoicePaymentDto entries. PaymentMethod defaults to Cash, so a body that omits it
        /// reads as cash.
        /// </summary>
        public decimal AmountPaid { get; set; }
        public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Cash;
        public List<CreateInvoicePaymentDto> Payments { get; set; } = new();
        public decimal RefundAmount { get; set; }
        /// <summary>
        /// RefundMethod is nullable and RefundAmount defaults to zero, so a plain sale can leave
        /// all three refund fields unset.
        /// </summary>
        public PaymentMethod? RefundMethod { get; set; }
        public string? RefundReferenceNumber { get; set; }
        /// <summary>
        /// Items starts as an empty list, so code reading a freshly constructed request can
        /// enumerate it without a null check.
        /// </summary>
        public List<CreateInvoiceItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// One sale line. Quantity is an int, so a line holds whole units only. The three snapshot
    /// strings hold the names as sent by the caller, each defaulting to empty.
    /// </summary>
    public class CreateInvoiceItemDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Discount { get; set; }
        public string ProductNameSnapshot { get; set; } = string.Empty;
        public string VariantNameSnapshot { get; set; } = string.Empty;
        public string ReceiptItemNameSnapshot { get; set; } = string.Empty;
        /// <summary>
        /// Serial numbers for this line, empty by default. Nothing in this type ties their count to
        /// Quantity.
        /// </summary>
        public List<string> SerialNumbers { get; set; } = new();
    }

    /// <summary>
    /// One tender of a split payment in CreateInvoiceDto.Payments. Method defaults to Cash and
    /// ReferenceNumber is optional.
    /// </summary>
    public class CreateInvoicePaymentDto
    {
        public PaymentMethod Method { get; set; } = PaymentMethod.Cash;
        public decimal Amount { get; set; }
        public string? ReferenceNumber { get; set; }
    }

    /// <summary>
    /// A later collection (or refund) against an existing invoice; CommandId makes retries safe.
    /// </summary>
    public class CollectInvoicePaymentDto
    {
        public Guid CommandId { get; set; }
        /// <summary>
        /// This type puts no sign rule on Amount. Method defaults to Cash, like the other payment
        /// shapes here.
        /// </summary>
        public decimal Amount { get; set; }
        public PaymentMethod Method { get; set; } = PaymentMethod.Cash;
        public string? ReferenceNumber { get; set; }
    }

    /// <summary>
    /// The header row of an invoice, with customer, GST, tax split, payment and return fields
    /// flattened onto it. A list can be drawn without loading lines, and ItemCount stands in for
    /// the line list.
    /// </summary>
    public class InvoiceListDto
    {
        public int Id { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public int? OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        /// <summary>
        /// Customer details are non-nullable strings defaulting to empty, so a reader gets empty
        /// text rather than null for any detail not filled.
        /// </summary>
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhoneNumber { get; set; } = string.Empty;
        public string CustomerAlternatePhoneNumber { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string CustomerCode { get; set; } = string.Empty;
        public string CustomerType { get; set; } = string.Empty;
        public string CustomerContactPerson { get; set; } = string.Empty;
        public string CustomerAddress { get; set; } = string.Empty;
        public string CustomerBillingAddressLine2 { get; set; } = string.Empty;
        public string CustomerBillingCity { get; set; } = string.Empty;
        public string CustomerBillingState { get; set; } = string.Empty;
        public string CustomerBillingPostalCode { get; set; } = string.Empty;
        public string CustomerBillingCountry { get; set; } = string.Empty;
        public string CustomerShippingAddress { get; set; } = string.Empty;
        public string CustomerShippingCity { get; set; } = string.Empty;
        public string CustomerShippingState { get; set; } = string.Empty;
        public string CustomerShippingPostalCode { get; set; } = string.Empty;
        public string CustomerVehicleNumber { get; set; } = string.Empty;
        public string ServiceMode { get; set; } = string.Empty;
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        public DateTime InvoiceDate { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal BargainDiscount { get; set; }
        public string? CouponCode { get; set; }
        public string? CouponName { get; set; }
        /// <summary>
        /// GST identity and e-invoice fields. Only the two dates are nullable; the strings default
        /// to empty and GstSchemaVersion defaults to zero.
        /// </summary>
        public string CustomerGstin { get; set; } = string.Empty;
        public string CustomerLegalName { get; set; } = string.Empty;
        public string PlaceOfSupply { get; set; } = string.Empty;
        public string SupplierStateCode { get; set; } = string.Empty;
        public string PlaceOfSupplyStateCode { get; set; } = string.Empty;
        public int GstSchemaVersion { get; set; }
        public string GstDocumentType { get; set; } = string.Empty;
        public string GstSupplyType { get; set; } = string.Empty;
        public string Irn { get; set; } = string.Empty;
        public string GstAcknowledgementNumber { get; set; } = string.Empty;
        public DateTime? GstAcknowledgementDate { get; set; }
        public string SignedQrPayload { get; set; } = string.Empty;
        public string EWayBillNumber { get; set; } = string.Empty;
        public DateTime? EWayBillValidUntil { get; set; }
        public string TransporterId { get; set; } = string.Empty;
        public string GstCancellationStatus { get; set; } = string.Empty;
        public string GstCancellationReason { get; set; } = string.Empty;
        /// <summary>
        /// Tax is stored beside its CGST, SGST, UTGST, IGST and cess parts as separate amounts.
        /// This type does not add them up or check them against each other.
        /// </summary>
        public decimal Tax { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessAmount { get; set; }
        public decimal GrandTotal { get; set; }
        /// <summary>
        /// PaidAmount is an amount and PaymentStatus an enum state. Both are stored values; neither
        /// is derived here.
        /// </summary>
        public decimal PaidAmount { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public bool IsSalesReturn { get; set; }
        /// <summary>
        /// OriginalInvoiceId and OriginalInvoiceNumber are both nullable, so a row can carry
        /// neither.
        /// </summary>
        public int? OriginalInvoiceId { get; set; }
        public string? OriginalInvoiceNumber { get; set; }
        public PaymentMethod? RefundMethod { get; set; }
        public decimal RefundAmount { get; set; }
        public string? RefundReferenceNumber { get; set; }
        /// <summary>
        /// RefundStatus is free text, unlike RefundMethod, which is the nullable PaymentMethod
        /// enum.
        /// </summary>
        public string RefundStatus { get; set; } = string.Empty;
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// The list header plus the lines and payments.
    /// </summary>
    public class InvoiceDetailDto : InvoiceListDto
    {
        /// <summary>
        /// Both lists start empty. ItemCount on the inherited header and Items.Count here are
        /// separate values.
        /// </summary>
        public List<InvoiceItemDto> Items { get; set; } = new();
        public List<PaymentDto> Payments { get; set; } = new();
    }

    /// <summary>
    /// One saved invoice line. It carries a snapshot of its tax rule, per-component GST rate and
    /// amount pairs, and sales commission figures.
    /// </summary>
    public class InvoiceItemDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string Uom { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        public string ReceiptItemName { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Discount { get; set; }
        public string GstType { get; set; } = string.Empty;
        /// <summary>
        /// TaxRuleId is nullable but TaxRuleVersion and TaxRuleName are not. A line without a rule
        /// id therefore still carries version zero and an empty name by default.
        /// </summary>
        public int? TaxRuleId { get; set; }
        public int TaxRuleVersion { get; set; }
        public string TaxRuleName { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
        public decimal TaxableAmount { get; set; }
        /// <summary>
        /// Each tax part is a rate and amount pair. TaxRate and TaxAmount are stored beside them
        /// and are not computed from them in this type.
        /// </summary>
        public decimal CgstRate { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstRate { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstRate { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstRate { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessRate { get; set; }
        public decimal CessAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal LineTotal { get; set; }
        /// <summary>
        /// A percent, the amount it applies to and a commission amount, all stored as given.
        /// </summary>
        public decimal SalesCommissionPercent { get; set; }
        public decimal CommissionEligibleAmount { get; set; }
        public decimal SalesCommissionAmount { get; set; }
    }

    /// <summary>
    /// A payment already recorded against an invoice. It has its own Id and PaymentDate, which
    /// CreateInvoicePaymentDto lacks.
    /// </summary>
    public class PaymentDto
    {
        public int Id { get; set; }
        public DateTime PaymentDate { get; set; }
        public decimal Amount { get; set; }
        public PaymentMethod Method { get; set; }
        public string? ReferenceNumber { get; set; }
    }

    /// <summary>
    /// A counter checkout to price. DiningTableId of zero or less counts as no table.
    /// </summary>
    public class CounterCheckoutQuoteRequest
    {
        /// <summary>
        /// A plain int, unlike CreateInvoiceDto.OutletId, so a quote request always carries an
        /// outlet value, which is zero when left out.
        /// </summary>
        public int OutletId { get; set; }
        public int? DiningTableId { get; set; }
        public int? CustomerId { get; set; }
        /// <summary>
        /// The request sends a DiscountType and a DiscountValue, while the quote answers with a
        /// single Discount amount.
        /// </summary>
        public string DiscountType { get; set; } = string.Empty;
        public decimal DiscountValue { get; set; }
        public string? CouponCode { get; set; }
        /// <summary>
        /// SaleMode and TicketLabel are free text with empty defaults.
        /// </summary>
        public string SaleMode { get; set; } = string.Empty;
        public string TicketLabel { get; set; } = string.Empty;
        public List<CreateInvoiceItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// Server-side pricing of a counter checkout; nothing is saved.
    /// </summary>
    public class CounterCheckoutQuote
    {
        /// <summary>
        /// Reported with the amounts. The GST split fields are plain decimals whatever this flag
        /// holds.
        /// </summary>
        public bool IsGstRegistered { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public string? CouponCode { get; set; }
        public decimal Tax { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessAmount { get; set; }
        public decimal GrandTotal { get; set; }
        /// <summary>
        /// Lines come back as CreateInvoiceItemDto, the same type a create request takes.
        /// </summary>
        public List<CreateInvoiceItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// Errors lists every missing account, mapping or closed period at once.
    /// </summary>
    public class InvoiceAccountingReadinessDto
    {
        /// <summary>
        /// IsReady is a separate flag. This type does not itself tie it to Errors being empty.
        /// </summary>
        public bool IsReady { get; set; }
        public List<string> Errors { get; set; } = new();
        /// <summary>
        /// Lists the verified accounts, kept next to Errors.
        /// </summary>
        public List<string> VerifiedAccounts { get; set; } = new();
    }

    /// <summary>
    /// Sales assignment of a bill to a staff member, normalised the same way for invoices, parked
    /// bills and table orders.
    /// </summary>
    public class BillAssignmentDto
    {
        /// <summary>
        /// new BillAssignmentDto() holds the same values as From(null, null, null, null). Example:
        /// From(" Floor ", "", 0, "  ") gives AssignedTo "Floor" and AssignedRole "Counter Desk";
        /// AssignedStaffUserId is null because 0 fails the "is &gt; 0" test, and AssignedStaffName
        /// is null. From(null, null, 7, null) keeps staff id 7.
        /// </summary>
        public string AssignedTo { get; set; } = "Counter Desk";
        public string AssignedRole { get; set; } = "Counter Desk";
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }

        /// <summary>
        /// Blank values fall back to the counter desk; a staff id of zero or less means no staff
        /// user, and a blank staff name is stored as null.
        /// </summary>
        public static BillAssignmentDto From(string? assignedTo, string? assignedRole, int? assignedStaffUserId, string? assignedStaffName) => new()
        {
            AssignedTo = string.IsNullOrWhiteSpace(assignedTo) ? "Counter Desk" : assignedTo.Trim(),
            AssignedRole = string.IsNullOrWhiteSpace(assignedRole) ? "Counter Desk" : assignedRole.Trim(),
            AssignedStaffUserId = assignedStaffUserId is > 0 ? assignedStaffUserId : null,
            AssignedStaffName = string.IsNullOrWhiteSpace(assignedStaffName) ? null : assignedStaffName.Trim()
        };
    }
}
