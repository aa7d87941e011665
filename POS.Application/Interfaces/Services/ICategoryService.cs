/*
 * Manages categories: listing, reading, saving and deleting them, saving an outlet assignment, and
 * reading or changing a category photo.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface ICategoryService
{
    /// <summary>
    /// The photo result is nullable, so callers must handle the case where no photo comes back.
    /// </summary>
    Task<CataloguePhotoDto?> GetPhotoAsync(int id,
        CancellationToken cancellationToken = default);
    Task<CategoryDto?> SavePhotoAsync(int id,
        CataloguePhotoChangeDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both the tenant filter and the outlet filter are optional and default to null.
    /// </summary>
    Task<List<CategoryDto>> GetAllAsync(
        int? clientTenantId = null, int? outletId = null,
        CancellationToken cancellationToken = default);
    Task<CategoryDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<CategoryDto> SaveAsync(CategoryUpsertDto request, CancellationToken cancellationToken = default);
    Task<CategoryDto> SaveOutletAssignmentAsync(
        CategoryUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
