namespace POS.Shared.Entities
{
    /// <summary>
    /// Stock on hand per tenant, outlet, product and optional variant; ReservedQuantity never
    /// exceeds Quantity.
    /// </summary>
    public class InventoryBalance
    {
        public long Id { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int ProductId { get; set; }
        public Product Product { get; set; } = null!;
        public int? ProductVariantId { get; set; }
        public ProductVariant? ProductVariant { get; set; }
        public int Quantity { get; set; }
        public int ReservedQuantity { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
