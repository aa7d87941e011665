/*
 * Manages the product catalogue for outlets. It searches and lists products with their outlet
 * stock balances, and it creates, edits and deletes products along with their variants, barcodes,
 * photos and opening stock. It also runs bulk imports and maintains units of measure,
 * compatibility groups and per-tenant barcode label settings. Every product write goes through
 * WriteProductAsync, which locks the row, reads a before and after copy, enforces tenant and
 * outlet scope and the optional outlet guard, and passes a snapshot to the optional recorder.
 * SaveCoreAsync validates roles, tenant features and category rules, fills the entity, resolves
 * barcodes, applies variants, saves, and then records opening stock as adjustment movements.
 * BulkImportAsync turns each row into a ProductUpsertDto and sends it through SaveAsync, so
 * imported products pass the same checks as manual saves.
 */
using Microsoft.Extensions.DependencyInjection;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using System.Text.Json;

namespace POS.Application.Services
{
    /// <summary>
    /// Keeps no per-call state beyond its injected collaborators. The three nullable collaborators
    /// are optional, and the step each one drives is skipped when it is absent.
    /// </summary>
    public class ProductService : IProductService
    {
        private readonly IProductRepository _repository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserContext _currentUser;
        private readonly ITenantFeatureRepository _tenantFeatureRepository;
        private readonly IStockMovementRepository _stockMovementRepository;
        /// <summary>
        /// When null, WriteProductAsync records no catalogue snapshot after a write.
        /// </summary>
        private readonly IOfflineOperationRecorder? _recorder;
        /// <summary>
        /// When null, neither EnsureCloudWriteAllowedAsync call in WriteProductAsync runs.
        /// </summary>
        private readonly IOutletOperationalModeGuard? _operationalGuard;
        /// <summary>
        /// Handed as-is to CataloguePhotoChanges.Resolve, which therefore receives null when no
        /// processor was supplied.
        /// </summary>
        private readonly ICataloguePhotoProcessor? _photoProcessor;

        /// <summary>
        /// Reads through GetForSyncAsync so that Category is available, because a product without
        /// its own OutletId is scope-checked against its category's outlet. Returns null when no
        /// image is stored. When an image exists, ImageSizeBytes is read with the null-forgiving
        /// operator, so a stored image is expected to carry its size.
        /// </summary>
        public async Task<CataloguePhotoDto?> GetPhotoAsync(int id, CancellationToken ct = default)
        {
            var product = await _repository.GetForSyncAsync(id, ct) ?? throw new BusinessRuleException("Product not found.");
            CataloguePhotoChanges.EnsureScope(_currentUser, product.ClientTenantId, product.OutletId ?? product.Category?.OutletId);
            return product.ImageBase64 is null ? null : new(product.ImageBase64, product.ImageSha256, product.ImageSizeBytes!.Value);
        }

        /// <summary>
        /// Runs the photo change inside WriteProductAsync, so it gets the same lock, scope checks
        /// and snapshot recording as a full product save. The id for the after-read comes from the
        /// returned DTO.
        /// </summary>
        public Task<ProductDto> SavePhotoAsync(
            int id,
            CataloguePhotoChangeDto request,
            CancellationToken ct = default) => WriteProductAsync(id, async () =>
        {
            var row = await _repository.GetByIdAsync(id, ct)
                ?? throw new BusinessRuleException("Product not found.");
            // ApplyPhoto checks scope before it touches any image field, so an out-of-scope
            // request throws before anything changes.
            ApplyPhoto(row, request);
            row.UpdatedAt = DateTime.UtcNow;
            // Copies the category's outlet onto a product that has none. An existing OutletId is
            // kept.
            row.OutletId ??= row.Category?.OutletId;
            await _unitOfWork.SaveChangesAsync(ct);
            return row.ToDto();
        },
            x => x.Id,
            ct);

        /// <summary>
        /// All three image fields are set together from one resolved result, so content, hash and
        /// size cannot come from different images. When Resolve returns null, all three are
        /// cleared. Resolve receives the stored hash alongside the request and the optional
        /// processor.
        /// </summary>
        private void ApplyPhoto(Product row, CataloguePhotoChangeDto request)
        {
            CataloguePhotoChanges.EnsureScope(_currentUser, row.ClientTenantId, row.OutletId ?? row.Category?.OutletId);
            var updated = CataloguePhotoChanges.Resolve(row.ImageSha256, request, _photoProcessor);
            row.ImageBase64 = updated?.ContentBase64;
            row.ImageSha256 = updated?.Sha256;
            row.ImageSizeBytes = updated?.SizeBytes;
        }

        /// <summary>
        /// The last three dependencies default to null, so the service can be built without offline
        /// recording, outlet mode checks or photo processing.
        /// </summary>
        public ProductService(
            IProductRepository repository,
            IUnitOfWork unitOfWork,
            ICurrentUserContext currentUser,
            ITenantFeatureRepository tenantFeatureRepository,
            IStockMovementRepository stockMovementRepository,
            IOfflineOperationRecorder? recorder = null,
            IOutletOperationalModeGuard? operationalGuard = null,
            ICataloguePhotoProcessor? photoProcessor = null)
        {
            _repository = repository;
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _tenantFeatureRepository = tenantFeatureRepository;
            _stockMovementRepository = stockMovementRepository;
            _recorder = recorder;
            _operationalGuard = operationalGuard;
            _photoProcessor = photoProcessor;
        }

        /// <summary>
        /// Requires a positive outlet, because every stock figure below is read for that outlet.
        /// The repository filters and pages the catalogue. This method then overwrites each item's
        /// OutletId and StockQuantity with the outlet's movement balance, issuing one balance query
        /// per product and one per variant. Items that do not track stock show 0.
        /// </summary>
        public async Task<ProductCatalogSearchResultDto> SearchCatalogAsync(string? search, string mode,
            int page, int pageSize, int? clientTenantId, int outletId, int? categoryId, bool includeSummary,
            CancellationToken cancellationToken = default)
        {
            if (outletId <= 0)
                throw new BusinessRuleException("Select an outlet before searching products.");

            // Forces the page size into 12..100 before it reaches the repository, e.g. 5 becomes
            // 12 and 500 becomes 100. The clamped value is what PageSize reports.
            pageSize = Math.Clamp(pageSize, 12, 100);
            var data = await _repository.SearchCatalogAsync(search, mode, page, pageSize,
                clientTenantId, outletId, categoryId, includeSummary, cancellationToken);

            var items = data.Items.Select(x => x.ToDto()).ToList();
            foreach (var product in items)
            {
                product.OutletId = outletId;
                product.StockQuantity = product.TrackStock
                    ? await _stockMovementRepository.GetBalanceAsync(outletId, product.Id, null, cancellationToken)
                    : 0;
                foreach (var variant in product.Variants)
                    variant.StockQuantity = variant.TrackStock
                        ? await _stockMovementRepository.GetBalanceAsync(outletId, product.Id, variant.Id, cancellationToken)
                        : 0;
            }

            // There is always at least one page: 25 rows at 12 per page gives ceil(2.08) = 3, and
            // 0 rows gives 1. The returned Page is clamped into 1..pages, while the repository was
            // queried with the page as requested.
            var pages = Math.Max(1, (int)Math.Ceiling(data.TotalCount / (double)pageSize));
            // AvailableUnits is -1 when includeSummary is false, which marks the outlet-wide
            // quantity as not computed. Otherwise it comes from a separate outlet-level query.
            return new ProductCatalogSearchResultDto
            {
                Items = items, Page = Math.Clamp(page, 1, pages), PageSize = pageSize, TotalCount = data.TotalCount,
                TotalPages = pages, CatalogCount = data.CatalogCount, CompatibleCount = data.CompatibleCount,
                AvailableUnits = includeSummary
                    ? await _stockMovementRepository.GetOutletAvailableQuantityAsync(outletId, cancellationToken)
                    : -1,
            };
        }

        /// <summary>
        /// Without a positive outletId, the DTOs are returned exactly as mapped from the entities.
        /// With one, each product and variant gets that outlet's movement balance, filled the same
        /// way as in SearchCatalogAsync.
        /// </summary>
        public async Task<List<ProductDto>> GetAllAsync(string? search = null, int? categoryId = null,
            int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default)
        {
            var products = (await _repository.GetAllAsync(search, categoryId, clientTenantId, outletId, cancellationToken))
                .Select(x => x.ToDto())
                .ToList();

            if (!outletId.HasValue || outletId.Value <= 0)
                return products;

            foreach (var product in products)
            {
                product.OutletId = outletId;
                product.StockQuantity = product.TrackStock
                    ? await _stockMovementRepository.GetBalanceAsync(outletId.Value, product.Id, null, cancellationToken)
                    : 0;
                foreach (var variant in product.Variants)
                {
                    variant.StockQuantity = variant.TrackStock
                        ? await _stockMovementRepository.GetBalanceAsync(outletId.Value, product.Id, variant.Id, cancellationToken)
                        : 0;
                }
            }

            return products;
        }

        /// <summary>
        /// Returns null rather than throwing when the repository finds no product.
        /// </summary>
        public async Task<ProductDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            var product = await _repository.GetByIdAsync(id, cancellationToken);
            return product?.ToDto();
        }

        /// <summary>
        /// Passes the barcode to the repository unchanged, so trimming and case rules are whatever
        /// the repository applies.
        /// </summary>
        public async Task<ProductDto?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
        {
            var product = await _repository.GetByBarcodeAsync(barcode, cancellationToken);
            return product?.ToDto();
        }

        /// <summary>
        /// Queries by tenant and CatalogMasterSyncId rather than by this product's id. A product
        /// without a tenant is rejected before the query, because the lookup needs one.
        /// </summary>
        public async Task<List<ProductOutletAvailabilityDto>> GetOutletAvailabilityAsync(int id,
            CancellationToken cancellationToken = default)
        {
            var product = await _repository.GetByIdAsync(id, cancellationToken)
                ?? throw new BusinessRuleException("Product not found.");
            var tenantId = product.ClientTenantId
                ?? throw new BusinessRuleException("Product is not assigned to a business.");
            return await _repository.GetOutletAvailabilityAsync(tenantId, product.CatalogMasterSyncId, cancellationToken);
        }

        /// <summary>
        /// Maps each name field by field and does not filter on IsActive, so inactive names are
        /// returned as well.
        /// </summary>
        public async Task<List<ProductVariantNameDto>> GetVariantNamesAsync(
            CancellationToken cancellationToken = default)
        {
            return (await _repository.GetVariantNamesAsync(cancellationToken))
                .Select(name => new ProductVariantNameDto
                {
                    Id = name.Id,
                    Name = name.Name,
                    IsActive = name.IsActive
                })
                .ToList();
        }

        public async Task<List<ProductUomDto>> GetUomsAsync(CancellationToken cancellationToken = default)
        {
            // Uses the same ToUomDto mapping that SaveUomAsync returns.
            return (await _repository.GetUomsAsync(cancellationToken)).Select(ToUomDto).ToList();
        }

        /// <summary>
        /// Upserts a unit of measure. A positive Id loads the existing row and throws if it is
        /// missing; otherwise a new row is created under the caller's resolved tenant. Name and
        /// Code are stored trimmed. AddUomAsync is called only for the new row, which is recognised
        /// by its Id still being 0 before the save.
        /// </summary>
        public async Task<ProductUomDto> SaveUomAsync(ProductUomUpsertDto request,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Code))
                throw new BusinessRuleException("UOM name and code are required.");
            var tenantId = ResolveTenantId(request.ClientTenantId);
            var uom = request.Id > 0
                ? await _repository.GetUomAsync(request.Id, cancellationToken)
                    ?? throw new BusinessRuleException("UOM not found.")
                : new ProductUom { ClientTenantId = tenantId, CreatedAt = DateTime.UtcNow };
            uom.Name = request.Name.Trim();
            uom.Code = request.Code.Trim();
            uom.IsActive = request.IsActive;
            uom.UpdatedAt = DateTime.UtcNow;
            if (uom.Id == 0)
                await _repository.AddUomAsync(uom, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return ToUomDto(uom);
        }

        /// <summary>
        /// Passes the requested tenant filter straight to the repository, without going through
        /// ResolveTenantId.
        /// </summary>
        public async Task<List<ProductCompatibilityGroupDto>> GetCompatibilityGroupsAsync(int? clientTenantId = null,
            CancellationToken cancellationToken = default)
            => (await _repository.GetCompatibilityGroupsAsync(clientTenantId, cancellationToken))
                .Select(ToCompatibilityGroupDto).ToList();

        /// <summary>
        /// Validation runs on the raw text and the required check runs on the normalized text.
        /// Input that is blank, or reduces to nothing after splitting, is therefore stopped by one
        /// or the other.
        /// </summary>
        public async Task<ProductCompatibilityGroupDto> SaveCompatibilityGroupAsync(
            ProductCompatibilityGroupUpsertDto request, CancellationToken cancellationToken = default)
        {
            var tenantId = ResolveTenantId(request.ClientTenantId);
            ValidateSupportedModels(request.SupportedModels);
            var models = NormalizeSupportedModels(request.SupportedModels);
            if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(models))
                throw new BusinessRuleException("Group name and at least one supported model are required.");

            // On an update, a non-blank Code takes priority: the group is looked up by tenant and
            // trimmed code, and request.Id is not used for the lookup. If neither lookup finds the
            // group, the user is told to refresh the library. A new group gets the resolved tenant
            // and a creation time.
            var group = request.Id > 0
                ? (!string.IsNullOrWhiteSpace(request.Code)
                    ? await _repository.GetCompatibilityGroupByCodeAsync(tenantId, request.Code.Trim(), cancellationToken)
                    : await _repository.GetCompatibilityGroupAsync(request.Id, cancellationToken))
                    ?? throw new BusinessRuleException("Compatibility group not found. Refresh the compatibility library and retry.")
                : new ProductCompatibilityGroup { ClientTenantId = tenantId, CreatedAt = DateTime.UtcNow };
            // Rejects a loaded group whose tenant differs from the resolved one, for example a
            // group reached through its id.
            if (group.ClientTenantId != tenantId) throw new BusinessRuleException("Compatibility group and client do not match.");

            // Generates a code for a new group and for an existing group that has none. An
            // existing code is never replaced here.
            if (group.Id == 0 || string.IsNullOrWhiteSpace(group.Code))
                group.Code = await GenerateCompatibilityCodeAsync(request.Name, tenantId, cancellationToken);
            group.Name = Upper(request.Name);
            group.SupportedModels = models;
            group.IsActive = request.IsActive;
            group.UpdatedAt = DateTime.UtcNow;
            if (group.Id == 0) await _repository.AddCompatibilityGroupAsync(group, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return ToCompatibilityGroupDto(group);
        }

        /// <summary>
        /// Checks are applied in order. The text must be non-blank and at most 8000 characters. It
        /// is split on newline, carriage return, comma, semicolon and slash into trimmed non-empty
        /// entries, of which there must be between 1 and 500. Each entry must be at most 80
        /// characters, contain a letter or digit, and contain no control character. For example,
        /// "A10, B20 / C30" gives three valid entries, and "-- ; A10" fails on "--". An entry that
        /// is too long is quoted in the error by its first 35 characters plus an ellipsis.
        /// </summary>
        private static void ValidateSupportedModels(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new BusinessRuleException("Enter at least one supported mobile model.");
            if (value.Length > 8000) throw new BusinessRuleException("Supported models cannot exceed 8,000 characters.");
            var parts = value.Split(['\n', '\r', ',', ';', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) throw new BusinessRuleException("Enter at least one supported mobile model.");
            if (parts.Length > 500) throw new BusinessRuleException("A fitment group can contain a maximum of 500 mobile models.");
            var invalid = parts.FirstOrDefault(model => model.Length > 80 || !model.Any(char.IsLetterOrDigit) || model.Any(char.IsControl));
            if (invalid is not null)
                throw new BusinessRuleException(invalid.Length > 80
                    ? $"Mobile model names cannot exceed 80 characters: {invalid[..Math.Min(35, invalid.Length)]}…"
                    : $"Invalid mobile model entry: {invalid}");
        }

        /// <summary>
        /// Splits on the same separators as ValidateSupportedModels, upper-cases each entry, drops
        /// duplicates case-insensitively while keeping first-seen order, and joins the result with
        /// newlines. For example, "a10, A10;b20" becomes "A10\nB20".
        /// </summary>
        private static string NormalizeSupportedModels(string value) => string.Join("\n",
            value.Split(['\n', '\r', ',', ';', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Upper).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Null becomes an empty string, so callers can pass optional request text straight in.
        /// </summary>
        private static string Upper(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// Builds the base code from the name. Each non-letter and non-digit character becomes a
        /// dash, runs of dashes collapse to one, edge dashes are removed, and the slug is capped at
        /// 30 characters; an empty slug becomes GROUP. For example, "Back Covers (Set)" becomes
        /// BACK-COVERS--SET-, then BACK-COVERS-SET, giving FIT-BACK-COVERS-SET. The result is
        /// checked case-insensitively against the codes of the groups the repository returns for
        /// the tenant.
        /// </summary>
        private async Task<string> GenerateCompatibilityCodeAsync(string name, int? tenantId,
            CancellationToken cancellationToken)
        {
            var baseSlug = new string(name.Trim().ToUpperInvariant()
                .Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray());
            while (baseSlug.Contains("--", StringComparison.Ordinal)) baseSlug = baseSlug.Replace("--", "-", StringComparison.Ordinal);
            baseSlug = baseSlug.Trim('-');
            if (baseSlug.Length > 30) baseSlug = baseSlug[..30].TrimEnd('-');
            if (string.IsNullOrWhiteSpace(baseSlug)) baseSlug = "GROUP";
            var baseCode = $"FIT-{baseSlug}";
            var existing = (await _repository.GetCompatibilityGroupsAsync(tenantId, cancellationToken))
                .Select(x => x.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseCode)) return baseCode;
            // Numeric suffixes start at 2. If FIT-SCREENS is taken, FIT-SCREENS-2 is tried next,
            // then -3 and so on up to 9999. The base is shortened only when needed to keep base
            // plus suffix within 40 characters.
            for (var suffix = 2; suffix < 10000; suffix++)
            {
                var tail = $"-{suffix}";
                var code = baseCode[..Math.Min(baseCode.Length, 40 - tail.Length)] + tail;
                if (!existing.Contains(code)) return code;
            }
            return $"FIT-{Guid.NewGuid():N}"[..40];
        }

        /// <summary>
        /// ProductCount is the count of whatever the group's Products collection holds at the
        /// moment of mapping.
        /// </summary>
        private static ProductCompatibilityGroupDto ToCompatibilityGroupDto(ProductCompatibilityGroup group) => new()
        {
            Id = group.Id, ClientTenantId = group.ClientTenantId, Code = group.Code, Name = group.Name,
            SupportedModels = group.SupportedModels, IsActive = group.IsActive, ProductCount = group.Products.Count,
        };

        /// <summary>
        /// Does the full create or update for one product and runs only inside WriteProductAsync,
        /// through SaveAsync or SaveOutletAssignmentAsync. The order of steps matters: permission
        /// and feature checks, then tenant, outlet and category rules, then loading or adding the
        /// entity, then field assignment and barcode resolution, then variants, a first save, and
        /// finally opening stock. Opening stock runs after that first save because the stock
        /// movements reference product and variant ids.
        /// </summary>
        private async Task<ProductDto> SaveCoreAsync(ProductUpsertDto request,
            CancellationToken cancellationToken = default)
        {
            var isNewProduct = request.Id == 0;
            // Any variant, or Serial or Batch tracking, requires a super admin, the OWNER role in
            // any letter case, or the retail.variants.manage permission. This runs before any data
            // is read.
            var hasTrackedVariants = request.Variants.Count > 0 ||
                request.TrackingMode is "Serial" or "Batch";
            if (hasTrackedVariants && !_currentUser.IsSuperAdmin &&
                !string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) &&
                !_currentUser.HasPermission("retail.variants.manage"))
                throw new UnauthorizedAccessException("Your role cannot configure retail variants or traceability.");
            // Super admins check features for the tenant named in the request. Everyone else is
            // checked against their own tenant.
            var tenantIdForFeature = _currentUser.IsSuperAdmin ? request.ClientTenantId : _currentUser.ClientTenantId;
            // Serial needs SERIAL_IMEI and Batch needs BATCH_EXPIRY. This check uses the requested
            // mode even when nothing tracks stock, although the stored mode later falls back to
            // None in that case.
            if (request.TrackingMode is "Serial" or "Batch")
            {
                var featureKey = request.TrackingMode == "Serial" ? "SERIAL_IMEI" : "BATCH_EXPIRY";
                if (!await _tenantFeatureRepository.IsEnabledAsync(tenantIdForFeature, featureKey, cancellationToken))
                    throw new UnauthorizedAccessException(
                        $"The {request.TrackingMode.ToLowerInvariant()} inventory module is not enabled for this business.");
            }
            // This check counts the raw variant list, including entries with blank names that are
            // dropped further down.
            if (request.Variants.Count > 0 &&
                !await _tenantFeatureRepository.IsEnabledAsync(tenantIdForFeature, "PRODUCT_VARIANTS", cancellationToken))
                throw new UnauthorizedAccessException("Product variants are not enabled for this business.");
            // Non-super-admins always get their own tenant. For a super admin the request's tenant
            // may be null, in which case it is taken from the category a few lines below.
            var tenantId = ResolveTenantId(request.ClientTenantId);
            // Opening stock has to belong to an outlet, so tracking stock on the product or on any
            // variant requires a positive OutletId.
            if ((request.TrackStock || request.Variants.Any(x => x.TrackStock)) &&
                request.OutletId is null or <= 0)
                throw new BusinessRuleException("Select the outlet that owns this opening stock.");
            // The category must exist, belong to the product's tenant and, when it is scoped to an
            // outlet, match the requested outlet. A category that is the parent of any other
            // category is refused, so products only sit on leaf categories.
            var categories = await _repository.GetCategoriesAsync(cancellationToken);
            var selectedCategory = categories.FirstOrDefault(category => category.Id == request.CategoryId)
                ?? throw new BusinessRuleException("Category not found.");
            tenantId ??= selectedCategory.ClientTenantId;
            if (selectedCategory.ClientTenantId != tenantId)
                throw new BusinessRuleException("Product client and category client do not match.");
            if (selectedCategory.OutletId is { } scopedOutletId && scopedOutletId != request.OutletId)
                throw new BusinessRuleException("Product outlet and category outlet do not match.");
            if (categories.Any(category => category.ParentCategoryId == request.CategoryId))
                throw new BusinessRuleException("Select a sub-category or final category. Parent categories cannot be assigned directly to products.");

            Product product;
            // A new product is added to the repository before its fields are filled. An existing
            // one is loaded, and a missing id throws.
            if (request.Id == 0)
            {
                product = new Product
                {
                    ClientTenantId = tenantId,
                    CreatedAt = DateTime.UtcNow
                };
                await _repository.AddAsync(product, cancellationToken);
            }
            else
            {
                product = await _repository.GetByIdAsync(request.Id, cancellationToken)
                    ?? throw new BusinessRuleException("Product not found.");
            }

            // Variants with blank names are dropped here. This filtered list drives the barcode
            // decision, the variant rows and the opening stock.
            var requestedVariants = request.Variants
                .Where(variant => !string.IsNullOrWhiteSpace(variant.Name))
                .ToList();
            // A positive group id is resolved by code when a code is given, otherwise by id. The
            // group must belong to the product's tenant. The request's id is then overwritten with
            // the resolved group's id, so a code match takes precedence over the id that was sent.
            if (request.CompatibilityGroupId is > 0)
            {
                var group = string.IsNullOrWhiteSpace(request.CompatibilityGroupCode)
                    ? await _repository.GetCompatibilityGroupAsync(request.CompatibilityGroupId.Value,
                        cancellationToken)
                    : await _repository.GetCompatibilityGroupByCodeAsync(tenantId, request.CompatibilityGroupCode.Trim(),
                        cancellationToken);
                if (group is null)
                    throw new BusinessRuleException(
                        "Compatibility group is unavailable on this outlet. Refresh the library after Hub synchronization and retry; the product has not been saved.");
                if (group.ClientTenantId != tenantId)
                    throw new BusinessRuleException("Compatibility group and product client do not match.");
                request.CompatibilityGroupId = group.Id;
            }
            // Text fields go through Upper, so they are stored trimmed and upper-case. A blank
            // barcode label name keeps the current value.
            product.Name = Upper(request.Name);
            product.BarcodeLabelName = string.IsNullOrWhiteSpace(request.BarcodeLabelName)
                ? product.BarcodeLabelName
                : request.BarcodeLabelName.Trim();
            product.ClientTenantId = tenantId;
            // The product's outlet always follows its category's outlet. When the category has no
            // outlet, the product's outlet is null even if the request named one.
            product.OutletId = selectedCategory.OutletId;
            // Set only for new products and for rows that lack one. A non-empty id from the
            // request is used, otherwise the product's own SyncId.
            if (isNewProduct || product.CatalogMasterSyncId == Guid.Empty)
                product.CatalogMasterSyncId = request.CatalogMasterSyncId is { } catalogMasterSyncId
                    && catalogMasterSyncId != Guid.Empty ? catalogMasterSyncId : product.SyncId;
            // The main barcode may stay empty only when named variants exist; otherwise a blank
            // barcode is generated. Lookups and generation use the category's outlet, or 0 when it
            // has none, and generation throws for outlet 0.
            product.Barcode = await ResolveProductBarcodeAsync(
                Upper(request.Barcode),
                request.Id,
                tenantId,
                requestedVariants.Count > 0,
                cancellationToken,
                selectedCategory.OutletId ?? 0);
            // The universal barcode is optional. It is checked against a set seeded with the main
            // barcode, so the two cannot be equal.
            product.UniversalBarcode = await ResolveOptionalBarcodeAsync(
                Upper(request.UniversalBarcode),
                request.Id,
                tenantId,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { product.Barcode },
                cancellationToken,
                selectedCategory.OutletId ?? 0);
            product.BrandName = Upper(request.BrandName);
            product.CompanyName = Upper(request.CompanyName);
            product.ProductCode = Upper(request.ProductCode);
            product.FoodType = NormalizeFoodType(request.FoodType);
            product.KitchenDepartment = Upper(request.KitchenDepartment);
            // Blank unit defaults to Pc and blank GST type to "CGST + SGST". Both are stored
            // trimmed but not upper-cased.
            product.Uom = string.IsNullOrWhiteSpace(request.Uom) ? "Pc" : request.Uom.Trim();
            product.HsnCode = Upper(request.HsnCode);
            product.GstType = string.IsNullOrWhiteSpace(request.GstType) ? "CGST + SGST" : request.GstType.Trim();
            product.CategoryId = request.CategoryId;
            product.PurchasePrice = request.PurchasePrice;
            product.SellingPrice = request.SellingPrice;
            product.WholesalePrice = request.WholesalePrice;
            product.SpecialPrice = request.SpecialPrice;
            product.TaxRate = request.TaxRate;
            product.CessRate = request.CessRate;
            // Commission is clamped to 0..100 and warranty to 0..240 months, e.g. 300 months
            // becomes 240. Stock quantity, reorder values and expiry alert days are zeroed when
            // the product itself does not track stock.
            product.SalesCommissionPercent = Math.Clamp(request.SalesCommissionPercent, 0m, 100m);
            product.TrackStock = request.TrackStock;
            product.StockQuantity = request.TrackStock ? request.StockQuantity : 0;
            product.ReorderLevel = request.TrackStock ? request.ReorderLevel : 0;
            product.ReorderQuantity = request.TrackStock ? request.ReorderQuantity : 0;
            product.ExpiryAlertDays = request.TrackStock ? request.ExpiryAlertDays : 0;
            // Serial or Batch is kept only when the product or at least one raw variant tracks
            // stock; otherwise the mode is None. For example, Batch with no stock tracking
            // anywhere is stored as None.
            product.TrackingMode = (request.TrackStock ||
                                    request.Variants.Any(variant => variant.TrackStock)) &&
                                   request.TrackingMode is "Serial" or "Batch"
                ? request.TrackingMode
                : "None";
            product.WarrantyMonths = Math.Clamp(request.WarrantyMonths, 0, 240);
            product.StorageLocation = Upper(request.StorageLocation);
            product.CompatibilityGroupId = request.CompatibilityGroupId;
            product.IsQuickItem = request.IsQuickItem;
            product.IsActive = request.IsActive;
            // A photo change is optional on a full save. It uses the same scope check and resolver
            // as SavePhotoAsync.
            if (request.ImageChange is not null) ApplyPhoto(product, request.ImageChange);
            product.UpdatedAt = DateTime.UtcNow;

            // Variants are applied after the product barcodes, so their uniqueness set already
            // contains the product's own codes.
            await ApplyVariantsAsync(product, requestedVariants, cancellationToken, selectedCategory.OutletId ?? 0);

            // Only existing products are passed to Update; new ones were added earlier.
            if (request.Id != 0) _repository.Update(product);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Opening stock is written only when creating a product with a positive outlet. Edits
            // never write stock movements here. Each tracked item is brought to its requested
            // count through SetOutletStockAsync, followed by a second save.
            if (isNewProduct && request.OutletId is > 0)
            {
                if (product.TrackStock)
                    await SetOutletStockAsync(product, null, request.StockQuantity, request.OutletId.Value,
                        cancellationToken);
                // Only active variants that track stock get opening stock.
                foreach (var variant in product.Variants.Where(x => x.IsActive && x.TrackStock))
                {
                    // The saved variant is matched to its request first by id, then by trimmed
                    // name ignoring case, because stored names are upper-cased. If no request
                    // matches, the target count is 0.
                    var requestedVariant = requestedVariants.FirstOrDefault(x => x.Id == variant.Id)
                        ?? requestedVariants.FirstOrDefault(x => string.Equals(x.Name.Trim(), variant.Name, StringComparison.OrdinalIgnoreCase));
                    await SetOutletStockAsync(product, variant.Id, requestedVariant?.StockQuantity ?? 0,
                        request.OutletId.Value, cancellationToken);
                }
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }
            return product.ToDto();
        }

        /// <summary>
        /// Sets the label name to the trimmed input, cut to 80 characters, or to the product name
        /// when the input is blank. It runs inside WriteProductAsync through
        /// SaveBarcodeLabelNameAsync.
        /// </summary>
        private async Task<ProductDto> SaveBarcodeLabelNameCoreAsync(int id, string? labelName,
            CancellationToken cancellationToken = default)
        {
            var product = await _repository.GetByIdAsync(id, cancellationToken)
                ?? throw new BusinessRuleException("Product not found.");
            product.BarcodeLabelName = string.IsNullOrWhiteSpace(labelName)
                ? product.Name
                : labelName.Trim()[..Math.Min(labelName.Trim().Length, 80)];
            product.UpdatedAt = DateTime.UtcNow;
            _repository.Update(product);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return product.ToDto();
        }

        /// <summary>
        /// Returns default settings, without a lookup, when the user has no tenant. It also returns
        /// defaults when the tenant has no saved row.
        /// </summary>
        public async Task<BarcodeLabelSettingsDto> GetBarcodeLabelSettingsAsync(CancellationToken cancellationToken = default)
        {
            if (_currentUser.ClientTenantId is not { } tenantId) return new BarcodeLabelSettingsDto();
            var settings = await _repository.GetBarcodeLabelSettingsAsync(tenantId, cancellationToken);
            return settings is null ? new BarcodeLabelSettingsDto() : ToBarcodeSettingsDto(settings);
        }

        /// <summary>
        /// Upserts the single settings row for the caller's tenant; a user without a tenant is
        /// refused. Every incoming value is normalized before storage, so the stored row always
        /// holds values within the ranges and choices listed here.
        /// </summary>
        public async Task<BarcodeLabelSettingsDto> SaveBarcodeLabelSettingsAsync(
            BarcodeLabelSettingsDto request, CancellationToken cancellationToken = default)
        {
            if (_currentUser.ClientTenantId is not { } tenantId)
                throw new UnauthorizedAccessException("Select a client workspace before saving barcode settings.");
            var settings = await _repository.GetBarcodeLabelSettingsAsync(tenantId, cancellationToken);
            if (settings is null)
            {
                settings = new BarcodeLabelSettings { ClientTenantId = tenantId };
                await _repository.AddBarcodeLabelSettingsAsync(settings, cancellationToken);
            }

            // Each text setting is trimmed, cut to its length cap and defaulted when blank.
            // Numeric settings are clamped into fixed ranges. Choice settings keep the requested
            // value only when it is in the allowed list, and otherwise take the default.
            settings.PresetKey = Clean(request.PresetKey, 30, "square50");
            settings.BarcodeSource = Clean(request.BarcodeSource, 20, "auto");
            settings.PriceStyle = Clean(request.PriceStyle, 20, "selling");
            settings.Symbology = Clean(request.Symbology, 30, "code39");
            settings.ClientName = Clean(request.ClientName, 140, "");
            settings.ContactNumber = Clean(request.ContactNumber, 30, "");
            settings.SecretCodeName = Clean(request.SecretCodeName, 20, "pc's");
            settings.ShowProductName = request.ShowProductName; settings.ShowBrand = request.ShowBrand;
            settings.ShowSku = request.ShowSku; settings.ShowHumanCode = request.ShowHumanCode;
            settings.ShowClientName = request.ShowClientName; settings.ShowContact = request.ShowContact;
            settings.ShowSecretMargin = request.ShowSecretMargin; settings.ShowBorder = request.ShowBorder;
            settings.BoldClient = request.BoldClient; settings.BoldProduct = request.BoldProduct;
            settings.BoldPrice = request.BoldPrice; settings.BoldBrand = request.BoldBrand;
            settings.BoldSku = request.BoldSku; settings.BoldDigits = request.BoldDigits;
            settings.BoldContact = request.BoldContact; settings.BoldSecret = request.BoldSecret;
            settings.PreviewActualSize = request.PreviewActualSize;
            settings.UpdatedAt = DateTime.UtcNow;
            // All eight label font sizes are clamped to 5..18, e.g. 24 becomes 18 and 2 becomes 5.
            settings.ClientFontSize = Math.Clamp(request.ClientFontSize, 5, 18);
            settings.ProductFontSize = Math.Clamp(request.ProductFontSize, 5, 18);
            settings.PriceFontSize = Math.Clamp(request.PriceFontSize, 5, 18);
            settings.BrandFontSize = Math.Clamp(request.BrandFontSize, 5, 18);
            settings.SkuFontSize = Math.Clamp(request.SkuFontSize, 5, 18);
            settings.DigitsFontSize = Math.Clamp(request.DigitsFontSize, 5, 18);
            settings.ContactFontSize = Math.Clamp(request.ContactFontSize, 5, 18);
            settings.SecretFontSize = Math.Clamp(request.SecretFontSize, 5, 18);
            // Values ending in TenthsMm are tenths of a millimetre, so padding 5..40 means 0.5 to
            // 4.0 mm.
            settings.InnerPaddingTenthsMm = Math.Clamp(request.InnerPaddingTenthsMm, 5, 40);
            settings.FieldGapTenthsMm = Math.Clamp(request.FieldGapTenthsMm, 0, 20);
            settings.RollGapTenthsMm = Math.Clamp(request.RollGapTenthsMm, 0, 100);
            settings.BarcodeHeightMm = Math.Clamp(request.BarcodeHeightMm, 5, 18);
            // The font family must exactly match one of five names, with case counting, or it
            // becomes Arial.
            settings.FontFamily = new[] { "Arial", "Verdana", "Tahoma", "Georgia", "Courier New" }
                .Contains(request.FontFamily) ? request.FontFamily : "Arial";
            settings.FontStyle = request.FontStyle is "normal" or "italic" ? request.FontStyle : "normal";
            settings.TextAlign = request.TextAlign is "left" or "center" or "right"
                ? request.TextAlign : "center";
            settings.BoldFontWeight = Math.Clamp(request.BoldFontWeight, 500, 900);
            settings.BorderWidthTenthsMm = Math.Clamp(request.BorderWidthTenthsMm, 0, 10);
            settings.BorderRadiusTenthsMm = Math.Clamp(request.BorderRadiusTenthsMm, 0, 30);
            settings.BarcodeSidePaddingTenthsMm = Math.Clamp(request.BarcodeSidePaddingTenthsMm, 0, 30);
            settings.VerticalAlign = request.VerticalAlign is "top" or "center" or "bottom"
                ? request.VerticalAlign : "center";
            settings.BarcodeAlign = request.BarcodeAlign is "left" or "center" or "right"
                ? request.BarcodeAlign : "center";
            settings.FooterAlign = request.FooterAlign is "left" or "center" or "right"
                ? request.FooterAlign : "center";
            // Offsets may be negative, shifting content either way: horizontally by up to 5 mm and
            // vertically by up to 10 mm.
            settings.HorizontalOffsetTenthsMm = Math.Clamp(request.HorizontalOffsetTenthsMm, -50, 50);
            settings.VerticalOffsetTenthsMm = Math.Clamp(request.VerticalOffsetTenthsMm, -100, 100);
            settings.ContactOnNewLine = request.ContactOnNewLine;
            // The layout JSON is stored as text of up to 8000 characters, with "{}" when blank. It
            // is not parsed here.
            settings.FieldLayoutJson = Clean(request.FieldLayoutJson, 8000, "{}");
            // Custom labels range from 10 to 120 mm wide and 10 to 100 mm tall, with 1 to 4
            // columns.
            settings.CustomWidthTenthsMm = Math.Clamp(request.CustomWidthTenthsMm, 100, 1200);
            settings.CustomHeightTenthsMm = Math.Clamp(request.CustomHeightTenthsMm, 100, 1000);
            settings.CustomColumns = Math.Clamp(request.CustomColumns, 1, 4);
            // Only 203, 300 or 600 dpi are accepted; any other value becomes 203. Rotation
            // likewise accepts only the four right angles and otherwise falls back to 0.
            settings.PrinterDpi = request.PrinterDpi is 203 or 300 or 600 ? request.PrinterDpi : 203;
            settings.RasterThresholdPercent = Math.Clamp(request.RasterThresholdPercent, 35, 90);
            settings.PrintRotation = request.PrintRotation is 0 or 90 or 180 or 270 ? request.PrintRotation : 0;
            settings.PrintOffsetXTenthsMm = Math.Clamp(request.PrintOffsetXTenthsMm, -100, 100);
            settings.PrintOffsetYTenthsMm = Math.Clamp(request.PrintOffsetYTenthsMm, -100, 100);
            settings.PrintSpeed = Math.Clamp(request.PrintSpeed, 1, 6);
            settings.PrintDensity = Math.Clamp(request.PrintDensity, 0, 15);
            // Media tracking, print method and printer language accept fixed lowercase choices.
            // Anything else falls back to gap, direct and tspl respectively.
            settings.MediaTracking = request.MediaTracking is "gap" or "blackmark" or "continuous" ? request.MediaTracking : "gap";
            settings.PrintMethod = request.PrintMethod is "direct" or "transfer" ? request.PrintMethod : "direct";
            settings.PrinterLanguage = request.PrinterLanguage is "tspl" or "zpl" or "epl" or "cpcl" or "escpos"
                ? request.PrinterLanguage : "tspl";
            settings.ColumnGapTenthsMm = Math.Clamp(request.ColumnGapTenthsMm, 0, 100);
            settings.LinerLeftTenthsMm = Math.Clamp(request.LinerLeftTenthsMm, 0, 100);
            settings.LinerRightTenthsMm = Math.Clamp(request.LinerRightTenthsMm, 0, 100);
            settings.JobsheetStickerEnabled = request.JobsheetStickerEnabled;
            settings.JobsheetStickerPromptAfterSave = request.JobsheetStickerPromptAfterSave;
            // Jobsheet sticker sizes are clamped separately from product labels, to 15..120 mm
            // wide and 15..100 mm tall.
            settings.JobsheetStickerWidthTenthsMm = Math.Clamp(request.JobsheetStickerWidthTenthsMm, 150, 1200);
            settings.JobsheetStickerHeightTenthsMm = Math.Clamp(request.JobsheetStickerHeightTenthsMm, 150, 1000);
            settings.JobsheetStickerShowEstimate = request.JobsheetStickerShowEstimate;
            settings.JobsheetStickerShowMobile = request.JobsheetStickerShowMobile;
            settings.JobsheetStickerShowFaults = request.JobsheetStickerShowFaults;
            settings.JobsheetStickerShowUnlock = request.JobsheetStickerShowUnlock;
            settings.JobsheetStickerFontFamily = Clean(request.JobsheetStickerFontFamily, 60, "Arial");
            settings.JobsheetStickerNumberFontSize = Math.Clamp(request.JobsheetStickerNumberFontSize, 6, 24);
            settings.JobsheetStickerDeviceFontSize = Math.Clamp(request.JobsheetStickerDeviceFontSize, 6, 24);
            settings.JobsheetStickerDetailFontSize = Math.Clamp(request.JobsheetStickerDetailFontSize, 5, 18);
            settings.JobsheetStickerUnlockFontSize = Math.Clamp(request.JobsheetStickerUnlockFontSize, 5, 18);
            settings.JobsheetStickerShowQrCode = request.JobsheetStickerShowQrCode;
            settings.JobsheetStickerQrSizeTenthsMm = Math.Clamp(request.JobsheetStickerQrSizeTenthsMm, 120, 220);
            settings.JobsheetStickerPatternSizeTenthsMm = Math.Clamp(request.JobsheetStickerPatternSizeTenthsMm, 70, 160);
            // Sticker field offsets are stored as text of up to 1000 characters, with "{}" when
            // blank.
            settings.JobsheetStickerFieldOffsetsJson =
                Clean(request.JobsheetStickerFieldOffsetsJson, 1000, "{}");
            // A new settings row was added before its fields were filled, so this one save writes
            // either the insert or the update.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return ToBarcodeSettingsDto(settings);
        }

        /// <summary>
        /// Trims first and then cuts to max characters. For example, Clean("  abcd ", 2, "x") gives
        /// "ab", and Clean("   ", 2, "x") gives "x".
        /// </summary>
        private static string Clean(string? value, int max, string fallback) =>
            string.IsNullOrWhiteSpace(value) ? fallback : value.Trim()[..Math.Min(value.Trim().Length, max)];

        /// <summary>
        /// Copies every stored setting back field by field. A new setting needs a line here as well
        /// as in SaveBarcodeLabelSettingsAsync.
        /// </summary>
        private static BarcodeLabelSettingsDto ToBarcodeSettingsDto(BarcodeLabelSettings x) => new()
        {
            PresetKey = x.PresetKey, BarcodeSource = x.BarcodeSource,
            PriceStyle = x.PriceStyle, Symbology = x.Symbology, ClientName = x.ClientName,
            ContactNumber = x.ContactNumber, SecretCodeName = x.SecretCodeName,
            ShowProductName = x.ShowProductName, ShowBrand = x.ShowBrand, ShowSku = x.ShowSku,
            ShowHumanCode = x.ShowHumanCode, ShowClientName = x.ShowClientName,
            ShowContact = x.ShowContact, ShowSecretMargin = x.ShowSecretMargin, ShowBorder = x.ShowBorder,
            BoldClient = x.BoldClient, BoldProduct = x.BoldProduct, BoldPrice = x.BoldPrice,
            BoldBrand = x.BoldBrand, BoldSku = x.BoldSku, BoldDigits = x.BoldDigits,
            BoldContact = x.BoldContact, BoldSecret = x.BoldSecret,
            PreviewActualSize = x.PreviewActualSize,
            ClientFontSize = x.ClientFontSize, ProductFontSize = x.ProductFontSize,
            PriceFontSize = x.PriceFontSize, BrandFontSize = x.BrandFontSize, SkuFontSize = x.SkuFontSize,
            DigitsFontSize = x.DigitsFontSize, ContactFontSize = x.ContactFontSize,
            SecretFontSize = x.SecretFontSize, InnerPaddingTenthsMm = x.InnerPaddingTenthsMm,
            FieldGapTenthsMm = x.FieldGapTenthsMm, RollGapTenthsMm = x.RollGapTenthsMm,
            BarcodeHeightMm = x.BarcodeHeightMm, FontFamily = x.FontFamily,
            FontStyle = x.FontStyle, TextAlign = x.TextAlign, BoldFontWeight = x.BoldFontWeight,
            BorderWidthTenthsMm = x.BorderWidthTenthsMm,
            BorderRadiusTenthsMm = x.BorderRadiusTenthsMm,
            BarcodeSidePaddingTenthsMm = x.BarcodeSidePaddingTenthsMm,
            VerticalAlign = x.VerticalAlign, BarcodeAlign = x.BarcodeAlign,
            FooterAlign = x.FooterAlign, HorizontalOffsetTenthsMm = x.HorizontalOffsetTenthsMm,
            VerticalOffsetTenthsMm = x.VerticalOffsetTenthsMm,
            ContactOnNewLine = x.ContactOnNewLine, FieldLayoutJson = x.FieldLayoutJson,
            CustomWidthTenthsMm = x.CustomWidthTenthsMm,
            CustomHeightTenthsMm = x.CustomHeightTenthsMm, CustomColumns = x.CustomColumns,
            PrinterDpi = x.PrinterDpi, RasterThresholdPercent = x.RasterThresholdPercent,
            PrintRotation = x.PrintRotation, PrintOffsetXTenthsMm = x.PrintOffsetXTenthsMm,
            PrintOffsetYTenthsMm = x.PrintOffsetYTenthsMm, PrintSpeed = x.PrintSpeed,
            PrintDensity = x.PrintDensity, MediaTracking = x.MediaTracking,
            PrintMethod = x.PrintMethod, PrinterLanguage = x.PrinterLanguage,
            ColumnGapTenthsMm = x.ColumnGapTenthsMm,
            LinerLeftTenthsMm = x.LinerLeftTenthsMm, LinerRightTenthsMm = x.LinerRightTenthsMm,
            JobsheetStickerEnabled = x.JobsheetStickerEnabled,
            JobsheetStickerPromptAfterSave = x.JobsheetStickerPromptAfterSave,
            JobsheetStickerWidthTenthsMm = x.JobsheetStickerWidthTenthsMm,
            JobsheetStickerHeightTenthsMm = x.JobsheetStickerHeightTenthsMm,
            JobsheetStickerShowEstimate = x.JobsheetStickerShowEstimate,
            JobsheetStickerShowMobile = x.JobsheetStickerShowMobile,
            JobsheetStickerShowFaults = x.JobsheetStickerShowFaults,
            JobsheetStickerShowUnlock = x.JobsheetStickerShowUnlock,
            JobsheetStickerFontFamily = x.JobsheetStickerFontFamily,
            JobsheetStickerNumberFontSize = x.JobsheetStickerNumberFontSize,
            JobsheetStickerDeviceFontSize = x.JobsheetStickerDeviceFontSize,
            JobsheetStickerDetailFontSize = x.JobsheetStickerDetailFontSize,
            JobsheetStickerUnlockFontSize = x.JobsheetStickerUnlockFontSize,
            JobsheetStickerShowQrCode = x.JobsheetStickerShowQrCode,
            JobsheetStickerQrSizeTenthsMm = x.JobsheetStickerQrSizeTenthsMm,
            JobsheetStickerPatternSizeTenthsMm = x.JobsheetStickerPatternSizeTenthsMm,
            JobsheetStickerFieldOffsetsJson = x.JobsheetStickerFieldOffsetsJson
        };

        /// <summary>
        /// Writes nothing when the outlet's current balance already equals the requested count.
        /// Otherwise it adds a StockAdjustment movement with a Manual reference pointing at the
        /// product, and Quantity carries the requested count. The movement is only added to the
        /// repository; the caller saves it.
        /// </summary>
        private async Task SetOutletStockAsync(Product product, int? variantId, int quantity,
            int outletId, CancellationToken token)
        {
            var current = await _stockMovementRepository
                .GetBalanceAsync(outletId, product.Id, variantId, token);
            if (current == quantity) return;
            await _stockMovementRepository.AddAsync(new StockMovement
            {
                ClientTenantId = product.ClientTenantId,
                OutletId = outletId,
                ProductId = product.Id,
                ProductVariantId = variantId,
                MovementType = StockMovementType.StockAdjustment,
                Quantity = quantity,
                ReferenceType = ReferenceType.Manual,
                ReferenceId = product.Id,
                Reason = "Outlet stock count from product setup",
                CreatedAt = DateTime.UtcNow
            }, token);
        }

        /// <summary>
        /// Imports rows one by one through SaveAsync, so each product gets its own
        /// WriteProductAsync call and every manual-save rule applies. An empty request returns a
        /// result with zero counts and no rows.
        /// </summary>
        public async Task<ProductBulkImportResultDto> BulkImportAsync(ProductBulkImportRequestDto request,
            CancellationToken cancellationToken = default)
        {
            var result = new ProductBulkImportResultDto { TotalRows = request.Rows.Count };
            if (request.Rows.Count == 0)
                return result;

            var categories = await _repository.GetCategoriesAsync(cancellationToken);
            // A super admin who names no tenant gets the tenant of the first category in the
            // requested outlet. When no outlet is given, or no category matches, the tenant stays
            // null and each row later falls back to its category's tenant.
            var tenantId = ResolveTenantId(request.ClientTenantId) ?? categories
                .Where(category => request.OutletId is > 0 && category.OutletId == request.OutletId)
                .Select(category => category.ClientTenantId)
                .FirstOrDefault();
            // The category lookup is built once and reused for every row.
            var categoryLookup = BuildCategoryLookup(categories, tenantId, request.OutletId);

            foreach (var row in request.Rows)
            {
                var rowResult = new ProductBulkImportRowResultDto
                {
                    RowNumber = row.RowNumber,
                    Name = row.Name?.Trim() ?? string.Empty
                };

                try
                {
                    // A failure on one row is recorded in that row's result, and the loop moves on
                    // to the next row.
                    var productRequest = BuildBulkProductRequest(row, tenantId, request.OutletId, categoryLookup);
                    var saved = await SaveAsync(productRequest, cancellationToken);
                    rowResult.Success = true;
                    rowResult.Message = "Created";
                    rowResult.Product = saved;
                    result.CreatedCount++;
                }
                catch (BusinessRuleException ex)
                {
                    rowResult.Message = ex.Message;
                    result.FailedCount++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
                    rowResult.Message = ex.Message;
                    result.FailedCount++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any other exception reports its innermost message.
                    // OperationCanceledException is not caught, so cancelling stops the whole
                    // import.
                    rowResult.Message = ex.GetBaseException().Message;
                    result.FailedCount++;
                }

                // Every row gets a result entry, in input order, whether it succeeded or failed.
                result.Rows.Add(rowResult);
            }

            return result;
        }

        /// <summary>
        /// Maps one import row to a ProductUpsertDto. It throws BusinessRuleException for a missing
        /// name, a missing category path, a path not in the lookup, or malformed variants, and
        /// BulkImportAsync turns these into row failures.
        /// </summary>
        private static ProductUpsertDto BuildBulkProductRequest(ProductBulkImportRowDto row,
            int? tenantId, int? outletId, Dictionary<string, Category> categoryLookup)
        {
            var name = row.Name?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
                throw new BusinessRuleException("Product name is required.");

            var categoryPath = row.CategoryPath?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(categoryPath))
                throw new BusinessRuleException("Category path is required.");

            if (!categoryLookup.TryGetValue(NormalizeCategoryPath(categoryPath), out var category))
                throw new BusinessRuleException($"Category '{categoryPath}' was not found for the selected outlet.");

            // Structured variant rows take priority; the text column is parsed only when there are
            // none.
            var variants = row.VariantRows.Count > 0
                ? BuildBulkVariantRows(row.VariantRows)
                : ParseBulkVariants(row.Variants);
            var sellingPrice = row.SellingPrice;
            // With variants, the product's selling price becomes the lowest positive variant
            // price, e.g. variants at 120 and 100 give 100. It falls back to 0.01 when no variant
            // has a positive price.
            if (variants.Count > 0)
                sellingPrice = variants.Where(variant => variant.SellingPrice > 0)
                    .Select(variant => variant.SellingPrice)
                    .DefaultIfEmpty(0.01m)
                    .Min();

            // When variants exist, product-level stock tracking and its quantities are switched
            // off, so stock lives on the variants.
            return new ProductUpsertDto
            {
                ClientTenantId = tenantId ?? category.ClientTenantId,
                OutletId = outletId,
                Name = name,
                CategoryId = category.Id,
                BrandName = row.BrandName?.Trim() ?? string.Empty,
                CompanyName = row.CompanyName?.Trim() ?? string.Empty,
                ProductCode = row.ProductCode?.Trim() ?? string.Empty,
                StorageLocation = row.StorageLocation?.Trim() ?? string.Empty,
                CompatibilityGroupId = row.CompatibilityGroupId,
                CompatibilityGroupCode = row.CompatibilityGroupCode,
                FoodType = row.FoodType,
                KitchenDepartment = row.KitchenDepartment?.Trim() ?? string.Empty,
                Uom = string.IsNullOrWhiteSpace(row.Uom) ? "Pc" : row.Uom.Trim(),
                HsnCode = row.HsnCode?.Trim() ?? string.Empty,
                GstType = string.IsNullOrWhiteSpace(row.GstType) ? "CGST + SGST" : row.GstType.Trim(),
                PurchasePrice = row.PurchasePrice,
                SellingPrice = sellingPrice,
                WholesalePrice = row.WholesalePrice,
                SpecialPrice = row.SpecialPrice,
                TaxRate = row.TaxRate,
                CessRate = row.CessRate,
                SalesCommissionPercent = row.SalesCommissionPercent,
                TrackStock = variants.Count == 0 && row.TrackStock,
                StockQuantity = variants.Count == 0 && row.TrackStock ? row.StockQuantity : 0,
                ReorderLevel = variants.Count == 0 && row.TrackStock ? row.ReorderLevel : 0,
                ReorderQuantity = variants.Count == 0 && row.TrackStock ? row.ReorderQuantity : 0,
                ExpiryAlertDays = variants.Count == 0 && row.TrackStock ? row.ExpiryAlertDays : 0,
                IsQuickItem = row.IsQuickItem,
                IsActive = row.IsActive,
                UniversalBarcode = row.UniversalBarcode?.Trim() ?? string.Empty,
                Variants = variants
            };
        }

        /// <summary>
        /// Maps category paths to categories for import. Only active categories of the given tenant
        /// and outlet are included; a null tenant or outlet means that filter is not applied. Only
        /// leaf categories are keyed, so a parent path never resolves.
        /// </summary>
        private static Dictionary<string, Category> BuildCategoryLookup(IEnumerable<Category> categories,
            int? tenantId, int? outletId)
        {
            var categoryList = categories
                .Where(category => category.IsActive)
                .Where(category => !tenantId.HasValue || category.ClientTenantId == tenantId)
                .Where(category => !outletId.HasValue || category.OutletId == outletId)
                .ToList();
            var categoryById = categoryList.ToDictionary(category => category.Id, category => category.Name);
            var lookup = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);

            // A category counts as a leaf when no category in the filtered list names it as
            // parent.
            foreach (var category in categoryList.Where(category => !categoryList.Any(child =>
                         child.ParentCategoryId == category.Id)))
            {
                AddCategoryLookupValue(lookup, category.Name, category);
                // Each leaf is keyed by its own name and by "Parent>Child". For example, Cables
                // under Accessories gives the keys CABLES and ACCESSORIES>CABLES.
                if (category.ParentCategoryId is { } parentId && categoryById.TryGetValue(parentId, out var parentName))
                    AddCategoryLookupValue(lookup, $"{parentName}>{category.Name}", category);
            }

            return lookup;
        }

        /// <summary>
        /// The first category to claim a key keeps it, so when two leaves share a name, the bare
        /// name resolves to the one seen first.
        /// </summary>
        private static void AddCategoryLookupValue(Dictionary<string, Category> lookup, string key, Category category)
        {
            var normalized = NormalizeCategoryPath(key);
            if (!lookup.ContainsKey(normalized))
                lookup[normalized] = category;
        }

        /// <summary>
        /// Splits on '&gt;', drops empty parts, trims, rejoins and upper-cases. For example, "
        /// accessories &gt;&gt; cables " becomes ACCESSORIES&gt;CABLES.
        /// </summary>
        private static string NormalizeCategoryPath(string value) => string.Join(">",
            value.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => part.Trim()))
            .ToUpperInvariant();

        /// <summary>
        /// Parses the text variant column, whose entries are separated by commas, newlines or
        /// semicolons. Each entry is Name:Price or Name:Purchase:Price. For example, "Red:120,
        /// Blue:80:100" gives RED (purchase 0, selling 120) and BLUE (purchase 80, selling 100).
        /// Blank text gives an empty list.
        /// </summary>
        private static List<ProductVariantUpsertDto> ParseBulkVariants(string? variantsText)
        {
            if (string.IsNullOrWhiteSpace(variantsText))
                return new List<ProductVariantUpsertDto>();

            var variants = new List<ProductVariantUpsertDto>();
            var entries = variantsText.Split([',', '\n', '\r', ';'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var entry in entries)
            {
                // The entry is split on ':' with trimming. Fewer than two parts, or a blank name,
                // is an error, and parts after the third are ignored.
                var parts = entry.Split(':', StringSplitOptions.TrimEntries);
                if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]))
                    throw new BusinessRuleException($"Variant '{entry}' must use Name:Price or Name:Purchase:Price.");

                decimal purchasePrice = 0;
                var priceText = parts[1];
                // With three or more parts, the middle part is the purchase price and the third is
                // the selling price. Parsing uses decimal.TryParse with the current culture.
                if (parts.Length >= 3)
                {
                    if (!decimal.TryParse(parts[1], out purchasePrice))
                        throw new BusinessRuleException($"Variant '{entry}' has an invalid purchase price.");
                    priceText = parts[2];
                }

                if (!decimal.TryParse(priceText, out var sellingPrice) || sellingPrice <= 0)
                    throw new BusinessRuleException($"Variant '{entry}' has an invalid selling price.");

                // The first parsed variant becomes the default. Variants parsed from text carry no
                // barcode and do not track stock.
                variants.Add(new ProductVariantUpsertDto
                {
                    Name = Upper(parts[0]),
                    PurchasePrice = purchasePrice,
                    SellingPrice = sellingPrice,
                    IsDefault = variants.Count == 0,
                    IsActive = true
                });
            }

            return variants;
        }

        /// <summary>
        /// Converts structured variant rows, skipping rows with blank names and rejecting a selling
        /// price of zero or below. Stock quantity and reorder level are zeroed when a row does not
        /// track stock.
        /// </summary>
        private static List<ProductVariantUpsertDto> BuildBulkVariantRows(
            List<ProductBulkImportVariantRowDto> rows)
        {
            var variants = new List<ProductVariantUpsertDto>();
            foreach (var row in rows.Where(row => !string.IsNullOrWhiteSpace(row.Name)))
            {
                if (row.SellingPrice <= 0)
                    throw new BusinessRuleException($"Variant '{row.Name}' has an invalid selling price.");
                variants.Add(new ProductVariantUpsertDto
                {
                    Name = Upper(row.Name),
                    UniversalBarcode = Upper(row.UniversalBarcode),
                    PurchasePrice = row.PurchasePrice,
                    SellingPrice = row.SellingPrice,
                    TrackStock = row.TrackStock,
                    StockQuantity = row.TrackStock ? row.StockQuantity : 0,
                    ReorderLevel = row.TrackStock ? row.ReorderLevel : 0,
                    IsDefault = row.IsDefault,
                    IsActive = row.IsActive
                });
            }

            // If no row is marked default, the first kept variant becomes the default.
            if (variants.Count > 0 && variants.All(variant => !variant.IsDefault))
                variants[0].IsDefault = true;

            return variants;
        }

        /// <summary>
        /// Reconciles the product's variant collection with the request. Stored variants whose ids
        /// were not requested are removed, requested ids update their match, and id 0 or unmatched
        /// ids create new variants. It also sets the first requested variant as default when none
        /// is, changing the passed list itself.
        /// </summary>
        private async Task ApplyVariantsAsync(
            Product product,
            List<ProductVariantUpsertDto> variants,
            CancellationToken cancellationToken,
            int outletId)
        {
            var requestedIds = variants.Where(variant => variant.Id > 0).Select(variant => variant.Id).ToHashSet();
            foreach (var removed in product.Variants.Where(variant => variant.Id > 0 && !requestedIds.Contains(variant.Id)).ToList())
                product.Variants.Remove(removed);

            if (variants.Count > 0 && variants.All(variant => !variant.IsDefault))
                variants[0].IsDefault = true;

            // One set is shared by the product's codes and every variant's codes, so no two codes
            // within the product may repeat. The empty string is removed, so a product without a
            // barcode does not block blank values.
            var usedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { product.Barcode, product.UniversalBarcode };
            usedBarcodes.Remove(string.Empty);
            foreach (var variantDto in variants)
            {
                // Only positive ids match stored variants, so several new variants with id 0 never
                // match one another.
                var variant = product.Variants.FirstOrDefault(item => item.Id == variantDto.Id && item.Id > 0);
                var isNewVariant = variant is null;
                if (variant is null)
                {
                    variant = new ProductVariant();
                    product.Variants.Add(variant);
                }

                variant.Name = Upper(variantDto.Name);
                variant.ClientTenantId = product.ClientTenantId;
                variant.OutletId = product.OutletId;
                // Set only for new variants and for rows that lack one. A non-empty id from the
                // request is used, otherwise the variant's own SyncId.
                if (isNewVariant || variant.CatalogVariantSyncId == Guid.Empty)
                    variant.CatalogVariantSyncId = variantDto.CatalogVariantSyncId is { } catalogVariantSyncId
                        && catalogVariantSyncId != Guid.Empty ? catalogVariantSyncId : variant.SyncId;
                // Each variant always ends up with a barcode, because a blank one is generated for
                // the product's outlet.
                variant.Barcode = await ResolveBarcodeAsync(
                    Upper(variantDto.Barcode),
                    product.Id,
                    product.ClientTenantId,
                    usedBarcodes,
                    cancellationToken,
                    outletId);
                // A blank universal barcode stays blank. A given one must be unique within the
                // product and not already taken in the repository.
                variant.UniversalBarcode = await ResolveOptionalBarcodeAsync(
                    Upper(variantDto.UniversalBarcode),
                    product.Id,
                    product.ClientTenantId,
                    usedBarcodes,
                    cancellationToken,
                    outletId);
                variant.PurchasePrice = variantDto.PurchasePrice;
                variant.SellingPrice = variantDto.SellingPrice;
                variant.TrackStock = variantDto.TrackStock;
                variant.StockQuantity = variantDto.TrackStock ? variantDto.StockQuantity : 0;
                variant.ReorderLevel = variantDto.TrackStock ? variantDto.ReorderLevel : 0;
                variant.IsDefault = variantDto.IsDefault;
                variant.IsActive = variantDto.IsActive;
            }
        }

        /// <summary>
        /// A product with variants may keep a blank main barcode. Otherwise it goes through
        /// ResolveBarcodeAsync with a fresh set, so only repository duplicates can clash.
        /// </summary>
        private Task<string> ResolveProductBarcodeAsync(string barcode, int productId,
            int? clientTenantId, bool hasVariants, CancellationToken cancellationToken, int outletId)
        {
            if (hasVariants && string.IsNullOrWhiteSpace(barcode)) return Task.FromResult(string.Empty);
            return ResolveBarcodeAsync(barcode, productId, clientTenantId, new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                cancellationToken, outletId);
        }

        /// <summary>
        /// Unlike the main barcode, a blank optional code is returned as an empty string and never
        /// generated.
        /// </summary>
        private Task<string> ResolveOptionalBarcodeAsync(string barcode, int productId,
            int? clientTenantId, HashSet<string> usedBarcodes, CancellationToken cancellationToken, int outletId)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return Task.FromResult(string.Empty);
            return ResolveBarcodeAsync(barcode, productId, clientTenantId, usedBarcodes, cancellationToken, outletId);
        }

        /// <summary>
        /// When no barcode is given, it keeps generating until a code is neither in usedBarcodes
        /// nor reported by BarcodeExistsAsync for the tenant, outlet and other products. Codes
        /// found in the repository are added to the set, so the generator skips them on the next
        /// try. The resolved code is then added to the set for later variants, and a supplied code
        /// already in the set throws. A final repository check applies to both supplied and
        /// generated codes.
        /// </summary>
        private async Task<string> ResolveBarcodeAsync(string? barcode, int productId,
            int? clientTenantId, HashSet<string> usedBarcodes, CancellationToken cancellationToken, int outletId = 0)
        {
            var resolvedBarcode = barcode?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(resolvedBarcode))
                do
                {
                    resolvedBarcode = await GenerateNextBarcodeAsync(clientTenantId, outletId,
                        cancellationToken, usedBarcodes);
                    if (await _repository.BarcodeExistsAsync(resolvedBarcode, clientTenantId, outletId, productId, cancellationToken))
                        usedBarcodes.Add(resolvedBarcode);
                }
                while (usedBarcodes.Contains(resolvedBarcode));

            if (!string.IsNullOrWhiteSpace(resolvedBarcode) && !usedBarcodes.Add(resolvedBarcode))
                throw new BusinessRuleException($"Barcode {resolvedBarcode} is used more than once in this product.");

            if (await _repository.BarcodeExistsAsync(resolvedBarcode, clientTenantId, outletId, productId, cancellationToken))
                throw new BusinessRuleException($"Barcode {resolvedBarcode} already exists.");

            return resolvedBarcode;
        }

        /// <summary>
        /// Needs both a tenant and a positive outlet. It asks the repository for the next outlet
        /// barcode number, repeating until the formatted number is not in usedBarcodes.
        /// </summary>
        private async Task<string> GenerateNextBarcodeAsync(
            int? tenant, int outlet, CancellationToken ct, HashSet<string> usedBarcodes)
        {
            if (tenant is not int tenantId || outlet <= 0)
                throw new BusinessRuleException("Select an outlet before generating a barcode.");
            int next;
            string barcode;
            do
            {
                next = await _repository.GetNextOutletBarcodeNumberAsync(tenantId, outlet, ct);
                // Numbers above 99,999,999 stop generation. Each number is formatted with
                // invariant culture as nine digits with leading zeros, e.g. 4521 becomes
                // 000004521.
                if (next > 99_999_999) throw new BusinessRuleException("Tenant barcode range is exhausted.");
                barcode = next.ToString("D9", System.Globalization.CultureInfo.InvariantCulture);
            }
            while (usedBarcodes.Contains(barcode));
            return barcode;
        }

        private static ProductUomDto ToUomDto(ProductUom uom) => new()
        {
            Id = uom.Id,
            Name = uom.Name,
            Code = uom.Code,
            IsActive = uom.IsActive
        };

        /// <summary>
        /// Non-super-admins always get their own tenant, possibly null, whatever the request says.
        /// Only super admins use the requested value.
        /// </summary>
        private int? ResolveTenantId(int? requestTenantId)
        {
            if (!_currentUser.IsSuperAdmin) return _currentUser.ClientTenantId;
            return requestTenantId;
        }

        /// <summary>
        /// Matches exact, case-sensitive trimmed values. "Egg Vegetarian" is stored as Eggetarian,
        /// and null or unknown values become "Not specified".
        /// </summary>
        private static string NormalizeFoodType(string? foodType) => foodType?.Trim() switch
        {
            "Eggless" => "Eggless",
            "Veg" => "Veg",
            "Non Veg" => "Non Veg",
            "Eggetarian" => "Eggetarian",
            "Egg Vegetarian" => "Eggetarian",
            "Not specified" => "Not specified",
            _ => "Not specified",
        };

        /// <summary>
        /// Loads the product, throwing if it is missing, then removes it and saves. It runs only
        /// inside WriteProductAsync through DeleteAsync.
        /// </summary>
        private async Task DeleteCoreAsync(int id, CancellationToken cancellationToken = default)
        {
            var product = await _repository.GetByIdAsync(id, cancellationToken)
                ?? throw new BusinessRuleException("Product not found.");
            _repository.Remove(product);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        public Task<ProductDto> SaveAsync(ProductUpsertDto request,
            CancellationToken ct = default)
        {
            return WriteProductAsync(
                request.Id,
                () => SaveCoreAsync(request, ct),
                x => x.Id,
                ct);
        }

        /// <summary>
        /// Same as SaveAsync except that cloudConfigurationWrite is true, so neither outlet guard
        /// check in WriteProductAsync runs.
        /// </summary>
        public Task<ProductDto> SaveOutletAssignmentAsync(ProductUpsertDto request,
            CancellationToken ct = default) =>
            WriteProductAsync(
                request.Id,
                () => SaveCoreAsync(request, ct),
                x => x.Id,
                ct,
                cloudConfigurationWrite: true);

        public Task<ProductDto> SaveBarcodeLabelNameAsync(int id, string? name, CancellationToken ct = default)
            => WriteProductAsync(
                id,
                () => SaveBarcodeLabelNameCoreAsync(id, name, ct),
                x => x.Id,
                ct);

        /// <summary>
        /// The saved-id selector returns the deleted id, so the after-read uses the same id. If the
        /// row can no longer be read, scope comes from the before copy.
        /// </summary>
        public Task DeleteAsync(int id, CancellationToken ct = default)
        {
            return WriteProductAsync(
                id,
                async () =>
                {
                    await DeleteCoreAsync(id, ct);
                    return id;
                },
                _ => id,
                ct);
        }

        /// <summary>
        /// Wraps a product write in OutletOperationTransaction.RunAsync. Inside, it first locks the
        /// catalogue entry for the id, then reads the before state; for id 0 no before state is
        /// read. It runs the write and reads the after state by the id taken from the result. The
        /// checks that follow therefore see both the old and the saved state, and any exception
        /// they throw ends the call with that exception.
        /// </summary>
        private Task<T> WriteProductAsync<T>(
            int id,
            Func<Task<T>> write,
            Func<T, int> savedId,
            CancellationToken ct,
            bool cloudConfigurationWrite = false) =>
            OutletOperationTransaction.RunAsync(_unitOfWork, async () =>
            {
                await _repository.LockCatalogueWriteAsync(id, ct);
                var before = id == 0
                    ? null
                    : await _repository.GetForSyncAsync(id, ct);
                // Before writing, the outlet guard is consulted for the existing product's
                // category outlet. This is skipped for new products, for cloud configuration
                // writes and when no guard was supplied.
                if (!cloudConfigurationWrite && before?.Category?.OutletId is { } categoryOutletId
                    && _operationalGuard is not null)
                    await _operationalGuard.EnsureCloudWriteAllowedAsync(categoryOutletId, ct);
                var result = await write();
                var after = await _repository.GetForSyncAsync(savedId(result), ct);
                // An edit may change the category, but not to one in another outlet, and it may
                // not change the tenant. For example, moving a product from a category of outlet 3
                // to one of outlet 5 throws.
                if (before is not null && after is not null &&
                    (before.Category?.OutletId != after.Category?.OutletId ||
                     before.ClientTenantId != after.ClientTenantId))
                    throw new InvalidOperationException(
                        "Products must remain within their original tenant and outlet.");
                // Scope comes from the after state when it can be read and from the before state
                // otherwise, as after a delete.
                var identity = after ?? before ??
                               throw new InvalidOperationException("Missing product identity.");
                // Every written product must end with a tenant and a category that has an outlet.
                // A category without an outlet makes the write fail here.
                if (identity.ClientTenantId is not { } tenantId ||
                    identity.Category?.OutletId is not { } outletId)
                    throw new InvalidOperationException("Catalogue product scope is incomplete.");
                // Non-super-admins must be in the product's tenant. When they have an outlet list,
                // it must contain the product's outlet; an empty outlet list means no outlet
                // restriction.
                if (!_currentUser.IsSuperAdmin &&
                    (_currentUser.ClientTenantId != tenantId ||
                     (_currentUser.OutletIds.Count > 0 && !_currentUser.OutletIds.Contains(outletId))))
                    throw new UnauthorizedAccessException();
                // The guard is consulted again for the final outlet, which also covers new
                // products.
                if (!cloudConfigurationWrite && _operationalGuard is not null)
                    await _operationalGuard.EnsureCloudWriteAllowedAsync(outletId, ct);
                // When a recorder is present, it records a Product snapshot keyed by the product's
                // SyncId. The snapshot holds the tenant, the outlet, the current barcode
                // high-water mark, and scalar copies of the product and its variants before and
                // after the write. Absent sides are recorded as null or as empty variant lists.
                if (_recorder is not null)
                {
                    var scalars = new OutletCatalogSnapshotDto
                    {
                        Kind = "Product",
                        ClientTenantId = tenantId,
                        OutletId = outletId,
                        BarcodeHighWater = await _repository.GetBarcodeHighWaterAsync(tenantId, outletId, ct),
                        ProductBefore = before is null ? null : OutletSnapshotScalars.Copy(before),
                        ProductAfter = after is null ? null : OutletSnapshotScalars.Copy(after),
                        VariantsBefore = before?.Variants.Select(OutletSnapshotScalars.Copy).ToList() ?? [],
                        VariantsAfter = after?.Variants.Select(OutletSnapshotScalars.Copy).ToList() ?? [],
                    };
                    await _recorder.RecordAsync("Catalog", "Snapshot", identity.SyncId.ToString(), scalars, ct);
                }
                return result;
            }, ct);
    }
}
