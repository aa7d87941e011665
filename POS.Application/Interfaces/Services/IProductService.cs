/*
 * Declares product catalogue operations: photos, paged catalogue search, listing and lookup by id
 * or barcode, outlet availability, variant names, units of measure, compatibility groups, saving
 * products and outlet assignments, barcode labels and their settings, bulk import and deletion.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IProductService
{
    Task<CataloguePhotoDto?> GetPhotoAsync(int id, CancellationToken cancellationToken = default);
    Task<ProductDto> SavePhotoAsync(int id, CataloguePhotoChangeDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike GetAllAsync, this search requires an outletId and explicit page and pageSize. mode
    /// and categoryId stay optional, and includeSummary is chosen on each call.
    /// </summary>
    Task<ProductCatalogSearchResultDto> SearchCatalogAsync(
        string? search,
        string? mode,
        int page,
        int pageSize,
        int? clientTenantId,
        int outletId,
        int? categoryId,
        bool includeSummary,
        CancellationToken cancellationToken = default);
    Task<List<ProductDto>> GetAllAsync(string? search = null, int? categoryId = null, int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lookups by id or by barcode both return a nullable ProductDto.
    /// </summary>
    Task<ProductDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<ProductDto?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);
    Task<List<ProductOutletAvailabilityDto>> GetOutletAvailabilityAsync(int id, CancellationToken cancellationToken = default);
    Task<List<ProductVariantNameDto>> GetVariantNamesAsync(CancellationToken cancellationToken = default);
    Task<List<ProductUomDto>> GetUomsAsync(CancellationToken cancellationToken = default);
    Task<ProductUomDto> SaveUomAsync(ProductUomUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<ProductCompatibilityGroupDto>> GetCompatibilityGroupsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<ProductCompatibilityGroupDto> SaveCompatibilityGroupAsync(ProductCompatibilityGroupUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// SaveAsync and SaveOutletAssignmentAsync take the same ProductUpsertDto, so one request shape
    /// serves both a full save and an outlet assignment.
    /// </summary>
    Task<ProductDto> SaveAsync(ProductUpsertDto request, CancellationToken cancellationToken = default);
    Task<ProductDto> SaveOutletAssignmentAsync(ProductUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the product id and a label name string rather than a DTO.
    /// </summary>
    Task<ProductDto> SaveBarcodeLabelNameAsync(int id, string labelName, CancellationToken cancellationToken = default);
    Task<BarcodeLabelSettingsDto> GetBarcodeLabelSettingsAsync(CancellationToken cancellationToken = default);
    Task<BarcodeLabelSettingsDto> SaveBarcodeLabelSettingsAsync(BarcodeLabelSettingsDto request, CancellationToken cancellationToken = default);
    Task<ProductBulkImportResultDto> BulkImportAsync(ProductBulkImportRequestDto request, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
