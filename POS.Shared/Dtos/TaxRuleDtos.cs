/*
 * Carries GST tax rules and the amendments that change them. TaxRuleDto is the stored rule with a
 * version and an effective window, and TaxRuleUpsertDto holds its editable fields. GstAmendmentDto
 * follows an amendment through creation, submission, review and activation, with its evidence and
 * per-outlet acknowledgement counts. GstAmendmentUpsertDto supplies the amendment's fields and
 * evidence file, and GstAmendmentDecisionDto carries a decision note. The simulation and
 * apply-result types report the effect on products and outlets.
 */
namespace POS.Shared.Dtos
{
    public class TaxRuleDto
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string GstType { get; set; } = string.Empty;

        /// <summary>
        /// GstPercent and CessPercent are separate decimals and nothing here adds them, so a 5
        /// percent GST with a 1 percent cess reads as 5 and 1, not 6.
        /// </summary>
        public decimal GstPercent { get; set; }

        public decimal CessPercent { get; set; }

        /// <summary>
        /// Version starts at 1 and has no counterpart on TaxRuleUpsertDto, so a write request
        /// cannot set it.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// EffectiveFrom is non-nullable here but nullable on TaxRuleUpsertDto, and EffectiveTo is
        /// nullable on both.
        /// </summary>
        public DateTime EffectiveFrom { get; set; }

        public DateTime? EffectiveTo { get; set; }

        public string ChangeReason { get; set; } = string.Empty;

        public bool IsDefault { get; set; }

        public bool IsActive { get; set; }

        public int ProductCount { get; set; }

        public DateTime UpdatedAt { get; set; }
    }

    public class TaxRuleUpsertDto
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string GstType { get; set; } = string.Empty;

        public decimal GstPercent { get; set; }

        public decimal CessPercent { get; set; }

        public DateTime? EffectiveFrom { get; set; }

        public DateTime? EffectiveTo { get; set; }

        public string? ChangeReason { get; set; }

        public bool IsDefault { get; set; }

        /// <summary>
        /// A new rule starts active but not marked as the default.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public class GstAmendmentDto
    {
        public long Id { get; set; }

        public int? TaxRuleId { get; set; }

        public string RuleName { get; set; } = string.Empty;

        public string GstType { get; set; } = string.Empty;

        public decimal GstPercent { get; set; }

        public decimal CessPercent { get; set; }

        public DateTime EffectiveFrom { get; set; }

        public DateTime? EffectiveTo { get; set; }

        public string HsnSacScope { get; set; } = string.Empty;

        public string NotificationNumber { get; set; } = string.Empty;

        /// <summary>
        /// NotificationDate is nullable in the upsert but non-nullable here, where an unset value
        /// is DateTime.MinValue.
        /// </summary>
        public DateTime NotificationDate { get; set; }

        public string SourceUrl { get; set; } = string.Empty;

        public string EvidenceReference { get; set; } = string.Empty;

        public string ChangeSummary { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public int AffectedProductCount { get; set; }

        public string CreatedBy { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }

        public string SubmittedBy { get; set; } = string.Empty;

        public DateTime? SubmittedAt { get; set; }

        public string ReviewedBy { get; set; } = string.Empty;

        public DateTime? ReviewedAt { get; set; }

        public string ReviewNote { get; set; } = string.Empty;

        public int? ActivatedTaxRuleId { get; set; }

        public string EvidenceFileName { get; set; } = string.Empty;

        /// <summary>
        /// Only the evidence file's name and SHA-256 value come back on this type; the content
        /// itself is sent through EvidenceBase64 on GstAmendmentUpsertDto.
        /// </summary>
        public string EvidenceSha256 { get; set; } = string.Empty;

        public int OutletCount { get; set; }

        /// <summary>
        /// AcknowledgedOutletCount read against OutletCount gives progress: 3 of 8 outlets
        /// acknowledged leaves 5. The DTO stores both values without checking that one is below the
        /// other.
        /// </summary>
        public int AcknowledgedOutletCount { get; set; }

        public bool RequiresAttention { get; set; }

        /// <summary>
        /// An amendment applies to billing only once it is Active.
        /// </summary>
        public bool IsActive => string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase);
    }

    public class GstAmendmentUpsertDto
    {
        public long Id { get; set; }

        public int? TaxRuleId { get; set; }

        public string RuleName { get; set; } = string.Empty;

        public string GstType { get; set; } = string.Empty;

        public decimal GstPercent { get; set; }

        public decimal CessPercent { get; set; }

        public DateTime? EffectiveFrom { get; set; }

        public DateTime? EffectiveTo { get; set; }

        public string HsnSacScope { get; set; } = string.Empty;

        public string NotificationNumber { get; set; } = string.Empty;

        public DateTime? NotificationDate { get; set; }

        public string SourceUrl { get; set; } = string.Empty;

        public string EvidenceReference { get; set; } = string.Empty;

        public string ChangeSummary { get; set; } = string.Empty;

        public string? EvidenceFileName { get; set; }

        public string? EvidenceContentType { get; set; }

        /// <summary>
        /// EvidenceBase64 carries the evidence file as Base64 text, alongside its name and content
        /// type. All three are nullable, so an amendment can be sent without a file.
        /// </summary>
        public string? EvidenceBase64 { get; set; }
    }

    public class GstAmendmentDecisionDto
    {
        public long Id { get; set; }

        /// <summary>
        /// Note is optional; Id alone identifies the amendment being decided.
        /// </summary>
        public string? Note { get; set; }
    }

    public class GstAmendmentSimulationDto
    {
        public long AmendmentId { get; set; }

        public int AffectedProductCount { get; set; }

        public decimal CurrentTaxOnSample { get; set; }

        public decimal ProposedTaxOnSample { get; set; }

        /// <summary>
        /// Difference is a stored value; this class does not derive it from the two sample totals.
        /// </summary>
        public decimal Difference { get; set; }

        public string SampleProducts { get; set; } = string.Empty;
    }

    public class GstAmendmentApplyResultDto
    {
        public long AmendmentId { get; set; }

        public int UpdatedProductCount { get; set; }

        public int CompletedOutletCount { get; set; }

        public int PendingOutletCount { get; set; }

        /// <summary>
        /// The completed and pending outlet counts are reported together with a free-text
        /// StatusMessage.
        /// </summary>
        public string StatusMessage { get; set; } = string.Empty;
    }
}
