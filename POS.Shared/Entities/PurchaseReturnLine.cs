/*
 * Stores one returned item, linked to the receipt line it reverses. It keeps the quantity, the
 * serials and each GST part of its cost.
 */
namespace POS.Shared.Entities
{
    public class PurchaseReturnLine
    {
        public int Id { get; set; }
        public int PurchaseReturnId { get; set; }
        public PurchaseReturn? PurchaseReturn { get; set; }
        /// <summary>
        /// Ties the return to the exact receipt line, not only to the product.
        /// </summary>
        public int GoodsReceiptNoteLineId { get; set; }
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductNameSnapshot { get; set; } = string.Empty;
        public string VariantNameSnapshot { get; set; } = string.Empty;
        public int QuantityReturned { get; set; }
        /// <summary>
        /// Defaults to "[]", an empty JSON array, for items that have no serial numbers.
        /// </summary>
        public string SerialNumbersJson { get; set; } = "[]";
        /// <summary>
        /// Each of the CGST, SGST, UTGST, IGST and cess amounts is kept in its own column.
        /// </summary>
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessAmount { get; set; }
        public decimal UnitCost { get; set; }
        public decimal LineTotal { get; set; }
    }
}
