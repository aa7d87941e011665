namespace POS.OutletHub;

/// <summary>
/// The installer marks an upgrade in progress with a marker file beside the executable (or the
/// OutletHub:InstallerMaintenance setting) and removes it once the runtime and database upgrade
/// are committed.
/// </summary>
public static class OutletHubInstallerMaintenanceState
{
    public const string MarkerFileName = "installer-maintenance.pending";

    public static bool IsActive(IConfiguration configuration, string baseDirectory) =>
        string.Equals(configuration["OutletHub:InstallerMaintenance"], "true", StringComparison.OrdinalIgnoreCase)
        || File.Exists(Path.Combine(baseDirectory, MarkerFileName));
}
