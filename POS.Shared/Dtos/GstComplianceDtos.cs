/*
 * Carries GST compliance data: the state of a return period and requests to move it between
 * statuses, the e-invoice and e-way bill identifiers stored against an invoice, and a GSTR-2B
 * import with its reconciliation counts.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// One return period; LockedAt and FiledAt are nullable so a period not yet locked or filed can
    /// leave them unset.
    /// </summary>
    public class GstCompliancePeriodDto
    {
        public int Id { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string ReturnType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime? LockedAt { get; set; }
        public string LockedBy { get; set; } = string.Empty;
        public DateTime? FiledAt { get; set; }
        public string FilingReference { get; set; } = string.Empty;
        public string AcknowledgementNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// Status is Open, Locked or Filed; Filed needs the filing reference and acknowledgement.
    /// </summary>
    public class GstPeriodTransitionDto
    {
        /// <summary>
        /// ReturnType together with FromDate and ToDate names the period being moved to the new
        /// Status.
        /// </summary>
        public string ReturnType { get; set; } = string.Empty;
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string Status { get; set; } = string.Empty;
        public string FilingReference { get; set; } = string.Empty;
        public string AcknowledgementNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// Under Indian GST, the IRN, acknowledgement and signed QR come from e-invoice registration,
    /// and the e-way bill fields cover movement of goods.
    /// </summary>
    public class GstDocumentComplianceDto
    {
        public int InvoiceId { get; set; }
        public string Irn { get; set; } = string.Empty;
        public string AcknowledgementNumber { get; set; } = string.Empty;
        public DateTime? AcknowledgementDate { get; set; }
        public string SignedQrPayload { get; set; } = string.Empty;
        public string EWayBillNumber { get; set; } = string.Empty;
        public DateTime? EWayBillValidUntil { get; set; }
        public string TransporterId { get; set; } = string.Empty;
    }

    /// <summary>
    /// ReturnPeriod is MMYYYY; SourceSha256 is the hex SHA-256 of the portal file.
    /// </summary>
    public class Gstr2bImportDto
    {
        /// <summary>
        /// For example, month 3 is written as 03 followed by the four-digit year.
        /// </summary>
        public string ReturnPeriod { get; set; } = string.Empty;
        public string SourceFileName { get; set; } = string.Empty;
        /// <summary>
        /// A SHA-256 digest is 32 bytes, so its hex form is 64 characters.
        /// </summary>
        public string SourceSha256 { get; set; } = string.Empty;
        public List<Gstr2bImportLineDto> Lines { get; set; } = new();
    }

    public class Gstr2bImportLineDto
    {
        /// <summary>
        /// One invoice as listed in GSTR-2B, the statement of inward supplies that the GST portal
        /// drafts for each recipient.
        /// </summary>
        public string SupplierGstin { get; set; } = string.Empty;
        public string SupplierInvoiceNumber { get; set; } = string.Empty;
        public DateTime? SupplierInvoiceDate { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TaxAmount { get; set; }
    }

    /// <summary>
    /// BatchId is a long, unlike the int ids elsewhere; the three counts split the reconciliation
    /// outcome into matched, differing and missing invoices.
    /// </summary>
    public class Gstr2bImportResultDto
    {
        public long BatchId { get; set; }
        public bool WasAlreadyImported { get; set; }
        public int MatchedCount { get; set; }
        public int DifferenceCount { get; set; }
        public int MissingCount { get; set; }
    }
}
