/*
 * Stores one queued print job, such as a receipt or KOT. It carries the rendered content, its
 * target and layout settings, and a status that a Print Bridge moves forward as it claims and
 * prints the job. Attempts together with the PrintedAt and FailedAt times record how each job
 * ended.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A queued receipt or KOT print for a print route, claimed and printed by a Print Bridge.
    /// </summary>
    public class PrintJob
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public int? PrintRouteId { get; set; }
        public string PrintType { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// The job carries both an HTML body and a plain text body, so a bridge can print whichever
        /// form suits its printer.
        /// </summary>
        public string HtmlContent { get; set; } = string.Empty;
        public string TextContent { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        public string TableCode { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        /// <summary>
        /// A plain string that defaults to empty; nothing in this class makes it unique.
        /// </summary>
        public string IdempotencyKey { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string DispatchTarget { get; set; } = string.Empty;
        /// <summary>
        /// The layout defaults are one copy, a "Thermal80" paper profile, the "Standard" template,
        /// density 3, font scale 100 and 32 characters per line.
        /// </summary>
        public int Copies { get; set; } = 1;
        public string PaperProfile { get; set; } = "Thermal80";
        public string PrintTemplate { get; set; } = "Standard";
        public int PrintDensity { get; set; } = 3;
        public int FontScale { get; set; } = 100;
        public int LineWidthChars { get; set; } = 32;
        /// <summary>
        /// Has no default here, so it stays 0 unless it is set.
        /// </summary>
        public int SafeWidthMm { get; set; }
        /// <summary>
        /// Starts at 0 for a new job.
        /// </summary>
        public int Attempts { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Both times are nullable, so a job still in the queue has neither set.
        /// </summary>
        public DateTime? PrintedAt { get; set; }
        public DateTime? FailedAt { get; set; }
    }
}
