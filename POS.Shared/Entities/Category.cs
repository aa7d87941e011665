/*
 * Models a category tree. A row may point to a parent through ParentCategoryId, a parent lists its
 * children in SubCategories, and products attach to a category through Products. Tenant and outlet
 * ids are nullable, so a row may exist without either.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A product category of one outlet. Products may be assigned only to categories without
    /// sub-categories.
    /// </summary>
    public class Category
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public int? ParentCategoryId { get; set; }
        public Category? ParentCategory { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// The image is stored inline as base64 text, with its hash and byte size in separate
        /// properties, so all three agree only when they are written together.
        /// </summary>
        public string? ImageBase64 { get; set; }
        public string? ImageSha256 { get; set; }
        public int? ImageSizeBytes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<Category> SubCategories { get; set; } = new List<Category>();
        public ICollection<Product> Products { get; set; } = new List<Product>();
    }
}
