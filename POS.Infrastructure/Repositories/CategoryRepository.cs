/*
 * Category data access over EF Core, with every read scoped to the caller through
 * ICurrentUserContext. TenantCategories builds the tenant and outlet filter that the three read
 * methods build on. LockCatalogueWriteAsync must run inside an open transaction: it takes a SQL
 * Server application lock for one category and refreshes that entity if it is tracked and
 * unedited. AddAsync, Update and Remove only stage changes in the context and never call
 * SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class CategoryRepository : ICategoryRepository
{
  private readonly PosDbContext dbContext;
  private readonly ICurrentUserContext currentUser;

  public CategoryRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
  {
    this.dbContext = dbContext;
    this.currentUser = currentUser;
  }

  /// <summary>
  /// Ids of zero or less return without locking. The lock is owned by the transaction, so it is
  /// released on commit or rollback; a negative sp_getapplock result (for example after the
  /// 10-second timeout) becomes SQL error 51412.
  /// </summary>
  public async Task LockCatalogueWriteAsync(
    int id,
    CancellationToken cancellationToken = default)
  {
    if (id <= 0)
      return;

    if (dbContext.Database.CurrentTransaction is null)
      throw new InvalidOperationException(
        "Catalogue writes require a transaction.");

    // One lock name per category, for example id 7 gives "CATALOG:Category:7", so writes to
    // different categories do not block each other.
    string resource = $"CATALOG:Category:{id}";
    await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
      DECLARE @result int;
      EXEC @result=sys.sp_getapplock @Resource={resource},
        @LockMode=N'Exclusive',@LockOwner=N'Transaction',
        @LockTimeout=10000;
      IF @result<0 THROW 51412,'Catalogue is busy. Retry your change.',1;
      """, cancellationToken);
    // Once the lock is held, an Unchanged tracked entry is reloaded so it shows writes committed
    // before the lock was granted. Modified entries are left alone so pending edits are kept.
    EntityEntry<Category>? tracked = dbContext.ChangeTracker
      .Entries<Category>()
      .FirstOrDefault(x => x.Entity.Id == id);
    if (tracked?.State == EntityState.Unchanged)
      await tracked.ReloadAsync(cancellationToken);
  }

  /// <summary>
  /// Distinct tenant ids of the caller's outlets, skipping outlets that have no tenant.
  /// </summary>
  private IQueryable<int> OutletTenantIds() =>
    dbContext.Outlets
      .Where(outlet => currentUser.OutletIds.Contains(outlet.Id) &&
        outlet.ClientTenantId != null)
      .Select(outlet => outlet.ClientTenantId!.Value)
      .Distinct();

  /// <summary>
  /// A non-super-admin with a tenant sees that tenant's categories. One without a tenant sees
  /// categories of their outlets' tenants, or none when they have no outlets. clientTenantId
  /// narrows results only for super admins. For others, an outletId outside their outlet list gives
  /// an empty result.
  /// </summary>
  private IQueryable<Category> TenantCategories(
    int? clientTenantId = null,
    int? outletId = null)
  {
    IQueryable<Category> categories;
    if (!currentUser.IsSuperAdmin)
    {
      if (currentUser.ClientTenantId is null)
        categories = currentUser.OutletIds.Count > 0
          ? dbContext.Categories.Where(x =>
            x.ClientTenantId != null &&
            OutletTenantIds().Contains(x.ClientTenantId.Value))
          : dbContext.Categories.Where(_ => false);
      else
        categories = dbContext.Categories.Where(x =>
          x.ClientTenantId == currentUser.ClientTenantId);
    }
    else categories = dbContext.Categories;

    if (currentUser.IsSuperAdmin && clientTenantId is > 0)
      categories = categories.Where(x =>
        x.ClientTenantId == clientTenantId);
    if (outletId is > 0)
      categories = currentUser.IsSuperAdmin
        ? categories.Where(x => x.OutletId == outletId)
        : categories.Where(x => x.OutletId == outletId &&
          currentUser.OutletIds.Contains(outletId.Value));
    return categories;
  }

  /// <summary>
  /// Returns only active categories, ordered by outlet name, then parent id, then name. Parents are
  /// cut down to Id and Name, and active subcategories and products to Id and IsActive.
  /// </summary>
  public Task<List<Category>> GetAllAsync(
    int? clientTenantId = null,
    int? outletId = null,
    CancellationToken cancellationToken = default) =>
    TenantCategories(clientTenantId, outletId)
      .AsNoTracking()
      .Where(x => x.IsActive)
      .Include(x => x.Outlet)
      .Include(x => x.ParentCategory)
      .Include(x => x.SubCategories
        .Where(subCategory => subCategory.IsActive))
      .Include(x => x.Products
        .Where(product => product.IsActive))
      .OrderBy(x => x.Outlet.Name)
      .ThenBy(x => x.ParentCategoryId)
      .ThenBy(x => x.Name)
      .Select(x => new Category
      {
        Id = x.Id,
        SyncId = x.SyncId,
        ClientTenantId = x.ClientTenantId,
        OutletId = x.OutletId,
        ParentCategoryId = x.ParentCategoryId,
        Name = x.Name,
        Description = x.Description,
        IsActive = x.IsActive,
        CreatedAt = x.CreatedAt,
        UpdatedAt = x.UpdatedAt,
        ImageSha256 = x.ImageSha256,
        Outlet = x.Outlet,
        ParentCategory = x.ParentCategory == null
          ? null
          : new Category { Id = x.ParentCategory.Id, Name = x.ParentCategory.Name },
        SubCategories = x.SubCategories
          .Where(c => c.IsActive)
          .Select(c => new Category { Id = c.Id, IsActive = c.IsActive })
          .ToList(),
        Products = x.Products
          .Where(p => p.IsActive)
          .Select(p => new Product { Id = p.Id, IsActive = p.IsActive })
          .ToList()
      })
      .ToListAsync(cancellationToken);

  /// <summary>
  /// An untracked read with no related data. It returns null when the id is missing or outside the
  /// caller's scope.
  /// </summary>
  public Task<Category?> GetPhotoByIdAsync(
    int id,
    CancellationToken cancellationToken = default) =>
    TenantCategories().AsNoTracking()
      .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

  /// <summary>
  /// Tracked, so the returned entity can be changed and saved. Only active subcategories and
  /// products are loaded.
  /// </summary>
  public Task<Category?> GetByIdAsync(
    int id,
    CancellationToken cancellationToken = default) =>
    TenantCategories()
      .Include(x => x.Outlet)
      .Include(x => x.ParentCategory)
      .Include(x =>
        x.SubCategories.Where(subCategory => subCategory.IsActive))
      .Include(x => x.Products
        .Where(product => product.IsActive))
      .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

  /// <summary>
  /// Returns null both when the caller cannot see the outlet and when the outlet has no tenant.
  /// </summary>
  public Task<int?> GetOutletClientTenantIdAsync(
    int outletId,
    CancellationToken cancellationToken = default) =>
    dbContext.Outlets
      .Where(outlet => outlet.Id == outletId &&
        (currentUser.IsSuperAdmin ||
          currentUser.OutletIds.Contains(outlet.Id) ||
          outlet.ClientTenantId == currentUser.ClientTenantId))
      .Select(outlet => outlet.ClientTenantId)
      .FirstOrDefaultAsync(cancellationToken);

  public Task AddAsync(
    Category category,
    CancellationToken cancellationToken = default) =>
    dbContext.Categories.AddAsync(category, cancellationToken).AsTask();

  public void Update(Category category) => dbContext.Categories.Update(category);

  public void Remove(Category category) => dbContext.Categories.Remove(category);
}
