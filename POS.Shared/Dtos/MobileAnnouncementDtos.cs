namespace POS.Shared.Dtos
{
    /// <summary>
    /// The platform news shown in the mobile apps, stored whole. Revision changes on every save
    /// and is Guid.Empty before the first one.
    /// </summary>
    public class MobileAnnouncementConfiguration
    {
        public Guid Revision { get; set; }

        public List<MobileAnnouncementDto> Items { get; set; } = new();
    }

    public class MobileAnnouncementDto
    {
        public Guid Id { get; set; }

        public string Title { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// An optional https link opened from the announcement.
        /// </summary>
        public string? LinkUrl { get; set; }

        public DateTimeOffset StartsAt { get; set; }

        /// <summary>
        /// Null means the announcement has no end.
        /// </summary>
        public DateTimeOffset? EndsAt { get; set; }
    }
}
