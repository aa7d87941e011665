/*
 * Stores one stock ledger row, saying which product or variant moved, by how much, why, and which
 * record caused the movement.
 */
using POS.Shared.Enums;

namespace POS.Shared.Entities
{
    /// <summary>
    /// One row of the stock ledger. Saving a new movement updates the matching InventoryBalance.
    /// </summary>
    public class StockMovement
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int? ProductVariantId { get; set; }
        public ProductVariant? ProductVariant { get; set; }
        /// <summary>
        /// The aliases collapse to three values, so a Sale or TransferOut is stored as Out (2) and
        /// a Return as In (1).
        /// </summary>
        public StockMovementType MovementType { get; set; }
        /// <summary>
        /// For Adjustment this is the absolute count to set, not a change; for In and Out it is the
        /// amount added or taken away.
        /// </summary>
        public int Quantity { get; set; }
        public ReferenceType ReferenceType { get; set; }
        /// <summary>
        /// Read together with ReferenceType, which says whether this id means a product, an
        /// invoice, a receipt note or a return.
        /// </summary>
        public int? ReferenceId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
