/*
 * Summarises one imported GSTR-2B file for a tenant. It stores the source name and SHA-256 hash,
 * the portal document count, the matched, difference and missing counts, and the portal versus
 * matched ITC amounts. The per-invoice lines are in Lines.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// One imported GSTR-2B file, unique per tenant, return period (MMYYYY) and file hash.
    /// </summary>
    public class GstReconciliationBatch
    {
        public long Id { get; set; }
        public int ClientTenantId { get; set; }
        /// <summary>
        /// Stored as text in MMYYYY form, not as a date.
        /// </summary>
        public string ReturnPeriod { get; set; } = string.Empty;
        public string SourceFileName { get; set; } = string.Empty;
        public string SourceSha256 { get; set; } = string.Empty;
        public int PortalDocumentCount { get; set; }
        public int MatchedCount { get; set; }
        public int DifferenceCount { get; set; }
        public int MissingCount { get; set; }
        public decimal PortalItcAmount { get; set; }
        public decimal MatchedItcAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public string ImportedBy { get; set; } = string.Empty;
        public DateTime ImportedAt { get; set; }
        public ICollection<GstReconciliationLine> Lines { get; set; } = new List<GstReconciliationLine>();
    }
}
