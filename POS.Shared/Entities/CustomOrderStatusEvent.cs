/*
 * Keeps one status transition of a custom order as from and to strings with a note, the actor and
 * a UTC time; the order, tenant and outlet scope comes from CustomOrderScopedChild.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// One entry of a custom order's status history.
    /// </summary>
    [Table("CustomOrderStatusEvents", Schema = "outlet")]
    public class CustomOrderStatusEvent : CustomOrderScopedChild
    {
        public string FromStatus { get; set; } = string.Empty;
        public string ToStatus { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string ChangedBy { get; set; } = string.Empty;
        public DateTime ChangedAtUtc { get; set; }
    }
}
