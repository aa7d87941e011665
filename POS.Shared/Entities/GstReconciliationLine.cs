/*
 * One portal invoice in a reconciliation batch, keyed by supplier GSTIN, invoice number and date.
 * It compares the portal's taxable amount and tax split with the books' taxable and tax totals.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// One supplier invoice of a GSTR-2B reconciliation batch, matched against the books.
    /// </summary>
    public class GstReconciliationLine
    {
        public long Id { get; set; }
        public long GstReconciliationBatchId { get; set; }
        /// <summary>
        /// Nullable, so a portal invoice can be stored without a linked goods receipt.
        /// </summary>
        public int? GoodsReceiptNoteId { get; set; }
        public string SupplierGstin { get; set; } = string.Empty;
        public string SupplierInvoiceNumber { get; set; } = string.Empty;
        public DateTime? SupplierInvoiceDate { get; set; }
        public decimal PortalTaxableAmount { get; set; }
        public decimal PortalTaxAmount { get; set; }
        public decimal PortalCgstAmount { get; set; }
        public decimal PortalSgstAmount { get; set; }
        public decimal PortalIgstAmount { get; set; }
        public decimal PortalCessAmount { get; set; }
        public decimal BooksTaxableAmount { get; set; }
        public decimal BooksTaxAmount { get; set; }
        /// <summary>
        /// MatchStatus holds the comparison result, while ResolutionStatus and ResolutionNote
        /// record how the line was resolved.
        /// </summary>
        public string MatchStatus { get; set; } = string.Empty;
        public string ResolutionStatus { get; set; } = string.Empty;
        public string ResolutionNote { get; set; } = string.Empty;
    }
}
