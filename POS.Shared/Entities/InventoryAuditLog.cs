namespace POS.Shared.Entities
{
    /// <summary>
    /// A catalogue change made from inventory, such as a GST mapping or availability switch.
    /// </summary>
    public class InventoryAuditLog
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int? ProductVariantId { get; set; }
        public ProductVariant? ProductVariant { get; set; }
        public string Action { get; set; } = string.Empty;
        public string BeforeValue { get; set; } = string.Empty;
        public string AfterValue { get; set; } = string.Empty;
        public string ActorName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
