/*
 * Carries the data of the demo request workflow: a form submission in and a reference-numbered
 * reply out, paged list items and an activity log for staff, a status-and-notes update, and a
 * payload and result for demo emails. Inbound form and email members are nullable, so an absent
 * field arrives as null. List and activity members default to empty strings instead.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// The website's demo request form. Website is a honeypot field that people leave empty.
    /// </summary>
    public class DemoContactRequest
    {
        public string? BusinessName { get; set; }

        public string? OwnerName { get; set; }

        public string? BusinessType { get; set; }

        public string? Country { get; set; }

        public string? City { get; set; }

        public string? MobileNumber { get; set; }

        public string? Email { get; set; }

        public string? Message { get; set; }

        public string? Website { get; set; }
    }

    public record DemoSubmissionResponse(string ReferenceNumber, string Message, bool AcknowledgementSent);

    /// <summary>
    /// TotalCount and NewCount are figures of their own, not counts of Items, which holds one page.
    /// </summary>
    public record DemoRequestPageDto(List<DemoRequestListItemDto> Items, int TotalCount, int PageNumber, int PageSize, int NewCount);

    public class DemoRequestListItemDto
    {
        public int Id { get; set; }

        public string ReferenceNumber { get; set; } = string.Empty;

        public string BusinessName { get; set; } = string.Empty;

        public string ContactName { get; set; } = string.Empty;

        public string BusinessType { get; set; } = string.Empty;

        public string Location { get; set; } = string.Empty;

        public string MobileNumber { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public DateTime SubmittedAt { get; set; }

        public DateTime? AcknowledgementSentAt { get; set; }

        public DateTime? LastEmailSentAt { get; set; }

        /// <summary>
        /// Stored as UTC and paired with DemoTimeZoneId, which names the zone for showing it;
        /// DemoDetailsEmailDto sends the same pair.
        /// </summary>
        public DateTime? DemoScheduledAtUtc { get; set; }

        public string DemoTimeZoneId { get; set; } = string.Empty;

        public string DemoUrl { get; set; } = string.Empty;

        public string DemoUsername { get; set; } = string.Empty;

        public string MeetingUrl { get; set; } = string.Empty;

        public string InternalNotes { get; set; } = string.Empty;

        public string LatestClientEmailType { get; set; } = string.Empty;

        /// <summary>
        /// Sent, Failed or NotSent.
        /// </summary>
        public string LatestClientEmailStatus { get; set; } = "NotSent";

        public string LatestClientEmailError { get; set; } = string.Empty;

        public DateTime? LatestClientEmailAttemptAt { get; set; }

        public int FailedClientEmailAttempts { get; set; }
    }

    public class DemoRequestActivityDto
    {
        public string ActivityType { get; set; } = string.Empty;

        public string DeliveryStatus { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string ActorName { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }
    }

    public class DemoRequestUpdateDto
    {
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Nullable while Status is not, so an update can send notes as null, apart from an empty
        /// string.
        /// </summary>
        public string? InternalNotes { get; set; }
    }

    public class DemoDetailsEmailDto
    {
        /// <summary>
        /// CredentialsOnly sends the workspace sign-in alone; any other value sends the demo
        /// details.
        /// </summary>
        public string? DeliveryMode { get; set; }

        public string? DemoUrl { get; set; }

        public string? Username { get; set; }

        /// <summary>
        /// Of the types here, only this request carries a password; the list item holds
        /// DemoUsername alone.
        /// </summary>
        public string? TemporaryPassword { get; set; }

        public string? MeetingUrl { get; set; }

        public DateTime? ScheduledAtUtc { get; set; }

        public string? TimeZoneId { get; set; }
    }

    /// <summary>
    /// The outcome of one demo email: the provider's message id when sent, the error when not.
    /// </summary>
    public class DemoEmailResult
    {
        public bool Succeeded { get; set; }

        /// <summary>
        /// MessageId and Error both start empty rather than null, so whichever does not apply reads
        /// as an empty string.
        /// </summary>
        public string MessageId { get; set; } = string.Empty;

        public string Error { get; set; } = string.Empty;
    }
}
