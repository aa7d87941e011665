using POS.Shared.Dtos;

namespace POS.Shared.Services
{
    /// <summary>
    /// Sign-in state of one browser circuit or app session.
    /// </summary>
    public interface IClientAuthService
    {
        event Action? SessionChanged;

        ClientSessionStatusDto SessionStatus { get; }

        Task<AuthUserDto?> GetCurrentUserAsync();

        Task<string?> GetSessionTokenAsync();

        Task<LoginResultDto> LoginAsync(LoginRequestDto request);

        Task RevalidateAsync(CancellationToken cancellationToken = default);

        Task LogoutAsync();
    }

    /// <summary>
    /// What the hosting shell (browser, desktop, phone) tells the shared layout about itself.
    /// </summary>
    public interface IAppShellProfile
    {
        string AppCode { get; }

        string ShellClass { get; }

        string DefaultAuthenticatedRoute { get; }

        bool IsPhone { get; }

        bool IsTablet { get; }

        bool IsDesktopLike { get; }

        string WorkspaceLabel { get; }

        string NavigationHint { get; }

        bool SupportsOutletHub { get; }

        bool IsTest { get; }

        string ProductName { get; }

        string ProductVersion { get; }

        string PlatformLabel { get; }
    }

    /// <summary>
    /// Which API (Cloud or the outlet's Hub) the client talks to, and the health and sync state
    /// shown to the user.
    /// </summary>
    public interface IOutletConnectivityService
    {
        event Action? Changed;

        OutletConnectivityProfile Profile { get; }

        Task InitialiseAsync(CancellationToken cancellationToken = default);

        Task<OutletHubStatusDto?> GetHubStatusAsync(CancellationToken cancellationToken = default);

        Task RefreshAsync(CancellationToken cancellationToken = default);

        Task<ApiResult<OutletHubStatusDto>> ChangeDataModeAsync(OutletDataModeChangeRequestDto request, CancellationToken cancellationToken = default);

        Uri GetActiveApiBaseAddress();

        void ApplyAuthorityStates(IReadOnlyList<OutletAuthorityStateDto> states);
    }

    /// <summary>
    /// Self-updating of the client device; shells that cannot update themselves use
    /// NoDeviceUpdateService.
    /// </summary>
    public interface IDeviceUpdateService
    {
        bool IsSupported { get; }

        string StatusMessage { get; }
    }

    /// <summary>
    /// For shells updated by their host, such as the browser served by an Outlet Hub.
    /// </summary>
    public sealed class NoDeviceUpdateService : IDeviceUpdateService
    {
        public bool IsSupported => false;

        public string StatusMessage => "This workspace is updated together with the computer that serves it.";
    }

    public sealed class OutletConnectivityProfile
    {
        /// <summary>
        /// CloudOnly, or LanOnly when the client works through an Outlet Hub.
        /// </summary>
        public string Mode { get; set; } = "CloudOnly";

        public string CloudApiBaseUrl { get; set; } = string.Empty;

        public string LocalApiBaseUrl { get; set; } = string.Empty;

        public string ActiveEndpointLabel { get; set; } = string.Empty;

        public bool CloudApiHealthy { get; set; }

        public bool LocalApiHealthy { get; set; }

        public string DataMode { get; set; } = OutletDataModes.CloudSynced;

        public bool IsPermanentLocalOnly => DataMode == OutletDataModes.LocalOnly;

        public string HubRole { get; set; } = string.Empty;

        public int? OutletId { get; set; }

        public bool LocalOperationsReady { get; set; }

        public int PendingUploadCount { get; set; }

        public int PendingDownloadCount { get; set; }

        public int FailedOperationCount { get; set; }

        public bool IsSyncInProgress { get; set; }

        public int SyncProgressPercent { get; set; }

        public long SyncItemsCompleted { get; set; }

        public long SyncItemsTotal { get; set; }

        public string SyncStage { get; set; } = string.Empty;

        public DateTime? LastCloudContactUtc { get; set; }

        public DateTime? LastSuccessfulSyncUtc { get; set; }

        public DateTime? LastDownloadAtUtc { get; set; }

        public DateTime? LastCheckedAtUtc { get; set; }

        public bool EmergencyCloudActive { get; set; }

        public bool AuthorityTransitionActive { get; set; }

        public long AuthorityEpoch { get; set; }
    }
}
