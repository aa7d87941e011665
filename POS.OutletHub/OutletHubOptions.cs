namespace POS.OutletHub;

/// <summary>
/// Bound from the OutletHub configuration section.
/// </summary>
public sealed class OutletHubOptions
{
    /// <summary>
    /// The stable identity this Hub enrolls and uploads under; one Hub per computer by default.
    /// </summary>
    public string HubId { get; set; } = Environment.MachineName.ToUpperInvariant();

    public string HubName { get; set; } = Environment.MachineName;

    public string ListenUrl { get; set; } = "http://0.0.0.0:5167";

    /// <summary>
    /// The Cloud API used when the Hub is paired without an explicit address.
    /// </summary>
    public string CloudApiBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Lets a Development Hub talk to a Cloud API on this computer.
    /// </summary>
    public bool AllowLocalCloudApi { get; set; }

    public int PairingSessionMinutes { get; set; } = 5;

    public int SyncIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// UDP port on which the Hub answers LAN discovery probes; 0 turns discovery off.
    /// </summary>
    public int DiscoveryPort { get; set; } = 5168;

    /// <summary>
    /// A device whose last heartbeat is older than this is shown offline.
    /// </summary>
    public int DeviceOnlineSeconds { get; set; } = 120;
}

/// <summary>
/// Bound from the OutletHubBackup configuration section.
/// </summary>
public sealed class OutletHubBackupOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Empty uses the common application data folder.
    /// </summary>
    public string Directory { get; set; } = string.Empty;

    public bool LocalOnly { get; set; } = true;

    public int IntervalHours { get; set; } = 24;

    public int RetentionDays { get; set; } = 14;

    public int MaximumBackupCount { get; set; } = 14;

    public int MinimumFreeSpaceMb { get; set; } = 1024;
}
