/*
 * Shapes for the print pipeline. PrintJobRequestDto carries a document and its routing hints.
 * PrintJobResultDto carries the answer, with an optional route and target. PrintJobDto is the full
 * stored job, with layout defaults, attempt count and timestamps. The claim and status-update
 * classes carry a bridge name and a status with a message. PrintBridgeHeartbeatDto holds what a
 * bridge reports about itself. PrintBridgeStatusDto adds an outlet name, an online flag and timing
 * fields that the heartbeat does not carry. All are property bags with no logic, so no rule about
 * these values is enforced here.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// A document to print. CategoryIds, ServiceMode and CounterName narrow the print route;
    /// a blank IdempotencyKey is derived from the content.
    /// </summary>
    public class PrintJobRequestDto
    {
        /// <summary>
        /// A null OutletId leaves the outlet unset rather than meaning outlet 0. The string fields
        /// start as empty strings rather than null.
        /// </summary>
        public int? OutletId { get; set; }
        public string PrintType { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string HtmlContent { get; set; } = string.Empty;
        public string TextContent { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        public string TableCode { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string IdempotencyKey { get; set; } = string.Empty;
        public string? ServiceMode { get; set; }
        public string? CounterName { get; set; }
        /// <summary>
        /// Starts as an empty list, so a request that names no categories holds an empty list
        /// unless a sender assigns null.
        /// </summary>
        public List<int> CategoryIds { get; set; } = new();
    }

    public class PrintJobResultDto
    {
        public int PrintJobId { get; set; }
        public bool IsAccepted { get; set; }
        public bool RequiresBrowserPrint { get; set; }
        public bool IsBridgeOnline { get; set; }
        public string ExecutionMode { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string BridgeStatusMessage { get; set; } = string.Empty;
        public string? DispatchTarget { get; set; }
        /// <summary>
        /// Copies has no initialiser here, so a result that never sets it reports 0, unlike
        /// PrintJobDto, where it starts at 1.
        /// </summary>
        public int Copies { get; set; }
        public DateTime QueuedAt { get; set; }
        /// <summary>
        /// Route and DispatchTarget are both nullable, so a result can come back with neither set.
        /// </summary>
        public PrintRouteDto? Route { get; set; }
    }

    public class PrintJobDto
    {
        public int Id { get; set; }
        public int? OutletId { get; set; }
        public int? PrintRouteId { get; set; }
        public string PrintType { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string HtmlContent { get; set; } = string.Empty;
        public string TextContent { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        public string TableCode { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string IdempotencyKey { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string? DispatchTarget { get; set; }
        /// <summary>
        /// The layout fields carry defaults (one copy, "Thermal80" paper, "Standard" template, a
        /// 32-character line), so a job built without them still has a complete layout. SafeWidthMm
        /// has no initialiser and stays 0.
        /// </summary>
        public int Copies { get; set; } = 1;
        public string PaperProfile { get; set; } = "Thermal80";
        public string PrintTemplate { get; set; } = "Standard";
        public int PrintDensity { get; set; } = 3;
        public int FontScale { get; set; } = 100;
        public int LineWidthChars { get; set; } = 32;
        public int SafeWidthMm { get; set; }
        public int Attempts { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// PrintedAt and FailedAt are nullable and stay null until assigned. CreatedAt and
        /// UpdatedAt are plain DateTime and read as default(DateTime) if never set.
        /// </summary>
        public DateTime? PrintedAt { get; set; }
        public DateTime? FailedAt { get; set; }
    }

    public class PrintJobClaimRequestDto
    {
        public string BridgeName { get; set; } = string.Empty;
    }

    public class PrintJobStatusUpdateDto
    {
        public string Status { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-outlet clean-up of finished print jobs; a null OutletId is the tenant default.
    /// </summary>
    public class PrintJobRetentionSettingsDto
    {
        public int Id { get; set; }
        public int? OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        /// <summary>
        /// Printed jobs are measured in hours and failed ones in days, so the defaults are 24 hours
        /// and 7 days, with a 5000-row cap and cleanup switched on.
        /// </summary>
        public int PrintedRetentionHours { get; set; } = 24;
        public int FailedRetentionDays { get; set; } = 7;
        public int MaxRows { get; set; } = 5000;
        public bool AutoCleanupEnabled { get; set; } = true;
        public DateTime UpdatedAt { get; set; }
    }

    public class PrintJobPurgeResultDto
    {
        public int Deleted { get; set; }
    }

    /// <summary>
    /// A heartbeat from a print bridge, listing the printers it can reach.
    /// </summary>
    public class PrintBridgeHeartbeatDto
    {
        public int? OutletId { get; set; }
        public string BridgeName { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string ApiBaseUrl { get; set; } = string.Empty;
        public bool DryRun { get; set; }
        /// <summary>
        /// Both printer lists start empty rather than null, and PollSeconds starts at 5 when a
        /// sender omits it.
        /// </summary>
        public List<string> LocalPrinters { get; set; } = new();
        public List<string> AllowedTargets { get; set; } = new();
        public string DefaultPrinterName { get; set; } = string.Empty;
        public int PollSeconds { get; set; } = 5;
        public string Status { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string LastError { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so an idle bridge can report no current job without using 0.
        /// </summary>
        public int? CurrentJobId { get; set; }
        public string CurrentTarget { get; set; } = string.Empty;
        public string LoggedInUserName { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    public class PrintBridgeStatusDto
    {
        public int Id { get; set; }
        public int? OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public string BridgeName { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string ApiBaseUrl { get; set; } = string.Empty;
        /// <summary>
        /// Mode is a string where the heartbeat has a DryRun flag; this class does no conversion
        /// between the two.
        /// </summary>
        public string Mode { get; set; } = string.Empty;
        public List<string> LocalPrinters { get; set; } = new();
        public List<string> AllowedTargets { get; set; } = new();
        public string DefaultPrinterName { get; set; } = string.Empty;
        /// <summary>
        /// No initialiser here, unlike the heartbeat's 5, so a status built without it shows 0.
        /// </summary>
        public int PollSeconds { get; set; }
        public bool IsOnline { get; set; }
        public string Status { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string LastError { get; set; } = string.Empty;
        public int? CurrentJobId { get; set; }
        public string CurrentTarget { get; set; } = string.Empty;
        public string LoggedInUserName { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public DateTime? StartedAt { get; set; }
        public DateTime LastSeenAt { get; set; }
        public DateTime? StoppedAt { get; set; }
        /// <summary>
        /// IsOnline and LastSeenAgeSeconds are plain stored values; nothing in this class derives
        /// them from LastSeenAt.
        /// </summary>
        public int LastSeenAgeSeconds { get; set; }
    }
}
