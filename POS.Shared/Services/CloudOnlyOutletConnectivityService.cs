using POS.Shared.Dtos;

namespace POS.Shared.Services
{
    /// <summary>
    /// Connectivity for a client that always works against the Cloud API: it has no Hub and no
    /// local data mode. A refresh probes the API's liveness endpoint.
    /// </summary>
    public class CloudOnlyOutletConnectivityService : IOutletConnectivityService
    {
        private readonly Uri _apiBaseAddress;

        public CloudOnlyOutletConnectivityService(Uri apiBaseAddress)
        {
            _apiBaseAddress = apiBaseAddress;
            Profile = new OutletConnectivityProfile
            {
                Mode = "CloudOnly",
                CloudApiBaseUrl = apiBaseAddress.ToString(),
                ActiveEndpointLabel = "Online · Cloud"
            };
        }

        public event Action? Changed;

        public OutletConnectivityProfile Profile { get; }

        public virtual Task InitialiseAsync(CancellationToken cancellationToken = default) => RefreshAsync(cancellationToken);

        /// <summary>
        /// A Cloud-only client has no Hub, so there is no Hub status.
        /// </summary>
        public virtual Task<OutletHubStatusDto?> GetHubStatusAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<OutletHubStatusDto?>(null);

        /// <summary>
        /// In Cloud-only mode the liveness probe decides Cloud health; a Hub-based subclass has set
        /// its health already. Listeners are told either way.
        /// </summary>
        public virtual async Task RefreshAsync(CancellationToken cancellationToken = default)
        {
            if (Profile.Mode == "CloudOnly")
            {
                try
                {
                    using var client = new HttpClient { BaseAddress = _apiBaseAddress, Timeout = TimeSpan.FromSeconds(5) };
                    using var response = await client.GetAsync("health/live", cancellationToken);
                    Profile.CloudApiHealthy = response.IsSuccessStatusCode;
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    Profile.CloudApiHealthy = false;
                }

                Profile.LastCheckedAtUtc = DateTime.UtcNow;
            }

            Changed?.Invoke();
        }

        public virtual Task<ApiResult<OutletHubStatusDto>> ChangeDataModeAsync(
            OutletDataModeChangeRequestDto request,
            CancellationToken cancellationToken = default) =>
            Task.FromResult(ApiResult<OutletHubStatusDto>.Failure(
                "Data modes belong to an Outlet Hub. Open Outlet Connectivity on the Hub computer.",
                "No Outlet Hub"));

        public virtual Uri GetActiveApiBaseAddress() => _apiBaseAddress;

        /// <summary>
        /// Any outlet in Hub recovery marks an authority transition; the epoch is the highest
        /// reported.
        /// </summary>
        public virtual void ApplyAuthorityStates(IReadOnlyList<OutletAuthorityStateDto> states)
        {
            Profile.AuthorityTransitionActive = states.Any(state => state.IsHubRecoveryActive);
            Profile.AuthorityEpoch = states.Count == 0 ? 0 : states.Max(state => state.AuthorityEpoch);
        }
    }
}
