namespace POS.Shared.Entities
{
    /// <summary>
    /// A GST return period of a tenant; Locked and Filed periods block documents dated inside them.
    /// </summary>
    public class GstCompliancePeriod
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string ReturnType { get; set; } = string.Empty;
        public string Status { get; set; } = "Open";
        public DateTime? LockedAt { get; set; }
        public string LockedBy { get; set; } = string.Empty;
        public DateTime? FiledAt { get; set; }
        public string FilingReference { get; set; } = string.Empty;
        public string AcknowledgementNumber { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
