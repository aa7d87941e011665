/*
 * Shapes the data that goods receipt notes, suppliers and purchase returns carry between client
 * and server and into outlet sync. Each area has a filter with a Take cap, a read shape and a
 * write shape. GrnUpsertDto and GrnLineUpsertDto hold what the client enters, while GrnDetailDto
 * and GrnLineDto add the receipt number, names, tax split, totals and return quantities. A
 * purchase return points at its receipt through GoodsReceiptNoteId and at receipt lines through
 * GoodsReceiptNoteLineId. The outlet snapshot types wrap the shared entities themselves, pairing
 * before and after states and naming the supplier, receipt and receipt lines by SyncId Guids.
 */
using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// Read shape of a supplier; its text fields start as empty strings, whereas SupplierUpsertDto
    /// lets phone, GSTIN and address be null.
    /// </summary>
    public class SupplierDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        /// <summary>
        /// The supplier's GST identification number, a 15-character identifier under Indian GST.
        /// </summary>
        public string Gstin { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        /// <summary>
        /// Credit terms of the supplier: a period in whole days and a ceiling as a decimal amount.
        /// </summary>
        public int CreditDays { get; set; }
        public decimal CreditLimit { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Phone takes an Indian mobile number, with or without the 91 prefix, or nothing.
    /// </summary>
    public class SupplierUpsertDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// These three are nullable here but empty strings in SupplierDto, so a missing value and
        /// an empty one can arrive differently.
        /// </summary>
        public string? Phone { get; set; }
        public string? Gstin { get; set; }
        public string? Address { get; set; }
        public int CreditDays { get; set; }
        public decimal CreditLimit { get; set; }
        /// <summary>
        /// Starts as true, so a payload that omits IsActive arrives with it set to true after
        /// deserialization.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Query for the receipt list; a fresh instance has OutletId and both dates null and Status and
    /// Search empty, so it sets none of those filters.
    /// </summary>
    public class GrnFilterDto
    {
        public int? OutletId { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Search { get; set; } = string.Empty;
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// Caps the number of rows asked for and starts at 100 when the caller does not set it.
        /// </summary>
        public int Take { get; set; } = 100;
    }

    /// <summary>
    /// ItemCount counts received plus free units.
    /// </summary>
    public class GrnListDto
    {
        public int Id { get; set; }
        public string GrnNumber { get; set; } = string.Empty;
        public string SupplierInvoiceNumber { get; set; } = string.Empty;
        public DateTime GrnDate { get; set; }
        public DateTime? SupplierInvoiceDate { get; set; }
        /// <summary>
        /// Not nullable, unlike SupplierInvoiceDate, so every listed receipt carries a due date.
        /// </summary>
        public DateTime DueDate { get; set; }
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public int SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string SupplierGstin { get; set; } = string.Empty;
        /// <summary>
        /// For example, a line with QuantityReceived 10 and FreeQuantity 2 adds 12 here; further
        /// lines add in the same way.
        /// </summary>
        public int ItemCount { get; set; }
        public decimal GrandTotal { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// UpdatedAt is the concurrency stamp to send back when approving or editing.
    /// </summary>
    public class GrnDetailDto : GrnListDto
    {
        public DateTime UpdatedAt { get; set; }
        public bool HasPurchaseOrder { get; set; }
        public string PurchaseOrderNumber { get; set; } = string.Empty;
        /// <summary>
        /// A text label of the tax regime; GrnUpsertDto starts it as "CGST + SGST".
        /// </summary>
        public string GstType { get; set; } = string.Empty;
        /// <summary>
        /// Under Indian GST, a supply whose supplier and recipient are in one state is taxed as
        /// CGST plus SGST (or UTGST in a union territory), and one across states as IGST.
        /// </summary>
        public string SupplierStateCode { get; set; } = string.Empty;
        public string RecipientStateCode { get; set; } = string.Empty;
        /// <summary>
        /// Input tax credit eligibility of the receipt, as a text label.
        /// </summary>
        public string ItcEligibility { get; set; } = string.Empty;
        public decimal SubTotal { get; set; }
        public decimal TaxTotal { get; set; }
        /// <summary>
        /// Receipt-level tax split into the GST heads and cess; GrnLineDto carries the same five
        /// amounts per line.
        /// </summary>
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessAmount { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal OtherCharges { get; set; }
        public decimal RoundOff { get; set; }
        public decimal AmountPaid { get; set; }
        /// <summary>
        /// Nullable, so a receipt can carry no payment account while still stating AmountPaid.
        /// </summary>
        public int? PaymentAccountId { get; set; }
        public string PaymentReference { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public List<GrnLineDto> Lines { get; set; } = new();
    }

    /// <summary>
    /// Read shape of one receipt line: the fields of GrnLineUpsertDto plus Id, names, barcode,
    /// taxable and tax amounts by head, line total and return quantities.
    /// </summary>
    public class GrnLineDto
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        public decimal Mrp { get; set; }
        /// <summary>
        /// Unit cost without and with tax are sent as two separate values rather than one derived
        /// from the other here.
        /// </summary>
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
        /// Units received at no charge; they count toward GrnListDto.ItemCount together with
        /// QuantityReceived.
        /// </summary>
        public int FreeQuantity { get; set; }
        public string BatchNumber { get; set; } = string.Empty;
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Serial numbers of the units on this line; starts as an empty list rather than null.
        /// </summary>
        public List<string> SerialNumbers { get; set; } = new();
        public decimal LineTotal { get; set; }
        /// <summary>
        /// Quantities tied to purchase returns; PurchaseReturnLineCreateDto refers back to this
        /// line through its Id.
        /// </summary>
        public int ReturnedQuantity { get; set; }
        public int ReturnableQuantity { get; set; }
    }

    /// <summary>
    /// The full receipt as the client holds it; lines replace the stored ones on every save.
    /// CreationId identifies a new receipt so a retried creation returns the first one.
    /// </summary>
    public class GrnUpsertDto
    {
        public int Id { get; set; }
        public Guid? CreationId { get; set; }
        /// <summary>
        /// Returns GrnDetailDto.UpdatedAt for the concurrency check; it is nullable so a new
        /// receipt can leave it unset.
        /// </summary>
        public DateTime? ExpectedUpdatedAt { get; set; }
        public int OutletId { get; set; }
        public int SupplierId { get; set; }
        public string SupplierInvoiceNumber { get; set; } = string.Empty;
        public DateTime GrnDate { get; set; }
        public DateTime? SupplierInvoiceDate { get; set; }
        public bool HasPurchaseOrder { get; set; }
        public string PurchaseOrderNumber { get; set; } = string.Empty;
        /// <summary>
        /// Starts as "CGST + SGST", the intra-state split, so a payload that omits GstType arrives
        /// with that value.
        /// </summary>
        public string GstType { get; set; } = "CGST + SGST";
        public decimal OtherCharges { get; set; }
        public decimal AmountPaid { get; set; }
        /// <summary>
        /// Nullable, so a receipt can be saved without a payment account.
        /// </summary>
        public int? PaymentAccountId { get; set; }
        public string PaymentReference { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public List<GrnLineUpsertDto> Lines { get; set; } = new();
    }

    /// <summary>
    /// One entered receipt line. It has no Id, so it is not matched to a stored line by identity,
    /// and it carries no tax amounts or line total, which appear only on GrnLineDto.
    /// </summary>
    public class GrnLineUpsertDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string HsnCode { get; set; } = string.Empty;
        public decimal Mrp { get; set; }
        public decimal CostPriceExcludingTax { get; set; }
        public decimal CostPriceIncludingTax { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal DiscountAmount { get; set; }
        public int QuantityReceived { get; set; }
        public int FreeQuantity { get; set; }
        public string BatchNumber { get; set; } = string.Empty;
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so a line without serials can omit the field.
        /// </summary>
        public List<string> SerialNumbers { get; set; } = new();
    }

    /// <summary>
    /// Query for the return list; it filters by supplier rather than by status as GrnFilterDto
    /// does, and Take also starts at 100.
    /// </summary>
    public class PurchaseReturnFilterDto
    {
        public int? OutletId { get; set; }
        public int? SupplierId { get; set; }
        public string Search { get; set; } = string.Empty;
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int Take { get; set; } = 100;
    }

    /// <summary>
    /// Read shape of a posted return, naming its receipt both by id and by GrnNumber.
    /// </summary>
    public class PurchaseReturnDto
    {
        public int Id { get; set; }
        public string ReturnNumber { get; set; } = string.Empty;
        public int GoodsReceiptNoteId { get; set; }
        public string GrnNumber { get; set; } = string.Empty;
        public DateTime ReturnDate { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string OutletName { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public decimal TotalAmount { get; set; }
        public List<PurchaseReturnLineDto> Lines { get; set; } = new();
    }

    public class PurchaseReturnLineDto
    {
        public int GoodsReceiptNoteLineId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        public int QuantityReturned { get; set; }
        public decimal UnitCost { get; set; }
        public decimal LineTotal { get; set; }
    }

    /// <summary>
    /// Request to post a return against one receipt; it carries no prices or totals, only which
    /// receipt lines and how many units of each.
    /// </summary>
    public class PurchaseReturnCreateDto
    {
        public int GoodsReceiptNoteId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public List<PurchaseReturnLineCreateDto> Lines { get; set; } = new();
    }

    public class PurchaseReturnLineCreateDto
    {
        public int GoodsReceiptNoteLineId { get; set; }
        public int QuantityReturned { get; set; }
        /// <summary>
        /// Serials of the returned units for a serial-tracked line; starts as an empty list.
        /// </summary>
        public List<string> SerialNumbers { get; set; } = new();
    }

    /// <summary>
    /// Outlet sync payload of a supplier change; Before is null for a creation and After null for
    /// a deletion.
    /// </summary>
    public sealed record OutletSupplierSnapshotDto(Supplier? Before, Supplier? After);

    /// <summary>
    /// Purchase and selling prices of a received item before and after a receipt overwrote them.
    /// </summary>
    public sealed record OutletReceiptPriceChange(int ProductId, int? ProductVariantId, decimal OldPurchasePrice,
        decimal OldSellingPrice, decimal NewPurchasePrice, decimal NewSellingPrice);

    /// <summary>
    /// Outlet sync payload of a receipt save. Stock movements, serials and batches are attached only
    /// to a completed receipt; TrackingModes is keyed by receipt line SyncId.
    /// </summary>
    public class OutletGoodsReceiptSnapshotDto
    {
        /// <summary>
        /// Before and BeforeLines, with the two Before fields below, describe the receipt as it
        /// stood prior to this save; Before is nullable so a first save can send none.
        /// </summary>
        public GoodsReceiptNote? Before { get; set; }
        public List<GoodsReceiptNoteLine> BeforeLines { get; set; } = new();
        public Guid? BeforeSupplierSyncId { get; set; }
        /// <summary>
        /// Payment accounts travel as codes rather than local ids, both before and after the save.
        /// </summary>
        public string? BeforePaymentAccountCode { get; set; }
        /// <summary>
        /// The saved receipt and its lines; unlike Before it is not nullable and starts as a new
        /// entity.
        /// </summary>
        public GoodsReceiptNote Receipt { get; set; } = new();
        public List<GoodsReceiptNoteLine> Lines { get; set; } = new();
        public Guid SupplierSyncId { get; set; }
        public string? PaymentAccountCode { get; set; }
        public Dictionary<Guid, string> TrackingModes { get; set; } = new();
        public List<OutletReceiptPriceChange> Prices { get; set; } = new();
        /// <summary>
        /// Nullable, so a receipt with no purchase order sends none.
        /// </summary>
        public OutletPurchaseOrderSnapshotDto? PurchaseOrder { get; set; }
        public List<StockMovement> StockMovements { get; set; } = new();
        public List<OutletReceiptSerial> Serials { get; set; } = new();
        public List<OutletReceiptBatch> Batches { get; set; } = new();
    }

    /// <summary>
    /// A serial unit created by a completed receipt, keyed by product, optional variant and serial
    /// number.
    /// </summary>
    public class OutletReceiptSerial
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string SerialNumber { get; set; } = string.Empty;
        public string Imei2 { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// A batch created by a completed receipt, keyed by product, optional variant and batch number,
    /// with its quantities and unit cost.
    /// </summary>
    public class OutletReceiptBatch
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string BatchNumber { get; set; } = string.Empty;
        public DateTime? ManufacturedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int Quantity { get; set; }
        public int ReservedQuantity { get; set; }
        public decimal UnitCost { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Outlet sync payload of a posted purchase return; ReceiptLineSyncIds maps local receipt line
    /// ids to their SyncIds.
    /// </summary>
    public class OutletPurchaseReturnSnapshotDto
    {
        public PurchaseReturn Return { get; set; } = new();
        /// <summary>
        /// The receipt is named by SyncId; its lines are named through ReceiptLineSyncIds.
        /// </summary>
        public Guid GoodsReceiptSyncId { get; set; }
        public Dictionary<int, Guid> ReceiptLineSyncIds { get; set; } = new();
        public List<PurchaseReturnLine> Lines { get; set; } = new();
        public List<StockMovement> StockMovements { get; set; } = new();
    }
}
