/*
 * Stores one production stage of a custom order, scoped through CustomOrderScopedChild. A new task
 * starts with Status "Pending", and its due and completion times stay null until set; Sequence is
 * a plain int with no uniqueness check here.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// A kitchen stage of a custom order, in Sequence order.
    /// </summary>
    [Table("CustomOrderProductionTasks", Schema = "outlet")]
    public class CustomOrderProductionTask : CustomOrderScopedChild
    {
        public string Stage { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string AssignedTo { get; set; } = string.Empty;
        public string Status { get; set; } = "Pending";
        public int Sequence { get; set; }
        public DateTime? DueAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
    }
}
