/*
 * Manages suppliers, goods receipt notes (GRNs) and purchase returns for outlets. Public mutations
 * run a private core method inside OutletOperationTransaction.RunAsync with the shared unit of
 * work. The core methods validate the request, write through the repositories, save, and then
 * usually record a before/after snapshot through the offline recorder. Every GRN write goes
 * through SaveAsync, which sets the status to Draft, AwaitingApproval or Completed. Only a
 * completing save receives tracked inventory, posts stock-in movements, updates item prices and
 * advances a matching purchase order. Purchase returns work only against completed GRNs: they
 * split each tax component in proportion and post stock-out movements.
 */
using System.Text.Json;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using POS.Shared.Services;
using POS.Shared.Utilities;

namespace POS.Application.Services;

/// <summary>
/// Most core methods end by recording a snapshot keyed by entity name, "Snapshot" and the entity's
/// SyncId, and only after SaveChangesAsync has succeeded. The replay paths are the exception: they
/// return an already stored receipt and record nothing.
/// </summary>
public class GrnService : IGrnService
{
    private readonly IGrnRepository _repository;
    private readonly IPurchaseOrderRepository _purchaseOrderRepository;
    private readonly IRetailInventoryRepository _retailInventoryRepository;
    private readonly IStockMovementRepository _stockMovementRepository;
    private readonly ITenantFeatureRepository _tenantFeatureRepository;
    /// <summary>
    /// Consulted only in SaveAsync, to refuse a GRN whose date falls in a locked or filed GST
    /// period for the receipt's tenant.
    /// </summary>
    private readonly IGstComplianceRepository _gstComplianceRepository;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Receives the snapshots after saves. Because the calls sit after SaveChangesAsync, a save
    /// that throws never produces a snapshot.
    /// </summary>
    private readonly IOfflineOperationRecorder _recorder;
    /// <summary>
    /// Checked against the GRN's outlet before any GRN save or purchase return changes data, so a
    /// refused outlet stops the operation early.
    /// </summary>
    private readonly IOutletOperationalModeGuard _operationalGuard;

    public GrnService(IGrnRepository repository, IPurchaseOrderRepository purchaseOrderRepository, IRetailInventoryRepository retailInventoryRepository, IStockMovementRepository stockMovementRepository,
        ITenantFeatureRepository tenantFeatureRepository, IGstComplianceRepository gstComplianceRepository,
        ICurrentUserContext currentUser, IUnitOfWork unitOfWork, IOfflineOperationRecorder recorder, IOutletOperationalModeGuard operationalGuard)
    {
        _repository = repository;
        _purchaseOrderRepository = purchaseOrderRepository;
        _retailInventoryRepository = retailInventoryRepository;
        _stockMovementRepository = stockMovementRepository;
        _tenantFeatureRepository = tenantFeatureRepository;
        _gstComplianceRepository = gstComplianceRepository;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
        _recorder = recorder;
        _operationalGuard = operationalGuard;
    }

    /// <summary>
    /// A null outletId is passed straight to the repository. The entities are only mapped to DTOs
    /// here.
    /// </summary>
    public async Task<List<SupplierDto>> GetSuppliersAsync(int? outletId = null, CancellationToken cancellationToken = default)
        => (await _repository.GetSuppliersAsync(outletId, cancellationToken)).Select(ToSupplierDto).ToList();

    /// <summary>
    /// Validation, the save and the snapshot record all run in one
    /// OutletOperationTransaction.RunAsync call on the shared unit of work.
    /// </summary>
    public Task<SupplierDto> SaveSupplierAsync(SupplierUpsertDto request, CancellationToken cancellationToken = default)
        => OutletOperationTransaction.RunAsync(_unitOfWork, () => SaveSupplierCoreAsync(request, cancellationToken), cancellationToken);

    /// <summary>
    /// Normalises the caller's DTO in place (trimmed name, digits-only phone, upper-case GSTIN,
    /// trimmed address), then inserts or updates the supplier. The normalised values are what get
    /// stored and returned.
    /// </summary>
    private async Task<SupplierDto> SaveSupplierCoreAsync(SupplierUpsertDto request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new BusinessRuleException("Supplier name is required.");

        // The name is trimmed before the length check, so a name such as " A " becomes "A" with
        // length 1 and is rejected.
        request.Name = request.Name.Trim();
        if (request.Name.Length < 2 || request.Name.Length > 140)
            throw new BusinessRuleException("Supplier name must contain between 2 and 140 characters.");

        // Keeps only the digits. For example, "+91 91234 56789" becomes "919123456789", which is
        // 12 digits starting with "91", so the prefix is dropped and "9123456789" remains.
        var phoneDigits = new string((request.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (phoneDigits.Length == 12 && phoneDigits.StartsWith("91", StringComparison.Ordinal))
            phoneDigits = phoneDigits[2..];
        // An empty phone is allowed. Otherwise exactly 10 digits must remain and the first must be
        // 6 to 9; with length 10, [^10] is that first digit. A 12-digit number without the "91"
        // prefix stays 12 digits and is rejected, and so does an 11-digit one.
        if (phoneDigits.Length > 0 && (phoneDigits.Length != 10 || phoneDigits[^10] < '6' || phoneDigits[^10] > '9'))
            throw new BusinessRuleException("Enter a valid 10-digit Indian mobile number.");
        // Stored as bare digits, or as an empty string when no phone was given.
        request.Phone = phoneDigits;

        // Upper-casing before the match lets lower-case input pass. The pattern requires exactly
        // 15 characters: two digits, five letters, four digits, a letter, a 1–9 or A–Z character,
        // a literal Z, and a final letter or digit. An empty GSTIN skips the check.
        request.Gstin = (request.Gstin ?? string.Empty).Trim().ToUpperInvariant();
        if (request.Gstin.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(request.Gstin, "^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$"))
            throw new BusinessRuleException("Enter a valid 15-character GSTIN.");

        // A null address is stored as an empty string, and the length limit applies after
        // trimming.
        request.Address = (request.Address ?? string.Empty).Trim();
        if (request.Address.Length > 250)
            throw new BusinessRuleException("Supplier address cannot exceed 250 characters.");

        var now = DateTime.UtcNow;
        // A positive Id loads the existing supplier and throws if it is missing. Otherwise a new
        // supplier is created under the current user's tenant, with the same timestamp used for
        // CreatedAt and UpdatedAt.
        var supplier = request.Id > 0 ? await _repository.GetSupplierAsync(request.Id, cancellationToken) ?? throw new BusinessRuleException("Supplier not found.") : new Supplier { ClientTenantId = _currentUser.ClientTenantId, CreatedAt = now };
        // The "before" copy is taken ahead of the field assignments, so the recorded pair shows
        // old and new values. A null "before" marks a creation.
        var before = request.Id == 0 ? null : OutletSnapshotScalars.Copy(supplier);
        supplier.Name = request.Name;
        supplier.Phone = request.Phone;
        supplier.Gstin = request.Gstin;
        supplier.Address = request.Address;
        supplier.CreditDays = request.CreditDays;
        supplier.CreditLimit = request.CreditLimit;
        supplier.IsActive = request.IsActive;
        supplier.UpdatedAt = now;

        // Insert or update is chosen by the entity's own Id, which is still 0 only for the newly
        // constructed supplier.
        if (supplier.Id == 0)
            await _repository.AddSupplierAsync(supplier, cancellationToken);
        else
            _repository.UpdateSupplier(supplier);

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await _recorder.RecordAsync("Supplier", "Snapshot", supplier.SyncId.ToString(), new OutletSupplierSnapshotDto(before, OutletSnapshotScalars.Copy(supplier)), cancellationToken);
        return ToSupplierDto(supplier);
    }

    /// <summary>
    /// Runs the existence check, the GRN-usage check, the removal and the snapshot record in one
    /// transaction call.
    /// </summary>
    public Task DeleteSupplierAsync(int id, CancellationToken cancellationToken = default)
        => OutletOperationTransaction.RunAsync(_unitOfWork, () => DeleteSupplierCoreAsync(id, cancellationToken), cancellationToken);

    private async Task DeleteSupplierCoreAsync(int id, CancellationToken cancellationToken)
    {
        // A missing supplier throws before the GRN-history check.
        var supplier = await _repository.GetSupplierAsync(id, cancellationToken) ?? throw new BusinessRuleException("Supplier not found.");

        // Any GRN referencing the supplier blocks deletion; the message points users to
        // deactivation, which SaveSupplierCoreAsync supports through IsActive.
        if (await _repository.SupplierHasReceiptsAsync(id, cancellationToken))
            throw new BusinessRuleException("Supplier cannot be deleted because it is already used in GRN history. Mark it inactive instead.");

        _repository.RemoveSupplier(supplier);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // The snapshot pair is (copy, null), the reverse of a creation's (null, copy), which marks
        // a deletion. The scalars are copied from the in-memory entity after removal has been
        // saved.
        await _recorder.RecordAsync("Supplier", "Snapshot", supplier.SyncId.ToString(), new OutletSupplierSnapshotDto(OutletSnapshotScalars.Copy(supplier), null), cancellationToken);
    }

    public async Task<List<GrnListDto>> GetGrnsAsync(GrnFilterDto filter, CancellationToken cancellationToken = default)
        => (await _repository.GetGrnsAsync(filter, cancellationToken)).Select(ToListDto).ToList();

    /// <summary>
    /// Returns null for an unknown Id rather than throwing, unlike the mutation paths.
    /// </summary>
    public async Task<GrnDetailDto?> GetGrnAsync(int id, CancellationToken cancellationToken = default)
    {
        var grn = await _repository.GetGrnAsync(id, cancellationToken);
        return grn is null ? null : ToDetailDto(grn);
    }

    public async Task<List<PurchaseReturnDto>> GetPurchaseReturnsAsync(PurchaseReturnFilterDto filter, CancellationToken cancellationToken = default)
        => (await _repository.GetPurchaseReturnsAsync(filter, cancellationToken)).Select(ToPurchaseReturnDto).ToList();

    public async Task<PurchaseReturnDto?> GetPurchaseReturnAsync(int id, CancellationToken cancellationToken = default)
    {
        var purchaseReturn = await _repository.GetPurchaseReturnAsync(id, cancellationToken);
        return purchaseReturn is null ? null : ToPurchaseReturnDto(purchaseReturn);
    }

    /// <summary>
    /// complete and submit are both false, so the receipt is stored as "Draft" with no stock
    /// effect.
    /// </summary>
    public Task<GrnDetailDto> SaveDraftAsync(GrnUpsertDto request, CancellationToken cancellationToken = default)
        => OutletOperationTransaction.RunAsync(_unitOfWork, () => SaveAsync(request, complete: false, cancellationToken), cancellationToken);

    /// <summary>
    /// Stores the receipt as "AwaitingApproval". Submitting needs no approval role; only the later
    /// approve or complete step checks it.
    /// </summary>
    public Task<GrnDetailDto> SubmitForApprovalAsync(GrnUpsertDto request, CancellationToken cancellationToken = default)
        => OutletOperationTransaction.RunAsync(_unitOfWork, () => SaveAsync(request, complete: false, cancellationToken, submit: true), cancellationToken);

    /// <summary>
    /// expectedUpdatedAt is optional. When given, it must equal the stored UpdatedAt that
    /// ToDetailDto handed to the client.
    /// </summary>
    public async Task<GrnDetailDto> ApproveAsync(int id, CancellationToken cancellationToken = default, DateTime? expectedUpdatedAt = null)
    {
        return await OutletOperationTransaction.RunAsync(_unitOfWork, () => ApproveCoreAsync(id, expectedUpdatedAt, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Takes the procurement lock before any read so the status and timestamp checks see committed
    /// state. The role check runs before the GRN is loaded, so an unauthorised caller learns
    /// nothing about whether the GRN exists.
    /// </summary>
    private async Task<GrnDetailDto> ApproveCoreAsync(int id, DateTime? expectedUpdatedAt, CancellationToken cancellationToken)
    {
        await _repository.LockProcurementAsync(cancellationToken);
        // Allows a super admin, a role code of exactly "OWNER" or "MANAGER" (a case-sensitive
        // constant pattern), or anyone holding the approvals permission.
        if (!_currentUser.IsSuperAdmin && _currentUser.RoleCode is not ("OWNER" or "MANAGER") && !_currentUser.HasPermission("users.approvals.manage"))
            throw new BusinessRuleException("Owner or manager approval is required to complete this GRN.");

        var grn = await _repository.GetGrnAsync(id, cancellationToken) ?? throw new BusinessRuleException("GRN not found.");
        await _operationalGuard.EnsureCloudWriteAllowedAsync(grn.OutletId, cancellationToken);
        // This runs before the timestamp check, so a replay carrying the pre-completion UpdatedAt
        // still gets the completed receipt instead of a conflict error.
        if (grn.Status == "Completed")
        {
            // A receive request can replay after recording the receipt but
            // before this response reaches a delayed or lost client. Return the
            // completed state instead of turning that replay into a user error.
            return ToDetailDto(grn);
        }

        if (expectedUpdatedAt.HasValue && grn.UpdatedAt != expectedUpdatedAt.Value)
            throw new BusinessRuleException("This receipt changed on another device. Reload before approving.");
        // Draft receipts cannot be approved directly; they must go through SubmitForApprovalAsync
        // first.
        if (grn.Status != "AwaitingApproval")
            throw new BusinessRuleException("Only a GRN awaiting approval can be approved.");
        // Rebuilds a request from the stored receipt and completes it. ToUpsertDto leaves
        // CreationId and ExpectedUpdatedAt null, so SaveAsync skips both the identity replay and
        // the stale-timestamp checks. Lines, prices and serial numbers are recomputed from the
        // stored values.
        return await SaveAsync(ToUpsertDto(grn), complete: true, cancellationToken);
    }

    public async Task<GrnDetailDto> CompleteAsync(GrnUpsertDto request, CancellationToken cancellationToken = default)
    {
        return await OutletOperationTransaction.RunAsync(_unitOfWork, () => CompleteCoreAsync(request, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Unlike ApproveCoreAsync, this takes the client's edited request and completes it, and the
    /// receipt must already be saved and submitted. A request for an already completed receipt
    /// fails the status check here rather than returning the completed state. A stale-timestamp
    /// check happens only in SaveAsync, and only if the request carries ExpectedUpdatedAt.
    /// </summary>
    private async Task<GrnDetailDto> CompleteCoreAsync(GrnUpsertDto request, CancellationToken cancellationToken)
    {
        await _repository.LockProcurementAsync(cancellationToken);
        if (request.Id <= 0)
            throw new BusinessRuleException("Save and submit the GRN for approval before receiving stock.");

        var existing = await _repository.GetGrnAsync(request.Id, cancellationToken) ?? throw new BusinessRuleException("GRN not found.");
        // The status comparison here ignores case, whereas ApproveCoreAsync compares
        // "AwaitingApproval" exactly.
        if (!string.Equals(existing.Status, "AwaitingApproval", StringComparison.OrdinalIgnoreCase))
            throw new BusinessRuleException("Submit the GRN for approval before receiving stock.");
        if (!_currentUser.IsSuperAdmin && _currentUser.RoleCode is not ("OWNER" or "MANAGER") && !_currentUser.HasPermission("users.approvals.manage"))
            throw new BusinessRuleException("Owner or manager approval is required to complete this GRN.");

        return await SaveAsync(request, complete: true, cancellationToken);
    }

    public async Task<PurchaseReturnDto> CreatePurchaseReturnAsync(PurchaseReturnCreateDto request, CancellationToken cancellationToken = default)
    {
        return await OutletOperationTransaction.RunAsync(_unitOfWork, () => CreatePurchaseReturnCoreAsync(request, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Builds one return line per requested GRN line with a positive quantity. It then saves the
    /// return, applies tracking, posts stock-out movements, marks the return posted and records a
    /// snapshot. The tenant, outlet and supplier all come from the GRN, not from the current user.
    /// </summary>
    private async Task<PurchaseReturnDto> CreatePurchaseReturnCoreAsync(PurchaseReturnCreateDto request, CancellationToken cancellationToken)
    {
        var grn = await _repository.GetGrnAsync(request.GoodsReceiptNoteId, cancellationToken) ?? throw new BusinessRuleException("GRN not found.");
        await _operationalGuard.EnsureCloudWriteAllowedAsync(grn.OutletId, cancellationToken);

        if (grn.Status != "Completed")
            throw new BusinessRuleException("Purchase return can be created only for completed GRNs.");
        if (request.Lines.Count == 0)
            throw new BusinessRuleException("Select at least one item quantity to return.");
        // The duplicate check covers every submitted line, including lines with zero quantity that
        // the loop below would skip.
        if (request.Lines.Select(x => x.GoodsReceiptNoteLineId).Distinct().Count() != request.Lines.Count)
            throw new BusinessRuleException("Enter each receipt line once when returning stock.");

        // A blank reason falls back to a fixed default; Notes is trimmed as given.
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? "Purchase return" : request.Reason.Trim();
        var now = DateTime.UtcNow;
        var purchaseReturn = new PurchaseReturn
        {
            ClientTenantId = grn.ClientTenantId,
            GoodsReceiptNoteId = grn.Id,
            OutletId = grn.OutletId,
            SupplierId = grn.SupplierId,
            ReturnNumber = await NextPurchaseReturnNumberAsync(grn.OutletId, cancellationToken),
            ReturnDate = now,
            Reason = reason,
            Notes = request.Notes.Trim(),
            CreatedAt = now
        };

        // Lines with zero or negative quantity are skipped silently. If every line is skipped, the
        // empty-lines check after the loop throws.
        foreach (var requestedLine in request.Lines.Where(line => line.QuantityReturned > 0))
        {
            var grnLine = grn.Lines.FirstOrDefault(line => line.Id == requestedLine.GoodsReceiptNoteLineId)
                          ?? throw new BusinessRuleException("One of the selected GRN lines was not found.");
            // Returnable = received + free − everything already returned against this GRN line.
            // For example, with 10 received, 2 free and 5 returned earlier, 7 units remain.
            var returnable = grnLine.QuantityReceived + grnLine.FreeQuantity
                             - grn.PurchaseReturns.SelectMany(x => x.Lines).Where(line => line.GoodsReceiptNoteLineId == grnLine.Id).Sum(line => line.QuantityReturned);
            if (requestedLine.QuantityReturned > returnable)
                throw new BusinessRuleException($"{grnLine.ProductNameSnapshot} has only {returnable} returnable quantity.");

            // Computes one tax component (CGST, SGST, UTGST, IGST or cess) for this return line
            // from the GRN line's original amount and what earlier returns already took. For
            // example, original 10.00 over 3 units, returned one unit at a time: the first return
            // gets 3.33, the second 3.33, and the last gets the remainder 3.34, so the parts sum
            // exactly to 10.00.
            decimal Tax(decimal originalTax, Func<PurchaseReturnLine, decimal> selector)
            {
                var alreadyReturnedTax = grn.PurchaseReturns.SelectMany(x => x.Lines)
                    .Where(x => x.GoodsReceiptNoteLineId == grnLine.Id)
                    .Sum(selector);
                // The floor at zero keeps the remainder from going negative when earlier returns
                // already consumed the whole component.
                var remainingProportionalTax = Math.Max(0m, originalTax - alreadyReturnedTax);

                // Financial tax components cannot be redistributed by arbitrary
                // rounding. Return the exact remainder for the final unit only.
                if (requestedLine.QuantityReturned == returnable)
                    return remainingProportionalTax;

                // The divisor is the line's full received-plus-free quantity, not the quantity
                // still returnable, so every partial return is priced against the same base.
                var lineReturnedQuantity = grnLine.QuantityReceived + grnLine.FreeQuantity;
                // Math.Round with two digits uses the default midpoint-to-even rounding on
                // decimal.
                var proportionalTax = Math.Round(originalTax * requestedLine.QuantityReturned / lineReturnedQuantity, 2);
                // Capping at the remainder ensures the cumulative returned tax never exceeds the
                // original component.
                return Math.Min(remainingProportionalTax, proportionalTax);
            }

            // UnitCost is the tax-inclusive receipt cost, and LineTotal is that cost times the
            // quantity returned. For example, a cost of 59.00 × 3 units gives 177.00. Serial
            // numbers are only trimmed here.
            purchaseReturn.Lines.Add(new PurchaseReturnLine
            {
                GoodsReceiptNoteLineId = grnLine.Id,
                ProductId = grnLine.ProductId,
                ProductVariantId = grnLine.ProductVariantId,
                ProductNameSnapshot = grnLine.ProductNameSnapshot,
                VariantNameSnapshot = grnLine.VariantNameSnapshot,
                QuantityReturned = requestedLine.QuantityReturned,
                SerialNumbersJson = JsonSerializer.Serialize(requestedLine.SerialNumbers.Select(x => x.Trim()).ToArray()),
                CgstAmount = Tax(grnLine.CgstAmount, x => x.CgstAmount),
                SgstAmount = Tax(grnLine.SgstAmount, x => x.SgstAmount),
                UtgstAmount = Tax(grnLine.UtgstAmount, x => x.UtgstAmount),
                IgstAmount = Tax(grnLine.IgstAmount, x => x.IgstAmount),
                CessAmount = Tax(grnLine.CessAmount, x => x.CessAmount),
                UnitCost = grnLine.CostPriceIncludingTax,
                LineTotal = grnLine.CostPriceIncludingTax * requestedLine.QuantityReturned
            });
        }

        if (purchaseReturn.Lines.Count == 0)
            throw new BusinessRuleException("Enter return quantity for at least one item.");
        // ItemCount is total units, not the number of lines. TotalAmount is the unrounded sum of
        // the line totals.
        purchaseReturn.ItemCount = purchaseReturn.Lines.Sum(line => line.QuantityReturned);
        purchaseReturn.TotalAmount = purchaseReturn.Lines.Sum(line => line.LineTotal);

        // Saved before stock is touched so the return has its stored Id, which the stock-out
        // movements read as ReferenceId and put in their reason text.
        await _repository.AddPurchaseReturnAsync(purchaseReturn, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // Serial and batch tracking is handed to the repository after the first save and before
        // any stock-out movement is added.
        await _repository.ApplyPurchaseReturnTrackingAsync(purchaseReturn, cancellationToken);
        // Each line checks the outlet balance first. A shortage on any line throws, and no further
        // lines are processed.
        foreach (var line in purchaseReturn.Lines)
            await ApplyReturnStockOutAsync(line, purchaseReturn.Id, grn.OutletId, grn.ClientTenantId, cancellationToken);

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // IsPosted is set only after the stock movements have been saved, which takes a third
        // save.
        purchaseReturn.IsPosted = true;
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // ReceiptLineSyncIds maps every GRN line Id to its SyncId, so each return line's
        // GoodsReceiptNoteLineId can be resolved by whoever reads the snapshot.
        await _recorder.RecordAsync("PurchaseReturn", "Snapshot", purchaseReturn.SyncId.ToString(),
            new OutletPurchaseReturnSnapshotDto
            {
                Return = OutletSnapshotScalars.Copy(purchaseReturn),
                GoodsReceiptSyncId = grn.SyncId,
                ReceiptLineSyncIds = grn.Lines.ToDictionary(x => x.Id, x => x.SyncId),
                Lines = purchaseReturn.Lines.Select(OutletSnapshotScalars.Copy).ToList()
            }, cancellationToken);
        // Uses the overload that takes the GRN number, supplier name and outlet name from the
        // loaded GRN rather than from the new return's navigation properties.
        return ToPurchaseReturnDto(purchaseReturn, grn);
    }

    /// <summary>
    /// Shared by draft, submit, approve and complete. complete takes precedence over submit when
    /// choosing the status. Order matters: lock, outlet guard, identity replay, validation, header
    /// rewrite, line rebuild, totals, completion checks, first save, then (only when completing)
    /// the stock and purchase-order steps, a second save, and finally the snapshot record.
    /// </summary>
    private async Task<GrnDetailDto> SaveAsync(GrnUpsertDto request, bool complete, CancellationToken cancellationToken, bool submit = false)
    {
        // Serialise every procurement, stock and GST-lock observation behind
        // one lock. A completion must see downward reductions made by an
        // earlier committed request to return that receipt to draft or to
        // submit a corrected pending receipt; no unlocked snapshot is enough.
        await _repository.LockProcurementAsync(cancellationToken);
        await _operationalGuard.EnsureCloudWriteAllowedAsync(request.OutletId, cancellationToken);

        // An empty Guid is rejected, but a null CreationId is allowed; a new receipt then gets a
        // fresh Guid as its SyncId.
        if (request.CreationId == Guid.Empty)
            throw new BusinessRuleException("Receipt identity cannot be empty.");
        // Only for new receipts: if a receipt with this identity already exists, an identical
        // payload returns the stored receipt and a differing one throws. A retried create
        // therefore never makes a second GRN.
        if (request.Id == 0 && request.CreationId is { } identity)
        {
            var retained = await _repository.GetGrnByIdentityAsync(identity, cancellationToken);
            if (retained is not null)
            {
                if (!SameCreation(request, retained))
                    throw new BusinessRuleException("This receipt identity already belongs to different details. Reload the original receipt.");
                return ToDetailDto(retained);
            }
        }
        var outlet = await _repository.GetOutletAsync(request.OutletId, cancellationToken) ?? throw new BusinessRuleException("Outlet is required for GRN.");
        // Super admins may use any outlet; everyone else must use an outlet of their own tenant.
        if (!_currentUser.IsSuperAdmin && outlet.ClientTenantId != _currentUser.ClientTenantId)
            throw new BusinessRuleException("Selected outlet does not belong to your client account.");
        // The supplier must exist and be active. Its tenant is checked further down, once the
        // receipt's tenant is known.
        var supplier = await _repository.GetSupplierAsync(request.SupplierId, cancellationToken) ?? throw new BusinessRuleException("Supplier is required for GRN.");
        if (!supplier.IsActive)
            throw new BusinessRuleException("Selected supplier is inactive.");
        if (request.Lines.Count == 0)
            throw new BusinessRuleException("Add at least one received item before saving GRN.");
        // Each product/variant pair may appear once. For example, two lines for the same product
        // with no variant are rejected.
        if (request.Lines.Select(x => new { x.ProductId, x.ProductVariantId }).Distinct().Count() != request.Lines.Count)
            throw new BusinessRuleException("Combine duplicate receipt items into one line.");
        // The sum is computed as a long so overflow is caught. For example, 2,000,000,000 received
        // + 200,000,000 free = 2,200,000,000, which exceeds int.MaxValue (2,147,483,647) and is
        // rejected.
        if (request.Lines.Any(x => x.QuantityReceived < 1 || x.FreeQuantity < 0 || (long)x.QuantityReceived + x.FreeQuantity > int.MaxValue))
            throw new BusinessRuleException("Received quantities must be positive, free units cannot be negative, and combined units must fit the stock quantity limit.");

        var now = DateTime.UtcNow;
        // A super admin records the receipt under the outlet's tenant; other users record it under
        // their own tenant.
        var grnTenantId = _currentUser.IsSuperAdmin ? outlet.ClientTenantId : _currentUser.ClientTenantId;
        // The lock test uses the requested GrnDate and is skipped when the tenant Id is null.
        if (grnTenantId.HasValue && await _gstComplianceRepository.IsLockedAsync(grnTenantId.Value, request.GrnDate, cancellationToken))
            throw new BusinessRuleException("This GST period is locked or filed. Record the purchase in an open period.");
        // A new receipt takes its SyncId from CreationId and its number from NextGrnNumberAsync
        // while the procurement lock is held.
        var grn = request.Id > 0
            ? await _repository.GetGrnAsync(request.Id, cancellationToken) ?? throw new BusinessRuleException("GRN not found.")
            : new GoodsReceiptNote
            {
                SyncId = request.CreationId ?? Guid.NewGuid(),
                ClientTenantId = grnTenantId,
                GrnNumber = await NextGrnNumberAsync(request.OutletId, cancellationToken),
                CreatedAt = now
            };

        // Completed receipts are immutable, which is why the approval replay returns early before
        // it reaches this method.
        if (grn.Status == "Completed")
            throw new BusinessRuleException("Completed GRN cannot be edited.");
        // A replayed creation with the same identity is returned above. Any
        // differing request is a second device/user racing on the same purchase.
        if (request.ExpectedUpdatedAt is not null && grn.UpdatedAt != request.ExpectedUpdatedAt.Value)
        {
            // A stale request is accepted as a replay only if its payload matches and the receipt
            // already has the status this call would set. The target here is "Draft" for a draft
            // save, and also for a completion, since submit is false then. So a stale completion
            // request always fails.
            if (SameCreation(request, grn) && grn.Status == (submit ? "AwaitingApproval" : "Draft"))
                return ToDetailDto(grn);
            throw new BusinessRuleException("This receipt changed on another device. Reload before editing.");
        }
        // A new receipt already carries grnTenantId, so for new receipts only the supplier's
        // tenant can fail here. An existing receipt also cannot be moved to a different outlet.
        if (supplier.ClientTenantId != grnTenantId || grn.ClientTenantId != grnTenantId || (grn.Id > 0 && grn.OutletId != outlet.Id))
            throw new BusinessRuleException("A receipt and its supplier must belong to the receiving outlet's tenant.");

        // The "before" state and lines are copied now because the header is overwritten and the
        // lines are cleared further down.
        var snapshot = new OutletGoodsReceiptSnapshotDto
        {
            Before = grn.Id == 0 ? null : OutletSnapshotScalars.Copy(grn),
            BeforeLines = grn.Lines.Select(OutletSnapshotScalars.Copy).ToList(),
            BeforeSupplierSyncId = grn.Id == 0 ? null : (await _repository.GetSupplierAsync(grn.SupplierId, cancellationToken))?.SyncId,
            SupplierSyncId = supplier.SyncId
        };

        grn.OutletId = outlet.Id;
        grn.SupplierId = supplier.Id;
        // Invoice numbers must be unique per supplier, excluding this receipt's own Id. A blank
        // invoice number skips the check.
        var supplierInvoiceNumber = request.SupplierInvoiceNumber.Trim();
        if (!string.IsNullOrWhiteSpace(supplierInvoiceNumber)
            && await _repository.SupplierInvoiceExistsAsync(supplier.Id, supplierInvoiceNumber, grn.Id, cancellationToken))
            throw new BusinessRuleException($"Supplier invoice {supplierInvoiceNumber} is already recorded for {supplier.Name}.");
        grn.SupplierInvoiceNumber = supplierInvoiceNumber;
        grn.GrnDate = request.GrnDate.Date;
        grn.SupplierInvoiceDate = request.SupplierInvoiceDate?.Date;
        // The due date is the supplier invoice date plus the supplier's credit days, or the GRN
        // date plus credit days when there is no invoice date. For example, with 30 credit days
        // the due date is 30 days after the invoice date.
        grn.DueDate = (request.SupplierInvoiceDate?.Date ?? request.GrnDate.Date).AddDays(supplier.CreditDays);
        grn.HasPurchaseOrder = request.HasPurchaseOrder;
        grn.PurchaseOrderNumber = request.PurchaseOrderNumber.Trim();
        grn.GstType = request.GstType.Trim();
        // The state codes are empty strings when they cannot be resolved; the taxable checks below
        // turn an empty code into an error.
        grn.SupplierStateCode = GstStateResolver.FromGstin(supplier.Gstin) ?? string.Empty;
        grn.RecipientStateCode = GstStateResolver.ResolveCode(outlet.State) ?? string.Empty;
        // Eligibility depends only on whether the supplier has a GSTIN.
        grn.ItcEligibility = string.IsNullOrWhiteSpace(supplier.Gstin) ? "Not Eligible" : "Eligible";
        grn.GstSchemaVersion = 2;
        // A purchase counts as taxable when its GST type is not "Exempt" and at least one line has
        // a positive rate; only taxable purchases need both state codes.
        if (!string.Equals(grn.GstType, "Exempt", StringComparison.OrdinalIgnoreCase) && request.Lines.Any(line => line.TaxRate > 0m) && string.IsNullOrWhiteSpace(grn.SupplierStateCode))
            throw new BusinessRuleException("A taxable supplier invoice requires a valid supplier GSTIN state code.");
        if (!string.Equals(grn.GstType, "Exempt", StringComparison.OrdinalIgnoreCase) && request.Lines.Any(line => line.TaxRate > 0m) && string.IsNullOrWhiteSpace(grn.RecipientStateCode))
            throw new BusinessRuleException("Configure the receiving outlet state before recording taxable purchases.");
        if (!string.Equals(grn.GstType, "Exempt", StringComparison.OrdinalIgnoreCase) && request.Lines.Any(line => line.TaxRate > 0m))
        {
            // Equal state codes require a type containing "CGST", and different codes require
            // "IGST". Because the test uses Contains, "CGST + UTGST" also passes for an
            // intra-state purchase.
            var inferred = grn.SupplierStateCode == grn.RecipientStateCode ? "CGST + SGST" : "IGST";
            if (!grn.GstType.Contains(inferred == "IGST" ? "IGST" : "CGST", StringComparison.OrdinalIgnoreCase))
                throw new BusinessRuleException("This purchase must use " + inferred + " based on supplier and recipient state codes.");
        }
        // The payment fields are stored on every save but validated only when completing.
        grn.OtherCharges = request.OtherCharges;
        grn.AmountPaid = request.AmountPaid;
        grn.PaymentAccountId = request.PaymentAccountId;
        grn.PaymentReference = request.PaymentReference.Trim();
        grn.Notes = request.Notes.Trim();
        grn.UpdatedAt = now;
        grn.Status = complete ? "Completed" : submit ? "AwaitingApproval" : "Draft";
        // CompletedAt is cleared on every non-completing save.
        grn.CompletedAt = complete ? now : null;
        // The lines are rebuilt from the request on every save rather than merged with the stored
        // ones.
        grn.Lines.Clear();

        // Each product must belong to the receiving outlet and its tenant. BuildLineAsync loads
        // the product again to build the line, and lines are added in request order.
        foreach (var line in request.Lines)
        {
            var product = await _repository.GetProductAsync(line.ProductId, cancellationToken) ?? throw new BusinessRuleException("Received product was not found.");
            if (product.ClientTenantId != outlet.ClientTenantId || product.OutletId != outlet.Id) throw new BusinessRuleException("Choose products assigned to the receiving outlet.");
            grn.Lines.Add(await BuildLineAsync(line, cancellationToken));
        }
        // The GST split needs the final GstType, so it runs after all lines are built.
        foreach (var line in grn.Lines)
            ApplyPurchaseGstComponents(line, grn.GstType);
        Recalculate(grn);
        // The header component totals are plain sums of the per-line components set by
        // ApplyPurchaseGstComponents.
        grn.CgstAmount = grn.Lines.Sum(x => x.CgstAmount); grn.SgstAmount = grn.Lines.Sum(x => x.SgstAmount);
        grn.UtgstAmount = grn.Lines.Sum(x => x.UtgstAmount); grn.IgstAmount = grn.Lines.Sum(x => x.IgstAmount); grn.CessAmount = grn.Lines.Sum(x => x.CessAmount);
        if (complete)
        {
            // Manual supplier payments must be tendered from an existing
            // cash/asset account, and must never exceed what is payable at GRN.
            if (grn.AmountPaid < 0 || grn.AmountPaid > grn.GrandTotal)
                throw new BusinessRuleException("Amount paid must be between zero and the GRN total.");
            if (grn.AmountPaid > 0 && request.PaymentAccountId is not > 0)
                throw new BusinessRuleException("Select the cash or bank account used for this supplier payment.");
            // HTML <select> can submit a value that is not one of its rendered
            // options. Reject it before any stock or batch mutation can commit.
            if (request.Lines.Any(line => line.TaxRate < 0m || line.TaxRate > 100m))
                throw new BusinessRuleException("Purchase GST must be between 0% and 100%.");
            if (string.Equals(grn.GstType, "Exempt", StringComparison.OrdinalIgnoreCase) && request.Lines.Any(line => line.TaxRate > 0m))
                throw new BusinessRuleException("An exempt supplier invoice cannot contain taxable GRN lines. Change the invoice GST type or set line GST to 0%.");
        }

        if (grn.Id == 0)
            await _repository.AddGrnAsync(grn, cancellationToken);
        else
            _repository.UpdateGrn(grn);

        // The first save persists the header and the rebuilt lines before any stock step runs.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        if (complete)
        {
            // Locks the stock rows of every received product/variant at this outlet before any
            // balance or movement is written.
            await _stockMovementRepository.LockItemsAsync(grn.OutletId, grn.Lines.Select(x => (x.ProductId, x.ProductVariantId)), cancellationToken);
            for (var index = 0; index < grn.Lines.Count; index++)
            {
                // Pairs stored and requested lines by position, which holds because the loop above
                // added the lines in request order.
                var line = grn.Lines.ElementAt(index); var lineRequest = request.Lines[index];
                var product = await _repository.GetProductAsync(line.ProductId, cancellationToken) ?? throw new BusinessRuleException("Received product was not found.");
                // Recorded per line SyncId, using the product's tracking mode read at completion
                // time.
                snapshot.TrackingModes.Add(line.SyncId, product.TrackingMode);
                // Serial- and batch-tracked products need both the tenant feature (SERIAL_IMEI or
                // BATCH_EXPIRY) and a receive permission. Either one missing throws
                // UnauthorizedAccessException rather than BusinessRuleException.
                if (product.TrackingMode is "Serial" or "Batch")
                {
                    var code = product.TrackingMode == "Serial" ? "SERIAL_IMEI" : "BATCH_EXPIRY";
                    if (!await _tenantFeatureRepository.IsEnabledAsync(grn.ClientTenantId, code, cancellationToken))
                        throw new UnauthorizedAccessException("The " + product.TrackingMode.ToLowerInvariant() + " inventory module is not enabled for this business.");
                    var permission = product.TrackingMode == "Serial" ? "retail.serial.receive" : "retail.batch.receive";
                    RequirePermission(permission, "Your role cannot receive " + product.TrackingMode.ToLowerInvariant() + "-tracked stock.");
                    // Receives received-plus-free units at the tax-inclusive cost. The serial
                    // numbers come straight from the request line, not from the trimmed and
                    // de-duplicated list in SerialNumbersJson.
                    await _retailInventoryRepository.ReceiveAsync(grn.ClientTenantId, grn.OutletId, line.ProductId, line.ProductVariantId, product.TrackingMode, line.QuantityReceived + line.FreeQuantity,
                        line.BatchNumber, line.ExpiryDate, line.CostPriceIncludingTax, lineRequest.SerialNumbers, cancellationToken);
                }
            }
            // Collects each price change into snapshot.Prices while updating item prices and
            // adding stock-in movements.
            await ApplyStockInAsync(grn, snapshot.Prices, cancellationToken);
            snapshot.PurchaseOrder = await UpdatePurchaseOrderStatusAsync(grn, cancellationToken);
            // The second save persists the stock movements, price changes and purchase-order
            // status together.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        // The snapshot is recorded for drafts and submissions too; only those carry no tracking
        // modes, prices or purchase order.
        snapshot.Receipt = OutletSnapshotScalars.Copy(grn); snapshot.Lines = grn.Lines.Select(OutletSnapshotScalars.Copy).ToList();
        await _recorder.RecordAsync("GoodsReceiptNote", "Snapshot", grn.SyncId.ToString(), snapshot, cancellationToken);
        return ToDetailDto(grn);
    }


    // A receipt may record supplier billing for stock that arrived through a
    // matching purchase order. Close the order in the same atomic mutation the
    // cloud journal records, but never for a draft or cancelled receipt.
    private async Task<OutletPurchaseOrderSnapshotDto?> UpdatePurchaseOrderStatusAsync(GoodsReceiptNote grn, CancellationToken cancellationToken)
    {
        // Without the purchase-order flag or with a blank number, the method returns null and
        // changes nothing.
        if (!grn.HasPurchaseOrder || string.IsNullOrWhiteSpace(grn.PurchaseOrderNumber)) return null;
        var purchaseOrder = await _purchaseOrderRepository.GetByNumberAsync(grn.PurchaseOrderNumber.Trim(), cancellationToken);
        // An unknown order number is not an error; the receipt completes without touching any
        // order.
        if (purchaseOrder is null) return null;
        if (purchaseOrder.ClientTenantId != grn.ClientTenantId || purchaseOrder.OutletId != grn.OutletId || purchaseOrder.SupplierId != grn.SupplierId || purchaseOrder.Status == "Cancelled")
            throw new BusinessRuleException("The purchase order must be active and match the receipt supplier and outlet.");

        // SaveAsync forbids duplicate product/variant lines, so each group holds exactly one
        // line's received-plus-free total.
        var receivedByLine = grn.Lines.GroupBy(line => new { line.ProductId, line.ProductVariantId })
            .ToDictionary(group => group.Key, group => group.Sum(line => line.QuantityReceived + line.FreeQuantity));
        var anyReceived = receivedByLine.Values.Any(quantity => quantity > 0);
        // An order is fully received when it has lines and every order line's SuggestedQuantity is
        // met by this receipt alone; earlier receipts are not added in. For example, order lines A
        // 10 and B 5 against a receipt of A 10+0 and B 3+1 give 4 < 5, so the order becomes
        // "Partially Received". Receipt items not on the order are ignored.
        var fullyReceived = purchaseOrder.Lines.Count > 0 && purchaseOrder.Lines.All(line => receivedByLine.TryGetValue(new { line.ProductId, line.ProductVariantId }, out var quantity) && quantity >= line.SuggestedQuantity);
        var before = OutletSnapshotScalars.Copy(purchaseOrder);
        // When nothing qualifies, the existing status is kept.
        purchaseOrder.Status = fullyReceived ? "Received" : anyReceived ? "Partially Received" : purchaseOrder.Status;
        purchaseOrder.UpdatedAt = DateTime.UtcNow;
        _purchaseOrderRepository.Update(purchaseOrder);
        // Only the supplier's SyncId is needed, for the snapshot; the navigation property is used
        // when loaded, otherwise the supplier is fetched.
        var supplier = purchaseOrder.Supplier ?? await _repository.GetSupplierAsync(purchaseOrder.SupplierId, cancellationToken) ?? throw new BusinessRuleException("Purchase order supplier is missing.");
        return OutletPurchaseOrderSnapshotDto.Capture(purchaseOrder, before, supplier.SyncId);
    }

    /// <summary>
    /// A null variant Id gives a product-level line; a variant Id must belong to the product's
    /// Variants or the method throws.
    /// </summary>
    private async Task<GoodsReceiptNoteLine> BuildLineAsync(GrnLineUpsertDto request, CancellationToken cancellationToken)
    {
        var product = await _repository.GetProductAsync(request.ProductId, cancellationToken) ?? throw new BusinessRuleException("Selected product was not found.");
        var variant = request.ProductVariantId is null ? null : product.Variants.FirstOrDefault(x => x.Id == request.ProductVariantId.Value)
            ?? throw new BusinessRuleException("Selected variant does not belong to the product.");

        // The free quantity is not charged. For example, 50.00 × 10 − 20.00 discount = 480.00
        // taxable; at 18% the tax is 86.40 and the line total 566.40. The floor at zero stops a
        // large discount from producing negative tax.
        var taxable = Math.Max(0m, request.CostPriceExcludingTax * request.QuantityReceived - request.DiscountAmount);
        var tax = Math.Round(taxable * request.TaxRate / 100m, 2);
        var lineTotal = taxable + tax;

        return new GoodsReceiptNoteLine
        {
            ProductId = product.Id,
            ProductVariantId = variant?.Id,
            ProductNameSnapshot = product.Name,
            VariantNameSnapshot = variant?.Name ?? string.Empty,
            BarcodeSnapshot = variant?.Barcode ?? product.Barcode,
            HsnCode = string.IsNullOrWhiteSpace(request.HsnCode) ? product.HsnCode : request.HsnCode.Trim(),
            TrackingMode = product.TrackingMode,
            Mrp = request.Mrp,
            CostPriceExcludingTax = request.CostPriceExcludingTax,
            CostPriceIncludingTax = request.CostPriceIncludingTax,
            SellingPrice = request.SellingPrice,
            TaxRate = request.TaxRate,
            TaxableAmount = taxable,
            TaxAmount = tax,
            DiscountAmount = request.DiscountAmount,
            QuantityReceived = request.QuantityReceived,
            FreeQuantity = request.FreeQuantity,
            BatchNumber = request.BatchNumber.Trim(),
            ExpiryDate = request.ExpiryDate?.Date,
            SerialNumbersJson = JsonSerializer.Serialize(request.SerialNumbers.Select(value => value.Trim())
                .Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)),
            LineTotal = lineTotal
        };
    }

    /// <summary>
    /// Posts one stock-in movement for every line with positive received-plus-free quantity.
    /// Purchase and selling prices are updated, and logged into prices, only for variants or
    /// products with TrackStock set.
    /// </summary>
    private async Task ApplyStockInAsync(GoodsReceiptNote grn, List<OutletReceiptPriceChange> prices, CancellationToken cancellationToken)
    {
        foreach (var line in grn.Lines)
        {
            var quantity = line.QuantityReceived + line.FreeQuantity;
            if (quantity <= 0) continue;

            if (line.ProductVariantId is not null)
            {
                var variant = await _repository.GetVariantAsync(line.ProductVariantId.Value, cancellationToken);
                if (variant?.TrackStock == true)
                {
                    // Each change records the old purchase and selling prices next to the new
                    // ones. A line selling price of zero or less keeps the current selling price.
                    prices.Add(new OutletReceiptPriceChange(line.ProductId, line.ProductVariantId, variant.PurchasePrice, variant.SellingPrice, line.CostPriceIncludingTax, line.SellingPrice > 0 ? line.SellingPrice : variant.SellingPrice));
                    // The purchase price becomes this receipt's tax-inclusive unit cost, replacing
                    // the previous value.
                    variant.PurchasePrice = line.CostPriceIncludingTax;
                    variant.SellingPrice = line.SellingPrice > 0 ? line.SellingPrice : variant.SellingPrice;
                }
            }
            else
            {
                var product = await _repository.GetProductAsync(line.ProductId, cancellationToken);
                if (product?.TrackStock == true)
                {
                    prices.Add(new OutletReceiptPriceChange(line.ProductId, null, product.PurchasePrice, product.SellingPrice, line.CostPriceIncludingTax, line.SellingPrice > 0 ? line.SellingPrice : product.SellingPrice));
                    product.PurchasePrice = line.CostPriceIncludingTax;
                    product.SellingPrice = line.SellingPrice > 0 ? line.SellingPrice : product.SellingPrice;
                }
            }

            // The movement references the GRN Id, and its reason carries the GRN number.
            await _repository.AddStockMovementAsync(new StockMovement
            {
                ClientTenantId = grn.ClientTenantId,
                OutletId = grn.OutletId,
                ProductId = line.ProductId,
                ProductVariantId = line.ProductVariantId,
                MovementType = StockMovementType.In,
                Quantity = quantity,
                ReferenceType = ReferenceType.GoodsReceiptNote,
                ReferenceId = grn.Id,
                Reason = "GRN " + grn.GrnNumber,
                CreatedAt = DateTime.UtcNow
            }, cancellationToken);
        }
    }

    /// <summary>
    /// The outlet balance is checked for every line before looking at TrackStock, so items that do
    /// not track stock also need enough balance. Only stock-tracked items get an out movement.
    /// </summary>
    private async Task ApplyReturnStockOutAsync(PurchaseReturnLine line, int purchaseReturnId, int outletId, int? clientTenantId, CancellationToken cancellationToken)
    {
        var outletBalance = await _stockMovementRepository.GetBalanceAsync(outletId, line.ProductId, line.ProductVariantId, cancellationToken);
        if (outletBalance < line.QuantityReturned)
            throw new BusinessRuleException("The selected outlet does not have enough available stock for this purchase return.");

        var tracksStock = line.ProductVariantId is null
            ? (await _repository.GetProductAsync(line.ProductId, cancellationToken))?.TrackStock == true
            : (await _repository.GetVariantAsync(line.ProductVariantId.Value, cancellationToken))?.TrackStock == true;
        if (!tracksStock)
            return;

        // The reason text uses the return's numeric Id, not its ReturnNumber.
        await _repository.AddStockMovementAsync(new StockMovement
        {
            ClientTenantId = clientTenantId,
            OutletId = outletId,
            ProductId = line.ProductId,
            ProductVariantId = line.ProductVariantId,
            MovementType = StockMovementType.Out,
            Quantity = line.QuantityReturned,
            ReferenceType = ReferenceType.PurchaseReturn,
            ReferenceId = purchaseReturnId,
            Reason = "Purchase return " + purchaseReturnId,
            CreatedAt = DateTime.UtcNow
        }, cancellationToken);
    }

    /// <summary>
    /// SubTotal excludes free units and is before discount, while line tax was computed after
    /// discount. For example, SubTotal 500.00 + tax 86.40 − discount 20.00 + other 0 = 566.40,
    /// giving GrandTotal 566 and RoundOff −0.40; a raw 566.50 rounds away from zero to 567 with
    /// RoundOff +0.50.
    /// </summary>
    private static void Recalculate(GoodsReceiptNote grn)
    {
        grn.SubTotal = grn.Lines.Sum(x => x.CostPriceExcludingTax * x.QuantityReceived);
        grn.TaxTotal = grn.Lines.Sum(x => x.TaxAmount);
        grn.DiscountTotal = grn.Lines.Sum(x => x.DiscountAmount);
        var raw = grn.SubTotal + grn.TaxTotal - grn.DiscountTotal + grn.OtherCharges;
        grn.GrandTotal = Math.Round(raw, 0, MidpointRounding.AwayFromZero);
        grn.RoundOff = grn.GrandTotal - raw;
    }

    /// <summary>
    /// The sequence continues from the trailing number of the repository's last GRN number, and the
    /// outlet Id is embedded in the new one. For example, "GRN-3-000041" for outlet 7 gives
    /// "GRN-7-000042". A missing or unparsable last number starts at 1, and the format pads to six
    /// digits.
    /// </summary>
    private async Task<string> NextGrnNumberAsync(int outletId, CancellationToken cancellationToken)
    {
        var last = await _repository.GetLastGrnNumberAsync(cancellationToken);
        var parts = last?.Split('-');
        var next = parts?.Length > 0 && int.TryParse(parts[^1], out var value) ? value + 1 : 1;
        return $"GRN-{outletId}-{next:000000}";
    }

    /// <summary>
    /// Numbered the same way with a "PR-" prefix. This is called from
    /// CreatePurchaseReturnCoreAsync, which does not take the procurement lock.
    /// </summary>
    private async Task<string> NextPurchaseReturnNumberAsync(int outletId, CancellationToken cancellationToken)
    {
        var last = await _repository.GetLastPurchaseReturnNumberAsync(cancellationToken);
        var parts = last?.Split('-');
        var next = parts?.Length > 0 && int.TryParse(parts[^1], out var value) ? value + 1 : 1;
        return $"PR-{outletId}-{next:000000}";
    }

    private static SupplierDto ToSupplierDto(Supplier supplier) => new()
    {
        Id = supplier.Id,
        Name = supplier.Name,
        Phone = supplier.Phone,
        Gstin = supplier.Gstin,
        Address = supplier.Address,
        CreditDays = supplier.CreditDays,
        CreditLimit = supplier.CreditLimit,
        IsActive = supplier.IsActive
    };

    /// <summary>
    /// ItemCount counts units including free ones. The outlet and supplier names are empty when
    /// those navigation properties are not loaded.
    /// </summary>
    private static GrnListDto ToListDto(GoodsReceiptNote grn) => new()
    {
        Id = grn.Id,
        GrnNumber = grn.GrnNumber,
        SupplierInvoiceNumber = grn.SupplierInvoiceNumber,
        GrnDate = grn.GrnDate,
        SupplierInvoiceDate = grn.SupplierInvoiceDate,
        DueDate = grn.DueDate,
        OutletId = grn.OutletId,
        OutletName = grn.Outlet?.Name ?? string.Empty,
        SupplierId = grn.SupplierId,
        SupplierName = grn.Supplier?.Name ?? string.Empty,
        SupplierGstin = grn.Supplier?.Gstin ?? string.Empty,
        ItemCount = grn.Lines.Sum(x => x.QuantityReceived + x.FreeQuantity),
        GrandTotal = grn.GrandTotal,
        Status = grn.Status
    };

    /// <summary>
    /// UpdatedAt is handed out so the client can send it back as ExpectedUpdatedAt or as the
    /// approval timestamp. Returned and returnable quantities come from the loaded purchase
    /// returns. For example, 10 received + 2 free with 5 returned shows ReturnedQuantity 5 and
    /// ReturnableQuantity 7.
    /// </summary>
    private static GrnDetailDto ToDetailDto(GoodsReceiptNote grn) => new()
    {
        UpdatedAt = grn.UpdatedAt,
        Id = grn.Id,
        GrnNumber = grn.GrnNumber,
        SupplierInvoiceNumber = grn.SupplierInvoiceNumber,
        GrnDate = grn.GrnDate,
        SupplierInvoiceDate = grn.SupplierInvoiceDate,
        DueDate = grn.DueDate,
        OutletId = grn.OutletId,
        OutletName = grn.Outlet?.Name ?? string.Empty,
        SupplierId = grn.SupplierId,
        SupplierName = grn.Supplier?.Name ?? string.Empty,
        SupplierGstin = grn.Supplier?.Gstin ?? string.Empty,
        ItemCount = grn.Lines.Sum(x => x.QuantityReceived + x.FreeQuantity),
        GrandTotal = grn.GrandTotal,
        Status = grn.Status,
        HasPurchaseOrder = grn.HasPurchaseOrder,
        PurchaseOrderNumber = grn.PurchaseOrderNumber,
        GstType = grn.GstType,
        SupplierStateCode = grn.SupplierStateCode,
        RecipientStateCode = grn.RecipientStateCode,
        ItcEligibility = grn.ItcEligibility,
        SubTotal = grn.SubTotal,
        TaxTotal = grn.TaxTotal,
        CgstAmount = grn.CgstAmount,
        SgstAmount = grn.SgstAmount,
        UtgstAmount = grn.UtgstAmount,
        IgstAmount = grn.IgstAmount,
        CessAmount = grn.CessAmount,
        DiscountTotal = grn.DiscountTotal,
        OtherCharges = grn.OtherCharges,
        RoundOff = grn.RoundOff,
        AmountPaid = grn.AmountPaid,
        PaymentAccountId = grn.PaymentAccountId,
        PaymentReference = grn.PaymentReference,
        Notes = grn.Notes,
        Lines = grn.Lines.Select(line => new GrnLineDto
        {
            Id = line.Id,
            ProductId = line.ProductId,
            ProductVariantId = line.ProductVariantId,
            ProductName = line.ProductNameSnapshot,
            VariantName = line.VariantNameSnapshot,
            Barcode = line.BarcodeSnapshot,
            HsnCode = line.HsnCode,
            Mrp = line.Mrp,
            CostPriceExcludingTax = line.CostPriceExcludingTax,
            CostPriceIncludingTax = line.CostPriceIncludingTax,
            SellingPrice = line.SellingPrice,
            TaxRate = line.TaxRate,
            TaxAmount = line.TaxAmount,
            TaxableAmount = line.TaxableAmount,
            CgstAmount = line.CgstAmount,
            SgstAmount = line.SgstAmount,
            UtgstAmount = line.UtgstAmount,
            IgstAmount = line.IgstAmount,
            CessAmount = line.CessAmount,
            DiscountAmount = line.DiscountAmount,
            QuantityReceived = line.QuantityReceived,
            FreeQuantity = line.FreeQuantity,
            BatchNumber = line.BatchNumber,
            ExpiryDate = line.ExpiryDate,
            SerialNumbers = DeserializeSerialNumbers(line.SerialNumbersJson),
            LineTotal = line.LineTotal,
            ReturnedQuantity = grn.PurchaseReturns.SelectMany(x => x.Lines)
                .Where(returnLine => returnLine.GoodsReceiptNoteLineId == line.Id)
                .Sum(returnLine => returnLine.QuantityReturned),
            ReturnableQuantity = line.QuantityReceived + line.FreeQuantity - grn.PurchaseReturns.SelectMany(x => x.Lines)
                .Where(returnLine => returnLine.GoodsReceiptNoteLineId == line.Id)
                .Sum(returnLine => returnLine.QuantityReturned)
        }).ToList()
    };

    /// <summary>
    /// Decides whether a request carries the same receipt as a stored one. The request is
    /// deep-copied through a JSON round trip so normalising it never changes the caller's DTO. The
    /// stored side comes from ToUpsertDto, so both are in the same shape before the canonical JSON
    /// comparison.
    /// </summary>
    private static bool SameCreation(GrnUpsertDto request, GoodsReceiptNote saved)
    {
        var left = JsonSerializer.Deserialize<GrnUpsertDto>(JsonSerializer.Serialize(request))!;
        var right = ToUpsertDto(saved);
        // Id, CreationId and ExpectedUpdatedAt are cleared because they legitimately differ
        // between a retry and the stored receipt; ToUpsertDto already leaves the last two null.
        left.Id = right.Id = 0;
        left.CreationId = null;
        left.ExpectedUpdatedAt = null;
        // Availability may return the wall-clock time with a different UTC
        // offset than the client. Compare local dates, never an offset timestamp.
        left.GrnDate = DateTime.SpecifyKind(left.GrnDate.Date, DateTimeKind.Unspecified);
        right.GrnDate = DateTime.SpecifyKind(right.GrnDate.Date, DateTimeKind.Unspecified);
        left.SupplierInvoiceDate = left.SupplierInvoiceDate is null ? null : DateTime.SpecifyKind(left.SupplierInvoiceDate.Value.Date, DateTimeKind.Unspecified);
        right.SupplierInvoiceDate = right.SupplierInvoiceDate is null ? null : DateTime.SpecifyKind(right.SupplierInvoiceDate.Value.Date, DateTimeKind.Unspecified);
        // These trims mirror what SaveAsync stores, so a retry with extra whitespace still
        // matches.
        left.SupplierInvoiceNumber = left.SupplierInvoiceNumber.Trim();
        left.PurchaseOrderNumber = left.PurchaseOrderNumber.Trim();
        left.GstType = left.GstType.Trim();
        left.PaymentReference = left.PaymentReference.Trim();
        left.Notes = left.Notes.Trim();
        foreach (var line in left.Lines)
        {
            var old = right.Lines.FirstOrDefault(x => x.ProductId == line.ProductId && x.ProductVariantId == line.ProductVariantId);
            // A blank HSN code takes the stored line's value, matching how BuildLineAsync fills a
            // blank code from the product.
            line.HsnCode = string.IsNullOrWhiteSpace(line.HsnCode) ? old?.HsnCode ?? "" : line.HsnCode.Trim();
            line.BatchNumber = line.BatchNumber.Trim();
        }
        // Both sides are sorted by product and variant so the line order in the request does not
        // matter.
        left.Lines = left.Lines.OrderBy(x => x.ProductId).ThenBy(x => x.ProductVariantId).ToList();
        right.Lines = right.Lines.OrderBy(x => x.ProductId).ThenBy(x => x.ProductVariantId).ToList();
        // Compare a canonical form of the mutable payload so a transport retry
        // of the *same* draft returns that draft, while any different changed
        // payload is treated as a concurrent stale request and rejected.
        return BillingRequestFingerprint.CanonicalJson(left) == BillingRequestFingerprint.CanonicalJson(right);
    }

    /// <summary>
    /// Rebuilds a request from a stored receipt, leaving CreationId and ExpectedUpdatedAt at their
    /// defaults. Unlike DeserializeSerialNumbers, malformed serial-number JSON throws here.
    /// </summary>
    private static GrnUpsertDto ToUpsertDto(GoodsReceiptNote grn) => new()
    {
        Id = grn.Id,
        OutletId = grn.OutletId,
        SupplierId = grn.SupplierId,
        SupplierInvoiceNumber = grn.SupplierInvoiceNumber,
        GrnDate = grn.GrnDate,
        SupplierInvoiceDate = grn.SupplierInvoiceDate,
        HasPurchaseOrder = grn.HasPurchaseOrder,
        PurchaseOrderNumber = grn.PurchaseOrderNumber,
        GstType = grn.GstType,
        OtherCharges = grn.OtherCharges,
        AmountPaid = grn.AmountPaid,
        PaymentAccountId = grn.PaymentAccountId,
        PaymentReference = grn.PaymentReference,
        Notes = grn.Notes,
        Lines = grn.Lines.Select(line => new GrnLineUpsertDto
        {
            ProductId = line.ProductId,
            ProductVariantId = line.ProductVariantId,
            HsnCode = line.HsnCode,
            Mrp = line.Mrp,
            CostPriceExcludingTax = line.CostPriceExcludingTax,
            CostPriceIncludingTax = line.CostPriceIncludingTax,
            SellingPrice = line.SellingPrice,
            TaxRate = line.TaxRate,
            DiscountAmount = line.DiscountAmount,
            QuantityReceived = line.QuantityReceived,
            FreeQuantity = line.FreeQuantity,
            BatchNumber = line.BatchNumber,
            ExpiryDate = line.ExpiryDate,
            SerialNumbers = string.IsNullOrWhiteSpace(line.SerialNumbersJson)
                ? [] : JsonSerializer.Deserialize<List<string>>(line.SerialNumbersJson) ?? []
        }).ToList()
    };

    /// <summary>
    /// A null value is read as an empty array, and malformed JSON yields an empty list instead of
    /// throwing.
    /// </summary>
    private static List<string> DeserializeSerialNumbers(string json)
    {
        try { return JsonSerializer.Deserialize<List<string>>(json ?? "[]") ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Recomputes the GST components from the line's total tax; cess is always reset to zero here.
    /// A type mentioning IGST puts all tax into IGST. Otherwise CGST gets half, rounded to even,
    /// and the remainder goes to UTGST or SGST. For example, tax 86.41 gives CGST 43.20 and SGST
    /// 43.21.
    /// </summary>
    private static void ApplyPurchaseGstComponents(GoodsReceiptNoteLine line, string gstType)
    {
        line.CgstAmount = line.SgstAmount = line.UtgstAmount = line.IgstAmount = line.CessAmount = 0m;
        if (line.TaxAmount <= 0m) return;
        if (gstType.Contains("IGST", StringComparison.OrdinalIgnoreCase))
        {
            line.IgstAmount = line.TaxAmount;
            return;
        }

        line.CgstAmount = Math.Round(line.TaxAmount / 2m, 2);
        if (gstType.Contains("UTGST", StringComparison.OrdinalIgnoreCase) || gstType.Contains("UGST", StringComparison.OrdinalIgnoreCase))
            line.UtgstAmount = line.TaxAmount - line.CgstAmount;
        else
            line.SgstAmount = line.TaxAmount - line.CgstAmount;
    }



    /// <summary>
    /// Allows a super admin, an "OWNER" role code in any case, or the specific permission. A
    /// MANAGER role is not allowed automatically here, unlike in the approval checks.
    /// </summary>
    private void RequirePermission(string code, string message)
    {
        if (!_currentUser.IsSuperAdmin && !string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) && !_currentUser.HasPermission(code))
            throw new UnauthorizedAccessException(message);
    }

    /// <summary>
    /// Used right after a return is created, when the names come from the loaded GRN.
    /// </summary>
    private static PurchaseReturnDto ToPurchaseReturnDto(PurchaseReturn purchaseReturn, GoodsReceiptNote grn) => new()
    {
        Id = purchaseReturn.Id,
        ReturnNumber = purchaseReturn.ReturnNumber,
        GoodsReceiptNoteId = grn.Id,
        GrnNumber = grn.GrnNumber,
        ReturnDate = purchaseReturn.ReturnDate,
        SupplierName = grn.Supplier?.Name ?? string.Empty,
        OutletName = grn.Outlet?.Name ?? string.Empty,
        Reason = purchaseReturn.Reason,
        Notes = purchaseReturn.Notes,
        ItemCount = purchaseReturn.ItemCount,
        TotalAmount = purchaseReturn.TotalAmount,
        Lines = purchaseReturn.Lines.Select(line => new PurchaseReturnLineDto
        {
            GoodsReceiptNoteLineId = line.GoodsReceiptNoteLineId,
            ProductName = line.ProductNameSnapshot,
            VariantName = line.VariantNameSnapshot,
            QuantityReturned = line.QuantityReturned,
            UnitCost = line.UnitCost,
            LineTotal = line.LineTotal
        }).ToList()
    };

    /// <summary>
    /// Reads names through the return's own navigation properties, giving empty strings when they
    /// are not loaded.
    /// </summary>
    private static PurchaseReturnDto ToPurchaseReturnDto(PurchaseReturn purchaseReturn) => new()
    {
        Id = purchaseReturn.Id,
        ReturnNumber = purchaseReturn.ReturnNumber,
        GoodsReceiptNoteId = purchaseReturn.GoodsReceiptNoteId,
        GrnNumber = purchaseReturn.GoodsReceiptNote?.GrnNumber ?? string.Empty,
        ReturnDate = purchaseReturn.ReturnDate,
        SupplierName = purchaseReturn.Supplier?.Name ?? string.Empty,
        OutletName = purchaseReturn.Outlet?.Name ?? string.Empty,
        Reason = purchaseReturn.Reason,
        Notes = purchaseReturn.Notes,
        ItemCount = purchaseReturn.ItemCount,
        TotalAmount = purchaseReturn.TotalAmount,
        Lines = purchaseReturn.Lines.Select(line => new PurchaseReturnLineDto
        {
            GoodsReceiptNoteLineId = line.GoodsReceiptNoteLineId,
            ProductName = line.ProductNameSnapshot,
            VariantName = line.VariantNameSnapshot,
            QuantityReturned = line.QuantityReturned,
            UnitCost = line.UnitCost,
            LineTotal = line.LineTotal
        }).ToList()
    };
}
