/*
 * One line of a goods receipt, pointing back to its note through GoodsReceiptNoteId. The note's
 * navigation uses null!, so it is null until it is set or loaded. The line copies the product
 * names, barcode, HSN code and tracking mode, and holds the cost, price, tax split and totals for
 * the quantity received.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// One received item; names, barcode and tracking mode are snapshots taken at receipt.
    /// </summary>
    public class GoodsReceiptNoteLine
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int GoodsReceiptNoteId { get; set; }
        public GoodsReceiptNote GoodsReceiptNote { get; set; } = null!;
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int? ProductVariantId { get; set; }
        public ProductVariant? ProductVariant { get; set; }
        public string ProductNameSnapshot { get; set; } = string.Empty;
        public string VariantNameSnapshot { get; set; } = string.Empty;
        public string BarcodeSnapshot { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        /// <summary>
        /// Starts as "None". BatchNumber, ExpiryDate and SerialNumbersJson below hold the batch,
        /// expiry and serial details.
        /// </summary>
        public string TrackingMode { get; set; } = "None";
        public decimal Mrp { get; set; }
        public decimal CostPriceExcludingTax { get; set; }
        public decimal CostPriceIncludingTax { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public int QuantityReceived { get; set; }
        /// <summary>
        /// Free units are counted separately from QuantityReceived.
        /// </summary>
        public int FreeQuantity { get; set; }
        public string BatchNumber { get; set; } = string.Empty;
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Holds JSON array text. A new line starts with an empty array rather than null.
        /// </summary>
        public string SerialNumbersJson { get; set; } = "[]";
        public decimal LineTotal { get; set; }
    }
}
