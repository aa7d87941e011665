/*
 * Places a category or product on a menu with a DisplayOrder. The product row carries both its
 * SellingPrice and a nullable PriceOverride, and the category row uses IsActive where the product
 * row uses IsAvailable.
 */
namespace POS.Shared.Dtos
{
    public class MenuCategoryAssignmentDto
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }
    }

    public class MenuProductAssignmentDto
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public decimal SellingPrice { get; set; }
        public decimal? PriceOverride { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsAvailable { get; set; }
    }
}
