/*
 * Stores one line of a parked bill, tied to it by the Guid ParkedBillId, with an optional variant,
 * a quantity, a unit price and a note that defaults to "Regular".
 */
namespace POS.Shared.Entities
{
    public class ParkedBillItem
    {
        public int Id { get; set; }
        public Guid ParkedBillId { get; set; }
        public ParkedBill? ParkedBill { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int? ProductVariantId { get; set; }
        public ProductVariant? ProductVariant { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public string Note { get; set; } = "Regular";
    }
}
