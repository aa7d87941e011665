using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// Money received later on the customer's account and applied to a credit invoice
    /// (dbo.ReceivableAllocations).
    /// </summary>
    [Table("ReceivableAllocations")]
    public class ReceivableAllocation
    {
        public long Id { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int InvoiceId { get; set; }
        public Invoice? Invoice { get; set; }
        public decimal Amount { get; set; }
        public DateTime AllocatedAt { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public Guid OperationId { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
    }
}
