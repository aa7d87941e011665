namespace POS.Shared.Dtos
{
    /// <summary>
    /// Which POS experiences the signed-in business may use, its enabled features, the outlets
    /// with an active invoice or jobsheet series, and, for GST billing, its setup readiness.
    /// </summary>
    public class WorkspaceExperienceDto
    {
        public int ClientTenantId { get; set; }

        public string BusinessProfileCode { get; set; } = string.Empty;

        /// <summary>
        /// Food or Retail.
        /// </summary>
        public string PreferredPosExperience { get; set; } = "Retail";

        public bool CanUseFoodPos { get; set; }

        public bool CanUseRetailPos { get; set; }

        public List<string> EnabledFeatureCodes { get; set; } = new();

        public List<int> ConfiguredInvoiceSeriesOutletIds { get; set; } = new();

        public List<int> ConfiguredJobsheetSeriesOutletIds { get; set; } = new();

        public List<WorkspaceReadinessItemDto> ReadinessItems { get; set; } = new();

        /// <summary>
        /// Only a GST billing profile has readiness checks; every other profile is ready.
        /// </summary>
        public bool IsReadyForPos { get; set; } = true;
    }

    public class WorkspaceReadinessItemDto
    {
        public string Code { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string SetupRoute { get; set; } = string.Empty;

        public bool IsReady { get; set; }
    }
}
