/*
 * Reads, creates, updates and deletes outlet-scoped catalogue categories, including their photos.
 * Every write goes through WriteCategoryAsync, which runs the body inside
 * OutletOperationTransaction after taking the catalogue write lock for the id. Each write body
 * then calls EnsureWritableAsync before changing anything, and saves through the unit of work. A
 * category save checks the name and the outlet, resolves the tenant, loads or creates the entity,
 * validates the parent chain and sibling names, then applies the fields and reads the row back.
 * CataloguePhotoChanges decides photo scope and photo content.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services
{
    public class CategoryService : ICategoryService
    {
        private readonly ICategoryRepository _repository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserContext _currentUser;
        /// <summary>
        /// Optional. When it is null, writes skip the operational-mode check entirely.
        /// </summary>
        private readonly IOutletOperationalModeGuard? _operationalGuard;
        /// <summary>
        /// Optional. When it is null, any photo other than the stored one, or a removal, fails in
        /// CataloguePhotoChanges.Resolve.
        /// </summary>
        private readonly ICataloguePhotoProcessor? _photoProcessor;

        public CategoryService(
            ICategoryRepository repository,
            IUnitOfWork unitOfWork,
            ICurrentUserContext currentUser,
            IOutletOperationalModeGuard? operationalGuard = null,
            ICataloguePhotoProcessor? photoProcessor = null)
        {
            _repository = repository;
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _operationalGuard = operationalGuard;
            _photoProcessor = photoProcessor;
        }

        public async Task<CataloguePhotoDto?> GetPhotoAsync(int id, CancellationToken cancellationToken = default)
        {
            // Scope is checked only after the load, since the tenant and outlet come from the
            // stored category.
            var category = await _repository.GetPhotoByIdAsync(id, cancellationToken)
                ?? throw new BusinessRuleException("Category not found.");
            CataloguePhotoChanges.EnsureScope(_currentUser, category.ClientTenantId, category.OutletId);
            // The null-forgiving reads rely on ApplyPhoto setting the content, hash and size
            // together.
            return category.ImageBase64 is null
                ? null
                : new(category.ImageBase64, category.ImageSha256!, category.ImageSizeBytes!.Value);
        }

        /// <summary>
        /// Changes only the photo columns and the timestamp. A missing category gives null here,
        /// while DeleteAsync throws instead.
        /// </summary>
        public Task<CategoryDto?> SavePhotoAsync(int id, CataloguePhotoChangeDto request,
            CancellationToken cancellationToken = default) => WriteCategoryAsync(id, async () =>
        {
            var category = await _repository.GetByIdAsync(id, cancellationToken);
            if (category is null)
                return null;
            await EnsureWritableAsync(category.OutletId, cloudConfigurationWrite: false, cancellationToken);
            ApplyPhoto(category, request);
            category.UpdatedAt = DateTime.UtcNow;
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return category.ToDto();
        }, cancellationToken);

        public async Task<List<CategoryDto>> GetAllAsync(int? clientTenantId = null, int? outletId = null,
            CancellationToken cancellationToken = default)
            => (await _repository.GetAllAsync(clientTenantId, outletId, cancellationToken))
                .Select(category => category.ToDto())
                .ToList();

        public async Task<CategoryDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
            => (await _repository.GetByIdAsync(id, cancellationToken))?.ToDto();

        public Task<CategoryDto> SaveAsync(CategoryUpsertDto request, CancellationToken cancellationToken = default)
            => WriteCategoryAsync(request.Id, () => SaveCoreAsync(request, false, cancellationToken), cancellationToken);

        /// <summary>
        /// The same save as SaveAsync, made as a cloud configuration write, so the outlet's
        /// operational mode does not block it.
        /// </summary>
        public Task<CategoryDto> SaveOutletAssignmentAsync(CategoryUpsertDto request,
            CancellationToken cancellationToken = default)
            => WriteCategoryAsync(request.Id, () => SaveCoreAsync(request, true, cancellationToken), cancellationToken);

        /// <summary>
        /// The body returns the id so that it fits the generic Func&lt;Task&lt;T&gt;&gt; taken by
        /// WriteCategoryAsync.
        /// </summary>
        public Task DeleteAsync(int id, CancellationToken cancellationToken = default)
            => WriteCategoryAsync(id, async () =>
            {
                var category = await _repository.GetByIdAsync(id, cancellationToken)
                    ?? throw new BusinessRuleException("Category not found.");
                await EnsureWritableAsync(category.OutletId, cloudConfigurationWrite: false, cancellationToken);
                // Sub-categories are checked before products, so a category with both reports the
                // sub-category message.
                if (category.SubCategories.Count > 0)
                    throw new BusinessRuleException("Category cannot be deleted while it has sub-categories. Delete or move them first.");
                if (category.Products.Count > 0)
                    throw new BusinessRuleException("Category cannot be deleted because products are assigned to it. Mark it inactive instead.");
                _repository.Remove(category);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                return id;
            }, cancellationToken);

        private async Task<CategoryDto> SaveCoreAsync(CategoryUpsertDto request, bool cloudConfigurationWrite,
            CancellationToken cancellationToken)
        {
            var name = request.Name?.Trim() ?? string.Empty;
            if (name.Length == 0)
                throw new BusinessRuleException("Category name is required.");
            // Rejects both null and non-positive outlet ids.
            if (request.OutletId is not > 0)
                throw new BusinessRuleException("Select the outlet that owns this category.");
            var outletId = request.OutletId.Value;
            var outletTenantId = await _repository.GetOutletClientTenantIdAsync(outletId, cancellationToken)
                ?? throw new BusinessRuleException("Outlet was not found or is not available to this user.");
            // A non-super admin's own tenant replaces whatever the request sends. The outlet's
            // tenant is used only when that gives null. Example: a user in tenant 5 saving to an
            // outlet of tenant 7 gets the mismatch error below.
            var tenantId = ResolveTenantId(request.ClientTenantId) ?? outletTenantId;
            if (tenantId != outletTenantId)
                throw new BusinessRuleException("Category client and outlet client do not match.");
            await EnsureWritableAsync(outletId, cloudConfigurationWrite, cancellationToken);

            var now = DateTime.UtcNow;
            // An Id above zero means an update and must exist. Any other Id creates a new category
            // bound to the resolved tenant and outlet.
            var category = request.Id > 0
                ? await _repository.GetByIdAsync(request.Id, cancellationToken)
                    ?? throw new BusinessRuleException("Category not found.")
                : new Category { ClientTenantId = tenantId, OutletId = outletId, CreatedAt = now };
            // This can fail only for an existing category, which cannot be moved to another tenant
            // or outlet.
            if (category.ClientTenantId != tenantId || category.OutletId != outletId)
                throw new BusinessRuleException("Categories must remain within their original business and outlet.");

            // A null parent makes this a top-level category, and no parent check runs.
            if (request.ParentCategoryId is { } parentId)
                await ValidateParentAsync(category.Id, parentId, tenantId, outletId, cancellationToken);
            var siblings = await _repository.GetAllAsync(tenantId, outletId, cancellationToken);
            // Names are unique per parent case-insensitively after trimming. A null parent matches
            // other top-level categories. A new category has Id 0, so no sibling is excluded.
            if (siblings.Any(x => x.Id != category.Id && x.ParentCategoryId == request.ParentCategoryId &&
                                  string.Equals(x.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                throw new BusinessRuleException($"Category {name} already exists at this level of the outlet catalogue.");

            category.Name = name;
            category.Description = request.Description?.Trim() ?? string.Empty;
            category.ParentCategoryId = request.ParentCategoryId;
            category.IsActive = request.IsActive;
            // A null ImageChange leaves the photo as it is. A change with blank content removes
            // it.
            if (request.ImageChange is not null) ApplyPhoto(category, request.ImageChange);
            category.UpdatedAt = now;

            if (category.Id == 0)
                await _repository.AddAsync(category, cancellationToken);
            else
                _repository.Update(category);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            // Reads the saved row back. If that read returns null, the in-memory entity is used
            // instead.
            return (await _repository.GetByIdAsync(category.Id, cancellationToken) ?? category).ToDto();
        }

        /// <summary>
        /// The parent must be a category of the same business and outlet, and the chain above it
        /// must not lead back to the category being saved.
        /// </summary>
        private async Task ValidateParentAsync(int categoryId, int parentId, int tenantId, int outletId,
            CancellationToken cancellationToken)
        {
            // Only an existing category can form a cycle, because a new one has no id for any row
            // to point to yet.
            if (categoryId > 0 && parentId == categoryId)
                throw new BusinessRuleException("A category cannot be its own parent.");
            var parent = await _repository.GetByIdAsync(parentId, cancellationToken)
                ?? throw new BusinessRuleException("Parent category not found.");
            if (parent.ClientTenantId != tenantId || parent.OutletId != outletId)
                throw new BusinessRuleException("Parent category must belong to the same outlet.");
            // Walks up from the parent's parent. The seen set stops the loop on a cycle that does
            // not include this category. The loop also ends at a root or at a missing row.
            // Example: saving 5 under 8, where 8's parent is 3 and 3's parent is 5, reaches 5 and
            // throws.
            var seen = new HashSet<int> { parent.Id };
            var ancestorId = parent.ParentCategoryId;
            while (categoryId > 0 && ancestorId is { } currentId && seen.Add(currentId))
            {
                if (currentId == categoryId)
                    throw new BusinessRuleException("A category cannot be placed under one of its own sub-categories.");
                ancestorId = (await _repository.GetByIdAsync(currentId, cancellationToken))?.ParentCategoryId;
            }
        }

        private void ApplyPhoto(Category category, CataloguePhotoChangeDto request)
        {
            // Scope is checked before the photo is resolved, so an out-of-scope caller never
            // reaches the processor.
            CataloguePhotoChanges.EnsureScope(_currentUser, category.ClientTenantId, category.OutletId);
            var updated = CataloguePhotoChanges.Resolve(category.ImageSha256, request, _photoProcessor);
            // All three columns become null together when the change removes the photo.
            category.ImageBase64 = updated?.ContentBase64;
            category.ImageSha256 = updated?.Sha256;
            category.ImageSizeBytes = updated?.SizeBytes;
        }

        /// <summary>
        /// Callers other than a super admin may write only to an outlet on their list when the list
        /// is not empty. The operational-mode guard runs for every write except a cloud
        /// configuration write.
        /// </summary>
        private async Task EnsureWritableAsync(int? outletId, bool cloudConfigurationWrite,
            CancellationToken cancellationToken)
        {
            if (outletId is not { } scopedOutletId)
                throw new InvalidOperationException("Category outlet scope is incomplete.");
            // An empty outlet list places no outlet restriction here.
            if (!_currentUser.IsSuperAdmin && _currentUser.OutletIds.Count > 0 &&
                !_currentUser.OutletIds.Contains(scopedOutletId))
                throw new UnauthorizedAccessException();
            // SaveOutletAssignmentAsync is the only path that passes true.
            if (!cloudConfigurationWrite && _operationalGuard is not null)
                await _operationalGuard.EnsureCloudWriteAllowedAsync(scopedOutletId, cancellationToken);
        }

        private int? ResolveTenantId(int? requestTenantId)
        {
            // For non-super admins the requested tenant is ignored, and their own tenant, which
            // may be null, is returned.
            if (!_currentUser.IsSuperAdmin) return _currentUser.ClientTenantId;
            return requestTenantId;
        }

        private Task<T> WriteCategoryAsync<T>(int id, Func<Task<T>> write, CancellationToken cancellationToken) =>
            OutletOperationTransaction.RunAsync(_unitOfWork, async () =>
            {
                // The lock is awaited before the write body runs, inside the transaction, so every
                // read in the body happens after it.
                await _repository.LockCatalogueWriteAsync(id, cancellationToken);
                return await write();
            }, cancellationToken);
    }
}
