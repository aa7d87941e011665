/*
 * Shapes the data for moving stock between outlets of a tenant. A route fixes the source and
 * destination product and variant. A dispatch request names a route, a quantity and an optional
 * serial or batch selection, and a receipt request names the transfer it receives. Dispatches and
 * receipts come back as records: a view pairs them, a snapshot wraps them with an action and stock
 * figures, and a delivery batches them as two lists. Serial and batch rows travel as
 * OutletStockUnitState values, and OutletStockUnitChange pairs an optional earlier state with a
 * later one.
 */
namespace POS.Shared.Dtos
{
    public sealed record OutletStockChoiceDto(Guid Product, Guid? Variant, string Name, string Uom, string TrackingMode);

    /// <summary>
    /// Source and destination each carry their own product and optional variant, so the two sides
    /// of a route need not share one product id.
    /// </summary>
    public class OutletStockRouteDto
    {
        public Guid Id { get; set; }
        public int ClientTenantId { get; set; }
        public string Label { get; set; } = string.Empty;
        public int SourceOutletId { get; set; }
        public Guid SourceProduct { get; set; }
        public Guid? SourceVariant { get; set; }
        public int DestinationOutletId { get; set; }
        public Guid DestinationProduct { get; set; }
        public Guid? DestinationVariant { get; set; }
        public string Uom { get; set; } = string.Empty;
        /// <summary>
        /// TrackingMode is nullable here, unlike the non-nullable TrackingMode string of
        /// OutletStockChoiceDto.
        /// </summary>
        public string? TrackingMode { get; set; }
    }

    public class OutletStockUnitSelection
    {
        public string Mode { get; set; } = string.Empty;
        /// <summary>
        /// Serials and BatchNumber sit side by side and default to an empty list and an empty
        /// string, so an unset selection carries no nulls in either.
        /// </summary>
        public List<string> Serials { get; set; } = new();
        public string BatchNumber { get; set; } = string.Empty;
        public decimal? UnitCost { get; set; }
        public DateTime? ManufacturedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    /// <summary>
    /// One serial or batch row projected to a single shape, compared by value.
    /// </summary>
    public sealed record OutletStockUnitState
    {
        public string Number { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string Imei2 { get; init; } = string.Empty;
        public Guid? TransferId { get; init; }
        public int Quantity { get; init; }
        public int ReservedQuantity { get; init; }
        public decimal UnitCost { get; init; }
        public DateTime? ManufacturedAt { get; init; }
        public DateTime? ExpiresAt { get; init; }
        public DateTime? WarrantyStartsAt { get; init; }
        public DateTime? WarrantyEndsAt { get; init; }
        public int? SoldInvoiceItemId { get; init; }
        /// <summary>
        /// As record members, CreatedAt and UpdatedAt take part in value equality, so two states
        /// that differ only in UpdatedAt compare unequal.
        /// </summary>
        public DateTime CreatedAt { get; init; }
        public DateTime UpdatedAt { get; init; }
    }

    /// <summary>
    /// Before is declared nullable and After is not, so a change can be recorded with no earlier
    /// state.
    /// </summary>
    public sealed record OutletStockUnitChange(OutletStockUnitState? Before, OutletStockUnitState After);

    /// <summary>
    /// Record equality compares Route, Units and UnitFacts by reference, since they are plain
    /// classes and a List, so two dispatches built with equal but separate unit lists are unequal.
    /// </summary>
    public sealed record OutletStockDispatchDto(Guid Id, OutletStockRouteDto Route, int Quantity, string Reason, DateTime DispatchedAt, string DispatchedBy)
    {
        public OutletStockUnitSelection? Units { get; init; }
        public List<OutletStockUnitState>? UnitFacts { get; init; }
    }

    public sealed record OutletStockReceiptDto(Guid OperationId, Guid TransferId, int ClientTenantId, int SourceOutletId, int DestinationOutletId,
        string DispatchHash, DateTime ReceivedAt, string ReceivedBy);

    public sealed record OutletStockTransferView(OutletStockDispatchDto Dispatch, OutletStockReceiptDto? Receipt);

    public class OutletStockTransferSnapshot
    {
        public string Action { get; set; } = string.Empty;
        /// <summary>
        /// default! only silences the nullable warning; a new snapshot holds null here until
        /// Dispatch is assigned.
        /// </summary>
        public OutletStockDispatchDto Dispatch { get; set; } = default!;
        public OutletStockReceiptDto? Receipt { get; set; }
        public OutletStockAdjustmentSnapshotDto Stock { get; set; } = new();
    }

    public class OutletStockTransferDelivery
    {
        public List<OutletStockDispatchDto> Dispatches { get; set; } = new();
        public List<OutletStockReceiptDto> Receipts { get; set; } = new();
    }

    public class OutletStockDispatchRequest
    {
        public int OutletId { get; set; }
        public Guid OperationId { get; set; }
        public Guid RouteId { get; set; }
        public int Quantity { get; set; }
        public string? Reason { get; set; }
        public OutletStockUnitSelection? Units { get; set; }
    }

    public class OutletStockReceiptRequest
    {
        public int OutletId { get; set; }
        public Guid OperationId { get; set; }
        public Guid TransferId { get; set; }
    }
}
