using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// Outlet sync payload of a catalogue change. Kind is "Product" or "Menu"; the before and after
    /// sides hold scalar copies, null before a creation and null after a deletion.
    /// </summary>
    public class OutletCatalogSnapshotDto
    {
        public string Kind { get; set; } = string.Empty;
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int BarcodeHighWater { get; set; }
        public Product? ProductBefore { get; set; }
        public Product? ProductAfter { get; set; }
        public List<ProductVariant> VariantsBefore { get; set; } = new();
        public List<ProductVariant> VariantsAfter { get; set; } = new();
        public List<InventoryAuditLog> InventoryAudits { get; set; } = new();
        /// <summary>
        /// Opening stock recorded when the product was created at the outlet.
        /// </summary>
        public List<StockMovement> OpeningMovements { get; set; } = new();
        public List<OutletCompatibilityReference> CompatibilityReferences { get; set; } = new();
        public Menu? MenuBefore { get; set; }
        public Menu? MenuAfter { get; set; }
        public List<MenuCategory> MenuCategoriesBefore { get; set; } = new();
        public List<MenuCategory> MenuCategoriesAfter { get; set; } = new();
        public List<MenuProduct> MenuProductsBefore { get; set; } = new();
        public List<MenuProduct> MenuProductsAfter { get; set; } = new();
    }

    /// <summary>
    /// A compatibility group named by a snapshot: group ids differ per database, so the code
    /// identifies it on the receiving side.
    /// </summary>
    public sealed record OutletCompatibilityReference(int LocalId, int? ClientTenantId, string Code);
}
