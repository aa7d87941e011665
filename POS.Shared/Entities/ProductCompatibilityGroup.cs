using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// A fitment group: the device models a product fits. SupportedModels holds one upper-case
    /// model per line.
    /// </summary>
    public class ProductCompatibilityGroup
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        [Column("Description")]
        public string SupportedModels { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        [Column("CreatedAtUtc")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        [Column("UpdatedAtUtc")]
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<Product> Products { get; set; } = new List<Product>();
    }
}
