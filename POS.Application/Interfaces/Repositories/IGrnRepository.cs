/*
 * Declares procurement data access for goods receipt notes, suppliers and purchase returns: a
 * lock, filtered listings, lookups by id or Guid identity, the last issued GRN and return numbers,
 * adds and synchronous updates, and stock movements. The single-record lookups return nullable
 * results. Supplier checks for existing receipts and duplicate invoice numbers are exposed as bool
 * queries.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IGrnRepository
{
    /// <summary>
    /// Takes no key, unlike the category lock, which takes an id.
    /// </summary>
    Task LockProcurementAsync(CancellationToken cancellationToken = default);
    Task<GoodsReceiptNote?> GetGrnByIdentityAsync(Guid identity, CancellationToken cancellationToken = default);
    Task<List<Supplier>> GetSuppliersAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<Supplier?> GetSupplierAsync(int id, CancellationToken cancellationToken = default);
    Task AddSupplierAsync(Supplier supplier, CancellationToken cancellationToken = default);
    void UpdateSupplier(Supplier supplier);
    void RemoveSupplier(Supplier supplier);
    Task<bool> SupplierHasReceiptsAsync(int supplierId, CancellationToken cancellationToken = default);
    /// <summary>
    /// exceptGrnId defaults to 0 and can be omitted, and a caller checking against an existing
    /// receipt can pass that receipt's id there.
    /// </summary>
    Task<bool> SupplierInvoiceExistsAsync(int supplierId, string invoiceNumber, int exceptGrnId = 0, CancellationToken cancellationToken = default);
    Task<List<GoodsReceiptNote>> GetGrnsAsync(GrnFilterDto filter, CancellationToken cancellationToken = default);
    Task<GoodsReceiptNote?> GetGrnAsync(int id, CancellationToken cancellationToken = default);
    Task<List<GoodsReceiptNoteLine>> GetCompletedGrnLinesForPurchasePlanningAsync(CancellationToken cancellationToken = default);
    Task<List<PurchaseReturn>> GetPurchaseReturnsAsync(PurchaseReturnFilterDto filter, CancellationToken cancellationToken = default);
    Task<PurchaseReturn?> GetPurchaseReturnAsync(int id, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default);
    Task<Product?> GetProductAsync(int id, CancellationToken cancellationToken = default);
    Task<ProductVariant?> GetVariantAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both return the last number, not the next one, as a nullable string, so any next number is
    /// derived outside this interface.
    /// </summary>
    Task<string?> GetLastGrnNumberAsync(CancellationToken cancellationToken = default);
    Task<string?> GetLastPurchaseReturnNumberAsync(CancellationToken cancellationToken = default);
    Task AddGrnAsync(GoodsReceiptNote grn, CancellationToken cancellationToken = default);
    void UpdateGrn(GoodsReceiptNote grn);
    Task AddPurchaseReturnAsync(PurchaseReturn purchaseReturn, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same PurchaseReturn type as AddPurchaseReturnAsync, as a separate call from adding
    /// it.
    /// </summary>
    Task ApplyPurchaseReturnTrackingAsync(PurchaseReturn purchaseReturn, CancellationToken cancellationToken = default);
    Task AddStockMovementAsync(StockMovement movement, CancellationToken cancellationToken = default);
}
