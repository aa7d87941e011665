/*
 * Declares the product catalogue data contract. It covers product reads by id, barcode, search or
 * filtered list, plus reference data: categories, variant names, units of measure and
 * compatibility groups. It also handles per-outlet barcode numbering, inventory audit logs and
 * per-client barcode label settings. Shared entities are returned directly, apart from catalogue
 * search data and outlet availability. Adds are asynchronous, while Update, Remove and
 * UpdateBarcodeLabelSettings are synchronous void members.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IProductRepository
{
    Task LockCatalogueWriteAsync(int id, CancellationToken cancellationToken = default);
    Task<Product?> GetForInventoryUpdateAsync(int productId, CancellationToken ct = default);
    Task<Product?> GetForSyncAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both barcode counters are scoped by tenant and outlet ints and return ints.
    /// GetLastGeneratedBarcodeAsync, by contrast, works per optional client tenant and returns a
    /// nullable string.
    /// </summary>
    Task<int> GetNextOutletBarcodeNumberAsync(int tenant, int outlet, CancellationToken cancellationToken = default);
    Task<int> GetBarcodeHighWaterAsync(int tenant, int outlet, CancellationToken cancellationToken = default);
    /// <summary>
    /// The int from GetInventoryAuditCursorAsync can be passed back as afterId to
    /// GetInventoryAuditChangesAsync to fetch that product's audit entries after that point.
    /// </summary>
    Task<int> GetInventoryAuditCursorAsync(int productId, CancellationToken cancellationToken = default);
    Task<List<InventoryAuditLog>> GetInventoryAuditChangesAsync(int productId, int afterId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The mode is a string, and includeSummary lets the caller ask for or skip the summary in
    /// ProductCatalogSearchData. The outletId is required here, unlike GetAllAsync, where every
    /// filter is optional.
    /// </summary>
    Task<ProductCatalogSearchData> SearchCatalogAsync(string? search, string mode, int page, int pageSize, int? clientTenantId, int outletId, int? categoryId, bool includeSummary, CancellationToken cancellationToken = default);
    Task<List<Product>> GetAllAsync(string? search = null, int? categoryId = null, int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default);
    Task<Product?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Product?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);
    Task<List<Category>> GetCategoriesAsync(CancellationToken cancellationToken = default);
    Task<List<ProductVariantName>> GetVariantNamesAsync(CancellationToken cancellationToken = default);
    Task<List<ProductUom>> GetUomsAsync(CancellationToken cancellationToken = default);
    Task<List<ProductCompatibilityGroup>> GetCompatibilityGroupsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<ProductCompatibilityGroup?> GetCompatibilityGroupAsync(int id, CancellationToken cancellationToken = default);
    Task<ProductCompatibilityGroup?> GetCompatibilityGroupByCodeAsync(int? clientTenantId, string code, CancellationToken cancellationToken = default);
    Task AddCompatibilityGroupAsync(ProductCompatibilityGroup group, CancellationToken cancellationToken = default);
    Task<ProductUom?> GetUomAsync(int id, CancellationToken cancellationToken = default);
    Task AddUomAsync(ProductUom uom, CancellationToken cancellationToken = default);
    /// <summary>
    /// When checking an edited product, pass its id as excludeProductId so its own barcode is left
    /// out of the check. The default is 0.
    /// </summary>
    Task<bool> BarcodeExistsAsync(string barcode, int? clientTenantId, int outletId, int excludeProductId = 0, CancellationToken cancellationToken = default);
    Task<bool> OutletProductNameExistsAsync(int clientTenantId, int outletId, int categoryId, string name, CancellationToken cancellationToken = default);
    /// <summary>
    /// Availability is looked up by a catalogue master sync Guid within one client tenant and
    /// returned as a list of DTOs.
    /// </summary>
    Task<List<ProductOutletAvailabilityDto>> GetOutletAvailabilityAsync(int clientTenantId, Guid catalogMasterSyncId, CancellationToken cancellationToken = default);
    Task<string?> GetLastGeneratedBarcodeAsync(int? clientTenantId, CancellationToken cancellationToken = default);
    Task AddInventoryAuditAsync(InventoryAuditLog auditLog, CancellationToken cancellationToken = default);
    Task<List<InventoryAuditLog>> GetInventoryAuditAsync(int take = 100, CancellationToken cancellationToken = default);
    Task AddAsync(Product product, CancellationToken cancellationToken = default);

    // Barcode Label Settings (per Client)
    Task<BarcodeLabelSettings?> GetBarcodeLabelSettingsAsync(int clientTenantId, CancellationToken cancellationToken = default);
    Task AddBarcodeLabelSettingsAsync(BarcodeLabelSettings settings, CancellationToken cancellationToken = default);
    void UpdateBarcodeLabelSettings(BarcodeLabelSettings settings);

    void Update(Product product);
    void Remove(Product product);
}
