/*
 * Holds the hub's live status behind one lock: database and cloud flags, sync progress and the
 * latest available update. Sync callers start with BeginSync or BeginIndeterminateSync, report
 * with ReportSync, and end with CompleteSync or FailSync. Readers take a snapshot tuple from
 * GetSyncProgress or GetUpdate, so the fields they get never come from different writes.
 */
namespace POS.OutletHub;

public sealed class OutletHubRuntimeState
{
    private readonly object _gate = new();
    private bool _databaseReady;
    private bool _cloudReachable;
    private bool _syncInProgress;
    private int _syncProgressPercent;
    private long _syncItemsCompleted;
    private long _syncItemsTotal;
    private string _syncStage = string.Empty;
    private string _availableVersion = string.Empty;
    private string _updateDownloadUrl = string.Empty;
    private string _updateSha256 = string.Empty;
    private bool _updateRequired;

    public bool DatabaseReady
    {
        get { lock (_gate) return _databaseReady; }
        set { lock (_gate) _databaseReady = value; }
    }

    public bool CloudReachable
    {
        get { lock (_gate) return _cloudReachable; }
        set { lock (_gate) _cloudReachable = value; }
    }

    public void BeginSync(long total, string stage)
    {
        lock (_gate)
        {
            // A total of zero or less means there is nothing to sync: the sync is not in progress
            // and shows 100 percent. Otherwise progress starts at 1 percent so it reads as
            // started.
            _syncInProgress = total > 0;
            _syncItemsTotal = Math.Max(0, total);
            _syncItemsCompleted = 0;
            _syncProgressPercent = total > 0 ? 1 : 100;
            _syncStage = stage;
        }
    }

    public void BeginIndeterminateSync(string stage)
    {
        lock (_gate)
        {
            _syncInProgress = true;
            _syncItemsTotal = 0;
            _syncItemsCompleted = 0;
            // A zero total with zero percent marks progress whose size is not known.
            _syncProgressPercent = 0;
            _syncStage = stage;
        }
    }

    public void ReportSync(long completed, long total, string stage)
    {
        lock (_gate)
        {
            // Example: 8 of 100 gives 8 percent, and 0 of 100 rounds to 0 and is raised to 1. For
            // 150 of 100, the percent caps at 100, completed is held at 100 and the sync ends.
            _syncInProgress = total > 0 && completed < total;
            _syncItemsTotal = Math.Max(0, total);
            _syncItemsCompleted = Math.Clamp(completed, 0, Math.Max(0, total));
            _syncProgressPercent = total <= 0 ? 100 : Math.Clamp((int)Math.Round((completed * 100d) / total), 1, 100);
            _syncStage = stage;
        }
    }

    /// <summary>
    /// Reports progress against the total given to BeginSync, e.g. 8 of 100 with its detail text.
    /// </summary>
    public void ReportSync(long completed, string detail) =>
        ReportSync(completed, _syncItemsTotal, detail);

    /// <summary>
    /// Reports the stored total as completed, which gives 100 percent and clears the in-progress
    /// flag.
    /// </summary>
    public void CompleteSync(string stage = "Cloud sync complete") =>
        ReportSync(_syncItemsTotal, _syncItemsTotal, stage);

    /// <summary>
    /// Keeps the last percent and counts, so the point of failure stays visible.
    /// </summary>
    public void FailSync(string stage)
    {
        lock (_gate)
        {
            _syncInProgress = false;
            _syncStage = stage;
        }
    }

    public (bool InProgress, int Percent, long Completed, long Total, string Stage) GetSyncProgress()
    {
        lock (_gate)
            return (_syncInProgress, _syncProgressPercent, _syncItemsCompleted, _syncItemsTotal, _syncStage);
    }

    /// <summary>
    /// All four values are set under the lock, so GetUpdate never pairs one version with another
    /// version's URL or hash.
    /// </summary>
    public void SetUpdate(string version, string downloadUrl, string sha256, bool required)
    {
        lock (_gate)
        {
            _availableVersion = version;
            _updateDownloadUrl = downloadUrl;
            _updateSha256 = sha256;
            _updateRequired = required;
        }
    }

    public (string Version, string DownloadUrl, string Sha256, bool Required) GetUpdate()
    {
        lock (_gate)
            return (_availableVersion, _updateDownloadUrl, _updateSha256, _updateRequired);
    }
}
