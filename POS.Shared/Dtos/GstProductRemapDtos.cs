namespace POS.Shared.Dtos
{
    /// <summary>
    /// The immutable facts of one approved GST amendment applied to one outlet's products. Its
    /// JSON hash identifies the command.
    /// </summary>
    public class GstProductRemapCommandFactsDto
    {
        public Guid CommandId { get; set; }
        public long AmendmentId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int? SourceTaxRuleId { get; set; }
        public bool SourceTaxRuleExists { get; set; }
        public decimal SourceTaxRate { get; set; }
        public decimal SourceCessRate { get; set; }
        public int? ActivatedTaxRuleId { get; set; }
        public string HsnSacScope { get; set; } = string.Empty;
        public string GstType { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
        public decimal CessRate { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public string NotificationNumber { get; set; } = string.Empty;
    }

    public class GstProductRemapCommandDto
    {
        public GstProductRemapCommandFactsDto Command { get; set; } = new();
        public string PayloadHash { get; set; } = string.Empty;
    }

    /// <summary>
    /// One product's tax facts before and after a remap.
    /// </summary>
    public class GstProductRemapProductDto
    {
        public Guid ProductSyncId { get; set; }
        public string HsnCode { get; set; } = string.Empty;
        public string BeforeGstType { get; set; } = string.Empty;
        public decimal BeforeTaxRate { get; set; }
        public decimal BeforeCessRate { get; set; }
        public DateTime BeforeUpdatedAt { get; set; }
        public string AfterGstType { get; set; } = string.Empty;
        public decimal AfterTaxRate { get; set; }
        public decimal AfterCessRate { get; set; }
        public DateTime AfterUpdatedAt { get; set; }
    }

    /// <summary>
    /// What an outlet applied for an approved command: the command itself and every changed product.
    /// </summary>
    public class GstProductRemapApplicationDto
    {
        public GstProductRemapCommandDto ApprovedCommand { get; set; } = new();
        public DateTime AppliedAtUtc { get; set; }
        public List<GstProductRemapProductDto> Products { get; set; } = new();
    }
}
