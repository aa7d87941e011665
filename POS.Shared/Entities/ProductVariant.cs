/*
 * Stores one sellable form of a product, with its own barcodes, prices and stock settings, and a
 * default flag. Tenant and outlet are copied onto the variant row.
 */
namespace POS.Shared.Entities
{
    public class ProductVariant
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Gets a fresh Guid by default, like SyncId, so two variants share it only if code sets
        /// it.
        /// </summary>
        public Guid CatalogVariantSyncId { get; set; } = Guid.NewGuid();
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UniversalBarcode { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public bool TrackStock { get; set; } = true;
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        /// <summary>
        /// A plain flag; nothing here limits how many variants of one product are marked as the
        /// default.
        /// </summary>
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
