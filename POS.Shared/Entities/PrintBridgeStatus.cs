/*
 * Stores one row per Print Bridge installation, which that bridge overwrites with its latest
 * heartbeat. Each row holds the bridge's machine, mode, printers, current job, last error and
 * timing. Tenant and outlet are nullable, so a row need not be tied to either.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// The last heartbeat of one Print Bridge installation of a tenant.
    /// </summary>
    public class PrintBridgeStatus
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public string BridgeName { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string ApiBaseUrl { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        /// <summary>
        /// Both lists are kept as single strings, one column each, rather than as child rows.
        /// </summary>
        public string LocalPrintersCsv { get; set; } = string.Empty;
        public string AllowedTargetsCsv { get; set; } = string.Empty;
        public string DefaultPrinterName { get; set; } = string.Empty;
        /// <summary>
        /// Heartbeat interval the bridge reported, stored clamped to 2–300 seconds.
        /// </summary>
        public int PollSeconds { get; set; } = 5;
        /// <summary>
        /// IsOnline is a stored flag set apart from LastSeenAt; nothing here derives one from the
        /// other.
        /// </summary>
        public bool IsOnline { get; set; }
        public string Status { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string LastError { get; set; } = string.Empty;
        /// <summary>
        /// Nullable and an int, matching the type of PrintJob.Id.
        /// </summary>
        public int? CurrentJobId { get; set; }
        public string CurrentTarget { get; set; } = string.Empty;
        public string LoggedInUserName { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// StartedAt and LastSeenAt both default to the UTC time the object is created, and
        /// StoppedAt stays null until it is set.
        /// </summary>
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;
        public DateTime? StoppedAt { get; set; }
    }
}
