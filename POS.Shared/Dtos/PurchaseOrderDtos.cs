/*
 * Shapes for purchase orders: a read view with its lines, a request that builds an order from
 * reorder suggestions, and an outlet sync snapshot of a changed order. A reorder line names a
 * product, an optional variant, a quantity and an optional cost. The snapshot holds entity objects
 * from POS.Shared.Entities rather than DTOs, and its Capture factory builds one from the current
 * order, its prior state and the supplier's sync id.
 */
using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    public class PurchaseOrderDto
    {
        public int Id { get; set; }
        public string PurchaseOrderNumber { get; set; } = string.Empty;
        public DateTime OrderDate { get; set; }
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public int SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        /// <summary>
        /// SuggestedQuantity and EstimatedTotal are stored on the order; nothing here sums them
        /// from Lines.
        /// </summary>
        public int SuggestedQuantity { get; set; }
        public decimal EstimatedTotal { get; set; }
        public string Notes { get; set; } = string.Empty;
        public List<PurchaseOrderLineDto> Lines { get; set; } = new();
    }

    public class PurchaseOrderLineDto
    {
        public int ProductId { get; set; }
        /// <summary>
        /// Nullable, so a line can name a product without a variant.
        /// </summary>
        public int? ProductVariantId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        public int CurrentStock { get; set; }
        public int ReorderLevel { get; set; }
        public int SuggestedQuantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal LineTotal { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal TaxRate { get; set; }
    }

    /// <summary>
    /// CreationId identifies the order so a retried request returns the first one.
    /// </summary>
    public class PurchaseOrderCreateFromReorderDto
    {
        public Guid? CreationId { get; set; }
        public int OutletId { get; set; }
        public int SupplierId { get; set; }
        public DateTime OrderDate { get; set; }
        public string Notes { get; set; } = string.Empty;
        public List<PurchaseOrderReorderLineDto> Lines { get; set; } = new();
    }

    /// <summary>
    /// A null UnitCost takes the variant or product purchase price.
    /// </summary>
    public class PurchaseOrderReorderLineDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public int SuggestedQuantity { get; set; }
        public decimal? UnitCost { get; set; }
    }

    /// <summary>
    /// Outlet sync payload of a purchase order change; Before is null for a creation.
    /// </summary>
    public class OutletPurchaseOrderSnapshotDto
    {
        public PurchaseOrder? Before { get; set; }
        /// <summary>
        /// Order and Lines start as new instances, so a snapshot built without Capture has no nulls
        /// there.
        /// </summary>
        public PurchaseOrder Order { get; set; } = new();
        public List<PurchaseOrderLine> Lines { get; set; } = new();
        public Guid SupplierSyncId { get; set; }

        /// <summary>
        /// The order and each of its lines pass through OutletSnapshotScalars.Copy, while Before is
        /// stored as passed. The lines come from the order argument's Lines, and ToList builds the
        /// list at capture time, so adding or removing lines on the order afterwards does not
        /// change the snapshot's list.
        /// </summary>
        public static OutletPurchaseOrderSnapshotDto Capture(PurchaseOrder order, PurchaseOrder? before, Guid supplierSyncId) => new()
        {
            Before = before,
            Order = OutletSnapshotScalars.Copy(order),
            Lines = order.Lines.Select(OutletSnapshotScalars.Copy).ToList(),
            SupplierSyncId = supplierSyncId
        };
    }
}
