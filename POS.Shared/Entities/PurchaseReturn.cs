/*
 * Stores a return of goods to a supplier against a goods receipt note. It records the outlet, the
 * return number, date, reason, an item count and a total, and its Lines hold what was sent back.
 * IsPosted starts false.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// Stock returned to the supplier of a completed receipt. IsPosted is set once tracking and
    /// stock-out have been applied.
    /// </summary>
    public class PurchaseReturn
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int? ClientTenantId { get; set; }
        /// <summary>
        /// A non-nullable int, so every return must name the receipt it comes from.
        /// </summary>
        public int GoodsReceiptNoteId { get; set; }
        public GoodsReceiptNote? GoodsReceiptNote { get; set; }
        public int OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public int SupplierId { get; set; }
        public Supplier? Supplier { get; set; }
        public string ReturnNumber { get; set; } = string.Empty;
        public DateTime ReturnDate { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// ItemCount and TotalAmount are stored as values and are not summed from Lines in this
        /// class.
        /// </summary>
        public int ItemCount { get; set; }
        public decimal TotalAmount { get; set; }
        public bool IsPosted { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<PurchaseReturnLine> Lines { get; set; } = new List<PurchaseReturnLine>();
    }
}
