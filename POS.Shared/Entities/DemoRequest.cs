/*
 * Stores a website demo request as a flat record of contact details, a Status and Source, demo
 * scheduling fields and e-mail timestamps.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A website demo request (dbo.DemoRequests). Optional text columns default to an empty
    /// string; the schedule and email timestamps stay null until set.
    /// </summary>
    public class DemoRequest
    {
        public int Id { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string BusinessName { get; set; } = string.Empty;
        public string ContactName { get; set; } = string.Empty;
        public string BusinessType { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string MobileNumber { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Status starts as "New" and Source as "Website"; both are free strings, so any later
        /// value is whatever the writer stores.
        /// </summary>
        public string Status { get; set; } = "New";
        public string Source { get; set; } = "Website";
        /// <summary>
        /// SubmittedAt and UpdatedAt have no initializer, so a new instance holds DateTime.MinValue
        /// until the caller sets them, unlike the UtcNow defaults on AppSetting.
        /// </summary>
        public DateTime SubmittedAt { get; set; }
        public DateTime? AcknowledgementSentAt { get; set; }
        public DateTime? LastEmailSentAt { get; set; }
        /// <summary>
        /// The scheduled time is held in UTC with the time-zone id as a separate string, so showing
        /// it in local time needs both.
        /// </summary>
        public DateTime? DemoScheduledAtUtc { get; set; }
        public string DemoTimeZoneId { get; set; } = string.Empty;
        public string DemoUrl { get; set; } = string.Empty;
        public string DemoUsername { get; set; } = string.Empty;
        public string MeetingUrl { get; set; } = string.Empty;
        public string InternalNotes { get; set; } = string.Empty;
        public DateTime UpdatedAt { get; set; }
    }
}
