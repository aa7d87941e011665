/*
 * Shapes inventory data: the stock overview, valuation, ageing and reorder reports, the stock
 * ledger and audit log, and the commands that adjust, transfer, tax-map or activate stock items.
 * Almost every row and command is keyed by ProductId plus a nullable ProductVariantId. Each report
 * pairs a row list with totals and, for valuation, ageing and reorder, a grouped summary by
 * category, bucket or supplier. Adjustments and transfers each carry an OperationId Guid, and the
 * adjustment snapshot returns the saved StockMovement entity and the resulting quantities to the
 * outlet.
 */
using POS.Shared.Entities;
using POS.Shared.Enums;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// Headline counts for the overview screen, sent with the product rows and a list of recent
    /// movements.
    /// </summary>
    public class InventoryOverviewDto
    {
        public int TotalTrackedProducts { get; set; }
        public int LowStockCount { get; set; }
        public List<InventoryProductDto> Products { get; set; } = new();
        public List<StockMovementDto> RecentMovements { get; set; } = new();
    }

    /// <summary>
    /// One product, or one variant of a product with variants, with its stock at the outlets read.
    /// </summary>
    public class InventoryProductDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        /// <summary>
        /// Sent beside ProductName and VariantName, which also travel separately.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        public string GstType { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
        public decimal CessRate { get; set; }
        /// <summary>
        /// A text label that starts as "None"; InventoryAdjustmentDto.Units names serials or a
        /// batch for items tracked that way.
        /// </summary>
        public string TrackingMode { get; set; } = "None";
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        /// <summary>
        /// A money amount, while StockQuantity, ReorderLevel and ExpiryAlertDays are whole numbers.
        /// </summary>
        public decimal StockValue { get; set; }
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        public int ExpiryAlertDays { get; set; }
        public DateTime? LatestExpiryDate { get; set; }
        /// <summary>
        /// Status flags carried as booleans beside the quantities and dates they describe, so the
        /// client can read them directly.
        /// </summary>
        public bool TrackStock { get; set; }
        public bool IsLowStock { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// InventoryTaxMappingDto carries the HSN code, GST type and rates for a product or
        /// variant.
        /// </summary>
        public bool IsTaxMapped { get; set; }
        public bool IsOutOfStock { get; set; }
        public bool IsExpired { get; set; }
        public bool IsNearExpiry { get; set; }
    }

    public class StockMovementDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable here and in StockLedgerLineDto, so a movement can carry no outlet id.
        /// </summary>
        public int? OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public StockMovementType MovementType { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// ReferenceType names the kind of document behind the movement and ReferenceId, which is
        /// nullable, its id.
        /// </summary>
        public ReferenceType ReferenceType { get; set; }
        public int? ReferenceId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Report totals over all rows, with Categories holding the same figures rolled up per category
    /// name.
    /// </summary>
    public class InventoryValuationDto
    {
        public int TotalItems { get; set; }
        public int TotalQuantity { get; set; }
        public decimal TotalCostValue { get; set; }
        public decimal TotalRetailValue { get; set; }
        public decimal TotalPotentialMargin { get; set; }
        public List<InventoryValuationRowDto> Rows { get; set; } = new();
        public List<InventoryValuationCategoryDto> Categories { get; set; } = new();
    }

    public class InventoryValuationRowDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        /// <summary>
        /// Nullable here and in the ageing and reorder rows, whereas InventoryProductDto uses an
        /// empty string.
        /// </summary>
        public string? Barcode { get; set; }
        public string BrandName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string Uom { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        public string GstType { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
        public decimal CessRate { get; set; }
        public int Quantity { get; set; }
        public int ReorderLevel { get; set; }
        public int ReorderQuantity { get; set; }
        public int ExpiryAlertDays { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal SpecialPrice { get; set; }
        public decimal CostValue { get; set; }
        public decimal RetailValue { get; set; }
        public decimal PotentialMargin { get; set; }
        public bool IsLowStock { get; set; }
    }

    public class InventoryValuationCategoryDto
    {
        public string CategoryName { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public int Quantity { get; set; }
        public decimal CostValue { get; set; }
        public decimal RetailValue { get; set; }
        public decimal PotentialMargin { get; set; }
    }

    /// <summary>
    /// Counts and stock values for the Dormant and Slow buckets, with the full rows and a
    /// per-bucket summary.
    /// </summary>
    public class InventoryAgeingReportDto
    {
        public int TotalItems { get; set; }
        public int DormantItems { get; set; }
        public int SlowMovingItems { get; set; }
        public decimal DormantStockValue { get; set; }
        public decimal SlowMovingStockValue { get; set; }
        public List<InventoryAgeingRowDto> Rows { get; set; } = new();
        public List<InventoryAgeingBucketDto> Buckets { get; set; } = new();
    }

    /// <summary>
    /// Bucket is Fresh, Watch, Slow or Dormant.
    /// </summary>
    public class InventoryAgeingRowDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string? Barcode { get; set; }
        public string BrandName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string Uom { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        public string GstType { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
        public int ExpiryAlertDays { get; set; }
        public int Quantity { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal StockValue { get; set; }
        /// <summary>
        /// Nullable, so an item can have no recorded sale or receipt date, while DaysSinceLastSale
        /// stays a plain int.
        /// </summary>
        public DateTime? LastSoldAt { get; set; }
        public DateTime? LastReceivedAt { get; set; }
        public int DaysSinceLastSale { get; set; }
        /// <summary>
        /// Units sold over the last 30 and 90 days, as whole numbers.
        /// </summary>
        public int QuantitySold30Days { get; set; }
        public int QuantitySold90Days { get; set; }
        public string Bucket { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
    }

    public class InventoryAgeingBucketDto
    {
        public string Bucket { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public int Quantity { get; set; }
        public decimal StockValue { get; set; }
    }

    /// <summary>
    /// Report totals, the suggestions grouped by supplier, and the individual rows.
    /// </summary>
    public class InventoryReorderReportDto
    {
        public int TotalSuggestedItems { get; set; }
        public int UrgentItems { get; set; }
        public int SuggestedOrderQuantity { get; set; }
        public decimal EstimatedPurchaseCost { get; set; }
        public List<InventoryReorderSupplierGroupDto> SupplierGroups { get; set; } = new();
        public List<InventoryReorderRowDto> Rows { get; set; } = new();
    }

    public class InventoryReorderSupplierGroupDto
    {
        /// <summary>
        /// Nullable, as on InventoryReorderRowDto, so a group or row can carry no supplier id.
        /// </summary>
        public int? SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public int SuggestedOrderQuantity { get; set; }
        public decimal EstimatedPurchaseCost { get; set; }
        public int UrgentItems { get; set; }
    }

    /// <summary>
    /// Priority is Urgent, High or Watch.
    /// </summary>
    public class InventoryReorderRowDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string? Barcode { get; set; }
        public string BrandName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string Uom { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        public string GstType { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
        public int? SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public DateTime? LastPurchasedAt { get; set; }
        public int CurrentStock { get; set; }
        public int ReorderLevel { get; set; }
        public int ReorderQuantity { get; set; }
        public int Sold30Days { get; set; }
        /// <summary>
        /// A decimal unlike the whole-unit counts, so a fractional rate such as 1.5 units a day
        /// fits.
        /// </summary>
        public decimal AverageDailySale { get; set; }
        public int SuggestedOrderQuantity { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal EstimatedPurchaseCost { get; set; }
        public string Priority { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// ProductId is a plain int and the variant, outlet and dates are nullable; Take starts at 200,
    /// twice the receipt and return filters.
    /// </summary>
    public class StockLedgerFilterDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public int? OutletId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int Take { get; set; } = 200;
    }

    public class StockLedgerLineDto
    {
        public int Id { get; set; }
        public int? OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public StockMovementType MovementType { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// InQuantity and OutQuantity split the movement into two columns beside Quantity, and
        /// BalanceAfter adds a stock figure to each line.
        /// </summary>
        public int InQuantity { get; set; }
        public int OutQuantity { get; set; }
        public ReferenceType ReferenceType { get; set; }
        public int? ReferenceId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public int BalanceAfter { get; set; }
    }

    public class InventoryAuditLogDto
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        /// <summary>
        /// Values before and after the audited change are carried as text.
        /// </summary>
        public string BeforeValue { get; set; } = string.Empty;
        public string AfterValue { get; set; } = string.Empty;
        public string ActorName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// A manual stock correction. OperationId identifies the command so a retry applies once;
    /// Units names the exact serials or batch of a tracked item.
    /// </summary>
    public class InventoryAdjustmentDto
    {
        public Guid OperationId { get; set; }
        public int OutletId { get; set; }
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public StockMovementType MovementType { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Starts as ManualAdjustment, so a request that omits ReferenceType arrives with that
        /// value.
        /// </summary>
        public ReferenceType ReferenceType { get; set; } = ReferenceType.ManualAdjustment;
        /// <summary>
        /// Nullable, so an adjustment can arrive without a reason.
        /// </summary>
        public string? Reason { get; set; }
        public OutletStockUnitSelection? Units { get; set; }
    }

    /// <summary>
    /// Moves quantity-tracked stock from a product of one outlet to the matching product of another.
    /// </summary>
    public class InventoryTransferDto
    {
        public Guid OperationId { get; set; }
        public int SourceOutletId { get; set; }
        public int DestinationOutletId { get; set; }
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        /// <summary>
        /// The destination product and variant are given explicitly rather than taken from the
        /// source ones.
        /// </summary>
        public int DestinationProductId { get; set; }
        public int? DestinationProductVariantId { get; set; }
        public int Quantity { get; set; }
        public string? Reason { get; set; }
    }

    /// <summary>
    /// HsnCode and GstType are nullable here, unlike the empty-string defaults in the report rows.
    /// </summary>
    public class InventoryTaxMappingDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string? HsnCode { get; set; }
        public string? GstType { get; set; }
        public decimal TaxRate { get; set; }
        public decimal CessRate { get; set; }
    }

    /// <summary>
    /// Pairs a product and optional variant with an IsActive flag.
    /// </summary>
    public class InventoryAvailabilityDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Outlet sync payload of an accepted stock adjustment: the saved movement and the balance it
    /// produced, with the serial or batch units changed for tracked items.
    /// </summary>
    public class OutletStockAdjustmentSnapshotDto
    {
        public Guid OperationId { get; set; }
        public int EffectsVersion { get; set; }
        public OutletStockUnitSelection? Units { get; set; }
        /// <summary>
        /// The saved movement as the shared entity, starting as a new instance rather than null.
        /// </summary>
        public StockMovement Movement { get; set; } = new();
        public List<OutletStockUnitChange> UnitChanges { get; set; } = new();
        /// <summary>
        /// Stock quantities on either side of the movement, with the reserved quantity reported
        /// beside them.
        /// </summary>
        public int BeforeQuantity { get; set; }
        public int AfterQuantity { get; set; }
        public int ReservedQuantity { get; set; }
    }
}
