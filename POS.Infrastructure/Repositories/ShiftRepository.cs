using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class ShiftRepository : IShiftRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public ShiftRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Non-super-admins with a tenant see only that tenant's shifts. A super admin, or a user with
    /// no tenant id, gets the unfiltered set.
    /// </summary>
    private IQueryable<ShiftSession> ScopedShifts() => _currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.ShiftSessions.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.ShiftSessions;

    public Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default)
        => _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == outletId, cancellationToken);

    /// <summary>
    /// A staff id matches the shift's staff owner; otherwise a user id matches a shift opened by
    /// that user without a staff owner; with neither, any open shift of the outlet matches. The
    /// latest opened wins.
    /// </summary>
    public Task<ShiftSession?> GetOpenShiftAsync(int outletId, int? userId, int? staffUserId, CancellationToken cancellationToken = default)
    {
        var query = ScopedShifts().Include(x => x.Outlet).Where(x => x.OutletId == outletId && x.ClosedAt == null);
        if (staffUserId.HasValue)
            query = query.Where(x => x.OpenedByStaffUserId == staffUserId);
        else if (userId.HasValue)
            query = query.Where(x => x.OpenedByUserId == userId && x.OpenedByStaffUserId == null);
        return query.OrderByDescending(x => x.OpenedAt).FirstOrDefaultAsync(cancellationToken);
    }

    public Task<ShiftSession?> GetLastClosedShiftAsync(int outletId, CancellationToken cancellationToken = default)
        => ScopedShifts().Include(x => x.Outlet)
            .Where(x => x.OutletId == outletId && x.ClosedAt != null)
            .OrderByDescending(x => x.ClosedAt)
            .FirstOrDefaultAsync(cancellationToken);

    public Task<ShiftSession?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        => ScopedShifts().Include(x => x.Outlet).Include(x => x.ReconciliationLines)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<ShiftSession?> GetBySourceOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default)
        => ScopedShifts().Include(x => x.Outlet)
            .FirstOrDefaultAsync(x => x.SourceOperationId == operationId, cancellationToken);

    /// <summary>
    /// An active staff user with an active role who is assigned to the outlet; null otherwise.
    /// </summary>
    public async Task<ShiftStaffOpenTarget?> GetStaffOpenTargetAsync(int outletId, int staffUserId, CancellationToken cancellationToken = default)
    {
        var rows = await _dbContext.Database.SqlQuery<StaffOpenTargetRow>($"""
SELECT su.Id,su.FullName,r.Code AS RoleCode,r.Name AS RoleName,su.IsActive
FROM dbo.StaffUsers su
JOIN dbo.Roles r ON r.Id=su.RoleId
JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId=su.Id AND suo.OutletId={outletId}
WHERE su.Id={staffUserId} AND su.IsActive=1 AND r.IsActive=1
""").ToListAsync(cancellationToken);
        return rows.Select(x => new ShiftStaffOpenTarget(x.Id, x.FullName, x.RoleCode, x.RoleName, x.IsActive)).FirstOrDefault();
    }

    public async Task<string?> GetStaffRoleCodeAsync(int staffUserId, CancellationToken cancellationToken = default)
        => (await _dbContext.Database.SqlQuery<string>($"SELECT r.Code AS Value FROM dbo.StaffUsers su JOIN dbo.Roles r ON r.Id=su.RoleId WHERE su.Id={staffUserId}")
            .ToListAsync(cancellationToken)).FirstOrDefault();

    public Task<List<ShiftSession>> GetHistoryAsync(int outletId, int take = 50, CancellationToken cancellationToken = default)
        => ScopedShifts().AsNoTracking().Include(x => x.Outlet)
            .Where(x => x.OutletId == outletId)
            .OrderByDescending(x => x.OpenedAt)
            .Take(take)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Shifts opened inside the period, for one outlet or, with no outlet or a non-positive one,
    /// every outlet in scope.
    /// </summary>
    public Task<List<ShiftSession>> GetForPeriodAsync(int? outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
        => ScopedShifts().AsNoTracking().Include(x => x.Outlet)
            .Where(x => (outletId == null || outletId <= 0 || x.OutletId == outletId) && x.OpenedAt >= fromUtc && x.OpenedAt <= toUtc)
            .OrderBy(x => x.OpenedAt)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Invoices stamped with the shift, plus unstamped invoices of the outlet inside the shift's
    /// window, the same match the shift backfill used for older invoices.
    /// </summary>
    public Task<List<Invoice>> GetInvoicesAsync(int shiftSessionId, int outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
        => _dbContext.Invoices.AsNoTracking().Include(x => x.Outlet).Include(x => x.Customer)
            .Include(x => x.Items).Include(x => x.Payments).Include(x => x.ReceivableAllocations)
            .Where(x => x.ShiftSessionId == shiftSessionId
                || (x.ShiftSessionId == null && x.OutletId == outletId && x.InvoiceDate >= fromUtc && x.InvoiceDate <= toUtc))
            .ToListAsync(cancellationToken);

    public Task<int> GetOpenParkedBillCountAsync(int outletId, int? heldByUserId, int? heldByStaffUserId, CancellationToken cancellationToken = default)
        => _dbContext.ParkedBills
            .Where(x => x.OutletId == outletId && x.Status == "Open"
                && (heldByStaffUserId != null ? x.HeldByStaffUserId == heldByStaffUserId : heldByUserId == null || x.HeldByUserId == heldByUserId && x.HeldByStaffUserId == null))
            .CountAsync(cancellationToken);

    public Task AddAsync(ShiftSession shift, CancellationToken cancellationToken = default)
        => _dbContext.ShiftSessions.AddAsync(shift, cancellationToken).AsTask();

    public Task AddCashAuditAsync(ShiftCashAuditLog auditLog, CancellationToken cancellationToken = default)
        => _dbContext.ShiftCashAuditLogs.AddAsync(auditLog, cancellationToken).AsTask();

    public void Update(ShiftSession shift)
        => _dbContext.ShiftSessions.Update(shift);

    private sealed class StaffOpenTargetRow
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string RoleCode { get; set; } = string.Empty;
        public string RoleName { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }
}
