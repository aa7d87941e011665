namespace POS.Shared.Entities
{
    /// <summary>
    /// Note carries the kitchen note and, for merged digital orders, the SrcId/KOT/Src metadata.
    /// </summary>
    public class TableOrderItem
    {
        public int Id { get; set; }
        public int TableOrderId { get; set; }
        public TableOrder? TableOrder { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int? ProductVariantId { get; set; }
        public ProductVariant? ProductVariant { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public string Note { get; set; } = "Regular";
    }
}
