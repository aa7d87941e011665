/*
 * Stores one supplier, with contact, GSTIN, address and credit terms.
 */
namespace POS.Shared.Entities
{
    public class Supplier
    {
        public int Id { get; set; }
        /// <summary>
        /// A new Guid for each supplier, separate from the int Id.
        /// </summary>
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int? ClientTenantId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Ten digits without the 91 prefix, or empty.
        /// </summary>
        public string Phone { get; set; } = string.Empty;
        public string Gstin { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        /// <summary>
        /// Both credit fields default to 0.
        /// </summary>
        public int CreditDays { get; set; }
        public decimal CreditLimit { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
