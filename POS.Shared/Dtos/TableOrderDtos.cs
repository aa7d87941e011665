/*
 * Defines the data exchanged for table service, parked bills and the guest-facing QR menu. A
 * table's live state travels as DiningTableDto and its bill as TableOrderDto, both built from
 * TableOrderItemDto lines, with UpsertTableOrderDto for writes. Held bills use their own
 * ParkedBillDto and ParkedBillItemDto shapes, keyed by Guid, and are written through
 * UpsertParkedBillDto. The guest menu is sent as DigitalMenuDto. An order request names a product
 * and an optional variant on each line and is answered with DigitalMenuOrderResultDto. The using
 * brings in DiningTableStatus and PaymentMethod.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos
{
    public class DiningTableDto
    {
        public int Id { get; set; }
        public int OutletId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Section { get; set; } = string.Empty;
        public DiningTableStatus Status { get; set; }
        /// <summary>
        /// ActiveOrderId is nullable, so a table can be sent with no order attached. The order
        /// figures that follow are plain values, and the type does not tie them to that id.
        /// </summary>
        public int? ActiveOrderId { get; set; }
        public int GuestCount { get; set; }
        /// <summary>
        /// ElapsedMinutes is a precomputed whole number rather than a timestamp, so it is only as
        /// current as the moment the DTO was filled.
        /// </summary>
        public int ElapsedMinutes { get; set; }
        public decimal Total { get; set; }
        public string? Token { get; set; }
        public bool HasQrOrder { get; set; }
        /// <summary>
        /// OrderSource defaults to POS on both table DTOs, but DigitalOrderQueueItemDto starts it
        /// empty, so an unset source reads differently depending on the type.
        /// </summary>
        public string OrderSource { get; set; } = "POS";
        public string ExternalOrderStatus { get; set; } = string.Empty;
        public DateTime? AcceptedAt { get; set; }
        public DateTime? RejectedAt { get; set; }
        public List<TableOrderItemDto> Items { get; set; } = new();
    }

    public class TableOrderDto
    {
        public int Id { get; set; }
        public int DiningTableId { get; set; }
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public string TableCode { get; set; } = string.Empty;
        public string TableSection { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public int? CustomerId { get; set; }
        public string ServiceMode { get; set; } = string.Empty;
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        /// <summary>
        /// Assignment is carried twice: AssignedTo and AssignedRole as text, and
        /// AssignedStaffUserId with AssignedStaffName as an optional link to a staff user. The same
        /// pair pattern repeats on the upsert and parked-bill types.
        /// </summary>
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal AmountPaid { get; set; }
        public bool IsSalesReturn { get; set; }
        public string OrderSource { get; set; } = "POS";
        public string ExternalOrderStatus { get; set; } = string.Empty;
        public DateTime? AcceptedAt { get; set; }
        public DateTime? RejectedAt { get; set; }
        /// <summary>
        /// StartedAt is not nullable, so if it is left unset it holds DateTime.MinValue.
        /// </summary>
        public DateTime StartedAt { get; set; }
        public List<TableOrderItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// SourceOrderId, SourceToken and Source name the digital order a line was merged from.
    /// </summary>
    public class TableOrderItemDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        /// <summary>
        /// Quantity and UnitPrice are stored separately and no line total is kept, so any line
        /// total must be derived, for example 3 × 40.00 = 120.00.
        /// </summary>
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public int AvailableStock { get; set; }
        /// <summary>
        /// TrackStock starts true and Note starts as Regular, so a line built without setting them
        /// reads as a stock-tracked regular item.
        /// </summary>
        public bool TrackStock { get; set; } = true;
        public string Note { get; set; } = "Regular";
        public int? SourceOrderId { get; set; }
        public string SourceToken { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
    }

    /// <summary>
    /// The full state of a table bill; its items replace the stored ones.
    /// </summary>
    public class UpsertTableOrderDto
    {
        public int? CustomerId { get; set; }
        /// <summary>
        /// ServiceMode defaults to Dine In here, while TableOrderDto and ParkedBillDto start it
        /// empty and UpsertParkedBillDto leaves it nullable.
        /// </summary>
        public string ServiceMode { get; set; } = "Dine In";
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        /// <summary>
        /// Discount, Tax and AmountPaid are carried as given; nothing in the DTO checks them
        /// against the item totals.
        /// </summary>
        public decimal AmountPaid { get; set; }
        public bool IsSalesReturn { get; set; }
        public List<TableOrderItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// A table order that arrived from outside the till, such as the QR digital menu.
    /// </summary>
    public class DigitalOrderQueueItemDto
    {
        public int Id { get; set; }
        public int OutletId { get; set; }
        public string TableCode { get; set; } = string.Empty;
        public string TableSection { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string OrderSource { get; set; } = string.Empty;
        public string ExternalOrderStatus { get; set; } = string.Empty;
        public string AssignedTo { get; set; } = string.Empty;
        /// <summary>
        /// ItemCount and Total are summary values sent alongside the full Items list; this class
        /// does not derive one from the other.
        /// </summary>
        public int ItemCount { get; set; }
        public decimal Total { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? AcceptedAt { get; set; }
        public DateTime? RejectedAt { get; set; }
        /// <summary>
        /// AcceptedAt, RejectedAt and ClosedAt are nullable, while StartedAt and UpdatedAt are
        /// non-nullable and therefore always hold a value.
        /// </summary>
        public DateTime? ClosedAt { get; set; }
        public List<TableOrderItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// A bill held at the till.
    /// </summary>
    public class ParkedBillDto
    {
        /// <summary>
        /// Parked bills are keyed by Guid rather than by the int ids used for table orders.
        /// </summary>
        public Guid Id { get; set; }
        public int OutletId { get; set; }
        public string Token { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public int? CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string ServiceMode { get; set; } = string.Empty;
        public string TableCode { get; set; } = string.Empty;
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        public string HoldReason { get; set; } = string.Empty;
        /// <summary>
        /// The hold, recall and remove actions each record two nullable ids, one for a user and one
        /// for a staff user, plus a name. Only HeldByName is a non-nullable string.
        /// </summary>
        public int? HeldByUserId { get; set; }
        public int? HeldByStaffUserId { get; set; }
        public string HeldByName { get; set; } = string.Empty;
        /// <summary>
        /// ExpiresAt is non-nullable, while the recall and removal stamps are nullable.
        /// </summary>
        public DateTime ExpiresAt { get; set; }
        public int? RecalledByUserId { get; set; }
        public int? RecalledByStaffUserId { get; set; }
        public string? RecalledByName { get; set; }
        public DateTime? RecalledAt { get; set; }
        public int? RemovedByUserId { get; set; }
        public int? RemovedByStaffUserId { get; set; }
        public string? RemovedByName { get; set; }
        public DateTime? RemovedAt { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal AmountPaid { get; set; }
        /// <summary>
        /// PaymentMethod has no initializer here, so an unset value is the enum's default (0),
        /// whereas UpsertParkedBillDto starts at PaymentMethod.Cash.
        /// </summary>
        public PaymentMethod PaymentMethod { get; set; }
        public bool IsSalesReturn { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime ParkedAt { get; set; }
        public List<ParkedBillItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// Has the same stock and price fields as TableOrderItemDto but lacks SourceOrderId,
    /// SourceToken and Source, so a parked line has no field for a merged digital order.
    /// </summary>
    public class ParkedBillItemDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public bool TrackStock { get; set; } = true;
        public int AvailableStock { get; set; }
        public string Note { get; set; } = "Regular";
    }

    /// <summary>
    /// Park or update a bill; a blank Token draws the next KOT number, and Items replace the
    /// stored ones.
    /// </summary>
    public class UpsertParkedBillDto
    {
        public int OutletId { get; set; }
        public string? Token { get; set; }
        public int? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? ServiceMode { get; set; }
        public string? TableCode { get; set; }
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        public string? HoldReason { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal AmountPaid { get; set; }
        public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Cash;
        public bool IsSalesReturn { get; set; }
        /// <summary>
        /// StartedAt is a non-nullable DateTime with no initializer, so a request that omits it
        /// carries DateTime.MinValue.
        /// </summary>
        public DateTime StartedAt { get; set; }
        public List<ParkedBillItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// The guest-facing menu of one outlet, optionally for one table.
    /// </summary>
    public class DigitalMenuDto
    {
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public string OutletCode { get; set; } = string.Empty;
        public string TableCode { get; set; } = string.Empty;
        public int? TableId { get; set; }
        public string MenuName { get; set; } = string.Empty;
        public string ServiceMode { get; set; } = string.Empty;
        public List<DigitalMenuCategoryDto> Categories { get; set; } = new();
        public List<DigitalMenuItemDto> Items { get; set; } = new();
    }

    public class DigitalMenuCategoryDto
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The category carries only a name and a count. Items in the Items list are linked to a
        /// category only by matching CategoryName text, not by an id.
        /// </summary>
        public int ItemCount { get; set; }
    }

    public class DigitalMenuItemDto
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? FoodType { get; set; }
        public decimal Price { get; set; }
        public bool TrackStock { get; set; }
        public int AvailableStock { get; set; }
        /// <summary>
        /// IsAvailable is a separate flag from TrackStock and AvailableStock; the DTO does not
        /// compute it from them.
        /// </summary>
        public bool IsAvailable { get; set; }
        /// <summary>
        /// Variants may be empty. Each variant carries its own price and stock fields rather than
        /// inheriting the item's values.
        /// </summary>
        public List<DigitalMenuVariantDto> Variants { get; set; } = new();
    }

    public class DigitalMenuVariantDto
    {
        public int ProductVariantId { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public bool TrackStock { get; set; }
        public int AvailableStock { get; set; }
        public bool IsAvailable { get; set; }
    }

    public class DigitalMenuOrderRequestDto
    {
        /// <summary>
        /// The request names the table by its TableCode text, not by a DiningTableId.
        /// </summary>
        public string TableCode { get; set; } = string.Empty;
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? Note { get; set; }
        public List<DigitalMenuOrderLineDto> Items { get; set; } = new();
    }

    public class DigitalMenuOrderLineDto
    {
        public int ProductId { get; set; }
        /// <summary>
        /// ProductVariantId is nullable, so a line can order the base product. Quantity is a plain
        /// int with no range set here.
        /// </summary>
        public int? ProductVariantId { get; set; }
        public int Quantity { get; set; }
        public string? Note { get; set; }
    }

    public class DigitalMenuOrderResultDto
    {
        public int TableOrderId { get; set; }
        public string TableCode { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public decimal Total { get; set; }
        public DateTime PlacedAt { get; set; }
    }
}
