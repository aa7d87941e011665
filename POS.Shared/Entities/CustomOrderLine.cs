/*
 * Describes one line of a custom order and inherits its id and its order, tenant and outlet scope
 * from CustomOrderScopedChild; product and variant ids are nullable, so a line can be free text
 * alone.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// One priced line of a custom order.
    /// </summary>
    [Table("CustomOrderLines", Schema = "outlet")]
    public class CustomOrderLine : CustomOrderScopedChild
    {
        public int? ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal LineTotal { get; set; }
        public int SortOrder { get; set; }
    }
}
