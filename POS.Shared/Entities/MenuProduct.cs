/*
 * Places one product on one menu at a DisplayOrder, with an optional PriceOverride and an
 * IsAvailable switch that starts as true.
 */
namespace POS.Shared.Entities
{
    public class MenuProduct
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public Menu? Menu { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int DisplayOrder { get; set; }
        public decimal? PriceOverride { get; set; }
        public bool IsAvailable { get; set; } = true;
    }
}
