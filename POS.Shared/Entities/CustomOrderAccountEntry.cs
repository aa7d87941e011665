using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// One debit or credit posted for a custom-order payment or completion.
    /// </summary>
    [Table("CustomOrderAccountEntries", Schema = "outlet")]
    public class CustomOrderAccountEntry : CustomOrderScopedChild
    {
        public Guid CommandId { get; set; }
        public string EntryType { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string PaymentMethod { get; set; } = string.Empty;
        public DateTime PostedAtUtc { get; set; }
    }
}
