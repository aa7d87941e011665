namespace POS.Shared.Dtos
{
    /// <summary>
    /// ProductCount and SubCategoryCount count active rows only.
    /// </summary>
    public class CategoryDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public string? OutletName { get; set; }
        public int? ParentCategoryId { get; set; }
        public string? ParentCategoryName { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string? ImageSha256 { get; set; }
        public int ProductCount { get; set; }
        public int SubCategoryCount { get; set; }
    }

    /// <summary>
    /// Id 0 creates a category. ImageChange is null when the photo is left as it is.
    /// </summary>
    public class CategoryUpsertDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public int? ParentCategoryId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public CataloguePhotoChangeDto? ImageChange { get; set; }
    }
}
