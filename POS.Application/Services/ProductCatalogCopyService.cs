/*
 * Shares products from one outlet's catalogue into another outlet of the same tenant. AnalyzeAsync
 * validates the request, loads both catalogues and sorts every source product into one of the four
 * preview statuses. PreviewAsync returns only that classification. CopyAsync runs the analysis
 * again and then works in three steps: it maps or creates the needed categories, parents first; it
 * sends products that sit directly in a parent category into a "General" subcategory; and it
 * creates each Ready product with zero stock, counting each outcome. Categories and products are
 * matched across outlets by trimmed, upper-cased category paths joined with " > ", compared
 * case-insensitively.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public sealed class ProductCatalogCopyService : IProductCatalogCopyService
{
    /// <summary>
    /// The repositories answer direct lookups: an outlet's tenant, and whether a product name
    /// already exists. The services read and save categories and products, and fetch their photos.
    /// </summary>
    private readonly ICategoryRepository _categoryRepository;
    private readonly IProductRepository _productRepository;
    private readonly ICategoryService _categories;
    private readonly IProductService _products;
    private readonly ICurrentUserContext _currentUser;

    /// <summary>
    /// Status strings stored on preview items. CopyAsync creates only the items whose status is
    /// Ready.
    /// </summary>
    private const string PreviewStatusReady = "Ready";
    private const string PreviewStatusAlreadyShared = "AlreadyShared";
    private const string PreviewStatusExisting = "Existing";
    private const string PreviewStatusConflict = "Conflict";

    public ProductCatalogCopyService(
        ICategoryRepository categoryRepository,
        IProductRepository productRepository,
        ICategoryService categoryService,
        IProductService productService,
        ICurrentUserContext currentUser)
    {
        _categoryRepository = categoryRepository;
        _productRepository = productRepository;
        _categories = categoryService;
        _products = productService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Runs the full analysis and returns only its classification. Nothing is created on this path.
    /// </summary>
    public async Task<ProductCatalogCopyPreviewDto> PreviewAsync(
        ProductCatalogCopyRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var analysis = await AnalyzeAsync(request, cancellationToken);
        return analysis.Preview;
    }

    /// <summary>
    /// The analysis is run again here instead of reusing an earlier preview, so every count and
    /// status reflects both catalogues at the moment the copy runs.
    /// </summary>
    public async Task<ProductCatalogCopyResultDto> CopyAsync(
        ProductCatalogCopyRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var analysis = await AnalyzeAsync(request, cancellationToken);
        // Skipped starts as the sum of all non-Ready items. For example, 2 already shared + 1
        // existing + 3 conflicts gives 6. Name matches found later in the product loop add to it.
        var result = new ProductCatalogCopyResultDto
        {
            SourceProductCount = analysis.Preview.SourceProductCount,
            ProductsAlreadyShared = analysis.Preview.AlreadyShared,
            ProductsMatchedExisting = analysis.Preview.ExistingMatches,
            ProductsConflicting = analysis.Preview.Conflicts,
            ProductsSkipped = analysis.Preview.AlreadyShared + analysis.Preview.ExistingMatches + analysis.Preview.Conflicts
        };
        // With nothing Ready, no categories are created and only the summary warnings are
        // returned.
        if (analysis.Preview.ReadyToShare == 0)
        {
            AddSummaryWarnings(result);
            return result;
        }

        // Keyed by case-insensitive destination path. It is updated as categories are created, so
        // the General step and later lookups see categories added during this run.
        var destinationByPath = BuildCategoryPathLookup(analysis.DestinationCategories);
        var sourceById = analysis.SourceCategories.ToDictionary(category => category.Id);
        // Maps each source category id to its destination category id. A child can be created only
        // after its parent's entry exists here.
        var categoryMap = new Dictionary<int, int>();

        // RequiredCategoryIds includes the ancestors of every category that holds Ready products.
        // Sorting by ParentCategoryId ?? 0 tends to put roots first, but the while loop below is
        // what enforces parent-before-child order.
        var pendingCategories = analysis.SourceCategories
            .Where(category => analysis.RequiredCategoryIds.Contains(category.Id))
            .OrderBy(category => category.ParentCategoryId ?? 0)
            .ThenBy(category => category.Name)
            .ToList();
        // Each pass handles every pending category whose parent is already mapped. A deep chain
        // may need several passes when the sort order lists a child before its parent.
        while (pendingCategories.Count > 0)
        {
            var progressed = false;
            foreach (var source in pendingCategories.ToList())
            {
                // A category is deferred until its parent has a destination id, so the categoryMap
                // lookup below cannot miss.
                if (source.ParentCategoryId is { } sourceParentId && !categoryMap.ContainsKey(sourceParentId))
                    continue;

                var path = CategoryPath(source, sourceById);
                // A destination category with the same full path is reused as is. Nothing is
                // created and its fields are not updated.
                if (destinationByPath.TryGetValue(path, out var existing))
                {
                    categoryMap[source.Id] = existing.Id;
                    result.CategoriesMatched++;
                }
                else
                {
                    // The photo is fetched only when the source category has an image hash. If the
                    // fetch returns null, ContentBase64 is null.
                    var created = await _categories.SaveOutletAssignmentAsync(new CategoryUpsertDto
                    {
                        ClientTenantId = analysis.TenantId,
                        OutletId = request.DestinationOutletId,
                        ParentCategoryId = source.ParentCategoryId is int parentId ? categoryMap[parentId] : null,
                        Name = source.Name,
                        Description = source.Description,
                        ImageChange = source.ImageSha256 is null
                            ? null
                            : new CataloguePhotoChangeDto
                            {
                                ContentBase64 = (await _categories.GetPhotoAsync(source.Id, cancellationToken))?.ContentBase64
                            },
                        IsActive = source.IsActive
                    }, cancellationToken);

                    categoryMap[source.Id] = created.Id;
                    // The new category is registered under its path so the General lookup below
                    // finds it.
                    destinationByPath[path] = created;
                    result.CategoriesCreated++;
                }

                // The foreach iterates a ToList snapshot, so removing from pendingCategories here
                // does not disturb the current pass.
                pendingCategories.Remove(source);
                progressed = true;
            }

            // A pass with no progress means every remaining category waits on a parent that will
            // never be mapped. That happens when the parent is absent from the source list or the
            // parents form a cycle.
            if (!progressed)
                throw new BusinessRuleException("The source category hierarchy is incomplete or circular.");
        }

        // Products that sit directly in a category with subcategories cannot stay there. They are
        // redirected to a "General" child of that category.
        var parentCategoryPaths = analysis.ParentCategoryPaths;
        var readyIds = analysis.Preview.Items
            .Where(item => item.Status == PreviewStatusReady)
            .Select(item => item.SourceProductId)
            .ToHashSet();

        // Keys are source category ids and values are destination category ids. The map starts
        // from categoryMap and is overridden only for redirected categories.
        var destinationCategoryByProductId = new Dictionary<int, int>(categoryMap);
        // Every Ready product's category is present in sourceById, because the analysis marks
        // products with an unknown category as Conflict, so the indexer below does not miss.
        foreach (var sourceId in analysis.SourceProducts
                     .Where(product => readyIds.Contains(product.Id))
                     .Select(product => product.CategoryId)
                     .Distinct())
        {
            var sourceCategory = sourceById[sourceId];
            var sourcePath = CategoryPath(sourceCategory, sourceById);
            // Example: source "DRINKS" has child "TEA". Products placed directly in DRINKS get the
            // path "DRINKS > GENERAL". A category without children keeps its own path and its
            // existing mapping.
            var path = DestinationProductCategoryPath(sourcePath, parentCategoryPaths);
            if (path == sourcePath) continue;
            // If no General category exists at that path, one is created under the mapped
            // destination parent, active and with no description.
            if (!destinationByPath.TryGetValue(path, out var leaf))
            {
                leaf = await _categories.SaveOutletAssignmentAsync(new CategoryUpsertDto
                {
                    ClientTenantId = analysis.TenantId,
                    OutletId = request.DestinationOutletId,
                    ParentCategoryId = categoryMap[sourceId],
                    Name = "General",
                    IsActive = true
                }, cancellationToken);
                destinationByPath[path] = leaf;
                result.CategoriesCreated++;
            }
            // A General category that has its own children cannot hold products. Throwing here
            // stops the copy before any product is created.
            if (destinationByPath.Values.Any(category => category.ParentCategoryId == leaf.Id))
                throw new BusinessRuleException($"{path} must be a final category before sharing these products.");
            destinationCategoryByProductId[sourceId] = leaf.Id;
            // One warning is added per redirected source category, not per product.
            AddWarning(result, $"Products assigned to parent category {sourceById[sourceId].Name} are shared into its General subcategory; the source is unchanged.");
        }

        // Products are created in name order, and cancellation is checked before each one.
        foreach (var source in analysis.SourceProducts
                     .Where(product => readyIds.Contains(product.Id))
                     .OrderBy(product => product.Name))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only a category missing from the map lands here. The product is counted as failed
            // and not created.
            if (!destinationCategoryByProductId.TryGetValue(source.CategoryId, out var destinationCategoryId))
            {
                result.ProductsFailed++;
                AddWarning(result, $"{source.Name}: its source category could not be mapped.");
                continue;
            }

            // This check runs against the destination at copy time, so a same-named product in the
            // target category that the analysis did not match is still skipped rather than
            // duplicated.
            if (await _productRepository.OutletProductNameExistsAsync(
                    analysis.TenantId,
                    request.DestinationOutletId,
                    destinationCategoryId,
                    source.Name,
                    cancellationToken))
            {
                result.ProductsSkipped++;
                result.ProductsMatchedExisting++;
                continue;
            }

            // Only BusinessRuleException and InvalidOperationException are absorbed per product.
            // Any other exception ends the whole copy.
            try
            {
                var destination = ToDestinationProduct(source, analysis.TenantId, request.DestinationOutletId, destinationCategoryId);

                // The photo is copied only when the source product has an image hash.
                if (source.ImageSha256 is not null)
                {
                    destination.ImageChange = new CataloguePhotoChangeDto
                    {
                        ContentBase64 = (await _products.GetPhotoAsync(source.Id, cancellationToken))?.ContentBase64
                    };
                }

                await _products.SaveOutletAssignmentAsync(destination, cancellationToken);
                result.ProductsCreated++;
            }
            catch (Exception exception) when (
                exception is BusinessRuleException or InvalidOperationException)
            {
                result.ProductsFailed++;
                AddWarning(result, $"{source.Name}: {exception.Message}");
            }
        }

        AddSummaryWarnings(result);
        // CopyQuantities only adds this warning. ToDestinationProduct always sets stock to zero,
        // whichever mode is chosen.
        if (request.StockMode == "CopyQuantities")
            AddWarning(result, "Stock was kept at zero. Move physical quantity with Stock Transfer so the source decreases and destination increases exactly once.");
        if (result.ProductsCreated > 0)
            AddWarning(result, "The destination Hub receives these catalogue assignments through Cloud configuration sync, including when it reconnects later.");

        return result;
    }

    /// <summary>
    /// All validation happens before any catalogue is loaded. The order is: distinct outlets, valid
    /// stock mode, both outlets resolvable, same tenant as the request, then the user's tenant
    /// scope.
    /// </summary>
    private async Task<CatalogAnalysis> AnalyzeAsync(ProductCatalogCopyRequestDto request, CancellationToken cancellationToken)
    {
        if (request.SourceOutletId == request.DestinationOutletId)
            throw new BusinessRuleException("Source and destination must be different outlets.");
        if (request.StockMode is not ("Zero" or "CopyQuantities"))
            throw new BusinessRuleException("Choose a valid stock copy option.");

        var sourceTenantId = await _categoryRepository.GetOutletClientTenantIdAsync(request.SourceOutletId, cancellationToken);
        if (sourceTenantId is null)
            throw new BusinessRuleException("Source outlet was not found or is not available to this user.");
        var destinationTenantId = await _categoryRepository.GetOutletClientTenantIdAsync(request.DestinationOutletId, cancellationToken);
        if (destinationTenantId is null)
            throw new BusinessRuleException("Destination outlet was not found or is not available to this user.");
        // Both outlets must belong to the same tenant, and that tenant must equal
        // request.ClientTenantId.
        if (sourceTenantId != destinationTenantId || sourceTenantId != request.ClientTenantId)
            throw new BusinessRuleException("Products can only be shared between outlets of the same business.");
        // A user who is not super admin and has a tenant id must match the source tenant. A user
        // without a tenant id passes this check.
        if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId is int scopedTenantId && scopedTenantId != sourceTenantId)
            throw new UnauthorizedAccessException("This business is outside the signed-in user's scope.");

        var sourceCategories = await _categories.GetAllAsync(sourceTenantId, request.SourceOutletId, cancellationToken);
        var destinationCategories = await _categories.GetAllAsync(destinationTenantId, request.DestinationOutletId, cancellationToken);
        var sourceProducts = await _products.GetAllAsync(clientTenantId: sourceTenantId, outletId: request.SourceOutletId, cancellationToken: cancellationToken);
        var destinationProducts = await _products.GetAllAsync(clientTenantId: destinationTenantId, outletId: request.DestinationOutletId, cancellationToken: cancellationToken);

        var sourceById = sourceCategories.ToDictionary(category => category.Id);
        var destinationById = destinationCategories.ToDictionary(category => category.Id);

        // These are the paths of categories that have children in either catalogue, collected
        // case-insensitively. A path that is a parent on either side sends its products into
        // General.
        var parentCategoryPaths = sourceCategories
            .Where(c => sourceCategories.Any(child => child.ParentCategoryId == c.Id))
            .Select(c => CategoryPath(c, sourceById))
            .Concat(destinationCategories
                .Where(c => destinationCategories.Any(child => child.ParentCategoryId == c.Id))
                .Select(c => CategoryPath(c, destinationById)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var destinationCategoryPaths = destinationCategories
            .Select(category => CategoryPath(category, destinationById))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Guid.Empty is excluded so products with no master sync id never count as already shared.
        var destinationMasterIds = destinationProducts
            .Where(product => product.CatalogMasterSyncId != Guid.Empty)
            .Select(product => product.CatalogMasterSyncId)
            .ToHashSet();
        // Identity is "PATH:NAME", using the destination path of each existing product.
        var destinationIdentities = destinationProducts
            .Select(product => ProductKey(CategoryPathForProduct(product, destinationById), product.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var destinationProductCodes = destinationProducts
            .Select(product => Normalize(product.ProductCode))
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var destinationBarcodes = destinationProducts
            .SelectMany(ProductBarcodes)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Checks below run in a fixed order and the first match decides the status. For example, a
        // product whose master id is already in the destination is AlreadyShared even if its
        // product code also clashes.
        var preview = new ProductCatalogCopyPreviewDto { SourceProductCount = sourceProducts.Count };
        var sourceIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sourceProductCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sourceProducts.OrderBy(product => product.Name))
        {
            // If the product's category id is unknown, the path falls back to its stored category
            // name.
            var sourcePath = CategoryPathForProduct(source, sourceById);
            var path = DestinationProductCategoryPath(sourcePath, parentCategoryPaths);
            var item = new ProductCatalogCopyPreviewItemDto
            {
                SourceProductId = source.Id,
                ProductName = source.Name,
                CategoryPath = path,
                Status = PreviewStatusReady,
                Reason = path == sourcePath
                    ? "Ready to share with zero opening stock."
                    : "Ready to share into the destination General subcategory with zero opening stock; source category stays unchanged."
            };

            var identity = ProductKey(path, source.Name);
            var productCode = Normalize(source.ProductCode);
            // This catches products whose category id is absent from the source categories, even
            // though a fallback path was still computed.
            if (!sourceById.ContainsKey(source.CategoryId))
            {
                item.Status = PreviewStatusConflict;
                item.Reason = "The source category is unavailable. Repair the source product before sharing it.";
                preview.Conflicts++;
            }
            else if (path != sourcePath && parentCategoryPaths.Contains(path))
            {
                item.Status = PreviewStatusConflict;
                item.Reason = "The destination General category has subcategories. Choose a final category before sharing this item.";
                preview.Conflicts++;
            }
            else if (source.CatalogMasterSyncId != Guid.Empty && destinationMasterIds.Contains(source.CatalogMasterSyncId))
            {
                item.Status = PreviewStatusAlreadyShared;
                item.Reason = "Already linked to this destination; it will not be created again.";
                preview.AlreadyShared++;
            }
            else if (destinationIdentities.Contains(identity))
            {
                item.Status = PreviewStatusExisting;
                item.Reason = "The destination already has this product in the same category; it will remain unchanged.";
                preview.ExistingMatches++;
            }
            else if (productCode.Length > 0 && destinationProductCodes.Contains(productCode))
            {
                item.Status = PreviewStatusConflict;
                item.Reason = $"Product code {source.ProductCode} belongs to another destination product. Resolve it before sharing this item.";
                preview.Conflicts++;
            }
            else if (ProductBarcodes(source).FirstOrDefault(destinationBarcodes.Contains) is { Length: > 0 } conflictingBarcode)
            {
                item.Status = PreviewStatusConflict;
                item.Reason = $"Barcode {conflictingBarcode} belongs to another destination product. Resolve it before sharing this item.";
                preview.Conflicts++;
            }
            else if (!sourceIdentities.Add(identity))
            {
                item.Status = PreviewStatusConflict;
                item.Reason = "The source contains another product with the same category and name. Keep one product identity before sharing.";
                preview.Conflicts++;
            }
            else if (productCode.Length > 0 && !sourceProductCodes.Add(productCode))
            {
                item.Status = PreviewStatusConflict;
                item.Reason = $"Product code {source.ProductCode} is repeated in the source catalogue. Make it unique before sharing.";
                preview.Conflicts++;
            }
            else
            {
                preview.ReadyToShare++;
            }

            preview.Items.Add(item);
        }

        // Only Ready products drive the category counts below.
        var readyIds = preview.Items
            .Where(item => item.Status == PreviewStatusReady)
            .Select(item => item.SourceProductId)
            .ToHashSet();
        var requiredCategoryIds = RequiredCategoryIds(sourceProducts.Where(product => readyIds.Contains(product.Id)), sourceById);
        // A required category counts as matched when a destination category has the same full
        // path. The rest will be created.
        preview.CategoriesMatched = requiredCategoryIds.Count(categoryId => destinationCategoryPaths.Contains(CategoryPath(sourceById[categoryId], sourceById)));
        preview.CategoriesToCreate = requiredCategoryIds.Count - preview.CategoriesMatched;
        var requiredCategoryPaths = requiredCategoryIds.Select(id => CategoryPath(sourceById[id], sourceById)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This adds the General categories that the copy will create. It takes Ready products
        // whose source path is a parent path, maps each to "PATH > GENERAL", and counts the
        // distinct results found neither in the destination nor among required paths.
        preview.CategoriesToCreate += sourceProducts
            .Where(p => readyIds.Contains(p.Id))
            .Select(p => CategoryPathForProduct(p, sourceById))
            .Where(parentCategoryPaths.Contains)
            .Select(path => DestinationProductCategoryPath(path, parentCategoryPaths))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(path => !destinationCategoryPaths.Contains(path) && !requiredCategoryPaths.Contains(path));

        // sourceTenantId was checked for null above, so .Value is set.
        return new CatalogAnalysis(sourceTenantId.Value, sourceCategories, destinationCategories, sourceProducts, requiredCategoryIds, preview, parentCategoryPaths);
    }

    /// <summary>
    /// Copies a source product into an upsert for the destination outlet and category. Stock is
    /// zero on the product and on every variant, and Guid.Empty sync ids become null.
    /// </summary>
    private static ProductUpsertDto ToDestinationProduct(ProductDto source, int tenantId, int destinationOutletId, int destinationCategoryId) =>
        new()
        {
            ClientTenantId = tenantId,
            OutletId = destinationOutletId,
            CatalogMasterSyncId = source.CatalogMasterSyncId == Guid.Empty ? null : source.CatalogMasterSyncId,
            Name = source.Name,
            BarcodeLabelName = source.BarcodeLabelName,
            Barcode = source.Barcode,
            UniversalBarcode = source.UniversalBarcode,
            BrandName = source.BrandName,
            CompanyName = source.CompanyName,
            ProductCode = source.ProductCode,
            FoodType = source.FoodType,
            KitchenDepartment = source.KitchenDepartment,
            Uom = source.Uom,
            HsnCode = source.HsnCode,
            GstType = source.GstType,
            CategoryId = destinationCategoryId,
            PurchasePrice = source.PurchasePrice,
            SellingPrice = source.SellingPrice,
            WholesalePrice = source.WholesalePrice,
            SpecialPrice = source.SpecialPrice,
            TaxRate = source.TaxRate,
            CessRate = source.CessRate,
            SalesCommissionPercent = source.SalesCommissionPercent,
            TrackStock = source.TrackStock,
            StockQuantity = 0,
            ReorderLevel = source.ReorderLevel,
            ReorderQuantity = source.ReorderQuantity,
            ExpiryAlertDays = source.ExpiryAlertDays,
            TrackingMode = source.TrackingMode,
            WarrantyMonths = source.WarrantyMonths,
            StorageLocation = source.StorageLocation,
            CompatibilityGroupId = source.CompatibilityGroupId,
            IsQuickItem = source.IsQuickItem,
            IsActive = source.IsActive,
            Variants = source.Variants.Select(variant => new ProductVariantUpsertDto
            {
                CatalogVariantSyncId = variant.CatalogVariantSyncId == Guid.Empty ? null : variant.CatalogVariantSyncId,
                Name = variant.Name,
                Barcode = variant.Barcode,
                UniversalBarcode = variant.UniversalBarcode,
                PurchasePrice = variant.PurchasePrice,
                SellingPrice = variant.SellingPrice,
                TrackStock = variant.TrackStock,
                StockQuantity = 0,
                ReorderLevel = variant.ReorderLevel,
                IsDefault = variant.IsDefault,
                IsActive = variant.IsActive
            }).ToList()
        };

    /// <summary>
    /// Builds a path-to-category lookup. When two categories share a path, ignoring case, the first
    /// in input order is kept.
    /// </summary>
    private static Dictionary<string, CategoryDto> BuildCategoryPathLookup(IReadOnlyCollection<CategoryDto> categories)
    {
        var byId = categories.ToDictionary(category => category.Id);
        return categories
            .GroupBy(category => CategoryPath(category, byId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The fallback is a single upper-cased name segment with no parent path.
    /// </summary>
    private static string CategoryPathForProduct(ProductDto product, IReadOnlyDictionary<int, CategoryDto> categories) =>
        categories.TryGetValue(product.CategoryId, out var category)
            ? CategoryPath(category, categories)
            : product.CategoryName.Trim().ToUpperInvariant();

    /// <summary>
    /// Walks from the category up to its root, pushing trimmed names. The stack then yields them
    /// root first, e.g. Tea under Drinks gives "DRINKS &gt; TEA". The seen set stops cycles, and a
    /// missing parent ends the walk with a shorter path.
    /// </summary>
    private static string CategoryPath(CategoryDto category, IReadOnlyDictionary<int, CategoryDto> byId)
    {
        var parts = new Stack<string>();
        CategoryDto? cursor = category;
        var seen = new HashSet<int>();
        while (cursor is not null && seen.Add(cursor.Id))
        {
            parts.Push(cursor.Name.Trim());
            if (cursor.ParentCategoryId is not { } parentId || !byId.TryGetValue(parentId, out var parent))
                break;
            cursor = parent;
        }
        return string.Join(" > ", parts).ToUpperInvariant();
    }

    /// <summary>
    /// Collects the product's and its variants' barcodes and universal barcodes. Each is
    /// normalized, blanks are dropped and duplicates are removed.
    /// </summary>
    private static IEnumerable<string> ProductBarcodes(ProductDto product) =>
        new[] { product.Barcode, product.UniversalBarcode }
            .Concat(product.Variants.SelectMany(variant => new[] { variant.Barcode, variant.UniversalBarcode }))
            .Select(Normalize)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: path "DRINKS &gt; TEA" and name " green tea" give "DRINKS &gt; TEA:GREEN TEA".
    /// </summary>
    private static string ProductKey(string categoryPath, string name) => $"{categoryPath}:{Normalize(name)}";

    /// <summary>
    /// Example: "DRINKS" becomes "DRINKS &gt; GENERAL" when it is a parent path. Any other path is
    /// returned unchanged.
    /// </summary>
    private static string DestinationProductCategoryPath(string path, HashSet<string> parentPaths) =>
        parentPaths.Contains(path) ? $"{path} > GENERAL" : path;

    /// <summary>
    /// Trims and upper-cases the value. Null becomes an empty string, which callers treat as "no
    /// value".
    /// </summary>
    private static string Normalize(string? value) => value?.Trim().ToUpperInvariant() ?? string.Empty;

    /// <summary>
    /// Walks each product's category up to its root and collects every id on the way. A walk stops
    /// at an unknown id, at a root, or at an id already collected. So shared ancestors are walked
    /// once, and cycles end.
    /// </summary>
    private static HashSet<int> RequiredCategoryIds(IEnumerable<ProductDto> products, IReadOnlyDictionary<int, CategoryDto> categories)
    {
        var result = new HashSet<int>();
        foreach (var product in products)
        {
            var id = product.CategoryId;
            while (categories.TryGetValue(id, out var category) && result.Add(id) && category.ParentCategoryId is int parentId)
                id = parentId;
        }
        return result;
    }

    /// <summary>
    /// Carries the analysis results from AnalyzeAsync to CopyAsync so the copy reuses the same
    /// lists and preview.
    /// </summary>
    private sealed record CatalogAnalysis(
        int TenantId,
        List<CategoryDto> SourceCategories,
        List<CategoryDto> DestinationCategories,
        List<ProductDto> SourceProducts,
        HashSet<int> RequiredCategoryIds,
        ProductCatalogCopyPreviewDto Preview,
        HashSet<string> ParentCategoryPaths);

    /// <summary>
    /// Reports counts that are already on the result. After the copy this includes the name matches
    /// found during the product loop.
    /// </summary>
    private static void AddSummaryWarnings(ProductCatalogCopyResultDto result)
    {
        if (result.ProductsAlreadyShared > 0)
            AddWarning(result, $"{result.ProductsAlreadyShared} product(s) were already shared and were safely skipped.");
        if (result.ProductsMatchedExisting > 0)
            AddWarning(result, $"{result.ProductsMatchedExisting} matching destination product(s) were left unchanged.");
        if (result.ProductsConflicting > 0)
            AddWarning(result, $"{result.ProductsConflicting} identity, product-code or barcode conflict(s) were not copied. Review both catalogues before retrying.");
    }

    /// <summary>
    /// At most 30 warnings are kept. Any later ones are dropped without notice.
    /// </summary>
    private static void AddWarning(ProductCatalogCopyResultDto result, string warning)
    {
        if (result.Warnings.Count < 30) result.Warnings.Add(warning);
    }
}
