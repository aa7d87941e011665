/*
 * Keeps the connectivity profile tied to the local hub API. It starts in LAN-only mode with the
 * cloud marked unhealthy, then on each refresh fills the profile from the hub's status endpoint
 * before running the base refresh. A separate short-timeout HttpClient handles the status and
 * data-mode calls. A successful data-mode change triggers a refresh. Network failures and timeouts
 * become unhealthy flags or an Unavailable result rather than exceptions.
 */
using System.Net.Http.Json;
using POS.Shared.Dtos;
using POS.Shared.Services;

namespace POS.OutletHub.Services;

public sealed class LocalWorkspaceConnectivityService : CloudOnlyOutletConnectivityService, IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    private readonly HttpClient _statusClient;

    public LocalWorkspaceConnectivityService(Uri apiBaseAddress) : base(apiBaseAddress)
    {
        // With a five-second timeout, a hung hub surfaces as TaskCanceledException and is handled
        // by the catch blocks below.
        _statusClient = new HttpClient { BaseAddress = apiBaseAddress, Timeout = TimeSpan.FromSeconds(5) };
        Profile.Mode = "LanOnly";
        Profile.LocalApiBaseUrl = apiBaseAddress.ToString();
        Profile.ActiveEndpointLabel = "Offline · Outlet Hub browser";
        Profile.CloudApiHealthy = false;
    }

    /// <summary>
    /// Startup and later refreshes take the same path.
    /// </summary>
    public override Task InitialiseAsync(CancellationToken cancellationToken = default) => RefreshAsync(cancellationToken);

    public override async Task<OutletHubStatusDto?> GetHubStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty or JSON null body is rethrown as HttpRequestException, so it is handled
            // like a network failure.
            var status = await _statusClient.GetFromJsonAsync<OutletHubStatusDto>("api/outlet-hub/status", cancellationToken)
                ?? throw new HttpRequestException("Hub returned no status.");
            Profile.LocalApiHealthy = true;
            Profile.DataMode = OutletDataModes.Normalize(status.DataMode);
            // This is evaluated after DataMode is updated from this status. The cloud counts as
            // healthy only if the outlet is not permanently local-only and the hub reports it
            // reachable.
            Profile.CloudApiHealthy = !Profile.IsPermanentLocalOnly && status.IsCloudReachable;
            Profile.HubRole = status.HubRole;
            Profile.OutletId = status.OutletId;
            // Local operations need all three at once: pairing, a ready local database and ready
            // operational data.
            Profile.LocalOperationsReady = status.IsPaired && status.IsLocalDatabaseReady && status.IsOperationalDataReady;
            Profile.PendingUploadCount = status.PendingUploadCount;
            Profile.PendingDownloadCount = status.PendingDownloadCount;
            Profile.FailedOperationCount = status.FailedOperationCount;
            Profile.IsSyncInProgress = status.IsSyncInProgress;
            Profile.SyncProgressPercent = status.SyncProgressPercent;
            Profile.SyncItemsCompleted = status.SyncItemsCompleted;
            Profile.SyncItemsTotal = status.SyncItemsTotal;
            Profile.SyncStage = status.SyncStage;
            Profile.LastCloudContactUtc = status.LastCloudContactUtc;
            Profile.LastSuccessfulSyncUtc = status.LastSuccessfulSyncUtc;
            Profile.LastDownloadAtUtc = status.LastDownloadAtUtc;
            // Set only on success, so after a failure it keeps showing the last good check.
            Profile.LastCheckedAtUtc = DateTime.UtcNow;
            return status;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Queue counts and timestamps are left at their last known values.
            Profile.LocalApiHealthy = false;
            Profile.CloudApiHealthy = false;
            Profile.LocalOperationsReady = false;
            Profile.IsSyncInProgress = false;
            return null;
        }
    }

    public override async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Hub status is read first so the base refresh sees current profile fields; a null result
        // is ignored here.
        await GetHubStatusAsync(cancellationToken);
        await base.RefreshAsync(cancellationToken);
    }

    public override async Task<ApiResult<OutletHubStatusDto>> ChangeDataModeAsync(OutletDataModeChangeRequestDto request, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _statusClient.PostAsJsonAsync("api/outlet-hub/data-mode", request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var problem = await response.Content.ReadAsStringAsync(cancellationToken);
                // The hub's raw response text becomes the failure message.
                return ApiResult<OutletHubStatusDto>.Failure(problem, "Data mode unchanged");
            }
            // A JSON null body still yields Success, with a null status.
            var status = await response.Content.ReadFromJsonAsync<OutletHubStatusDto>(cancellationToken);
            // Re-reads hub status so the profile reflects the new mode.
            await RefreshAsync(cancellationToken);
            return ApiResult<OutletHubStatusDto>.Success(status);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return ApiResult<OutletHubStatusDto>.Unavailable("The local Outlet Hub is not reachable. No data-mode change was made.", "Outlet Hub unavailable");
        }
    }

    public override Uri GetActiveApiBaseAddress() => new(Profile.LocalApiBaseUrl, UriKind.Absolute);

    public override void ApplyAuthorityStates(IReadOnlyList<OutletAuthorityStateDto> states)
    {
        // Matched against the OutletId from the last successful status; with no match, recovery is
        // off and the epoch is 0.
        var outletState = states.FirstOrDefault(state => state.OutletId == Profile.OutletId);
        // Emergency cloud mode is cleared on every call, whatever the states say.
        Profile.EmergencyCloudActive = false;
        Profile.AuthorityTransitionActive = outletState?.IsHubRecoveryActive ?? false;
        Profile.AuthorityEpoch = outletState?.AuthorityEpoch ?? 0;
    }

    public void Dispose() => _statusClient.Dispose();
}
