/*
 * Stores one item of a purchase order, copying the product, variant, barcode and category names so
 * the line reads the same after the catalogue changes.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// One reorder item of a purchase order, with snapshots of the product at ordering time.
    /// </summary>
    public class PurchaseOrderLine
    {
        public int Id { get; set; }
        /// <summary>
        /// Points at the parent order by id only, with no navigation back to it.
        /// </summary>
        public int PurchaseOrderId { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int? ProductVariantId { get; set; }
        public ProductVariant? ProductVariant { get; set; }
        public string ProductNameSnapshot { get; set; } = string.Empty;
        public string VariantNameSnapshot { get; set; } = string.Empty;
        public string BarcodeSnapshot { get; set; } = string.Empty;
        public string CategoryNameSnapshot { get; set; } = string.Empty;
        /// <summary>
        /// The stock, the reorder level and the suggested quantity are all stored as they stood
        /// when the order was built.
        /// </summary>
        public int CurrentStock { get; set; }
        public int ReorderLevel { get; set; }
        public int SuggestedQuantity { get; set; }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Stored as a value here; nothing in this class works it out from the quantity and
        /// UnitCost.
        /// </summary>
        public decimal LineTotal { get; set; }
    }
}
