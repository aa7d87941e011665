namespace POS.Shared.Entities
{
    /// <summary>
    /// One logged step (e-mail, call, status change) of a demo request.
    /// </summary>
    public class DemoRequestActivity
    {
        public long Id { get; set; }
        public int DemoRequestId { get; set; }
        public string ActivityType { get; set; } = string.Empty;
        public string DeliveryStatus { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ProviderMessageId { get; set; } = string.Empty;
        public string ActorName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
