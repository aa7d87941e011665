namespace POS.Shared.Entities
{
    /// <summary>
    /// A unit of measure; a null tenant marks a unit shared by every tenant.
    /// </summary>
    public class ProductUom
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
