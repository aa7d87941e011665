namespace POS.Shared.Entities
{
    /// <summary>
    /// A balanced journal entry posted for a business event; its lines carry the debits and
    /// credits. ReferenceType, ReferenceId and PostingKey identify the event that posted it.
    /// </summary>
    public class FinancialJournal
    {
        public long Id { get; set; }
        public int ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public Guid? TransactionGroupId { get; set; }
        public string ReferenceType { get; set; } = string.Empty;
        public int? ReferenceId { get; set; }
        public string PostingKey { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime OccurredAt { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string? CreatedBy { get; set; }
        public List<FinancialJournalLine> Lines { get; set; } = new();
    }
}
