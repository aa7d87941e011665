/*
 * Manages bills that a point-of-sale terminal puts on hold and later resumes or discards, storing
 * each one as a ParkedBill tied to an outlet. Each public write method passes its private Core
 * counterpart to OutletOperationTransaction.RunAsync along with the shared unit of work. Create
 * and update both go through ValidateRequestAsync and then ApplyRequestAsync, which copies the
 * header fields and rebuilds the item list, before the bill is saved and read back. Recall and
 * delete move an open bill to a final status through repository claim calls that report whether
 * this terminal got there first. After every write, a snapshot of the bill goes to the offline
 * operation recorder, and ToDto shapes the result returned to callers.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class ParkedBillService : IParkedBillService
{
    private readonly IParkedBillRepository _parkedBillRepository;
    private readonly IProductRepository _productRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly IShiftService _shiftService;
    private readonly ITableOrderRepository _tableOrderRepository;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IOfflineOperationRecorder _offlineOperationRecorder;
    /// <summary>
    /// Lifetime of a hold. Creation sets ExpiresAt to the park time plus this many hours, and every
    /// update restarts the count from the update time; for example, a bill updated at 10:00 UTC
    /// expires at 10:00 UTC the next day.
    /// </summary>
    private const int ParkedBillExpiryHours = 24;

    public ParkedBillService(
        IParkedBillRepository parkedBillRepository,
        IProductRepository productRepository,
        ICustomerRepository customerRepository,
        IShiftService shiftService,
        ITableOrderRepository tableOrderRepository,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork,
        IOfflineOperationRecorder offlineOperationRecorder)
    {
        _parkedBillRepository = parkedBillRepository;
        _productRepository = productRepository;
        _customerRepository = customerRepository;
        _shiftService = shiftService;
        _tableOrderRepository = tableOrderRepository;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
        _offlineOperationRecorder = offlineOperationRecorder;
    }

    public async Task<List<ParkedBillDto>> GetAllAsync(int outletId, CancellationToken cancellationToken = default)
    {
        // The outlet check runs before the read, so a missing, inactive or foreign outlet throws
        // instead of returning an empty list.
        await ValidateOutletAsync(outletId, cancellationToken);

        var parkedBills = await _parkedBillRepository.GetAllAsync(outletId, cancellationToken);
        return parkedBills.Select(ToDto).ToList();
    }

    public Task<ParkedBillDto> CreateAsync(UpsertParkedBillDto request, CancellationToken cancellationToken = default)
    {
        // The Core method runs inside OutletOperationTransaction.RunAsync with the unit of work,
        // the same wrapping used by UpdateAsync, RecallAsync and DeleteAsync.
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => CreateAsyncCore(request, cancellationToken),
            cancellationToken);
    }

    private async Task<ParkedBillDto> CreateAsyncCore(UpsertParkedBillDto request, CancellationToken cancellationToken = default)
    {
        var outlet = await ValidateRequestAsync(request, cancellationToken);
        var tenantId = ResolveTenantId(outlet);
        // A blank or whitespace token takes the next KOT number from the table order repository
        // for this outlet and tenant. A supplied token is only trimmed, and nothing here compares
        // it with other open bills.
        var token = string.IsNullOrWhiteSpace(request.Token)
            ? await _tableOrderRepository.GetNextKotNumberAsync(outlet.Id, tenantId, cancellationToken)
            : request.Token.Trim();

        // A single timestamp feeds ParkedAt, UpdatedAt and ExpiresAt so they agree exactly, and
        // ApplyRequestAsync later uses ParkedAt as the StartedAt fallback.
        var now = DateTime.UtcNow;
        var parkedBill = new ParkedBill
        {
            Id = Guid.NewGuid(),
            ClientTenantId = tenantId,
            OutletId = outlet.Id,
            Status = "Open",
            Token = token,
            HeldByUserId = _currentUser.UserId,
            HeldByStaffUserId = _currentUser.StaffUserId,
            HeldByName = ResolveCurrentUserName(),
            ExpiresAt = now.AddHours(ParkedBillExpiryHours),
            ParkedAt = now,
            UpdatedAt = now
        };

        // The request is applied before AddAsync, so the entity is added with its items already
        // attached.
        await ApplyRequestAsync(parkedBill, request, cancellationToken);
        await _parkedBillRepository.AddAsync(parkedBill, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The bill is read back after saving so the snapshot and DTO are built from the
        // repository's copy, with whatever related customer and product data that read loads. A
        // missing row throws.
        var saved = await _parkedBillRepository.GetByIdAsync(parkedBill.Id, cancellationToken)
            ?? throw new BusinessRuleException("Parked bill was not saved correctly.");
        await RecordAsync(saved, cancellationToken);

        return ToDto(saved);
    }

    public Task<ParkedBillDto> UpdateAsync(Guid id, UpsertParkedBillDto request, CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => UpdateAsyncCore(id, request, cancellationToken),
            cancellationToken);
    }

    private async Task<ParkedBillDto> UpdateAsyncCore(Guid id, UpsertParkedBillDto request, CancellationToken cancellationToken = default)
    {
        var parkedBill = await _parkedBillRepository.GetByIdAsync(id, cancellationToken)
            ?? throw new BusinessRuleException("Parked bill not found.");

        // Only open bills can be edited. A recalled or removed bill throws a message with its
        // token and lower-cased status, such as "Bill 42 is already recalled."
        if (parkedBill.Status != "Open")
        {
            throw new BusinessRuleException($"Bill {parkedBill.Token} is already {parkedBill.Status.ToLowerInvariant()}.");
        }

        // The request is validated exactly as on create, and its outlet must equal the stored one,
        // so a bill cannot move between outlets.
        var outlet = await ValidateRequestAsync(request, cancellationToken);
        if (parkedBill.OutletId != outlet.Id)
        {
            throw new BusinessRuleException("The parked bill outlet cannot be changed.");
        }

        // A blank token keeps the existing one instead of drawing a new KOT number.
        parkedBill.Token = string.IsNullOrWhiteSpace(request.Token) ? parkedBill.Token : request.Token.Trim();
        parkedBill.UpdatedAt = DateTime.UtcNow;
        // Expiry restarts from this edit, so a bill that keeps being updated does not expire 24
        // hours after it was first parked.
        parkedBill.ExpiresAt = parkedBill.UpdatedAt.AddHours(ParkedBillExpiryHours);
        // ApplyRequestAsync replaces every item, so the request must carry the full item list, not
        // just the changes.
        await ApplyRequestAsync(parkedBill, request, cancellationToken);
        _parkedBillRepository.Update(parkedBill);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var saved = await _parkedBillRepository.GetByIdAsync(parkedBill.Id, cancellationToken)
            ?? throw new BusinessRuleException("Parked bill was not updated correctly.");
        await RecordAsync(saved, cancellationToken);

        return ToDto(saved);
    }

    public Task<ParkedBillDto> RecallAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => RecallAsyncCore(id, cancellationToken),
            cancellationToken);
    }

    private async Task<ParkedBillDto> RecallAsyncCore(Guid id, CancellationToken cancellationToken = default)
    {
        var parkedBill = await _parkedBillRepository.GetByIdAsync(id, cancellationToken)
            ?? throw new BusinessRuleException("Parked bill not found.");

        if (parkedBill.Status != "Open")
        {
            throw new BusinessRuleException($"Bill {parkedBill.Token} is already {parkedBill.Status.ToLowerInvariant()}.");
        }

        // The outlet is re-checked using the stored bill's outlet id, because recall has no
        // request carrying one.
        await ValidateOutletAsync(parkedBill.OutletId, cancellationToken);
        var now = DateTime.UtcNow;
        // The status check above reads a copy that another terminal may have changed since. A
        // false result from the repository claim means another terminal recalled or removed the
        // bill first, and this throws.
        if (!await _parkedBillRepository.TryClaimForRecallAsync(
            id,
            _currentUser.UserId,
            _currentUser.StaffUserId,
            ResolveCurrentUserName(),
            now,
            cancellationToken))
        {
            throw new BusinessRuleException("This parked bill was already recalled or removed on another terminal.");
        }

        // The loaded entity is set to match the claim so the snapshot and returned DTO show the
        // recalled state. This method itself calls no SaveChangesAsync.
        parkedBill.Status = "Recalled";
        parkedBill.RecalledByUserId = _currentUser.UserId;
        parkedBill.RecalledByStaffUserId = _currentUser.StaffUserId;
        parkedBill.RecalledByName = ResolveCurrentUserName();
        parkedBill.RecalledAt = now;
        parkedBill.UpdatedAt = now;
        await RecordAsync(parkedBill, cancellationToken);
        return ToDto(parkedBill);
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return OutletOperationTransaction.RunAsync(
            _unitOfWork,
            () => DeleteAsyncCore(id, cancellationToken),
            cancellationToken);
    }

    private async Task DeleteAsyncCore(Guid id, CancellationToken cancellationToken = default)
    {
        var parkedBill = await _parkedBillRepository.GetByIdAsync(id, cancellationToken)
            ?? throw new BusinessRuleException("Parked bill not found.");

        // Deleting a bill that is no longer open returns silently instead of throwing, unlike
        // update and recall.
        if (parkedBill.Status != "Open")
        {
            return;
        }

        await ValidateOutletAsync(parkedBill.OutletId, cancellationToken);
        var removedAt = DateTime.UtcNow;
        // As with recall, a false result means another terminal changed the bill first and this
        // throws. The fields set afterwards only mirror the removal for the snapshot.
        if (!await _parkedBillRepository.TryMarkRemovedAsync(
            id,
            _currentUser.UserId,
            _currentUser.StaffUserId,
            ResolveCurrentUserName(),
            removedAt,
            cancellationToken))
        {
            throw new BusinessRuleException("This parked bill was already recalled or removed on another terminal.");
        }

        parkedBill.Status = "Removed";
        parkedBill.RemovedByUserId = _currentUser.UserId;
        parkedBill.RemovedByStaffUserId = _currentUser.StaffUserId;
        parkedBill.RemovedByName = ResolveCurrentUserName();
        parkedBill.RemovedAt = removedAt;
        parkedBill.UpdatedAt = removedAt;
        await RecordAsync(parkedBill, cancellationToken);
    }

    /// <summary>
    /// Records a full snapshot of the bill under the "ParkedBill" and "Snapshot" names, keyed by
    /// the bill's id as a string. The Guid this returns is not used by any caller here.
    /// </summary>
    private Task<Guid?> RecordAsync(ParkedBill bill, CancellationToken cancellationToken)
        => _offlineOperationRecorder.RecordAsync("ParkedBill", "Snapshot", bill.Id.ToString(), OutletParkedBillSnapshotDto.Capture(bill), cancellationToken);

    private async Task<Outlet> ValidateRequestAsync(UpsertParkedBillDto request, CancellationToken cancellationToken)
    {
        // Checks run in a fixed order and the first failure throws. Outlet id and item count need
        // no lookup, then the outlet, an open shift, the customer and the table each need a
        // service or repository call.
        if (request.OutletId <= 0)
        {
            throw new BusinessRuleException("Outlet is required to park a bill.");
        }

        // The count includes zero-quantity lines, which ApplyRequestAsync later drops, so a
        // request made only of such lines passes here and yields a bill with no items.
        if (request.Items.Count == 0)
        {
            throw new BusinessRuleException("Add at least one item before parking the bill.");
        }

        var outlet = await ValidateOutletAsync(request.OutletId, cancellationToken);
        await _shiftService.RequireUsableOpenShiftAsync(outlet.Id, cancellationToken);

        // A customer id is optional, but when one is given it must resolve through the customer
        // repository.
        if (request.CustomerId.HasValue && await _customerRepository.GetByIdAsync(request.CustomerId.Value, cancellationToken) is null)
        {
            throw new BusinessRuleException("Selected customer was not found for your client account.");
        }

        // The table code is trimmed before the lookup and must exist in this outlet. A blank code
        // skips the check.
        if (!string.IsNullOrWhiteSpace(request.TableCode)
            && await _tableOrderRepository.GetTableByCodeAsync(request.TableCode.Trim(), outlet.Id, cancellationToken) is null)
        {
            throw new BusinessRuleException("Table " + request.TableCode.Trim() + " was not found for this outlet.");
        }

        return outlet;
    }

    private async Task ApplyRequestAsync(ParkedBill parkedBill, UpsertParkedBillDto request, CancellationToken cancellationToken)
    {
        // The four assignment inputs are combined through BillAssignmentDto.From, and its result
        // is copied field by field below.
        var assignment = BillAssignmentDto.From(
            request.AssignedTo,
            request.AssignedRole,
            request.AssignedStaffUserId,
            request.AssignedStaffName);
        parkedBill.CustomerId = request.CustomerId;
        // Blank text fields fall back to defaults: customer name to "Walk-in Customer", service
        // mode to "Dine In", and table code and hold reason to empty. Non-blank values are
        // trimmed.
        parkedBill.CustomerNameSnapshot = string.IsNullOrWhiteSpace(request.CustomerName) ? "Walk-in Customer" : request.CustomerName.Trim();
        parkedBill.ServiceMode = string.IsNullOrWhiteSpace(request.ServiceMode) ? "Dine In" : request.ServiceMode.Trim();
        parkedBill.TableCode = string.IsNullOrWhiteSpace(request.TableCode) ? string.Empty : request.TableCode.Trim();
        parkedBill.AssignedTo = assignment.AssignedTo;
        parkedBill.AssignedRole = assignment.AssignedRole;
        parkedBill.AssignedStaffUserId = assignment.AssignedStaffUserId;
        parkedBill.AssignedStaffName = assignment.AssignedStaffName;
        parkedBill.HoldReason = string.IsNullOrWhiteSpace(request.HoldReason) ? string.Empty : request.HoldReason.Trim();
        parkedBill.Discount = request.Discount;
        parkedBill.Tax = request.Tax;
        parkedBill.AmountPaid = request.AmountPaid;
        parkedBill.PaymentMethod = request.PaymentMethod;
        parkedBill.IsSalesReturn = request.IsSalesReturn;
        // A default StartedAt falls back to ParkedAt, which on update is the original park time,
        // not the edit time.
        parkedBill.StartedAt = request.StartedAt == default ? parkedBill.ParkedAt : request.StartedAt;

        // Items are cleared and rebuilt from the request on every create and update.
        parkedBill.Items.Clear();

        // Lines with zero or negative quantity are skipped without error. Every remaining line
        // must name an existing product, or the whole operation throws.
        foreach (var item in request.Items.Where(item => item.Quantity > 0))
        {
            var product = await _productRepository.GetByIdAsync(item.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Product {item.ProductId} not found.");

            ProductVariant? variant = null;
            if (item.ProductVariantId.HasValue)
            {
                // The variant must be among the loaded product's own Variants, so a variant id
                // belonging to a different product is rejected.
                variant = product.Variants.FirstOrDefault(variant => variant.Id == item.ProductVariantId.Value);
                if (variant is null)
                {
                    throw new BusinessRuleException(
                        $"Variant {item.ProductVariantId.Value} not found for {product.Name}.");
                }
            }

            // UnitPrice comes from the request rather than the product, and a blank note becomes
            // "Regular".
            parkedBill.Items.Add(new ParkedBillItem
            {
                ProductId = product.Id,
                ProductVariantId = variant?.Id,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Note = string.IsNullOrWhiteSpace(item.Note) ? "Regular" : item.Note.Trim()
            });
        }
    }

    private async Task<Outlet> ValidateOutletAsync(int outletId, CancellationToken cancellationToken)
    {
        var outlet = await _parkedBillRepository.GetOutletAsync(outletId, cancellationToken)
            ?? throw new BusinessRuleException("Selected outlet was not found.");

        if (!outlet.IsActive)
        {
            throw new BusinessRuleException("Selected outlet is inactive.");
        }

        // Super admins skip the ownership test; every other user must pass CanAccessOutlet.
        if (!_currentUser.IsSuperAdmin && !CanAccessOutlet(outlet))
        {
            throw new BusinessRuleException("Selected outlet does not belong to your client account.");
        }

        return outlet;
    }

    private bool CanAccessOutlet(Outlet outlet)
    {
        if (_currentUser.IsSuperAdmin)
        {
            return true;
        }

        // A tenant-scoped user may reach any outlet of the same tenant. A user without a tenant is
        // limited to the outlet ids in their context, and an empty list denies every outlet.
        if (_currentUser.ClientTenantId.HasValue)
        {
            return outlet.ClientTenantId == _currentUser.ClientTenantId;
        }

        return _currentUser.OutletIds.Contains(outlet.Id);
    }

    private int? ResolveTenantId(Outlet outlet)
    {
        // Super admins take the outlet's tenant. Other users use their own tenant when set,
        // otherwise the outlet's; for example, a user with no tenant working on an outlet of
        // tenant 3 stores 3.
        return _currentUser.IsSuperAdmin
            ? outlet.ClientTenantId
            : _currentUser.ClientTenantId ?? outlet.ClientTenantId;
    }

    private static ParkedBillDto ToDto(ParkedBill parkedBill)
    {
        // CustomerName prefers the linked customer's current name and falls back to the snapshot
        // taken when the bill was parked. Each item's TrackStock and AvailableStock follow the
        // same variant-then-product order as AvailableStockFor, and a missing product name becomes
        // empty.
        return new ParkedBillDto
        {
            Id = parkedBill.Id,
            OutletId = parkedBill.OutletId,
            Token = parkedBill.Token,
            Status = parkedBill.Status,
            CustomerId = parkedBill.CustomerId,
            CustomerName = parkedBill.Customer?.Name ?? parkedBill.CustomerNameSnapshot,
            ServiceMode = parkedBill.ServiceMode,
            TableCode = parkedBill.TableCode,
            AssignedTo = parkedBill.AssignedTo,
            AssignedRole = parkedBill.AssignedRole,
            AssignedStaffUserId = parkedBill.AssignedStaffUserId,
            AssignedStaffName = parkedBill.AssignedStaffName,
            HoldReason = parkedBill.HoldReason,
            HeldByUserId = parkedBill.HeldByUserId,
            HeldByStaffUserId = parkedBill.HeldByStaffUserId,
            HeldByName = parkedBill.HeldByName,
            ExpiresAt = parkedBill.ExpiresAt,
            RecalledByUserId = parkedBill.RecalledByUserId,
            RecalledByStaffUserId = parkedBill.RecalledByStaffUserId,
            RecalledByName = parkedBill.RecalledByName,
            RecalledAt = parkedBill.RecalledAt,
            RemovedByUserId = parkedBill.RemovedByUserId,
            RemovedByStaffUserId = parkedBill.RemovedByStaffUserId,
            RemovedByName = parkedBill.RemovedByName,
            RemovedAt = parkedBill.RemovedAt,
            Discount = parkedBill.Discount,
            Tax = parkedBill.Tax,
            AmountPaid = parkedBill.AmountPaid,
            PaymentMethod = parkedBill.PaymentMethod,
            IsSalesReturn = parkedBill.IsSalesReturn,
            StartedAt = parkedBill.StartedAt,
            ParkedAt = parkedBill.ParkedAt,
            Items = parkedBill.Items.Select(item => new ParkedBillItemDto
            {
                ProductId = item.ProductId,
                ProductVariantId = item.ProductVariantId,
                ProductName = item.Product?.Name ?? string.Empty,
                VariantName = item.ProductVariant?.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                TrackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true,
                AvailableStock = AvailableStockFor(item),
                Note = item.Note
            }).ToList()
        };
    }

    private static int AvailableStockFor(ParkedBillItem item)
    {
        // Tracking comes from the variant when present, otherwise the product, and defaults to
        // true when neither is loaded.
        var trackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true;
        if (!trackStock)
        {
            // Untracked items report int.MaxValue, so any quantity fits.
            return int.MaxValue;
        }

        // The bill's own quantity is added to the stored stock so the units held on this bill
        // count as available to it. For example, stock 5 and quantity 2 report 7; with neither
        // product nor variant loaded, the result is just the quantity.
        return (item.ProductVariant?.StockQuantity ?? item.Product?.StockQuantity ?? 0) + item.Quantity;
    }

    private string ResolveCurrentUserName()
    {
        // The name falls back in order: display name, then "Super Admin" for super admins, then
        // "Staff User" when a positive staff id is present, and "Owner Admin" otherwise.
        if (!string.IsNullOrWhiteSpace(_currentUser.DisplayName))
        {
            return _currentUser.DisplayName;
        }

        if (_currentUser.IsSuperAdmin)
        {
            return "Super Admin";
        }

        return _currentUser.StaffUserId.HasValue && _currentUser.StaffUserId.Value > 0
            ? "Staff User"
            : "Owner Admin";
    }
}
