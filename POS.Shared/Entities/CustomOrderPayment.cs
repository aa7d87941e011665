/*
 * Records one receipt against a custom order, with the order, tenant and outlet scope inherited
 * from CustomOrderScopedChild; CommandId ties the receipt to a command, as CustomOrderAccountEntry
 * also does.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// A receipt (advance or balance) recorded against a custom order.
    /// </summary>
    [Table("CustomOrderPayments", Schema = "outlet")]
    public class CustomOrderPayment : CustomOrderScopedChild
    {
        public Guid CommandId { get; set; }
        public decimal Amount { get; set; }
        public string Method { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public DateTime ReceivedAtUtc { get; set; }
        public string ReceivedBy { get; set; } = string.Empty;
    }
}
