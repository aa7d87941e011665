/*
 * Header of a supplier goods receipt: the supplier invoice details, the GST split of its tax, the
 * money totals and payment, and its lines and purchase returns. SyncId gets a fresh random Guid
 * whenever an instance is constructed, while Id is the numeric key. Status starts as Draft, and
 * CompletedAt has no value of its own until assigned.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A supplier receipt. Status moves Draft, AwaitingApproval, Completed; stock is received only
    /// on completion.
    /// </summary>
    public class GoodsReceiptNote
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int? ClientTenantId { get; set; }
        public string GrnNumber { get; set; } = string.Empty;
        public int OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public int SupplierId { get; set; }
        public Supplier? Supplier { get; set; }
        public string SupplierInvoiceNumber { get; set; } = string.Empty;
        public DateTime GrnDate { get; set; }
        public DateTime? SupplierInvoiceDate { get; set; }
        /// <summary>
        /// Unlike SupplierInvoiceDate, this is non-nullable, so it holds the DateTime default until
        /// it is assigned.
        /// </summary>
        public DateTime DueDate { get; set; }
        public bool HasPurchaseOrder { get; set; }
        public string PurchaseOrderNumber { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the intra-state split. Under GST, the supplier and recipient state codes
        /// decide between CGST + SGST and IGST.
        /// </summary>
        public string GstType { get; set; } = "CGST + SGST";
        public string SupplierStateCode { get; set; } = string.Empty;
        public string RecipientStateCode { get; set; } = string.Empty;
        public string ItcEligibility { get; set; } = string.Empty;
        public int GstSchemaVersion { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessAmount { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal OtherCharges { get; set; }
        public decimal RoundOff { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal AmountPaid { get; set; }
        public int? PaymentAccountId { get; set; }
        public string PaymentReference { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Status { get; set; } = "Draft";
        public DateTime? CompletedAt { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Both collections start as empty lists, so lines and returns can be added without a null
        /// check.
        /// </summary>
        public ICollection<GoodsReceiptNoteLine> Lines { get; set; } = new List<GoodsReceiptNoteLine>();
        public ICollection<PurchaseReturn> PurchaseReturns { get; set; } = new List<PurchaseReturn>();
    }
}
