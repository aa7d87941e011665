/*
 * Reads and writes the product catalogue through Entity Framework Core over SQL Server, and limits
 * most product, category, variant and audit reads to what the current user may see. The private
 * Tenant* query builders hold that limit and are composed into the public lookups, the paged
 * catalogue search and the name check, so the filtering runs in the database. Entity writes (Add,
 * Update, Remove) are only staged on the context and persist when the caller saves. The lock and
 * barcode-allocation methods run raw SQL that needs an open transaction: the caller opens one,
 * takes the lock, makes changes, then commits, which releases the application lock.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Utilities;

namespace POS.Infrastructure.Repositories;

/// <summary>
/// Both captured dependencies are shared by all methods; the Tenant* builders read currentUser each
/// time a query is composed.
/// </summary>
public class ProductRepository(
    PosDbContext dbContext,
    ICurrentUserContext currentUser) : IProductRepository
{

    /// <summary>
    /// Serialises writers of one product by taking an exclusive SQL Server application lock named
    /// after the product id, held until the surrounding transaction commits or rolls back.
    /// </summary>
    public async Task LockCatalogueWriteAsync(int id, CancellationToken cancellationToken = default)
    {
        // Zero or negative ids name no stored product, so the method returns without locking.
        if (id <= 0)
        {
            return;
        }

        // The lock is owned by the transaction, so it needs an open transaction to attach to and
        // to be released with; checking here fails with a clear message first.
        if (dbContext.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException("Catalogue writes require a transaction.");
        }

        var resource = $"CATALOG:Product:{id}";
        // Waits up to 10000 ms; a negative return code from sp_getapplock (timeout, deadlock or
        // other failure) raises error 51412, which surfaces from this call as a database
        // exception. Interpolated values are sent as parameters.
        await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={resource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
IF @result<0 THROW 51412,'Catalogue is busy. Retry your change.',1;
""", cancellationToken);
        // Once the lock is held, a tracked copy that already has unsaved edits is reloaded from
        // the database, which replaces its values and marks it Unchanged; edits made before
        // locking are dropped and must be applied after this call.
        var tracked = dbContext.ChangeTracker.Entries<Product>().FirstOrDefault(x => x.Entity.Id == id);
        if (tracked?.State == EntityState.Modified)
        {
            await tracked.ReloadAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Reads the stored counter for one tenant and outlet without locking; no row yields 0. The
    /// column is aliased Value, the name SqlQuery expects for a scalar result.
    /// </summary>
    public async Task<int> GetBarcodeHighWaterAsync(int tenant, int outlet, CancellationToken ct = default) => (await dbContext.Database.SqlQuery<int?>($"SELECT LastNumber AS Value FROM dbo.OutletBarcodeCounters WHERE ClientTenantId={tenant} AND OutletId={outlet}").SingleOrDefaultAsync(ct)) ?? 0;

    /// <summary>
    /// Tracked load for stock edits, with the category and every variant including inactive ones,
    /// unlike the read methods below that include only active variants.
    /// </summary>
    public Task<Product?> GetForInventoryUpdateAsync(int productId, CancellationToken ct = default) => TenantProducts().Include(x => x.Category).Include(x => x.Variants).SingleOrDefaultAsync(x => x.Id == productId, ct);
    /// <summary>
    /// Same shape as GetForInventoryUpdateAsync but untracked, so changes made to the result are
    /// not saved by the context.
    /// </summary>
    public Task<Product?> GetForSyncAsync(int id, CancellationToken cancellationToken = default) =>
        TenantProducts().AsNoTracking().Include(x => x.Category).Include(x => x.Variants)
            .SingleOrDefaultAsync(x => x.Id == id, cancellationToken);
    /// <summary>
    /// Returns the highest audit id for the product, or 0 when there is none; passing it later as
    /// afterId to GetInventoryAuditChangesAsync returns only rows added since, in id order.
    /// </summary>
    public async Task<int> GetInventoryAuditCursorAsync(int productId, CancellationToken ct = default) => await dbContext.InventoryAuditLogs.Where(x => x.ProductId == productId).MaxAsync(x => (int?)x.Id, ct) ?? 0;
    public Task<List<InventoryAuditLog>> GetInventoryAuditChangesAsync(int productId, int afterId, CancellationToken ct = default) => dbContext.InventoryAuditLogs.AsNoTracking().Where(x => x.ProductId == productId && x.Id > afterId).OrderBy(x => x.Id).ToListAsync(ct);
    /// <summary>
    /// Allocates the next sequential barcode number for a tenant and records it as the outlet's
    /// counter, inside the caller's transaction.
    /// </summary>
    public async Task<int> GetNextOutletBarcodeNumberAsync(int tenant, int outlet, CancellationToken ct = default)
    {
        // Non-positive tenant or outlet ids are refused along with a missing transaction, since
        // the lock name and the counter row are keyed by them.
        if (dbContext.Database.CurrentTransaction is null || outlet <= 0 || tenant <= 0)
        {
            throw new InvalidOperationException("Outlet barcode allocation requires a scoped transaction.");
        }

        // The lock is per tenant, not per outlet, because numbers come from one tenant-wide
        // sequence; allocations for different outlets of the same tenant wait for each other.
        var resource = $"CATALOG-BARCODE:{tenant}";
        await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource={resource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
IF @result<0 THROW 51411,'Could not reserve an outlet barcode.',1;
""", ct);
        // The next number is one above the largest of the tenant's 9-character all-digit product
        // and variant barcodes and all its outlet counters, so it stays unique even if a counter
        // lags behind saved barcodes. Example: barcodes 000000123 and 000000150 with counters 140
        // and 90 give 151; with nothing found, COALESCE gives 0 + 1 = 1. The outer filter drops
        // any NULL values.
        var next = await dbContext.Database.SqlQuery<int>($"""
SELECT COALESCE(MAX(numbers.SequenceNumber),0)+1 AS Value FROM
(SELECT TRY_CONVERT(int,p.Barcode) SequenceNumber FROM dbo.Products p
 WHERE p.ClientTenantId={tenant} AND LEN(p.Barcode)=9 AND p.Barcode NOT LIKE '%[^0-9]%'
 UNION ALL
 SELECT TRY_CONVERT(int,v.Barcode) FROM dbo.ProductVariants v
 WHERE v.ClientTenantId={tenant} AND LEN(v.Barcode)=9 AND v.Barcode NOT LIKE '%[^0-9]%'
 UNION ALL
 SELECT c.LastNumber FROM dbo.OutletBarcodeCounters c WHERE c.ClientTenantId={tenant}) numbers
WHERE numbers.SequenceNumber IS NOT NULL
""").SingleAsync(ct);
        // The sequence therefore stops at 99,999,999 and further calls throw.
        if (next > 99_999_999) throw new InvalidOperationException("Tenant barcode range is exhausted.");
        // Upsert: updates this outlet's counter and inserts a row only when the update touched
        // none; the tenant lock keeps two callers from both inserting.
        await dbContext.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.OutletBarcodeCounters SET LastNumber={next} WHERE ClientTenantId={tenant} AND OutletId={outlet}; IF @@ROWCOUNT=0 INSERT dbo.OutletBarcodeCounters(ClientTenantId,OutletId,LastNumber) VALUES({tenant},{outlet},{next});", ct);
        return next;
    }

    /// <summary>
    /// Distinct tenant ids of the outlets assigned to the user, skipping outlets with no tenant;
    /// kept as IQueryable so it becomes a subquery in SQL rather than a separate round trip.
    /// </summary>
    private IQueryable<int> OutletTenantIds() =>
        dbContext.Outlets.Where(outlet => currentUser.OutletIds.Contains(outlet.Id)
                && outlet.ClientTenantId != null)
            .Select(outlet => outlet.ClientTenantId!.Value)
            .Distinct();

    /// <summary>
    /// Three tiers: super-admins see every product, users with an owning tenant see that tenant's
    /// products, and the rest see products of the tenants behind their outlets.
    /// </summary>
    private IQueryable<Product> TenantProducts()
    {
        if (currentUser.IsSuperAdmin)
        {
            return dbContext.Products;
        }
        if (currentUser.ClientTenantId is not null)
        {
            return dbContext.Products.Where(x => x.ClientTenantId == currentUser.ClientTenantId);
        }
        // With no assigned outlets an always-false filter yields no rows while staying composable
        // for Include and paging.
        return currentUser.OutletIds.Count == 0
            ? dbContext.Products.Where(_ => false)
            // A user without an owning tenant may work across several tenants,
            // so tenant scope comes from their assigned outlets, not from a
            // single owning tenant.
            : dbContext.Products.Where(x =>
                x.ClientTenantId != null
                && OutletTenantIds().Contains(x.ClientTenantId.Value));
    }

    /// <summary>
    /// Category visibility follows the same three tiers as TenantProducts.
    /// </summary>
    private IQueryable<Category> TenantCategories()
    {
        if (currentUser.IsSuperAdmin)
        {
            return dbContext.Categories;
        }
        if (currentUser.ClientTenantId is not null)
        {
            return dbContext.Categories.Where(x => x.ClientTenantId == currentUser.ClientTenantId);
        }
        return currentUser.OutletIds.Count == 0
            ? dbContext.Categories.Where(_ => false)
            : dbContext.Categories.Where(x =>
                x.ClientTenantId != null
                && OutletTenantIds().Contains(x.ClientTenantId.Value));
    }

    /// <summary>
    /// Variant visibility follows the same three tiers, using the variant's own tenant id.
    /// </summary>
    private IQueryable<ProductVariant> TenantVariants()
    {
        if (currentUser.IsSuperAdmin)
        {
            return dbContext.ProductVariants;
        }
        if (currentUser.ClientTenantId is not null)
        {
            return dbContext.ProductVariants.Where(x => x.ClientTenantId == currentUser.ClientTenantId);
        }
        return currentUser.OutletIds.Count == 0
            ? dbContext.ProductVariants.Where(_ => false)
            : dbContext.ProductVariants.Where(x =>
                x.ClientTenantId != null
                && OutletTenantIds().Contains(x.ClientTenantId.Value));
    }

    /// <summary>
    /// Users with an owning tenant see that tenant's units plus shared units that have no tenant;
    /// super-admins and users without an owning tenant get the unfiltered set.
    /// </summary>
    private IQueryable<ProductUom> TenantUoms()
    {
        if (!currentUser.IsSuperAdmin && currentUser.ClientTenantId is not null)
        {
            return dbContext.ProductUoms.Where(x =>
                x.ClientTenantId == currentUser.ClientTenantId ||
                x.ClientTenantId == null);
        }
        return dbContext.ProductUoms;
    }

    /// <summary>
    /// Paged, ranked catalogue search for one outlet, returning one page, the filtered total and,
    /// on request, counts for the whole outlet catalogue.
    /// </summary>
    public async Task<ProductCatalogSearchData> SearchCatalogAsync(
        string? search, string mode, int page, int pageSize,
        int? clientTenantId, int outletId, int? categoryId,
        bool includeSummary, CancellationToken cancellationToken = default)
    {
        // outletId explicit to prevent mixing (Admins): show exactly the data of this outlet,
        // so the query joins by category.OutletId.
        var q = TenantProducts().Where(p => p.IsActive
            && p.Category != null && p.Category.IsActive
            && p.Category!.OutletId == outletId);
        // Super-admin narrowed to one tenant: hard tenant filter.
        if (currentUser.IsSuperAdmin && clientTenantId is not null)
            q = q.Where(x => x.ClientTenantId == clientTenantId);

        // Catalogue-wide counts, independent of the requested category and mode.
        var catalogCount = includeSummary ? await q.CountAsync(cancellationToken) : -1;
        // -1 marks a count not computed because includeSummary was false; each computed count is
        // its own database round trip.
        var compatCount = includeSummary
            ? await q.CountAsync(x => x.CompatibilityGroupId != null, cancellationToken) : -1;
        var filtered = q;
        // Matches the category itself or its direct children only; deeper descendants are not
        // reached. Null or zero skips the filter.
        if (categoryId is > 0) filtered = filtered.Where(x => x.CategoryId == categoryId || x.Category!.ParentCategoryId == categoryId);

        // Null becomes all; all and unrecognised modes add no filter. Stock mode keeps products
        // with at least one balance row in this outlet whose quantity exceeds its reservation.
        mode = (mode ?? "all").Trim().ToLowerInvariant();
        if (mode == "compatible") filtered = filtered.Where(x => x.CompatibilityGroupId != null);
        else if (mode == "variants") filtered = filtered.Where(x => x.Variants.Any(v => v.IsActive));
        else if (mode == "stock") filtered = filtered.Where(x => dbContext.InventoryBalances.Any(balance => balance.OutletId == outletId && balance.ProductId == x.Id && balance.Quantity > balance.ReservedQuantity));

        // Search text is split on spaces and , ; / - _ into at most six tokens; each token adds
        // its own Where, so every token must match some field. Example: iphone 13-pro gives
        // iphone, 13 and pro, all three required.
        var tokens = (search ?? string.Empty).Trim().Split([' ', ',', ';', '/', '-', '_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(6);
        // Compatible mode searches only the compatibility group's name, code and supported models;
        // other modes also search product fields, category name and active variant names and
        // barcodes.
        foreach (var token in tokens) filtered = mode == "compatible"
            ? filtered.Where(x => x.CompatibilityGroup != null && (x.CompatibilityGroup.Name.Contains(token) || x.CompatibilityGroup.Code.Contains(token) || x.CompatibilityGroup.SupportedModels.Contains(token)))
            : filtered.Where(x => x.Name.Contains(token) || x.Barcode.Contains(token) || x.UniversalBarcode.Contains(token) || x.ProductCode.Contains(token) || x.BrandName.Contains(token) || x.CompanyName.Contains(token) || x.StorageLocation.Contains(token) || x.Category.Name.Contains(token) || x.CompatibilityGroup != null && (x.CompatibilityGroup.Name.Contains(token) || x.CompatibilityGroup.Code.Contains(token) || x.CompatibilityGroup.SupportedModels.Contains(token)) || x.Variants.Any(v => v.IsActive && (v.Name.Contains(token) || v.Barcode.Contains(token) || v.UniversalBarcode.Contains(token))));

        // The whole trimmed text drives ranking: products whose barcode, universal barcode,
        // product code or any variant's barcode equals it exactly come first, then names starting
        // with it, then the rest by name.
        var term = (search ?? string.Empty).Trim();
        // Counted before paging so the page number can be held within the real page count.
        var total = await filtered.CountAsync(cancellationToken);
        // Page size is held between 12 and 100. Example: total 250 with pageSize 24 gives 11
        // pages, so a requested page 20 becomes 11 and skips 240 rows; with total 0, pages is 1
        // and page 1 returns an empty list.
        pageSize = Math.Clamp(pageSize, 12, 100);
        var pages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
        page = Math.Clamp(page, 1, pages);

        // AsSplitQuery: without it Category + CompatibilityGroup + Variants
        // become LEFT JOINs that multiply rows (one product × N variants ×
        // groups). Split queries load each collection separately.
        var items = await filtered
            .OrderByDescending(x => term.Length > 0 && (x.Barcode == term || x.UniversalBarcode == term || x.ProductCode == term || x.Variants.Any(v => v.Barcode == term || v.UniversalBarcode == term)))
            .ThenByDescending(x => term.Length > 0 && x.Name.StartsWith(term))
            .ThenBy(x => x.Name)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Include(x => x.Category).ThenInclude(x => x!.Outlet)
            .Include(x => x.Variants.Where(v => v.IsActive))
            .Include(x => x.CompatibilityGroup)
            .AsSplitQuery().ToListAsync(cancellationToken);
        // TotalCount covers the filtered results across all pages, not just this page.
        return new() { Items = items, TotalCount = total, CatalogCount = catalogCount, CompatibleCount = compatCount };
    }

    /// <summary>
    /// Unpaged list of the user's active products in active categories, with optional tenant
    /// (super-admin only), outlet, search and category filters, ordered by name.
    /// </summary>
    public Task<List<Product>> GetAllAsync(string? search = null, int? categoryId = null, int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default)
    {
        var query = TenantProducts()
            .Where(x => x.IsActive
                     && x.Category != null
                     && x.Category.IsActive)
            .Include(x => x.Category)
                .ThenInclude(x => x!.Outlet)
            .Include(x => x.Variants.Where(variant => variant.IsActive))
            .Include(x => x.CompatibilityGroup)
            .AsQueryable();

        if (currentUser.IsSuperAdmin && clientTenantId is not null)
        {
            query = query.Where(x => x.ClientTenantId == clientTenantId);
        }

        if (outletId is not null)
        {
            query = query.Where(x => x.Category != null && x.Category.OutletId == outletId);
        }

        // Unlike SearchCatalogAsync, the text is matched as one untrimmed substring, not split
        // into tokens, and brand, company and category names are not searched.
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(x =>
                x.Name.Contains(search) ||
                x.Barcode.Contains(search) ||
                x.UniversalBarcode.Contains(search) ||
                x.ProductCode.Contains(search) ||
                x.StorageLocation.Contains(search) ||
                (x.CompatibilityGroup != null && (x.CompatibilityGroup.Code.Contains(search) ||
                                                  x.CompatibilityGroup.Name.Contains(search) ||
                                                  x.CompatibilityGroup.SupportedModels.Contains(search))) ||
                x.Variants.Any(variant => variant.IsActive &&
                    (variant.Name.Contains(search) ||
                     variant.Barcode.Contains(search) ||
                     variant.UniversalBarcode.Contains(search))));
        }

        // Matches the category or its direct children, as in SearchCatalogAsync.
        if (categoryId is not null)
        {
            query = query.Where(x => x.CategoryId == categoryId || x.Category.ParentCategoryId == categoryId);
        }

        return query.OrderBy(x => x.Name).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// No active filter on the product or its category, so inactive products are found by id; only
    /// active variants are loaded.
    /// </summary>
    public Task<Product?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        return TenantProducts()
            .Include(x => x.Category)
            .ThenInclude(x => x!.Outlet)
            .Include(x => x.Variants.Where(variant => variant.IsActive))
            .Include(x => x.CompatibilityGroup)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Finds an active product in an active category whose barcode or universal barcode, or one of
    /// its active variants' codes, equals the value exactly.
    /// </summary>
    public Task<Product?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        return TenantProducts()
            .Where(x => x.IsActive
                     && x.Category != null
                     && x.Category.IsActive)
            .Include(x => x.Category)
            .ThenInclude(x => x!.Outlet)
            .Include(x => x.Variants.Where(variant => variant.IsActive))
            .Include(x => x.CompatibilityGroup)
            .FirstOrDefaultAsync(x => x.Barcode == barcode ||
                                      x.UniversalBarcode == barcode ||
                                      x.Variants.Any(v => v.IsActive &&
                                          (v.Barcode == barcode || v.UniversalBarcode == barcode)), cancellationToken);
    }

    public Task<List<Category>> GetCategoriesAsync(CancellationToken cancellationToken = default)
    {
        return TenantCategories().Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the variant-name picklist from three sources in order: stored active names, built-in
    /// weight names, then names used by visible variants. known.Add returns false for a name
    /// already present, ignoring case, so each name appears once and earlier sources win.
    /// </summary>
    public async Task<List<ProductVariantName>> GetVariantNamesAsync(
        CancellationToken cancellationToken = default)
    {
        var names = await dbContext.ProductVariantNames.Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
        var known = names.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        names.AddRange(ProductVariantWeightNames.All.Where(known.Add)
            .Select(name => new ProductVariantName { Name = name, IsActive = true }));
        var used = await TenantVariants().Where(x => x.IsActive && x.Name != "")
            .Select(x => x.Name)
            .Distinct()
            .ToListAsync(cancellationToken);

        // Used names are trimmed before the duplicate check, so whitespace-only names are dropped
        // and large is skipped when Large already exists. Entries from the last two sources are
        // new, unsaved objects.
        names.AddRange(used.Select(x => x.Trim()).Where(x => x.Length > 0 && known.Add(x))
            .Select(x => new ProductVariantName { Name = x, IsActive = true }));
        // Ordered by ProductVariantWeightNames.SortOrder first, then by name ignoring case.
        return names.OrderBy(x => ProductVariantWeightNames.SortOrder(x.Name))
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Task<List<ProductUom>> GetUomsAsync(CancellationToken cancellationToken = default)
    {
        return TenantUoms().Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Loads each group's products; the tenant filter applies only when a super-admin passes a
    /// tenant id.
    /// </summary>
    public Task<List<ProductCompatibilityGroup>> GetCompatibilityGroupsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        var query = dbContext.ProductCompatibilityGroups.Include(x => x.Products).AsQueryable();
        if (currentUser.IsSuperAdmin && clientTenantId is not null)
        {
            query = query.Where(x => x.ClientTenantId == clientTenantId);
        }

        return query.Where(x => x.IsActive).OrderBy(x => x.Code).ToListAsync(cancellationToken);
    }

    public Task<ProductCompatibilityGroup?> GetCompatibilityGroupAsync(int id, CancellationToken cancellationToken = default)
    {
        return dbContext.ProductCompatibilityGroups.Include(x => x.Products).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// A null clientTenantId matches groups with no tenant, since EF Core translates the nullable
    /// comparison with null semantics; SingleOrDefault throws if more than one group matches.
    /// </summary>
    public Task<ProductCompatibilityGroup?> GetCompatibilityGroupByCodeAsync(int? clientTenantId, string code, CancellationToken cancellationToken = default)
    {
        return dbContext.ProductCompatibilityGroups.Include(x => x.Products).SingleOrDefaultAsync(x => x.ClientTenantId == clientTenantId && x.Code == code, cancellationToken);
    }

    public Task AddCompatibilityGroupAsync(ProductCompatibilityGroup group, CancellationToken cancellationToken = default) => dbContext.ProductCompatibilityGroups.AddAsync(group, cancellationToken).AsTask();

    /// <summary>
    /// Uses the same visibility as GetUomsAsync, so shared units without a tenant can be fetched by
    /// id.
    /// </summary>
    public Task<ProductUom?> GetUomAsync(int id, CancellationToken cancellationToken = default)
    {
        return TenantUoms().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public Task AddUomAsync(ProductUom uom, CancellationToken cancellationToken = default)
    {
        return dbContext.ProductUoms.AddAsync(uom, cancellationToken).AsTask();
    }

    /// <summary>
    /// Checks a barcode against one tenant and outlet across products and variants, matching either
    /// barcode field; reads the tables directly rather than through the Tenant* builders.
    /// </summary>
    public async Task<bool> BarcodeExistsAsync(string barcode, int? clientTenantId, int outletId, int excludeProductId = 0, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return false;
        }
        // A product belongs to the outlet through its own OutletId or, when that is null, through
        // its category's outlet.
        var productExists = await dbContext.Products.AnyAsync(x =>
            x.ClientTenantId == clientTenantId &&
            (x.OutletId == outletId ||
             (x.OutletId == null && x.Category != null && x.Category.OutletId == outletId)) &&
            (x.Barcode == barcode || x.UniversalBarcode == barcode) &&
            x.Id != excludeProductId, cancellationToken);
        // Variants are excluded by ProductId, so the edited product's own variants never count as
        // clashes; the variant query runs only when no product matched.
        return productExists || await dbContext.ProductVariants.AnyAsync(x =>
            x.ClientTenantId == clientTenantId &&
            (x.OutletId == outletId ||
             (x.OutletId == null && x.Product != null && x.Product.Category != null &&
              x.Product.Category.OutletId == outletId)) &&
            (x.Barcode == barcode || x.UniversalBarcode == barcode) &&
            x.ProductId != excludeProductId, cancellationToken);
    }

    /// <summary>
    /// Returns the highest 9-digit numeric barcode across the tenant's products and variants, or
    /// null if none; all candidates have the same length, so text order equals numeric order and
    /// 000000100 sorts above 000000099.
    /// </summary>
    public Task<string?> GetLastGeneratedBarcodeAsync(int? clientTenantId, CancellationToken cancellationToken = default)
    {
        return dbContext.Products.Where(x => x.ClientTenantId == clientTenantId && x.Barcode.Length == 9 && EF.Functions.Like(x.Barcode, "[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]"))
            .Select(x => x.Barcode)
            .Concat(dbContext.ProductVariants.Where(x => x.ClientTenantId == clientTenantId && x.Barcode.Length == 9 && EF.Functions.Like(x.Barcode, "[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]")).Select(x => x.Barcode))
            .OrderByDescending(x => x)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public Task AddInventoryAuditAsync(InventoryAuditLog auditLog, CancellationToken cancellationToken = default)
    {
        return dbContext.Set<InventoryAuditLog>().AddAsync(auditLog, cancellationToken).AsTask();
    }

    /// <summary>
    /// Audit rows follow the same visibility tiers as products, newest first with id breaking ties
    /// on equal timestamps; take is held between 20 and 500.
    /// </summary>
    public Task<List<InventoryAuditLog>> GetInventoryAuditAsync(int take = 100, CancellationToken cancellationToken = default)
    {
        var query = currentUser.IsSuperAdmin
            ? dbContext.Set<InventoryAuditLog>()
            : currentUser.ClientTenantId is not null
                ? dbContext.Set<InventoryAuditLog>().Where(x => x.ClientTenantId == currentUser.ClientTenantId)
                : currentUser.OutletIds.Count == 0
                    ? dbContext.Set<InventoryAuditLog>().Where(_ => false)
                    : dbContext.Set<InventoryAuditLog>().Where(x =>
                        OutletTenantIds().Any(tenantId => tenantId == x.ClientTenantId));

        return query
            .Include(x => x.Product)
            .Include(x => x.ProductVariant)
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Take(Math.Clamp(take, 20, 500))
            .ToListAsync(cancellationToken);
    }

    public Task AddAsync(Product product, CancellationToken cancellationToken = default)
    {
        return dbContext.Products.AddAsync(product, cancellationToken).AsTask();
    }

    public Task<BarcodeLabelSettings?> GetBarcodeLabelSettingsAsync(int clientTenantId, CancellationToken cancellationToken = default)
    {
        return dbContext.BarcodeLabelSettings.FirstOrDefaultAsync(x => x.ClientTenantId == clientTenantId, cancellationToken);
    }

    public Task AddBarcodeLabelSettingsAsync(BarcodeLabelSettings settings, CancellationToken cancellationToken = default)
    {
        return dbContext.BarcodeLabelSettings.AddAsync(settings, cancellationToken).AsTask();
    }

    public void UpdateBarcodeLabelSettings(BarcodeLabelSettings settings)
    {
        dbContext.BarcodeLabelSettings.Update(settings);
    }

    /// <summary>
    /// Update marks the product and reachable entities that have key values as modified, and adds
    /// reachable entities without one, so the loaded graph is written on save.
    /// </summary>
    public void Update(Product product)
    {
        dbContext.Products.Update(product);
    }

    /// <summary>
    /// Limited to the user's visible products and to one tenant, category and outlet; the name must
    /// be equal as compared by the database.
    /// </summary>
    public Task<bool> OutletProductNameExistsAsync(int clientTenantId, int outletId, int categoryId, string name, CancellationToken cancellationToken = default) =>
        TenantProducts().AnyAsync(product => product.ClientTenantId == clientTenantId
                                             && product.CategoryId == categoryId
                                             && product.Category != null
                                             && product.Category.OutletId == outletId
                                             && product.Name == name,
            cancellationToken);

    /// <summary>
    /// Lists the outlet-specific products that share one catalogue master sync id, in one query.
    /// Available stock is the sum of quantity minus reserved over matching balances; the nullable
    /// cast lets an empty sum come back null and become 0. A missing outlet name becomes an empty
    /// string.
    /// </summary>
    public Task<List<ProductOutletAvailabilityDto>> GetOutletAvailabilityAsync(
        int clientTenantId,
        Guid catalogMasterSyncId,
        CancellationToken cancellationToken = default) => dbContext.Products.AsNoTracking()
        .Where(product => product.ClientTenantId == clientTenantId
                          && product.CatalogMasterSyncId == catalogMasterSyncId
                          && product.OutletId != null)
        .Select(product => new ProductOutletAvailabilityDto
        {
            OutletId = product.OutletId!.Value,
            OutletName = dbContext.Outlets.Where(outlet => outlet.Id == product.OutletId)
                .Select(outlet => outlet.Name).FirstOrDefault() ?? string.Empty,
            ProductId = product.Id,
            IsActive = product.IsActive,
            SellingPrice = product.SellingPrice,
            AvailableQuantity = dbContext.InventoryBalances
                .Where(balance => balance.ClientTenantId == clientTenantId
                                  && balance.OutletId == product.OutletId
                                  && balance.ProductId == product.Id)
                .Sum(balance => (decimal?)(balance.Quantity - balance.ReservedQuantity)) ?? 0
        })
        .OrderBy(row => row.OutletName)
        .ToListAsync(cancellationToken);

    /// <summary>
    /// Only marks the product for deletion; the row is removed when the caller saves.
    /// </summary>
    public void Remove(Product product)
    {
        dbContext.Products.Remove(product);
    }
}
