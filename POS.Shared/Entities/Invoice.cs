/*
 * A sale and a sales return share this one shape: header, customer and GST place-of-supply
 * details, e-invoice and e-way bill references, tax split and totals, payment state, and refund
 * details. Items, payments and receivable allocations are child collections. A return sets
 * IsSalesReturn and links the original through OriginalInvoiceId, also copying its number as text.
 * PublicToken, InvoiceDate and CreatedAt are filled when the object is constructed.
 */
using POS.Shared.Enums;

namespace POS.Shared.Entities
{
    /// <summary>
    /// A sale or, when IsSalesReturn is set, a sales return (credit note) against OriginalInvoiceId.
    /// </summary>
    public class Invoice
    {
        public int Id { get; set; }
        /// <summary>
        /// ClientCommandId, ClientCommandHash and SourceOperationId are all nullable, so an invoice
        /// can exist without any of them.
        /// </summary>
        public Guid? ClientCommandId { get; set; }
        public string? ClientCommandHash { get; set; }
        public Guid? SourceOperationId { get; set; }
        /// <summary>
        /// A fresh random Guid is assigned at construction. It is separate from both the numeric Id
        /// and InvoiceNumber.
        /// </summary>
        public Guid PublicToken { get; set; } = Guid.NewGuid();
        public string InvoiceNumber { get; set; } = string.Empty;
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public int? ShiftSessionId { get; set; }
        public ShiftSession? ShiftSession { get; set; }
        public int? CustomerId { get; set; }
        public Customer? Customer { get; set; }
        public string ServiceMode { get; set; } = "Counter Sale";
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        /// <summary>
        /// Set to the construction time in UTC; a later assignment replaces it.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = DateTime.UtcNow;
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal BargainDiscount { get; set; }
        public string? CouponCode { get; set; }
        public string? CouponName { get; set; }
        public string CustomerGstin { get; set; } = string.Empty;
        public string CustomerLegalName { get; set; } = string.Empty;
        public string PlaceOfSupply { get; set; } = string.Empty;
        /// <summary>
        /// Under GST, these two state codes decide between CGST with SGST or UTGST for intra-state
        /// supply and IGST for inter-state supply, which match the component amounts below.
        /// </summary>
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
        public decimal Tax { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessAmount { get; set; }
        public decimal GrandTotal { get; set; }
        /// <summary>
        /// Starts as Unpaid; the individual payments are held in the Payments collection.
        /// </summary>
        public PaymentStatus PaymentStatus { get; set; } = PaymentStatus.Unpaid;
        public bool IsSalesReturn { get; set; }
        public int? OriginalInvoiceId { get; set; }
        public Invoice? OriginalInvoice { get; set; }
        public string? OriginalInvoiceNumber { get; set; }
        /// <summary>
        /// RefundMethod is nullable and RefundStatus starts empty, so an invoice with no refund
        /// leaves them unset.
        /// </summary>
        public PaymentMethod? RefundMethod { get; set; }
        public decimal RefundAmount { get; set; }
        public string? RefundReferenceNumber { get; set; }
        public string RefundStatus { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Each collection starts empty, so children can be added without a null check.
        /// </summary>
        public ICollection<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();
        public ICollection<Payment> Payments { get; set; } = new List<Payment>();
        public ICollection<ReceivableAllocation> ReceivableAllocations { get; set; } = new List<ReceivableAllocation>();
    }
}
