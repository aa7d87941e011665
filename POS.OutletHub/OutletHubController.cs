/*
 * Serves the outlet hub's local HTTP management API. It covers discovery, merged status, data-mode
 * switching, backups, sync-failure recovery, enrollment with a cloud API, one-time device pairing
 * passes, device heartbeats and fleet control. Most management actions first call IsLocalRequest,
 * which compares the caller's address with the host's own addresses. Discovery, status, device
 * pairing and heartbeats have no such check; pairing relies on a consumed one-time pass and
 * heartbeats on a device token header. Status reads combine the state store with the shared
 * runtime flags, backup state, fleet counts, sync progress and update details. The hub must be
 * enrolled before pairing passes can be created, and a pass must exist before a device can pair.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.OutletHub;

/// <summary>
/// Local management contract. Provisioning is intentionally limited to the Hub's own
/// Windows host.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/outlet-hub")]
public sealed class OutletHubController : ControllerBase
{
    /// <summary>
    /// Shape of the cloud health/version reply. Only Environment is read, and Pair treats a blank
    /// value as "Production".
    /// </summary>
    private sealed class CloudEnvironmentResponse
    {
        public string Environment { get; set; } = string.Empty;
    }

    private readonly OutletHubStateStore stateStore;
    private readonly OutletHubDeviceStore deviceStore;
    private readonly OutletHubPairingService pairingService;
    private readonly OutletBootstrapService bootstrapService;
    private readonly OutletHubBackupService backupService;
    /// <summary>
    /// Process-wide mutable flags and progress shared with other services. DatabaseReady and
    /// CloudReachable feed every status read, and Pair and ChangeDataMode write CloudReachable
    /// directly.
    /// </summary>
    private readonly OutletHubRuntimeState runtimeState;
    private readonly OutletHubLanAddressResolver lanAddressResolver;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly ILogger<OutletHubController> logger;
    private readonly IOptions<OutletHubOptions> options;
    private readonly IPosDatabaseEnvironment databaseEnvironment;

    public OutletHubController(
        OutletHubStateStore stateStore,
        OutletHubDeviceStore deviceStore,
        OutletHubPairingService pairingService,
        OutletBootstrapService bootstrapService,
        OutletHubBackupService backupService,
        OutletHubRuntimeState runtimeState,
        OutletHubLanAddressResolver lanAddressResolver,
        IHttpClientFactory httpClientFactory,
        ILogger<OutletHubController> logger,
        IOptions<OutletHubOptions> options,
        IPosDatabaseEnvironment databaseEnvironment)
    {
        this.stateStore = stateStore;
        this.deviceStore = deviceStore;
        this.pairingService = pairingService;
        this.bootstrapService = bootstrapService;
        this.backupService = backupService;
        this.runtimeState = runtimeState;
        this.lanAddressResolver = lanAddressResolver;
        this.httpClientFactory = httpClientFactory;
        this.logger = logger;
        this.options = options;
        this.databaseEnvironment = databaseEnvironment;
    }

    /// <summary>
    /// Has no local-host check, so any reachable client gets the hub identity, pairing and
    /// readiness flags, and fleet counts. AppVersion falls back to "1.0.0" when the assembly
    /// carries no version.
    /// </summary>
    [HttpGet("discovery")]
    public async Task<OutletHubDiscoveryDto> GetDiscovery(
        CancellationToken cancellationToken)
    {
        OutletHubStatusDto status = await stateStore.GetStatusAsync(
            runtimeState.DatabaseReady,
            runtimeState.CloudReachable,
            cancellationToken);
        OutletHubFleetHealthDto fleet = await deviceStore.GetFleetAsync(cancellationToken);

        return new OutletHubDiscoveryDto
        {
            RuntimeEnvironment = databaseEnvironment.Name,
            HubRole = status.HubRole,
            HubId = status.HubId,
            HubName = status.HubName,
            OutletCode = status.OutletCode,
            OutletName = status.OutletName,
            // Discovery must return the LAN route the requesting browser just proved
            // is reachable. Returning the service bind address here would be wrong.
            LocalApiBaseUrl = BuildLanBaseUrl(),
            IsPaired = status.IsPaired,
            IsOperationalDataReady = status.IsOperationalDataReady,
            AppVersion = typeof(OutletHubController).Assembly.GetName().Version?.ToString() ?? "1.0.0",
            RegisteredDevices = fleet.RegisteredDevices,
            OnlineDevices = fleet.OnlineDevices,
            ConnectedUsers = fleet.ConnectedUsers,
            RespondedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns only tenant, outlet and hub identifiers plus pairing and readiness flags, with no
    /// URL or fleet counts. The "portal-discovery" CORS policy governs which browser origins may
    /// read it.
    /// </summary>
    [HttpGet("browser-discovery")]
    [EnableCors("portal-discovery")]
    public async Task<IActionResult> BrowserDiscovery(CancellationToken ct)
    {
        // no-store stops the browser from reusing a cached reply after pairing or readiness
        // changes.
        Response.Headers.CacheControl = "no-store";
        OutletHubStatusDto s = await stateStore.GetStatusAsync(
            runtimeState.DatabaseReady,
            runtimeState.CloudReachable,
            ct);
        return Ok(new
        {
            s.ClientTenantId,
            s.OutletId,
            s.HubId,
            s.HubRole,
            s.IsPaired,
            s.IsOperationalDataReady
        });
    }

    [HttpGet("status")]
    public async Task<OutletHubStatusDto> GetStatus(CancellationToken cancellationToken)
    {
        // The stored status is the base, and each block below overwrites or fills fields on the
        // same DTO before it is returned.
        OutletHubStatusDto status = await stateStore.GetStatusAsync(
            runtimeState.DatabaseReady,
            runtimeState.CloudReachable,
            cancellationToken);
        // Public/metered clients must never learn a router's public egress address.
        // Keep the private Hub URL visible only for local management.
        status.LocalApiBaseUrl = lanAddressResolver.GetLocalApiBaseUrl(
            IsLocalRequest() ? null : HttpContext.Connection.RemoteIpAddress,
            Request.Scheme,
            Request.Host.Port);
        // Backup and fleet figures come from their own services rather than from the state store's
        // status.
        status.Backup = await backupService.GetStatusAsync(cancellationToken);
        OutletHubFleetHealthDto fleet = await deviceStore.GetFleetAsync(cancellationToken);
        status.RegisteredDevices = fleet.RegisteredDevices;
        status.OnlineDevices = fleet.OnlineDevices;
        status.ConnectedUsers = fleet.ConnectedUsers;
        (
            bool syncInProgress,
            int syncProgressPercent,
            long syncItemsCompleted,
            long syncItemsTotal,
            string syncStage
        ) = runtimeState.GetSyncProgress();
        // Sync progress is a snapshot from the shared runtime state, copied field by field into
        // the DTO.
        status.IsSyncInProgress = syncInProgress;
        status.SyncProgressPercent = syncProgressPercent;
        status.SyncItemsCompleted = syncItemsCompleted;
        status.SyncItemsTotal = syncItemsTotal;
        status.SyncStage = syncStage;
        (
            string availableVersion,
            string downloadUrl,
            string sha256,
            bool required
        ) = runtimeState.GetUpdate();
        // A non-empty version string is the sole signal that an update is available.
        status.IsUpdateAvailable = availableVersion.Length > 0;
        status.AvailableVersion = availableVersion;
        status.UpdateDownloadUrl = downloadUrl;
        status.UpdateSha256 = sha256;
        status.IsUpdateRequired = required;
        // An update can be installed only when it is required and nothing is queued for upload or
        // failed. For example, required with 3 pending uploads gives false, and required with 0
        // pending and 0 failed gives true.
        status.IsUpdateInstallReady = required
                                      && status.PendingUploadCount == 0
                                      && status.FailedOperationCount == 0;
        return status;
    }


    [HttpPost("data-mode")]
    public async Task<ActionResult<OutletHubStatusDto>> ChangeDataMode(
        OutletDataModeChangeRequestDto request,
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return LocalManagementOnly("Data-mode changes restricted");
        }

        // After normalising, "CloudActivationPending" is the one value refused. Every other value
        // that is not "LocalOnly" takes the cloud-activation branch below.
        string requestedMode = OutletDataModes.Normalize(request.DataMode);
        if (requestedMode == "CloudActivationPending")
        {
            return BadRequest(new
            {
                title = "Invalid data mode",
                message = "Choose permanent local-only or Cloud synchronized mode."
            });
        }

        // The controller allows anonymous calls, so the audit actor falls back to a fixed label
        // when no user is signed in or the identity has no name.
        string actor =
            User.Identity?.IsAuthenticated == true
                ? User.Identity.Name ?? "Signed-in local administrator"
                : "Local Hub administrator";
        // A blank reason is replaced by a default that depends on the mode. Otherwise the caller's
        // text is trimmed.
        string reason = string.IsNullOrWhiteSpace(request.Reason)
            ? requestedMode == "LocalOnly"
                ? "Permanent local-only mode enabled by administrator"
                : "Cloud synchronization requested by administrator"
            : request.Reason.Trim();

        try
        {
            OutletHubStatusDto current = await stateStore.GetStatusAsync(
                runtimeState.DatabaseReady,
                runtimeState.CloudReachable,
                cancellationToken);

            if (requestedMode == "LocalOnly")
            {
                // Re-requesting the mode that is already active returns the current status
                // unchanged, with no backup and no audit entry.
                if (current.IsPermanentLocalOnly)
                {
                    return Ok(current);
                }

                // A manual verified backup must succeed before permanent local-only mode is
                // written. On failure the request ends with 409 and the mode stays as it was.
                OutletHubBackupResultDto backup = await backupService.CreateBackupAsync(
                    automatic: false,
                    cancellationToken);
                if (!backup.IsSuccess)
                {
                    return Conflict(new
                    {
                        title = "Recovery point required",
                        message =
                            "Permanent local-only mode was not enabled because its verified backup failed: "
                            + backup.Message
                    });
                }

                await stateStore.ActivatePermanentLocalOnlyAsync(
                    reason,
                    actor,
                    cancellationToken);
                // Marks the cloud unreachable at once so other readers of the runtime state stop
                // treating the cloud as available. The sync-complete message then records that
                // changes stay local.
                runtimeState.CloudReachable = false;
                runtimeState.CompleteSync(
                    "Permanent local-only mode — changes retained locally");
            }
            else
            {
                // Cloud mode that is already synced returns as-is. A pending activation does not
                // match here, so it is requested again.
                if (current.DataMode == "CloudSynced")
                {
                    return Ok(current);
                }

                await stateStore.RequestCloudActivationAsync(reason, actor, cancellationToken);
                // Never infer success or local loss during this state change.
                runtimeState.CompleteSync(
                    "Cloud activation requested — retained changes will replay automatically");
            }

            // Reuses GetStatus so the reply carries the same merged backup, fleet, sync and update
            // fields as the status endpoint.
            OutletHubStatusDto status = await GetStatus(cancellationToken);
            return Ok(status);
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException
            or InvalidOperationException)
        {
            // Only SQL and invalid-operation failures become 409 with the exception message; any
            // other exception propagates unchanged.
            return Conflict(new
            {
                title = "Data mode was not changed",
                message = ex.Message
            });
        }
    }

    [HttpGet("backups")]
    public async Task<ActionResult<IReadOnlyList<OutletHubBackupItemDto>>> GetBackups(
        CancellationToken cancellationToken)
    {
        // Every backup endpoint below repeats this local-host check before touching the backup
        // service.
        if (!IsLocalRequest())
        {
            return LocalManagementOnly("Backup access restricted");
        }

        IReadOnlyList<OutletHubBackupItemDto> backups = await backupService.GetBackupsAsync(
            cancellationToken);
        return Ok(backups);
    }

    [HttpPost("backups")]
    public async Task<ActionResult<OutletHubBackupResultDto>> CreateBackup(
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return LocalManagementOnly("Backup access restricted");
        }

        // false marks the backup as manual, unlike the automatic one taken after enrollment.
        OutletHubBackupResultDto result = await backupService.CreateBackupAsync(false, cancellationToken);
        return result.IsSuccess
            ? Ok(result)
            : BadRequest(new { title = "Backup not created", message = result.Message });
    }

    [HttpPost("backups/{fileName}/validate")]
    public async Task<ActionResult<OutletHubBackupResultDto>> ValidateBackup(
        string fileName,
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return LocalManagementOnly("Backup access restricted");
        }

        OutletHubBackupResultDto result = await backupService.ValidateBackupAsync(
            fileName,
            cancellationToken);
        return result.IsSuccess
            ? Ok(result)
            : BadRequest(new { title = "Backup validation failed", message = result.Message });
    }

    [HttpGet("backups/{fileName}/download")]
    public async Task<IActionResult> DownloadBackup(
        string fileName,
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return LocalManagementOnly("Backup download restricted");
        }

        (OutletHubBackupResultDto result, byte[]? bytes) =
            await backupService.DownloadBackupAsync(fileName, cancellationToken);
        // A reported success with no bytes is still treated as a failed download.
        if (!result.IsSuccess || bytes is null)
        {
            return BadRequest(new { title = "Backup download failed", message = result.Message });
        }

        // Path.GetFileName strips any directory parts from the caller-supplied name before it is
        // used as the download file name.
        return File(
            bytes,
            "application/octet-stream",
            Path.GetFileName(fileName));
    }

    [HttpGet("recovery/failures")]
    public async Task<ActionResult<IReadOnlyList<OutletSyncFailureDto>>> GetFailures(
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return LocalManagementOnly("Recovery access restricted");
        }

        // The store receives a fixed argument of 50 with each request.
        return Ok(await stateStore.GetFailuresAsync(50, cancellationToken));
    }

    [HttpPost("recovery/retry")]
    public async Task<ActionResult<OutletSyncRetryResultDto>> RetryFailures(
        OutletSyncRetryRequestDto request,
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return LocalManagementOnly("Recovery access restricted");
        }

        // The store returns how many failed operations it queued; zero selects the "nothing
        // matched" message.
        int queued = await stateStore.RetryFailuresAsync(request, cancellationToken);
        return Ok(new OutletSyncRetryResultDto
        {
            QueuedCount = queued,
            Message = queued == 0
                ? "No failed operations matched this recovery request."
                : $"{queued} operation(s) queued for secure cloud replay."
        });
    }

    [HttpPost("pair")]
    public async Task<ActionResult<OutletHubStatusDto>> Pair(
        OutletHubPairRequestDto request,
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return LocalManagementOnly("Hub enrollment restricted");
        }

        // Only an HTTPS cloud address is accepted, matching the message below.
        if (!Uri.TryCreate(request.CloudApiBaseUrl, UriKind.Absolute, out Uri? cloudUri)
            || cloudUri.Scheme is not "https")
        {
            return BadRequest(new
            {
                title = "Invalid cloud address",
                message = "Enter the HTTPS address of the GaldaNo cloud API."
            });
        }

        // Both checks run before any network call, so an invalid request never contacts the cloud.
        if (string.IsNullOrWhiteSpace(request.SyncCode))
        {
            return BadRequest(new
            {
                title = "Sync code required",
                message = "Enter the outlet sync code from Owner Admin > Outlets."
            });
        }

        // The named factory client receives its base address per request from the validated HTTPS
        // URI, normalised by the state store.
        HttpClient client = httpClientFactory.CreateClient("OutletHub.Cloud");
        client.BaseAddress = new Uri(OutletHubStateStore.NormaliseBaseUrl(cloudUri.ToString()));
        // The hub identity comes from configured options. The device name uses the trimmed request
        // value and falls back to the configured hub name when blank.
        OutletHubEnrollRequestDto enrollmentRequest = new()
        {
            HubRole = OutletHubRoles.Normalize(request.HubRole),
            SyncCode = request.SyncCode.Trim(),
            DeviceId = options.Value.HubId,
            DeviceName = string.IsNullOrWhiteSpace(request.DeviceName)
                ? options.Value.HubName
                : request.DeviceName.Trim(),
            AppVersion = typeof(OutletHubController).Assembly.GetName().Version?.ToString() ?? "1.0.0"
        };

        try
        {
            // Prove the remote API is in our environment before sending the outlet
            // sync code. Conversely, reject a mismatched environment before the
            // remote side records any enrollment audit or sync request.
            HttpResponseMessage environmentResponse = await client.GetAsync(
                "health/version",
                cancellationToken);
            if (!environmentResponse.IsSuccessStatusCode)
            {
                return StatusCode((int)environmentResponse.StatusCode, new
                {
                    title = "Cloud environment could not be verified",
                    message = "The Hub will not enroll until the selected GaldaNo API proves whether it is Production or Test."
                });
            }

            CloudEnvironmentResponse? environment =
                await environmentResponse.Content
                    .ReadFromJsonAsync<CloudEnvironmentResponse>(cancellationToken);
            // A missing or blank environment in the reply counts as "Production". For example, a
            // reply of {} sent to a Test hub leads to the 409 below.
            string remoteEnvironment = string.IsNullOrWhiteSpace(environment?.Environment)
                ? "Production"
                : environment.Environment;
            // The comparison ignores case, so "test" from the cloud matches a hub whose
            // environment name is "Test".
            if (!string.Equals(
                remoteEnvironment,
                databaseEnvironment.Name,
                StringComparison.OrdinalIgnoreCase))
            {
                return Conflict(new
                {
                    title = "Production and Test cannot be mixed",
                    message =
                        $"This is a {databaseEnvironment.Name} Hub, but the selected API is "
                        + $"{remoteEnvironment}. Use the matching GaldaNo API address."
                });
            }

            // The trimmed sync code is escaped into the URL path, so characters such as "/" cannot
            // change the route.
            HttpResponseMessage response = await client.PostAsJsonAsync(
                $"api/outlet-sync/{Uri.EscapeDataString(enrollmentRequest.SyncCode)}/hub/enroll",
                enrollmentRequest,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                string detail = await response.Content.ReadAsStringAsync(cancellationToken);
                // The cloud's own status code is passed through, with its raw body as the message
                // when it is not blank.
                return StatusCode((int)response.StatusCode, new
                {
                    title = "Outlet Hub could not be paired",
                    message = string.IsNullOrWhiteSpace(detail)
                        ? "Check the sync code and cloud API address."
                        : detail
                });
            }

            OutletHubEnrollResultDto? result = await response
                .Content
                .ReadFromJsonAsync<OutletHubEnrollResultDto>(cancellationToken);
            // Enrollment counts as complete only with a success flag and a non-blank hub token.
            // Otherwise nothing is saved.
            if (result is null || !result.IsSuccess || string.IsNullOrWhiteSpace(result.HubToken))
            {
                return BadRequest(new
                {
                    title = "Pairing incomplete",
                    message = result?.Message ?? "The cloud API returned an incomplete enrollment."
                });
            }

            // The original HTTPS address is stored, not the normalised base URL used for the
            // client.
            await stateStore.SaveEnrollmentAsync(result, cloudUri.ToString(), cancellationToken);
            runtimeState.CloudReachable = true;

            // Attempt the first operational-data sync before reporting the result.
            try
            {
                // From here on failures are logged and absorbed, so a saved enrollment is never
                // reported as failed. Cancellation is excluded and still ends the request.
                await bootstrapService.EnsureReadyAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The durable enrollment flag remains saved.
                logger.LogWarning(
                    ex,
                    "Outlet Hub {HubId} paired, but its first operational-data sync is still pending.",
                    options.Value.HubId);
            }

            try
            {
                // An automatic backup marks the first recovery point after enrollment. Its failure
                // is only logged.
                await backupService.CreateBackupAsync(automatic: true, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(
                    ex,
                    "Outlet Hub {HubId} paired, but its first recovery point could not be created.",
                    options.Value.HubId);
            }

            // cloudReachable is passed as true because enrollment just succeeded, rather than
            // reading the shared flag again.
            OutletHubStatusDto status = await stateStore.GetStatusAsync(
                runtimeState.DatabaseReady,
                cloudReachable: true,
                cancellationToken);
            status.Backup = await backupService.GetStatusAsync(cancellationToken);
            return Ok(status);
        }
        catch (HttpRequestException)
        {
            // Covers transport failures from the health check and the enroll call. Errors from the
            // bootstrap and backup steps are absorbed earlier and do not reach this path.
            runtimeState.CloudReachable = false;
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new
            {
                title = "Cloud API unavailable",
                message =
                    "The Outlet Hub could not reach GaldaNo Cloud. Check Internet access and the API address, then retry."
            });
        }
    }


    [HttpPost("pairing/session")]
    public async Task<ActionResult<OutletHubPairingSessionDto>> CreatePairingSession(
        [FromQuery] string? appCode,
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return StatusCode(
                StatusCodes.Status403Forbidden,
                new
                {
                    title = "Open this action on the Hub",
                    message = "For security, pairing QR codes can only be created on the Windows computer running GaldaNo Outlet Hub."
                });
        }

        OutletHubStatusDto status = await stateStore.GetStatusAsync(
            runtimeState.DatabaseReady,
            runtimeState.CloudReachable,
            cancellationToken);
        if (!status.IsPaired)
        {
            return BadRequest(new
            {
                title = "Hub setup required",
                message = "Pair this Hub to an outlet before adding devices."
            });
        }

        // Subscription readiness is read from the device store's local mirror, separately from the
        // stored status.
        bool subscriptionReady = await deviceStore.HasActiveSubscriptionAsync(cancellationToken);

        // An onboarding/management request is the bounded cloud-change signal.
        if (!status.IsOperationalDataReady || !subscriptionReady)
        {
            try
            {
                await bootstrapService.EnsureReadyAsync(
                    cancellationToken,
                    forceRefreshEntitlements: !subscriptionReady);
                status = await stateStore.GetStatusAsync(
                    runtimeState.DatabaseReady,
                    runtimeState.CloudReachable,
                    cancellationToken);
                subscriptionReady = await deviceStore.HasActiveSubscriptionAsync(
                    cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(
                    ex,
                    "Pairing-pass creation is waiting for the Outlet Hub entitlement bootstrap.");
            }
        }

        if (!status.IsOperationalDataReady)
        {
            return Conflict(new
            {
                title = "First Cloud sync is still running",
                message = "Keep this Hub online until subscription, users, permissions and outlet data are initialized. Then create the device pass."
            });
        }

        if (!subscriptionReady)
        {
            return Conflict(new
            {
                title = "Outlet Hub subscription mirror is not ready",
                message = "The Hub refreshed its cloud snapshot but no active subscription was available for this tenant. Verify the subscription in Cloud, then try again."
            });
        }

        // The pass carries the LAN URL this caller actually reached, plus the hub and outlet
        // identity a device can check against when it pairs.
        OutletHubPairingSessionDto session = pairingService.Create(
            status.HubId,
            status.HubName,
            status.HubRole,
            status.OutletCode,
            status.OutletName,
            BuildLanBaseUrl(),
            // Bind the POS build that created this one-time code.
            appCode ?? "FUTURE_APP",
            TimeSpan.FromMinutes(Math.Clamp(options.Value.PairingSessionMinutes, 1, 15)));

        session.RuntimeEnvironment = databaseEnvironment.Name;
        return Ok(session);
    }

    [HttpPost("devices/pair")]
    public async Task<ActionResult<OutletHubDevicePairResultDto>> PairDevice(
        OutletHubDevicePairRequestDto request,
        CancellationToken cancellationToken)
    {
        // No local-host check applies here because devices call this from the LAN. The one-time
        // pass consumed below is what admits them.
        OutletHubStatusDto status = await stateStore.GetStatusAsync(
            runtimeState.DatabaseReady,
            runtimeState.CloudReachable,
            cancellationToken);
        if (!status.IsPaired)
        {
            return BadRequest(new { title = "Hub setup required", message = "This Outlet Hub is not assigned to an outlet." });
        }

        // All checks up to Consume leave the pass unused, so a device refused for identity or
        // readiness reasons can retry with the same pass.
        bool subscriptionReady = await deviceStore.HasActiveSubscriptionAsync(cancellationToken);

        // A one-time pass may name both the Hub and its outlet. Validate those
        // hints BEFORE consuming the pass so a POS already configured for a nearby
        // outlet cannot accidentally register with this Hub.
        if (!string.IsNullOrWhiteSpace(request.ExpectedHubId)
            && !string.Equals(request.ExpectedHubId.Trim(), status.HubId, StringComparison.OrdinalIgnoreCase))
        {
            return Conflict(new
            {
                title = "Different Outlet Hub selected",
                message =
                    "This pairing pass belongs to a different Outlet Hub. Return to device setup, select the intended Hub, and create a new pass there."
            });
        }

        if (!string.IsNullOrWhiteSpace(request.ExpectedOutletCode)
            && !string.Equals(
                request.ExpectedOutletCode.Trim(),
                status.OutletCode,
                StringComparison.OrdinalIgnoreCase))
        {
            return Conflict(new
            {
                title = "Different outlet selected",
                message = $"This Hub is assigned to {status.OutletName}. Select the Hub assigned to the intended outlet before pairing."
            });
        }

        // Ask the shared cloud bootstrap to pull the subscription snapshot now
        // instead of waiting for the periodic refresh.
        if (!status.IsOperationalDataReady || !subscriptionReady)
        {
            // Unlike pass creation, a failed bootstrap here ends the request with 409 at once,
            // before the pass is consumed.
            try
            {
                await bootstrapService.EnsureReadyAsync(
                    cancellationToken,
                    forceRefreshEntitlements: !subscriptionReady);
                status = await stateStore.GetStatusAsync(
                    runtimeState.DatabaseReady,
                    runtimeState.CloudReachable,
                    cancellationToken);
                subscriptionReady = await deviceStore.HasActiveSubscriptionAsync(
                    cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(
                    ex,
                    "Device pairing is waiting for the Outlet Hub entitlement bootstrap.");
                return Conflict(new
                {
                    title = "Outlet Hub is finishing its first sync",
                    message = "The Hub is paired, but its subscription and outlet data are not ready yet. Keep the Hub online, wait for Cloud sync to complete, then use the same one-time pass again."
                });
            }
        }

        if (!status.IsOperationalDataReady)
        {
            return Conflict(new
            {
                title = "Outlet Hub data is not ready",
                message = "Wait for the Hub's first Cloud sync to finish before pairing Windows POS devices."
            });
        }

        if (!subscriptionReady)
        {
            return Conflict(new
            {
                title = "Outlet Hub subscription mirror is not ready",
                message = "The Hub refreshed its cloud snapshot but no active subscription was available for this tenant. Verify the subscription in Cloud, then retry with the same device pass."
            });
        }

        // The code is linked to the POS build that requested it, not merely to an
        // outlet, so the device registers with that build's application code.
        if (!pairingService.Consume(
                request.SessionId,
                request.PairingCode,
                out string expectedAppCode))
        {
            return BadRequest(new { title = "Pairing code expired", message = "Create a new QR code on the Outlet Hub and try again." });
        }

        // The app code bound when the pass was created replaces whatever the device sent, so the
        // device is registered under that build's code.
        request.AppCode = expectedAppCode;
        OutletHubDevicePairResultDto result = await deviceStore.PairAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpPost("devices/heartbeat")]
    public async Task<ActionResult<OutletHubDeviceHeartbeatResultDto>> DeviceHeartbeat(
        OutletHubDeviceHeartbeatDto request,
        CancellationToken cancellationToken)
    {
        // The device token travels only in this header. A missing or whitespace value stops the
        // request before the device store is queried.
        string deviceToken = Request.Headers["X-GaldaNo-Device-Token"].FirstOrDefault()
                             ?? string.Empty;
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            return Unauthorized(new
            {
                title = "Device credential required",
                message = "Pair this device with the Outlet Hub."
            });
        }

        OutletHubDeviceHeartbeatResultDto result = await deviceStore.HeartbeatAsync(
            deviceToken,
            request,
            cancellationToken);
        // A heartbeat from a disabled or revoked device still returns the store's result body, but
        // with status 403.
        return result.IsEnabled ? Ok(result) : StatusCode(StatusCodes.Status403Forbidden, result);
    }

    [HttpGet("fleet")]
    public async Task<ActionResult<OutletHubFleetHealthDto>> GetFleet(
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return StatusCode(
                StatusCodes.Status403Forbidden,
                new
                {
                    title = "Fleet access restricted",
                    message = "Open fleet management on the Outlet Hub computer."
                });
        }

        OutletHubFleetHealthDto fleet = await deviceStore.GetFleetAsync(cancellationToken);
        return Ok(fleet);
    }

    /// <summary>
    /// The int route constraint means a non-numeric registry id does not match this action.
    /// </summary>
    [HttpPost("fleet/{deviceRegistryId:int}/revoke")]
    public async Task<IActionResult> RevokeDevice(
        int deviceRegistryId,
        OutletHubDeviceRevokeRequestDto request,
        CancellationToken cancellationToken)
    {
        if (!IsLocalRequest())
        {
            return StatusCode(
                StatusCodes.Status403Forbidden,
                new
                {
                    title = "Fleet access restricted",
                    message = "Revoke devices on the Outlet Hub computer."
                });
        }

        // The reason is passed through as given, without trimming or a default.
        await deviceStore.RevokeAsync(deviceRegistryId, request.Reason, cancellationToken);
        return Ok(new { message = "Device access revoked. Its credential can no longer send heartbeats or rejoin this Hub." });
    }

    private bool IsLocalRequest()
    {
        IPAddress? remote = NormaliseAddress(HttpContext.Connection.RemoteIpAddress);
        if (remote is null || IPAddress.IsLoopback(remote))
        {
            return true;
        }

        IPAddress? local = NormaliseAddress(HttpContext.Connection.LocalIpAddress);
        // A caller whose address equals the address the connection arrived on is the host itself,
        // for example a browser on the hub opening its LAN IP.
        if (local is not null && remote.Equals(local))
        {
            return true;
        }

        try
        {
            // Otherwise the caller is local only if its address matches a unicast address on a
            // network interface that is up. Mapped addresses are normalised on both sides of the
            // comparison.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(static network => network.OperationalStatus == OperationalStatus.Up)
                .SelectMany(static network => network.GetIPProperties().UnicastAddresses)
                .Select(static address => NormaliseAddress(address.Address))
                .Any(address => address is not null && address.Equals(remote));
        }
        catch
        {
            // If the interfaces cannot be listed, the request is treated as remote.
            return false;
        }
    }

    private static IPAddress? NormaliseAddress(IPAddress? address)
    {
        return address?.AddressFamily == AddressFamily.InterNetworkV6
               && address.IsIPv4MappedToIPv6
            ? address.MapToIPv4()
            : address;
    }

    /// <summary>
    /// Shared 403 reply for local-only actions. Only the title varies between callers.
    /// </summary>
    private ObjectResult LocalManagementOnly(string title)
    {
        return StatusCode(
            StatusCodes.Status403Forbidden,
            new
            {
                title,
                message = "Open Outlet Connectivity on the Windows computer running this Hub. "
                          + "GaldaNo then applies the signed-in user’s assigned Hub permissions."
            });
    }

    private string BuildRequestBaseUrl()
    {
        string scheme = Request.Scheme;
        string host = Request.Host.ToString();
        return OutletHubStateStore.NormaliseBaseUrl($"{scheme}://{host}");
    }

    /// <summary>
    /// Only "localhost" or a loopback IP literal goes to the resolver. Any other host, whether a
    /// LAN IP or a name that does not parse as an IP, is returned as the request's own base URL.
    /// </summary>
    private string BuildLanBaseUrl()
    {
        // A hostname or link-local address cannot be handed to another device. If the
        // local request used one of those names, substitute a routable private IPv4.
        // Ordinary IP-based LAN requests keep the IP the customer used successfully.
        string host = Request.Host.Host;
        if (!string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            && (!IPAddress.TryParse(host, out IPAddress? requestedAddress)
                || !IPAddress.IsLoopback(requestedAddress)))
        {
            return BuildRequestBaseUrl();
        }

        // A non-loopback caller address is passed to the resolver as a hint. A loopback caller
        // passes null and leaves the choice to the resolver.
        IPAddress? remote = HttpContext.Connection.RemoteIpAddress;
        return lanAddressResolver.GetLocalApiBaseUrl(
            remote is not null && !IPAddress.IsLoopback(remote) ? remote : null,
            Request.Scheme,
            Request.Host.Port);
    }
}
