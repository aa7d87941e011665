/*
 * Reads and stages operating expenses for the current user's tenant. It merges rows stored
 * natively with shared expense rows read through SharedExpenseReportProjection. Super admins, and
 * users with no tenant id, see every tenant's expenses and outlets. GetAsync filters in SQL first,
 * then filters the shared rows in memory by the same rules, and a shared row replaces a native one
 * with the same SyncId. AddAsync and Update only stage changes on the context and leave saving to
 * the caller.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class OperatingExpenseRepository : IOperatingExpenseRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public OperatingExpenseRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Counts pending shared-expense corrections; the interpolated values become SQL parameters,
    /// and the super-admin flag compared to 1 lets super admins count every tenant's rows while
    /// others count only their own tenant's.
    /// </summary>
    public Task<int> PendingSharedCorrectionsAsync(CancellationToken ct = default) => _dbContext.Database.SqlQuery<int>($@"SELECT COUNT(*) AS Value FROM dbo.SharedExpenseCorrections WHERE Status=N'Pending' AND ({_currentUser.IsSuperAdmin}=1 OR ClientTenantId={_currentUser.ClientTenantId})").SingleAsync(ct);

    /// <summary>
    /// Base query for every expense read here; the tenant filter is added only when the user is not
    /// a super admin and has a tenant id.
    /// </summary>
    private IQueryable<OperatingExpense> ScopedExpenses()
    { var q = _dbContext.OperatingExpenses.AsQueryable(); if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId != null) q = q.Where(x => x.ClientTenantId == _currentUser.ClientTenantId); return q; }

    public async Task<List<OperatingExpense>> GetAsync(Shared.Dtos.OperatingExpenseFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = ScopedExpenses().Include(x => x.Outlet).Where(x => !x.IsDeleted);
        if (filter.OutletId is > 0)
        {
            // Outlet ids are found inside OutletIdsCsv by a comma-wrapped marker, so outlet 5
            // gives ",5,", which matches ",3,5," but not ",15,"; rows with an empty CSV count as
            // belonging to every outlet.
            var outletMarker = "," + filter.OutletId.Value + ",";
            query = query.Where(x => x.OutletId == filter.OutletId || string.IsNullOrEmpty(x.OutletIdsCsv) || x.OutletIdsCsv.Contains(outletMarker));
        }
        if (filter.FromDate.HasValue) query = query.Where(x => x.ExpenseDate >= filter.FromDate.Value.Date);
        if (filter.ToDate.HasValue)
        {
            // The upper bound is the last tick of ToDate's day, so an expense at 23:59 on that
            // date is still included.
            var toInclusive = filter.ToDate.Value.Date.AddDays(1).AddTicks(-1); query = query.Where(x => x.ExpenseDate <= toInclusive);
        }
        if (!string.IsNullOrWhiteSpace(filter.Category)) query = query.Where(x => x.Category == filter.Category);
        if (!string.IsNullOrWhiteSpace(filter.Search)) { var search = filter.Search.Trim(); query = query.Where(x => x.Description.Contains(search) || x.VendorName.Contains(search) || x.ReferenceNumber.Contains(search) || x.Notes.Contains(search)); }

        // Take is clamped to 20..5000, so a request for 0 still returns up to 20 rows and a
        // request for 10000 returns at most 5000.
        var native = await query
            .OrderByDescending(x => x.ExpenseDate)
            .ThenByDescending(x => x.Id)
            .Take(Math.Clamp(filter.Take, 20, 5000))
            .ToListAsync(cancellationToken);

        var shared = await SharedExpenseReportProjection.ReadAsync(_dbContext, _currentUser.IsSuperAdmin ? null : _currentUser.ClientTenantId, filter.OutletId, cancellationToken);
        // Native rows whose SyncId also appears among the shared rows are dropped, so the shared
        // version wins. The shared rows are then filtered in memory by the same date, category and
        // search rules, where the end test uses the start of the next day to match the inclusive
        // bound above. The merged list is sorted and clamped again.
        var identities = shared.Select(x => x.SyncId).ToHashSet();
        return native.Where(x => !identities.Contains(x.SyncId)).Concat(shared.Where(x =>
        {
            if (x.IsDeleted) return false;
            if (filter.FromDate.HasValue && x.ExpenseDate < filter.FromDate.Value.Date) return false;
            if (filter.ToDate.HasValue && x.ExpenseDate >= filter.ToDate.Value.Date.AddDays(1)) return false;
            if (!string.IsNullOrWhiteSpace(filter.Category) && x.Category != filter.Category) return false;
            return string.IsNullOrWhiteSpace(filter.Search) || new[]
            {
                x.Description, x.VendorName, x.ReferenceNumber, x.Notes
            }.Any(v => v.Contains(filter.Search, StringComparison.OrdinalIgnoreCase));
        }))
            .OrderByDescending(x => x.ExpenseDate)
            .ThenByDescending(x => x.Id)
            .Take(Math.Clamp(filter.Take, 20, 5000)).ToList();
    }

    public Task<OperatingExpense?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        => ScopedExpenses().Include(x => x.Outlet)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);

    public async Task<OperatingExpense?> GetByFinancialOperationKeyAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var financialOperationId = await _dbContext.Database
            .SqlQueryRaw<long>("SELECT TOP(1) Id AS Value FROM dbo.FinancialOperations WHERE OperationId={0}", operationId)
            .SingleOrDefaultAsync(cancellationToken);
        // SingleOrDefaultAsync yields 0 when no FinancialOperations row has the key, and that case
        // returns null without querying expenses.
        return financialOperationId <= 0
            ? null
            : await ScopedExpenses().Include(x => x.Outlet).FirstOrDefaultAsync(x => x.FinancialOperationId == financialOperationId && !x.IsDeleted, cancellationToken);
    }

    public Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default)
        => _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<List<Outlet>> GetOutletsAsync(CancellationToken cancellationToken = default)
    {
        IQueryable<Outlet> query = _dbContext.Outlets;
        if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId != null) query = query.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
        return query.OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    public Task AddAsync(OperatingExpense expense, CancellationToken cancellationToken = default)
        => _dbContext.OperatingExpenses.AddAsync(expense, cancellationToken).AsTask();

    public void Update(OperatingExpense expense)
        => _dbContext.OperatingExpenses.Update(expense);
}
