/*
 * Stores a purchase order from one outlet to one supplier. It has a number, a date, status and
 * notes, and its Lines hold the reorder items. It keeps two money totals and a SyncId that is new
 * for each order.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// An order to a supplier built from reorder suggestions. Status is Draft, Cancelled, Partially
    /// Received or Received.
    /// </summary>
    public class PurchaseOrder
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public int SupplierId { get; set; }
        public Supplier? Supplier { get; set; }
        /// <summary>
        /// Empty until it is set; this class does not number the order.
        /// </summary>
        public string PurchaseOrderNumber { get; set; } = string.Empty;
        public DateTime OrderDate { get; set; }
        /// <summary>
        /// A new order starts in "Draft" as a plain string.
        /// </summary>
        public string Status { get; set; } = "Draft";
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// SubTotal and EstimatedTotal are stored separately; this class does not compute either
        /// one.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal EstimatedTotal { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<PurchaseOrderLine> Lines { get; set; } = new List<PurchaseOrderLine>();
    }
}
