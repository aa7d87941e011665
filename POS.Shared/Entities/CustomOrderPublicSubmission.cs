namespace POS.Shared.Entities
{
    /// <summary>
    /// A booking or customer action received from the public page, waiting to be imported.
    /// </summary>
    public class CustomOrderPublicSubmission
    {
        public Guid Id { get; set; }
        public Guid BookingChannelId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string RequestHash { get; set; } = string.Empty;
        public string PayloadJson { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? ImportedAtUtc { get; set; }
    }
}
