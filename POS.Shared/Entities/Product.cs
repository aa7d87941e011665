namespace POS.Shared.Entities
{
    /// <summary>
    /// A catalogue item of a client tenant, owned by the outlet of its category. StockQuantity is
    /// filled from the outlet balances when read; InventoryBalances hold the stored stock.
    /// </summary>
    public class Product
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Shared by the copies of one product in several outlets of a tenant.
        /// </summary>
        public Guid CatalogMasterSyncId { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public int CategoryId { get; set; }
        public Category? Category { get; set; }
        public string Name { get; set; } = string.Empty;
        public string BarcodeLabelName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UniversalBarcode { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string ShortDescription { get; set; } = string.Empty;
        public string FullDescription { get; set; } = string.Empty;
        public string FoodType { get; set; } = "Not specified";
        public string KitchenDepartment { get; set; } = string.Empty;
        public string Uom { get; set; } = "Pc";
        public string HsnCode { get; set; } = string.Empty;
        public string GstType { get; set; } = "CGST + SGST";
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal SpecialPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal CessRate { get; set; }
        public decimal SalesCommissionPercent { get; set; }
        public bool TrackStock { get; set; } = true;
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        public int ReorderQuantity { get; set; }
        public int ExpiryAlertDays { get; set; }
        /// <summary>
        /// "None", "Serial" or "Batch".
        /// </summary>
        public string TrackingMode { get; set; } = "None";
        public int WarrantyMonths { get; set; }
        public string StorageLocation { get; set; } = string.Empty;
        public int? CompatibilityGroupId { get; set; }
        public ProductCompatibilityGroup? CompatibilityGroup { get; set; }
        public bool IsQuickItem { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// The three photo columns are all null or all set.
        /// </summary>
        public string? ImageBase64 { get; set; }
        public string? ImageSha256 { get; set; }
        public int? ImageSizeBytes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<ProductVariant> Variants { get; set; } = new List<ProductVariant>();
    }
}
