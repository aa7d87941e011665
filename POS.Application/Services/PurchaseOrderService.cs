/*
 * Creates, reads and cancels supplier purchase orders built from reorder suggestions for a single
 * outlet. Create and cancel each run through OutletOperationTransaction with the shared unit of
 * work. Inside it they take the procurement lock, pass the outlet operational-mode guard, save,
 * and then hand a snapshot of the order to the offline operation recorder. Creation is idempotent
 * on the request's CreationId: an order already stored under that identity is returned if its
 * details match and rejected otherwise. Reads and writes all return DTOs built by ToDto, mostly
 * from line snapshots captured when the order was created.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class PurchaseOrderService : IPurchaseOrderService
{
    private readonly IPurchaseOrderRepository _repository;
    /// <summary>
    /// Besides the procurement lock, this repository supplies the outlet, supplier and product
    /// lookups used for validation.
    /// </summary>
    private readonly IGrnRepository _grnRepository;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Receives a snapshot of the order after every successful create or cancel save.
    /// </summary>
    private readonly IOfflineOperationRecorder _recorder;
    private readonly IOutletOperationalModeGuard _operationalGuard;

    public PurchaseOrderService(
        IPurchaseOrderRepository repository,
        IGrnRepository grnRepository,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork,
        IOfflineOperationRecorder recorder,
        IOutletOperationalModeGuard operationalGuard)
        => (_repository, _grnRepository, _currentUser, _unitOfWork, _recorder, _operationalGuard) =
            (repository, grnRepository, currentUser, unitOfWork, recorder, operationalGuard);

    /// <summary>
    /// The repository is asked for at most 100 orders.
    /// </summary>
    public async Task<List<PurchaseOrderDto>> GetRecentAsync(CancellationToken cancellationToken = default)
        => (await _repository.GetRecentAsync(100, cancellationToken)).Select(ToDto).ToList();

    /// <summary>
    /// A missing order yields null rather than an exception.
    /// </summary>
    public async Task<PurchaseOrderDto?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        var order = await _repository.GetByIdAsync(id, cancellationToken);
        return order is null ? null : ToDto(order);
    }

    public Task<PurchaseOrderDto> CreateFromReorderAsync(PurchaseOrderCreateFromReorderDto request,
        CancellationToken cancellationToken = default) => OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => CreateCoreAsync(request, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Any BusinessRuleException thrown here surfaces to the caller through the transaction
    /// wrapper.
    /// </summary>
    private async Task<PurchaseOrderDto> CreateCoreAsync(PurchaseOrderCreateFromReorderDto request,
        CancellationToken cancellationToken)
    {
        Guid identity = default;
        PurchaseOrder? retained = null;
        // The lock is taken before the identity lookup and before the next order number is read,
        // so both reads happen under it.
        await _grnRepository.LockProcurementAsync(cancellationToken);
        await _operationalGuard.EnsureCloudWriteAllowedAsync(request.OutletId, cancellationToken);
        // An explicit empty Guid is rejected, but a null CreationId is allowed and gets a fresh
        // Guid when the order is built.
        if (request.CreationId == Guid.Empty)
            throw new BusinessRuleException("Purchase identity cannot be empty.");
        if (request.CreationId is { } creationId)
        {
            identity = creationId;
            retained = await _repository.GetByIdentityAsync(identity, cancellationToken);
        }
        // For a retry to match, the order date is compared by day only when the request supplies
        // one. Notes are compared after trimming, and unit cost only when the request supplies it.
        // The line count is compared against the raw request lines.
        if (retained is not null)
        {
            if (retained.OutletId != request.OutletId || retained.SupplierId != request.SupplierId
                || (request.OrderDate != default && retained.OrderDate.Date != request.OrderDate.Date)
                || retained.Notes != request.Notes.Trim() || retained.Lines.Count != request.Lines.Count
                || request.Lines.Any(line => !retained.Lines.Any(saved => saved.ProductId == line.ProductId
                    && saved.ProductVariantId == line.ProductVariantId
                    && saved.SuggestedQuantity == line.SuggestedQuantity
                    && (line.UnitCost is null || saved.UnitCost == line.UnitCost.Value))))
            {
                throw new BusinessRuleException("This purchase identity already belongs to different details. Reload the original document.");
            }
            return ToDto(retained);
        }
        // These checks run only for new orders; a matching retained order is returned before
        // reaching them.
        if (request.OutletId <= 0)
            throw new BusinessRuleException("Select outlet before creating purchase order.");
        if (request.SupplierId <= 0)
            throw new BusinessRuleException("Select a supplier with purchase history before creating purchase order.");
        if (request.Lines.Count == 0)
            throw new BusinessRuleException("Select at least one reorder item before creating purchase order.");

        var outlet = await _grnRepository.GetOutletAsync(request.OutletId, cancellationToken) ?? throw new BusinessRuleException("Outlet not found.");
        var supplier = await _grnRepository.GetSupplierAsync(request.SupplierId, cancellationToken) ?? throw new BusinessRuleException("Supplier not found.");
        // Outlet and supplier must share a tenant, the supplier must be active, and the caller
        // must be a super admin or belong to that tenant.
        if (outlet.ClientTenantId != supplier.ClientTenantId || !supplier.IsActive
            || !(_currentUser.IsSuperAdmin || outlet.ClientTenantId == _currentUser.ClientTenantId))
            throw new BusinessRuleException("Choose an active supplier in this outlet's tenant.");
        // Duplicates are detected on the product and variant pair, so one product with two
        // different variants passes, while two variantless lines for the same product are
        // rejected.
        if (request.Lines.Select(x => (x.ProductId, x.ProductVariantId)).Distinct().Count() != request.Lines.Count)
            throw new BusinessRuleException("Combine duplicate purchase items into one line.");

        var now = DateTime.UtcNow;
        // Reusing the request identity as SyncId is what lets a retried request find this order
        // through GetByIdentityAsync.
        var order = new PurchaseOrder
        {
            SyncId = request.CreationId ?? Guid.NewGuid(),
            ClientTenantId = outlet.ClientTenantId,
            OutletId = outlet.Id,
            SupplierId = supplier.Id,
            PurchaseOrderNumber = await NextPurchaseOrderNumberAsync(outlet.Id, cancellationToken),
            OrderDate = request.OrderDate == default ? now.Date : request.OrderDate.Date,
            Status = "Draft",
            Notes = request.Notes.Trim(),
            CreatedAt = now,
            UpdatedAt = now
        };
        // Lines with a zero or negative suggested quantity are skipped without error.
        foreach (var requestLine in request.Lines.Where(line => line.SuggestedQuantity > 0))
        {
            var product = await _grnRepository.GetProductAsync(requestLine.ProductId, cancellationToken)
                ?? throw new BusinessRuleException("One of the selected products was not found.");
            if (product.ClientTenantId != outlet.ClientTenantId || product.OutletId != outlet.Id)
                throw new BusinessRuleException("Choose products assigned to the purchasing outlet.");

            if (requestLine.SuggestedQuantity <= 0 || requestLine.UnitCost < 0)
                throw new BusinessRuleException("Purchase quantities and costs are invalid.");

            // A requested variant must appear in the product's own variant list; otherwise
            // creation fails naming the product.
            var variant = requestLine.ProductVariantId is not null
                ? product.Variants.FirstOrDefault(item => item.Id == requestLine.ProductVariantId.Value)
                    ?? throw new BusinessRuleException($"Variant not found for {product.Name}.")
                : null;
            // Without a request cost, the variant's purchase price is used, falling back to the
            // product's. For example, a null UnitCost with a variant price of 40 and quantity 3
            // gives a UnitCost of 40 and a LineTotal of 120.
            var cost = requestLine.UnitCost is null or < 0 ? variant?.PurchasePrice ?? product.PurchasePrice : requestLine.UnitCost.Value;
            var suggested = Math.Max(1, requestLine.SuggestedQuantity);
            order.Lines.Add(new PurchaseOrderLine
            {
                ProductId = product.Id,
                ProductVariantId = variant?.Id,
                ProductNameSnapshot = product.Name,
                VariantNameSnapshot = variant?.Name ?? string.Empty,
                BarcodeSnapshot = variant?.Barcode ?? product.Barcode,
                CategoryNameSnapshot = product.Category?.Name ?? string.Empty,
                CurrentStock = variant?.StockQuantity ?? product.StockQuantity,
                ReorderLevel = variant?.ReorderLevel ?? product.ReorderLevel,
                SuggestedQuantity = suggested,
                UnitCost = cost,
                LineTotal = cost * suggested
            });
        }
        // Reached when every request line had a non-positive quantity, even though the earlier
        // empty-list check passed.
        if (order.Lines.Count == 0)
            throw new BusinessRuleException("Purchase order needs at least one valid reorder item.");
        // The estimated total is the plain sum of line totals, with no tax or charges added here.
        order.SubTotal = order.Lines.Sum(line => line.LineTotal);
        order.EstimatedTotal = order.SubTotal;
        await _repository.AddAsync(order, cancellationToken);
        // The snapshot is recorded only after this save completes; a failing save throws before
        // anything is recorded.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Attaching the loaded outlet and supplier lets ToDto fill their names and gives the
        // snapshot both navigations.
        order.Outlet = outlet;
        order.Supplier = supplier;
        await _recorder.RecordAsync("PurchaseOrder", "Snapshot", order.SyncId.ToString(),
            OutletPurchaseOrderSnapshotDto.Capture(order, null, supplier.SyncId), cancellationToken);
        return ToDto(order);
    }

    public Task CancelAsync(int id, CancellationToken cancellationToken = default) => OutletOperationTransaction.RunAsync(
        _unitOfWork, () => CancelCoreAsync(id, cancellationToken), cancellationToken);

    private async Task CancelCoreAsync(int id, CancellationToken cancellationToken)
    {
        await _grnRepository.LockProcurementAsync(cancellationToken);
        var order = await _repository.GetByIdAsync(id, cancellationToken)
            ?? throw new BusinessRuleException("Purchase order not found.");
        // The status comparison ignores case, so any casing of Draft can be cancelled.
        if (!string.Equals(order.Status, "Draft", StringComparison.OrdinalIgnoreCase))
            throw new BusinessRuleException("Only draft purchase orders can be cancelled.");
        // The guard checks the order's own outlet, which is known only after the order has been
        // loaded.
        await _operationalGuard.EnsureCloudWriteAllowedAsync(order.OutletId, cancellationToken);
        // The copy is taken before the status change so the recorded snapshot carries both the
        // prior and the new state.
        var before = OutletSnapshotScalars.Copy(order);
        order.Status = "Cancelled";
        order.UpdatedAt = DateTime.UtcNow;
        _repository.Update(order);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // The loaded supplier navigation is preferred, with a repository lookup as fallback,
        // because the snapshot needs the supplier's SyncId.
        var supplier = order.Supplier ?? await _grnRepository.GetSupplierAsync(order.SupplierId, cancellationToken)
            ?? throw new BusinessRuleException("Purchase order supplier is missing.");
        await _recorder.RecordAsync("PurchaseOrder", "Snapshot", order.SyncId.ToString(),
            OutletPurchaseOrderSnapshotDto.Capture(order, before, supplier.SyncId), cancellationToken);
    }

    /// <summary>
    /// The last number is fetched without an outlet filter, so the sequence continues from that
    /// number whatever outlet it belongs to. Only the final dash-separated segment is parsed. For
    /// example, a last number of PO-3-000041 with outletId 7 gives PO-7-000042. A non-numeric final
    /// segment restarts at 1, and the six-digit padding widens rather than truncates beyond 999999.
    /// </summary>
    private async Task<string> NextPurchaseOrderNumberAsync(int outletId, CancellationToken cancellationToken)
    {
        var last = await _repository.GetLastPurchaseOrderNumberAsync(cancellationToken);
        var sequence = 1;
        if (!string.IsNullOrWhiteSpace(last))
        {
            var parts = last.Split('-');
            if (int.TryParse(parts[^1], out var numericSequence)) sequence = numericSequence + 1;
        }
        return $"PO-{outletId}-{sequence:000000}";
    }

    /// <summary>
    /// Names, barcode, stock and cost come from line snapshots, while HSN code, selling price and
    /// tax rate are read from the product and variant navigations and default to empty or 0 when
    /// those are not loaded. DisplayName joins the product and variant names, for example Shirt -
    /// Blue, or shows the product name alone when the variant name is blank.
    /// </summary>
    private static PurchaseOrderDto ToDto(PurchaseOrder order) => new()
    {
        Id = order.Id,
        PurchaseOrderNumber = order.PurchaseOrderNumber,
        OrderDate = order.OrderDate,
        OutletId = order.OutletId,
        OutletName = order.Outlet?.Name ?? string.Empty,
        SupplierId = order.SupplierId,
        SupplierName = order.Supplier?.Name ?? string.Empty,
        Status = order.Status,
        ItemCount = order.Lines.Count,
        SuggestedQuantity = order.Lines.Sum(line => line.SuggestedQuantity),
        EstimatedTotal = order.EstimatedTotal,
        Notes = order.Notes,
        Lines = order.Lines.Select(line => new PurchaseOrderLineDto
        {
            ProductId = line.ProductId,
            ProductVariantId = line.ProductVariantId,
            DisplayName = string.IsNullOrWhiteSpace(line.VariantNameSnapshot)
                ? line.ProductNameSnapshot
                : $"{line.ProductNameSnapshot} - {line.VariantNameSnapshot}",
            CategoryName = line.CategoryNameSnapshot,
            Barcode = line.BarcodeSnapshot,
            CurrentStock = line.CurrentStock,
            ReorderLevel = line.ReorderLevel,
            SuggestedQuantity = line.SuggestedQuantity,
            UnitCost = line.UnitCost,
            LineTotal = line.LineTotal,
            HsnCode = line.Product?.HsnCode ?? string.Empty,
            SellingPrice = line.ProductVariant?.SellingPrice ?? line.Product?.SellingPrice ?? 0,
            TaxRate = line.Product?.TaxRate ?? 0
        }).ToList()
    };
}
