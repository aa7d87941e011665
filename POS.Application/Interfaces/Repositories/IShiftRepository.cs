/*
 * Declares the storage contract for till shift sessions. It finds an outlet's open or last closed
 * shift, lists history and period ranges, and fetches the invoices and parked bills tied to a
 * shift. It also adds or updates sessions and appends cash audit entries. Single-record lookups
 * return nullable results, so callers must handle a missing outlet, shift, open target or role
 * code.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IShiftRepository
{
    Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both the user id and the staff user id are nullable, so a caller can narrow the open-shift
    /// lookup by either, both or neither.
    /// </summary>
    Task<ShiftSession?> GetOpenShiftAsync(int outletId, int? userId, int? staffUserId, CancellationToken cancellationToken = default);
    Task<ShiftSession?> GetLastClosedShiftAsync(int outletId, CancellationToken cancellationToken = default);
    Task<ShiftSession?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looking a shift up by its source operation Guid lets a caller see whether that operation
    /// already produced a session.
    /// </summary>
    Task<ShiftSession?> GetBySourceOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default);
    Task<ShiftStaffOpenTarget?> GetStaffOpenTargetAsync(int outletId, int staffUserId, CancellationToken cancellationToken = default);
    Task<string?> GetStaffRoleCodeAsync(int staffUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// take defaults to 50 when the caller omits it.
    /// </summary>
    Task<List<ShiftSession>> GetHistoryAsync(int outletId, int take = 50, CancellationToken cancellationToken = default);
    Task<List<ShiftSession>> GetForPeriodAsync(int? outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default);
    Task<List<Invoice>> GetInvoicesAsync(int shiftSessionId, int outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default);
    Task<int> GetOpenParkedBillCountAsync(int outletId, int? heldByUserId, int? heldByStaffUserId, CancellationToken cancellationToken = default);
    Task AddAsync(ShiftSession shift, CancellationToken cancellationToken = default);
    Task AddCashAuditAsync(ShiftCashAuditLog auditLog, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the Add methods, Update is synchronous and takes no cancellation token.
    /// </summary>
    void Update(ShiftSession shift);
}
