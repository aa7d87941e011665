/*
 * Reads and stages procurement data (goods receipt notes, purchase returns, suppliers, products
 * and variants) through the EF Core context. Most queries are narrowed to the caller's tenant
 * unless the caller is a super admin or has no tenant id. Writes only mark entities in the change
 * tracker, because no method here calls SaveChanges, so the caller commits the unit of work.
 * Procurement callers open a database transaction first and then call LockProcurementAsync, which
 * holds a SQL Server application lock for that transaction's lifetime. Supplier reads and supplier
 * creation work out a tenant from the user's claims, an outlet, or the staff or auth user row.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public partial class GrnRepository : IGrnRepository
{
    private readonly PosDbContext _dbContext;
    /// <summary>
    /// Supplies the super-admin flag, tenant id, outlet ids and user ids that decide every scoping
    /// branch below.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;

    public GrnRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Throws before any SQL runs if there is no transaction, because the lock is owned by the
    /// transaction and is released only when it commits or rolls back. sp_getapplock waits up to
    /// 15000 ms. A negative result (timeout, cancellation, deadlock or parameter error) is turned
    /// into SQL error 51000, so the caller sees an exception instead of carrying on unlocked.
    /// </summary>
    public async Task LockProcurementAsync(CancellationToken cancellationToken = default)
    {
        if (_dbContext.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Procurement requires an active transaction.");
        await _dbContext.Database.ExecuteSqlRawAsync("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N'GaldaNo:Procurement', @LockMode='Exclusive', @LockOwner='Transaction', @LockTimeout=15000; IF @r<0 THROW 51000, 'Procurement is busy. Retry the original request.', 1;", cancellationToken);
    }

    /// <summary>
    /// Fetches only the integer key within the tenant scope, then reuses GetGrnAsync for the full
    /// include graph. SingleOrDefault throws if two scoped GRNs share one SyncId, and a missing
    /// match returns null.
    /// </summary>
    public async Task<GoodsReceiptNote?> GetGrnByIdentityAsync(Guid identity, CancellationToken cancellationToken = default)
    {
        var id = await ScopedGrns().Where(x => x.SyncId == identity).Select(x => (int?)x.Id).SingleOrDefaultAsync(cancellationToken);
        return id is null ? null : await GetGrnAsync(id.Value, cancellationToken);
    }

    /// <summary>
    /// Runs at once, outside the change tracker, with the return's Id sent as a SQL parameter. The
    /// procedure therefore sees only rows already written to the database.
    /// </summary>
    public Task ApplyPurchaseReturnTrackingAsync(PurchaseReturn purchaseReturn, CancellationToken cancellationToken = default) =>
        _dbContext.Database.ExecuteSqlInterpolatedAsync($"EXEC dbo.usp_Retail_ReturnPurchase @ReturnId={purchaseReturn.Id}", cancellationToken);

    /// <summary>
    /// Each scope helper applies the same rule. Example: IsSuperAdmin false and ClientTenantId 7
    /// gives WHERE ClientTenantId = 7. IsSuperAdmin false with ClientTenantId null, or any super
    /// admin, gets the unfiltered set, still subject to the context's own query filters.
    /// </summary>
    private IQueryable<GoodsReceiptNote> ScopedGrns() => _currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.GoodsReceiptNotes.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.GoodsReceiptNotes;
    private IQueryable<Product> ScopedProducts() => _currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.Products.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.Products;
    private IQueryable<ProductVariant> ScopedVariants() => _currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.ProductVariants.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.ProductVariants;
    private IQueryable<Supplier> ScopedSuppliers() => _currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.Suppliers.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.Suppliers;

    /// <summary>
    /// A super admin with no outlet given (null or ≤ 0) gets every supplier with query filters
    /// bypassed. Otherwise the user's tenant is resolved, and a chosen outlet can replace it.
    /// Example: a user in tenant 3 whose OutletIds contain 12 asks for outlet 12, which belongs to
    /// tenant 5, and gets tenant 5's suppliers.
    /// </summary>
    public async Task<List<Supplier>> GetSuppliersAsync(int? outletId = null, CancellationToken cancellationToken = default)
    {
        if (_currentUser.IsSuperAdmin && (!outletId.HasValue || outletId.Value <= 0))
            return await _dbContext.Suppliers.IgnoreQueryFilters().OrderBy(x => x.Name).ToListAsync(cancellationToken);

        var tenantId = await ResolveCurrentTenantIdAsync(cancellationToken);
        if (outletId.HasValue && outletId.Value > 0)
        {
            var selectedOutletId = outletId.Value;
            var selectedOutletTenantId = await _dbContext.Outlets.IgnoreQueryFilters()
                .Where(outlet => outlet.Id == selectedOutletId)
                .Select(outlet => outlet.ClientTenantId)
                .SingleOrDefaultAsync(cancellationToken);
            // `is not > 0` rejects both a missing outlet (null) and an outlet with tenant 0. A
            // non-super-admin is also refused an outlet from another tenant unless that outlet is
            // in their OutletIds.
            if (selectedOutletTenantId is not > 0 || (!_currentUser.IsSuperAdmin && selectedOutletTenantId != tenantId && !_currentUser.OutletIds.Contains(selectedOutletId)))
                return [];
            tenantId = selectedOutletTenantId;
        }
        // A null or non-positive tenant returns an empty list, not an unfiltered query.
        return tenantId is > 0 ? await _dbContext.Suppliers.IgnoreQueryFilters().Where(supplier => supplier.ClientTenantId == tenantId).OrderBy(supplier => supplier.Name)
            .ToListAsync(cancellationToken) : [];
    }

    /// <summary>
    /// Tries the claim's tenant id first, then the active staff user row, then the active auth user
    /// row. It returns null when none applies or the row is missing or inactive. The column is
    /// aliased Value because EF Core maps scalar SqlQueryRaw results from a column of that name.
    /// </summary>
    private async Task<int?> ResolveCurrentTenantIdAsync(CancellationToken cancellationToken)
    {
        if (_currentUser.ClientTenantId is > 0)
            return _currentUser.ClientTenantId;
        if (_currentUser.StaffUserId is > 0)
            return await _dbContext.Database.SqlQueryRaw<int?>("SELECT ClientTenantId AS Value FROM dbo.StaffUsers WHERE Id=@id AND IsActive=1", new Microsoft.Data.SqlClient.SqlParameter("@id", _currentUser.StaffUserId.Value)).SingleOrDefaultAsync(cancellationToken);
        return _currentUser.UserId is > 0 ? await _dbContext.Database.SqlQueryRaw<int?>("SELECT ClientTenantId AS Value FROM dbo.AuthUsers WHERE Id=@id AND IsActive=1", new Microsoft.Data.SqlClient.SqlParameter("@id", _currentUser.UserId.Value)).SingleOrDefaultAsync(cancellationToken) : null;
    }

    public Task<Supplier?> GetSupplierAsync(int id, CancellationToken cancellationToken = default) => ScopedSuppliers().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    /// <summary>
    /// A supplier without a positive tenant takes one from the user's outlets. Distinct plus
    /// SingleOrDefault means outlets spanning two tenants throw, and no tenanted outlet yields
    /// null.
    /// </summary>
    public async Task AddSupplierAsync(Supplier supplier, CancellationToken cancellationToken = default)
    {
        if (supplier.ClientTenantId is null or <= 0 && _currentUser.OutletIds.Count > 0)
        {
            var allowedOutletIds = _currentUser.OutletIds.ToList();
            var outletTenantId = await _dbContext.Outlets.IgnoreQueryFilters().Where(outlet => allowedOutletIds.Contains(outlet.Id) && outlet.ClientTenantId != null).Select(outlet => outlet.ClientTenantId).Distinct().SingleOrDefaultAsync(cancellationToken);
            supplier.ClientTenantId = outletTenantId;
        }
        // The fallback fires only on null. A caller-supplied 0 with no outlets skips both lookups
        // and is rejected by the check below.
        if (supplier.ClientTenantId is null)
            supplier.ClientTenantId = await ResolveCurrentTenantIdAsync(cancellationToken);
        if (supplier.ClientTenantId is null or <= 0)
            throw new InvalidOperationException("A supplier must belong to the tenant of an allowed outlet.");
        await _dbContext.Suppliers.AddAsync(supplier, cancellationToken);
    }
    public void UpdateSupplier(Supplier supplier) => _dbContext.Suppliers.Update(supplier);
    public void RemoveSupplier(Supplier supplier) => _dbContext.Suppliers.Remove(supplier);
    /// <summary>
    /// Only receipts visible in the current tenant scope count, so another tenant's receipts for
    /// the same supplier id are not seen.
    /// </summary>
    public Task<bool> SupplierHasReceiptsAsync(int supplierId, CancellationToken cancellationToken = default) => ScopedGrns().AnyAsync(x => x.SupplierId == supplierId, cancellationToken);
    /// <summary>
    /// Pass the GRN being edited as exceptGrnId so its own invoice number is not reported as a
    /// duplicate. Matching is by equality, so case handling follows the database collation.
    /// </summary>
    public Task<bool> SupplierInvoiceExistsAsync(int supplierId, string invoiceNumber, int exceptGrnId = 0, CancellationToken cancellationToken = default) => ScopedGrns().AnyAsync(x => x.SupplierId == supplierId && x.Id != exceptGrnId && x.SupplierInvoiceNumber == invoiceNumber, cancellationToken);

    /// <summary>
    /// Each filter is optional and they combine with AND. Search is translated to LIKE matches on
    /// GRN number, invoice number and supplier name.
    /// </summary>
    public Task<List<GoodsReceiptNote>> GetGrnsAsync(GrnFilterDto filter, CancellationToken cancellationToken = default)
    {
        IQueryable<GoodsReceiptNote> query = ScopedGrns().Include(x => x.Outlet).Include(x => x.Supplier).Include(x => x.Lines).AsQueryable();
        if (filter.OutletId.HasValue) query = query.Where(x => x.OutletId == filter.OutletId);
        if (!string.IsNullOrWhiteSpace(filter.Status)) query = query.Where(x => x.Status == filter.Status);
        if (!string.IsNullOrWhiteSpace(filter.Search))
            query = query.Where(x => x.GrnNumber.Contains(filter.Search) || x.SupplierInvoiceNumber.Contains(filter.Search) || x.Supplier.Name.Contains(filter.Search));
        if (filter.FromDate.HasValue) query = query.Where(x => x.GrnDate >= filter.FromDate.Value);
        if (filter.ToDate.HasValue) query = query.Where(x => x.GrnDate <= filter.ToDate.Value);
        // Ordering by Id after GrnDate keeps same-day rows in a stable order. Take is clamped, so
        // 0 or 5 becomes 20 and 1000 becomes 500.
        return query.OrderByDescending(x => x.GrnDate).ThenByDescending(x => x.Id)
            .Take(Math.Clamp(filter.Take, 20, 500)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Lines is included twice because each Include/ThenInclude path can reach only one of Product
    /// and ProductVariant.
    /// </summary>
    public Task<GoodsReceiptNote?> GetGrnAsync(int id, CancellationToken cancellationToken = default) =>
        ScopedGrns().Include(x => x.Outlet).Include(x => x.Supplier)
            .Include(x => x.Lines).ThenInclude(x => x.Product)
            .Include(x => x.Lines).ThenInclude(x => x.ProductVariant)
            .Include(x => x.PurchaseReturns).ThenInclude(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Lines are scoped through their parent GRN's tenant and limited to GRNs with status
    /// "Completed". They are ordered by CompletedAt, falling back to GrnDate when it is null. The
    /// 1000 cap counts lines, not GRNs.
    /// </summary>
    public Task<List<GoodsReceiptNoteLine>> GetCompletedGrnLinesForPurchasePlanningAsync(CancellationToken cancellationToken = default) =>
        (_currentUser is { IsSuperAdmin: false, ClientTenantId: not null }
            ? _dbContext.GoodsReceiptNoteLines.Where(x => x.GoodsReceiptNote.ClientTenantId == _currentUser.ClientTenantId)
            : _dbContext.GoodsReceiptNoteLines.AsQueryable())
            .Include(x => x.GoodsReceiptNote).ThenInclude(x => x.Supplier)
            .Where(x => x.GoodsReceiptNote.Status == "Completed")
            .OrderByDescending(x => x.GoodsReceiptNote.CompletedAt ?? x.GoodsReceiptNote.GrnDate)
            .ThenByDescending(x => x.GoodsReceiptNoteId).Take(1000).ToListAsync(cancellationToken);

    public Task<List<PurchaseReturn>> GetPurchaseReturnsAsync(PurchaseReturnFilterDto filter, CancellationToken cancellationToken = default)
    {
        // Uses the same tenant rule as the scope helpers, written inline for purchase returns.
        IQueryable<PurchaseReturn> query = (_currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.PurchaseReturns.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.PurchaseReturns)
            .Include(x => x.GoodsReceiptNote).Include(x => x.Outlet).Include(x => x.Supplier).Include(x => x.Lines).AsQueryable();
        if (filter.OutletId.HasValue) query = query.Where(x => x.OutletId == filter.OutletId);
        if (filter.SupplierId.HasValue) query = query.Where(x => x.SupplierId == filter.SupplierId);
        if (!string.IsNullOrWhiteSpace(filter.Search)) query = query.Where(x => x.ReturnNumber.Contains(filter.Search) || x.GoodsReceiptNote.GrnNumber.Contains(filter.Search) || x.Supplier.Name.Contains(filter.Search) || x.Reason.Contains(filter.Search));
        if (filter.FromDate.HasValue) query = query.Where(x => x.ReturnDate >= filter.FromDate.Value);
        if (filter.ToDate.HasValue) query = query.Where(x => x.ReturnDate <= filter.ToDate.Value);
        // Uses the same 20-to-500 clamp and date-then-Id ordering as GetGrnsAsync.
        return query.OrderByDescending(x => x.ReturnDate).ThenByDescending(x => x.Id).Take(Math.Clamp(filter.Take, 20, 500)).ToListAsync(cancellationToken);
    }

    public Task<PurchaseReturn?> GetPurchaseReturnAsync(int id, CancellationToken cancellationToken = default) =>
        (_currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.PurchaseReturns.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.PurchaseReturns)
            .Include(x => x.GoodsReceiptNote).Include(x => x.Outlet).Include(x => x.Supplier).Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default) => _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<Product?> GetProductAsync(int id, CancellationToken cancellationToken = default) =>
        ScopedProducts().Include(x => x.Variants).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<ProductVariant?> GetVariantAsync(int id, CancellationToken cancellationToken = default) =>
        ScopedVariants().Include(x => x.Product).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Picks the GRN- number with the highest Id in scope, not the highest number string. It
    /// returns null when no scoped GRN has the prefix.
    /// </summary>
    public Task<string?> GetLastGrnNumberAsync(CancellationToken cancellationToken = default) =>
        ScopedGrns().Where(x => x.GrnNumber.StartsWith("GRN-")).OrderByDescending(x => x.Id).Select(x => x.GrnNumber).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Uses the same approach for purchase returns with the PR- prefix, newest by Id within the
    /// tenant scope.
    /// </summary>
    public Task<string?> GetLastPurchaseReturnNumberAsync(CancellationToken cancellationToken = default) =>
        (_currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.PurchaseReturns.Where(x => x.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.PurchaseReturns)
            .Where(x => x.ReturnNumber.StartsWith("PR-")).OrderByDescending(x => x.Id).Select(x => x.ReturnNumber).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// AddAsync only marks the entity as Added. AsTask converts the returned ValueTask so the
    /// method can expose a plain Task.
    /// </summary>
    public Task AddGrnAsync(GoodsReceiptNote grn, CancellationToken cancellationToken = default) => _dbContext.GoodsReceiptNotes.AddAsync(grn, cancellationToken).AsTask();
    public void UpdateGrn(GoodsReceiptNote grn) => _dbContext.GoodsReceiptNotes.Update(grn);
    public Task AddPurchaseReturnAsync(PurchaseReturn purchaseReturn, CancellationToken cancellationToken = default) => _dbContext.PurchaseReturns.AddAsync(purchaseReturn, cancellationToken).AsTask();
    public Task AddStockMovementAsync(StockMovement movement, CancellationToken cancellationToken = default) => _dbContext.StockMovements.AddAsync(movement, cancellationToken).AsTask();
}
