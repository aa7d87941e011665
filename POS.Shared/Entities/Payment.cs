using POS.Shared.Enums;

namespace POS.Shared.Entities
{
    /// <summary>
    /// A collected tender against an invoice (a refund when the invoice is a sales return).
    /// </summary>
    public class Payment
    {
        public int Id { get; set; }
        public int InvoiceId { get; set; }
        public Invoice? Invoice { get; set; }
        public DateTime PaymentDate { get; set; } = DateTime.UtcNow;
        public decimal Amount { get; set; }
        public PaymentMethod Method { get; set; }
        public string? ReferenceNumber { get; set; }
        public Guid? ClientCommandId { get; set; }
        public string? ClientCommandHash { get; set; }
    }
}
