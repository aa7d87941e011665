/*
 * Every five seconds, this worker checks whether this outlet hub may relay credit SMS and, if so,
 * passes an authenticated cloud HTTP client to RelayCreditSmsAsync. It skips the tick unless the
 * database is ready and the hub is paired, not permanently local-only, operationally ready, acting
 * as "Primary" and holding a cloud token. Each tick uses a fresh DI scope for the state store. A
 * failure is logged by its exception type and the loop waits for the next tick; cancelling the
 * token ends the loop.
 */
using System.Net.Http.Headers;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class HubCreditSmsWorker(
    IServiceScopeFactory scopeFactory,
    IHttpClientFactory httpClientFactory,
    OutletHubRuntimeState runtimeState,
    ILogger<HubCreditSmsWorker> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The first tick arrives only after five seconds. A slow tick delays the next one instead
        // of running beside it.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        while (await timer.WaitForNextTickAsync(ct))
        {
            try
            {
                if (!runtimeState.DatabaseReady)
                {
                    continue;
                }
                // The scope is disposed at the end of each tick, so the scoped store never lives
                // across ticks.
                using var scope = scopeFactory.CreateScope();
                var store = scope.ServiceProvider.GetRequiredService<OutletHubStateStore>();
                var status = await store.GetStatusAsync(
                    databaseReady: true,
                    cloudReachable: runtimeState.CloudReachable,
                    ct);
                // The role check is an exact, case-sensitive match on "Primary".
                if (status.IsPermanentLocalOnly ||
                    !status.IsPaired ||
                    !status.IsOperationalDataReady ||
                    status.HubRole != "Primary")
                {
                    continue;
                }

                var (token, rawUrl) = await store.GetCloudCredentialsAsync(ct);
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                using var client = httpClientFactory.CreateClient("OutletHub.Cloud");
                // BaseAddress and the "Hub" authorization header are set on this client instance
                // only and are disposed with it.
                client.BaseAddress = new Uri(OutletHubStateStore.NormaliseBaseUrl(rawUrl));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Hub", token);
                await RelayCreditSmsAsync(scope.ServiceProvider, client, status, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged. The loop then carries on with the next
                // tick.
                logger.LogWarning(
                    "Credit SMS relay needs attention ({ExceptionType}); approval expiry is unchanged.",
                    exception.GetType().Name);
            }
        }
    }
}
