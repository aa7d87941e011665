/*
 * Brings an outlet Hub's local data into line with Cloud, both on first start and on later
 * refreshes. EnsureReadyAsync reads the stored operational scope and credentials and builds an
 * authenticated HttpClient. It then sends a Primary Hub through the protocol-v3 feed path
 * (baseline, feature snapshot, acknowledgements), while other roles take the legacy bootstrap
 * snapshot. SynchronizeCloudFeedAsync repeatedly pulls, stages, applies and acknowledges feed
 * deliveries for a Hub whose checkpoint needs no baseline. Both public methods share one
 * process-wide gate, and every Cloud reply passes through EnsureCloudSuccessAsync, so failures
 * surface as InvalidOperationException carrying the server's problem text.
 */
namespace POS.OutletHub;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using POS.Infrastructure;
using POS.Shared.Dtos;

/// <summary>
/// Runs first-start outlet initialization against Cloud.
/// </summary>
public sealed class OutletBootstrapService(
    IHttpClientFactory httpClientFactory,
    OutletHubStateStore stateStore,
    OutletBootstrapStore bootstrapStore,
    OutletHubRuntimeState runtimeState,
    OutletSchemaReplication replication)
{
    /// <summary>
    /// Static, so one slot is shared by every instance in the process and EnsureReadyAsync and
    /// SynchronizeCloudFeedAsync never overlap. SemaphoreSlim is not reentrant, so the private
    /// helpers must not call back into either public method or they would wait on themselves
    /// forever.
    /// </summary>
    private static readonly SemaphoreSlim BootstrapGate = new(1, 1);

    /// <summary>
    /// Brings the outlet to a ready state and reports progress through runtimeState. When data is
    /// already ready and no refresh is forced, it only marks the sync complete. With
    /// forceRefreshEntitlements, a ready Hub runs the Cloud path again.
    /// </summary>
    public async Task EnsureReadyAsync(CancellationToken cancellationToken = default, bool forceRefreshEntitlements = false)
    {
        // The wait sits before the try, so a wait cancelled by the token never reaches the finally
        // and never releases a slot it did not take.
        await BootstrapGate.WaitAsync(cancellationToken);
        try
        {
            var scope = await stateStore.GetOperationalScopeAsync(cancellationToken);
            if (scope.OperationalDataReady && !forceRefreshEntitlements)
            {
                runtimeState.CompleteSync("Outlet data is ready");
                return;
            }

            runtimeState.BeginSync(100, "Preparing secure outlet initialization");
            runtimeState.ReportSync(8, detail: "Validating Hub enrollment and outlet scope");

            var credentials = await stateStore.GetCloudCredentialsAsync(cancellationToken);
            // Without a token the Hub cannot authenticate, so this fails before any request. The
            // general catch below records the message as the Cloud error.
            if (string.IsNullOrWhiteSpace(credentials.Token))
            {
                throw new InvalidOperationException("Hub enrollment is incomplete. Pair this Hub with a valid outlet sync code first.");
            }

            // A client is created per run and disposed at the end. Its base address and the Hub
            // authorization scheme are set here, so every relative path below goes to the paired
            // Cloud server with the token.
            using var server = httpClientFactory.CreateClient("OutletHub.Cloud.Sync");
            server.BaseAddress = new Uri(OutletHubStateStore.NormaliseBaseUrl(credentials.ServerUrl));
            server.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Hub", credentials.Token);

            // A Primary takes the protocol-v3 path, which either returns true or throws; its
            // exceptions reach the catches below. Other roles skip the call because &&
            // short-circuits.
            if (scope.HubRole == "Primary" && await TryEnsurePrimaryCloudFeedAsync(server, scope.OperationalDataReady, cancellationToken))
            {
                runtimeState.ReportSync(95, detail: "Verifying local outlet readiness");
                runtimeState.CompleteSync("Outlet initialization complete");
                return;
            }

            if (scope.HubRole == "Primary")
            {
                var checkpoint = await bootstrapStore.GetCloudFeedCheckpointAsync(cancellationToken);
                // Stops a Primary whose feed checkpoint records protocol version 3 or higher from
                // continuing into the legacy bootstrap below.
                if (checkpoint.ProtocolVersion >= 3)
                {
                    throw new InvalidOperationException("This Primary Hub has protocol-v3 synchronization state. Its retained checkpoint cannot be downgraded to legacy bootstrap synchronization.");
                }
            }

            await EnsureLegacyBootstrapAsync(server, scope.OperationalDataReady, scope.HubRole, cancellationToken);

            runtimeState.ReportSync(95, detail: "Verifying local outlet readiness");
            runtimeState.CompleteSync("Outlet initialization complete");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught first, so a paused run is reported without being stored as a
            // Cloud error, and the exception is still rethrown.
            runtimeState.FailSync("Outlet initialization paused");
            throw;
        }
        catch (Exception exception)
        {
            runtimeState.FailSync("Outlet initialization needs attention");
            // CancellationToken.None keeps the error record from being skipped if the caller's
            // token is cancelled while the failure is handled.
            await stateStore.SaveCloudErrorAsync($"First sync failed: {exception.Message}", CancellationToken.None);
            throw;
        }
        finally
        {
            // Released on every exit, including the early return when data is already ready.
            BootstrapGate.Release();
        }
    }

    /// <summary>
    /// Follows the protocol-v3 Cloud feed of a ready Primary: settles retained acknowledgements,
    /// then pulls, stages, applies and acknowledges deliveries until Cloud reports no more (at
    /// most ten pulls per call). A checkpoint that needs a baseline is left to EnsureReadyAsync.
    /// </summary>
    public async Task SynchronizeCloudFeedAsync(CancellationToken cancellationToken = default)
    {
        await BootstrapGate.WaitAsync(cancellationToken);
        try
        {
            var credentials = await stateStore.GetCloudCredentialsAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(credentials.Token))
            {
                // An unenrolled Hub does nothing here and reports no error. Unlike
                // EnsureReadyAsync, this method neither updates runtimeState nor records Cloud
                // errors, so failures go straight to the caller.
                return;
            }

            using var server = httpClientFactory.CreateClient("OutletHub.Cloud.Sync");
            server.BaseAddress = new Uri(OutletHubStateStore.NormaliseBaseUrl(credentials.ServerUrl));
            server.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Hub", credentials.Token);
            // Acknowledgements retained from an earlier run are sent before any pull; this throws
            // if more than four remain.
            await DrainCloudFeedAcknowledgementsAsync(server, cancellationToken);
            for (var pull = 0; pull < 10; pull++)
            {
                // Re-read on each pass because staging, applying and acknowledging in the previous
                // pass move the sequences this request is built from.
                var checkpoint = await bootstrapStore.GetCloudFeedCheckpointAsync(cancellationToken);
                if (checkpoint.RequiresBaseline || checkpoint.PendingBaselineId is not null)
                {
                    // Returning here leaves the baseline to EnsureReadyAsync and also skips the
                    // inbox prune below.
                    return;
                }

                // Pulls continue after the last staged sequence, not the last applied one. A
                // stored schema version of 0 or less falls back to the validator's current
                // version. MaxBytes is 16 × 1024 × 1024 = 16,777,216.
                var request = new OutletCloudFeedPullRequestDto
                {
                    HubId = checkpoint.HubId,
                    ClientTenantId = checkpoint.ClientTenantId,
                    OutletId = checkpoint.OutletId,
                    FeedSchemaVersion = checkpoint.FeedSchemaVersion > 0 ? checkpoint.FeedSchemaVersion : OutletCloudFeedValidator.FeedSchemaVersion,
                    KnownContractHash = checkpoint.ContractHash,
                    PreviousSequence = checkpoint.LastStagedSequence,
                    MaxBatches = 100,
                    MaxBytes = 16 * 1024 * 1024
                };
                using var response = await server.PostAsJsonAsync("api/outlet-sync/v3/feed/pull", request, cancellationToken);
                await EnsureCloudSuccessAsync(response, "Cloud could not deliver outlet changes", cancellationToken);
                var delivery = await response.Content.ReadFromJsonAsync<OutletCloudFeedPullResponseDto>(cancellationToken)
                    ?? throw new InvalidOperationException("Cloud returned no outlet change delivery.");
                await bootstrapStore.StageCloudFeedResponseAsync(request, delivery, cancellationToken);
                // Staged deliveries are applied one at a time until the store returns null, so
                // everything this pull staged is applied before the acknowledgement drain.
                var applied = await bootstrapStore.ApplyNextStagedCloudFeedDeliveryAsync(cancellationToken);
                while (applied is not null)
                {
                    applied = await bootstrapStore.ApplyNextStagedCloudFeedDeliveryAsync(cancellationToken);
                }

                await DrainCloudFeedAcknowledgementsAsync(server, cancellationToken);
                // At most ten passes: if every reply has HasMore true, the loop stops after the
                // tenth pull and the rest waits for the next call.
                if (!delivery.HasMore || delivery.RequiresBaseline)
                {
                    break;
                }
            }

            // Runs after the loop ends, whether by break or after the tenth pull, but not after
            // the early return for a baseline.
            await bootstrapStore.PruneTerminalCloudFeedInboxAsync(cancellationToken: cancellationToken);
        }
        finally
        {
            BootstrapGate.Release();
        }
    }

    /// <summary>
    /// Drives a Primary Hub through protocol v3. It obtains and applies a verified baseline when
    /// needed, stages features on first initialization and acknowledges GST amendments. It
    /// activates a newly initialized Primary only after Cloud has acknowledged everything. It
    /// returns true on success and otherwise throws; no path returns false.
    /// </summary>
    private async Task<bool> TryEnsurePrimaryCloudFeedAsync(
        HttpClient server,
        bool operationalDataReady,
        CancellationToken cancellationToken)
    {
        // Drained first, so the checkpoint read next reflects acknowledgements already accepted by
        // Cloud.
        await DrainCloudFeedAcknowledgementsAsync(server, cancellationToken);

        var checkpoint = await bootstrapStore.GetCloudFeedCheckpointAsync(cancellationToken);
        // A Hub that has never staged, applied or acknowledged anything and has no contract hash
        // counts as pristine. This only chooses which message a missing v3 endpoint produces.
        var pristineV3State = checkpoint.LastStagedSequence == 0
            && checkpoint.LastAppliedSequence == 0
            && checkpoint.LastAcknowledgedSequence == 0
            && checkpoint.PendingBaselineId is null
            && string.IsNullOrWhiteSpace(checkpoint.ContractHash);
        OutletCloudFeedBaselineResponseDto? downloadedBaseline = null;

        // A new baseline is requested only when none is pending and either the checkpoint asks for
        // one or local data is not ready. With a baseline already pending, this is skipped and its
        // acknowledgement is resumed further down.
        if (checkpoint.PendingBaselineId is null
            && (checkpoint.RequiresBaseline || !operationalDataReady))
        {
            // Any outstanding local writes block the baseline request entirely.
            if (await stateStore.HasOutstandingLocalWritesAsync(cancellationToken))
            {
                throw new InvalidOperationException("Upload or recover pending outlet transactions before requesting or applying a verified Cloud baseline.");
            }

            // Brings staged, applied and acknowledged sequences level before the baseline,
            // acknowledging after each applied delivery. The loop ends when the store has nothing
            // left to apply, and the checkpoint is then reloaded.
            while (checkpoint.LastStagedSequence != checkpoint.LastAppliedSequence
                || checkpoint.LastAppliedSequence != checkpoint.LastAcknowledgedSequence)
            {
                var applied = await bootstrapStore.ApplyNextStagedCloudFeedDeliveryAsync(cancellationToken);
                if (applied is null)
                {
                    checkpoint = await bootstrapStore.GetCloudFeedCheckpointAsync(cancellationToken);
                    break;
                }
                await DrainCloudFeedAcknowledgementsAsync(server, cancellationToken);
            }

            runtimeState.ReportSync(18, detail: "Requesting a verified outlet baseline and feed watermark");
            using var baselineResponse = await server.GetAsync("api/outlet-sync/v3/feed/baseline", cancellationToken);
            // A 404 or 405 means Cloud has no v3 baseline endpoint. The message depends on whether
            // this Hub had any v3 state, and no legacy bootstrap is tried.
            if (baselineResponse.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            {
                throw new InvalidOperationException(
                    pristineV3State
                        ? "This 1.0.68 Primary requires a matching Cloud release with protocol-v3 committed-operation synchronization. No legacy table-hash bootstrap was attempted; deploy Cloud first and retry."
                        : "Cloud no longer exposes the protocol-v3 feed after this Hub began using it. Restore a matching Cloud release; the durable checkpoint was retained.");
            }

            await EnsureCloudSuccessAsync(baselineResponse, "Cloud could not prepare the protocol-v3 outlet baseline", cancellationToken);
            downloadedBaseline = await baselineResponse.Content.ReadFromJsonAsync<OutletCloudFeedBaselineResponseDto>(cancellationToken)
                ?? throw new InvalidOperationException("Cloud returned no protocol-v3 outlet baseline.");

            runtimeState.ReportSync(55, detail: "Applying the verified outlet baseline");
            // For a first-time Primary, replication capture is switched off before the baseline is
            // written, and the baseline does not mark data ready. That is left for the activation
            // call after the final acknowledgement check.
            var initializePrimary = !operationalDataReady;
            if (initializePrimary)
            {
                await replication.SetCaptureEnabledAsync(false, cancellationToken);
            }
            await bootstrapStore.ApplyCloudFeedBaselineAsync(
                downloadedBaseline,
                cancellationToken,
                markOperationalReady: !initializePrimary);
            // Amendment IDs come from the baseline snapshot, and the baseline content hash is sent
            // as the manifest version.
            await AcknowledgeGstAmendmentsAsync(
                server,
                downloadedBaseline.Snapshot,
                downloadedBaseline.ContentHash,
                cancellationToken);
        }
        else if (!operationalDataReady && checkpoint.PendingBaselineId is null)
        {
            throw new InvalidOperationException("The Primary is not ready, but its protocol-v3 baseline proof is missing. Request an explicit verified recovery baseline.");
        }

        // On first initialization the feature snapshot is staged rather than applied directly as
        // in the legacy path; the staged Primary is activated only after the final checks.
        if (!operationalDataReady)
        {
            runtimeState.ReportSync(82, detail: "Applying the outlet feature baseline");
            using var featureResponse = await server.GetAsync("api/outlet-sync/feature-snapshot", cancellationToken);
            await EnsureCloudSuccessAsync(featureResponse, "Cloud could not prepare the outlet feature baseline", cancellationToken);
            var features = await featureResponse.Content.ReadFromJsonAsync<OutletFeatureSnapshot>(cancellationToken)
                ?? throw new InvalidOperationException("Cloud returned no outlet feature baseline.");
            await replication.ApplyStagedInitialPrimaryFeatureSnapshotAsync(features, cancellationToken);
        }

        // Resumes a baseline applied in an earlier run whose acknowledgement is still pending. The
        // amendment IDs are read from the local store, and the stored baseline hash is used as the
        // manifest version.
        if (downloadedBaseline is null
            && checkpoint.PendingBaselineId.HasValue
            && !string.IsNullOrWhiteSpace(checkpoint.BaselineContentHash))
        {
            var localAmendments = await bootstrapStore.GetGstAmendmentIdsAsync(cancellationToken);
            await AcknowledgeGstAmendmentsAsync(
                server,
                localAmendments,
                checkpoint.BaselineContentHash,
                cancellationToken);
        }

        // After this drain the checkpoint must show no baseline demand, no pending baseline, and
        // acknowledged equal to applied. Otherwise the run fails, and a later call picks up from
        // the retained state.
        await DrainCloudFeedAcknowledgementsAsync(server, cancellationToken);
        var final = await bootstrapStore.GetCloudFeedCheckpointAsync(cancellationToken);
        if (final.RequiresBaseline
            || final.PendingBaselineId is not null
            || final.LastAcknowledgedSequence != final.LastAppliedSequence)
        {
            throw new InvalidOperationException("The protocol-v3 baseline was applied locally but its exact Cloud acknowledgement is still incomplete. Automatic retry will resume it without replacing data.");
        }
        if (!operationalDataReady)
        {
            // Activation runs only for a Hub that was not ready at the start, and only once the
            // checks above pass.
            await replication.ActivateStagedPrimaryAfterCloudAcknowledgementAsync(cancellationToken);
        }
        return true;
    }

    /// <summary>
    /// Sends retained acknowledgements one at a time, at most four per call, and records each Cloud
    /// proof in the store before fetching the next. A pending baseline acknowledgement is sent in
    /// preference to a delivery one when both are present. Example: with five retained, four are
    /// sent and the fifth makes the call throw; the next call continues from there.
    /// </summary>
    private async Task DrainCloudFeedAcknowledgementsAsync(
        HttpClient server,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var pending = await bootstrapStore.GetPendingCloudFeedAcknowledgementAsync(cancellationToken);
            if (pending is null)
            {
                return;
            }
            if (pending.Baseline is not null)
            {
                using var response = await server.PostAsJsonAsync(
                    "api/outlet-sync/v3/feed/baseline/ack",
                    pending.Baseline,
                    cancellationToken);
                await EnsureCloudSuccessAsync(response, "Cloud could not acknowledge the outlet baseline", cancellationToken);
                var proof = await response.Content.ReadFromJsonAsync<OutletCloudFeedBaselineAckResponseDto>(cancellationToken)
                    ?? throw new InvalidOperationException("Cloud returned no baseline acknowledgement proof.");
                await bootstrapStore.MarkCloudFeedBaselineAcknowledgedAsync(
                    pending.Baseline,
                    proof,
                    cancellationToken);
            }
            else if (pending.Delivery is not null)
            {
                using var response = await server.PostAsJsonAsync(
                    "api/outlet-sync/v3/feed/ack",
                    pending.Delivery,
                    cancellationToken);
                await EnsureCloudSuccessAsync(response, "Cloud could not acknowledge the retained outlet delivery", cancellationToken);
                var proof = await response.Content.ReadFromJsonAsync<OutletCloudFeedAckResponseDto>(cancellationToken)
                    ?? throw new InvalidOperationException("Cloud returned no delivery acknowledgement proof.");
                await bootstrapStore.MarkCloudFeedDeliveryAcknowledgedAsync(
                    pending.Delivery,
                    proof,
                    cancellationToken);
            }
        }

        var remaining = await bootstrapStore.GetPendingCloudFeedAcknowledgementAsync(cancellationToken);
        if (remaining is not null)
        {
            throw new InvalidOperationException("Too many retained Cloud acknowledgements remain; automatic retry will continue safely.");
        }
    }

    /// <summary>
    /// Applies the single Cloud bootstrap snapshot. A ready Primary merges it incrementally; any
    /// other case applies it in full. For a Primary being initialized, capture is switched off
    /// first and the feature snapshot is applied directly afterwards. GST amendments in the
    /// snapshot are acknowledged last, using its content hash.
    /// </summary>
    private async Task EnsureLegacyBootstrapAsync(
        HttpClient server,
        bool operationalDataReady,
        string hubRole,
        CancellationToken cancellationToken)
    {
        runtimeState.ReportSync(18, detail: "Requesting subscription, users and permissions from Cloud");
        using var response = await server.GetAsync("api/outlet-sync/bootstrap", cancellationToken);
        await EnsureCloudSuccessAsync(response, "Cloud could not prepare this outlet for offline operation", cancellationToken);

        runtimeState.ReportSync(45, detail: "Downloading the outlet-scoped data snapshot");
        var snapshot = await response.Content.ReadFromJsonAsync<OutletBootstrapSnapshotDto>(cancellationToken)
            ?? throw new InvalidOperationException("Cloud returned no outlet bootstrap data.");

        runtimeState.ReportSync(62, detail: "Applying users, permissions, catalogue, stock and numbering");
        var primary = hubRole == "Primary";
        var initializePrimary = primary && !operationalDataReady;
        if (initializePrimary)
        {
            await replication.SetCaptureEnabledAsync(false, cancellationToken);
        }
        if (primary && operationalDataReady)
        {
            await bootstrapStore.ApplyIncrementalAsync(snapshot, cancellationToken);
        }
        else
        {
            // The third argument decides whether data is marked ready: true for every non-Primary
            // role, false for a first-time Primary.
            await bootstrapStore.ApplyAsync(snapshot, cancellationToken, !initializePrimary);
            if (initializePrimary)
            {
                runtimeState.ReportSync(85, detail: "Applying the outlet feature baseline");
                using var featureResponse = await server.GetAsync("api/outlet-sync/feature-snapshot", cancellationToken);
                await EnsureCloudSuccessAsync(featureResponse, "Cloud could not prepare the outlet feature baseline", cancellationToken);
                var features = await featureResponse.Content.ReadFromJsonAsync<OutletFeatureSnapshot>(cancellationToken)
                    ?? throw new InvalidOperationException("Cloud returned no outlet feature baseline.");
                await replication.ApplyInitialPrimaryFeatureSnapshotAsync(features, cancellationToken);
            }
        }

        await AcknowledgeGstAmendmentsAsync(server, snapshot, snapshot.ContentHash, cancellationToken);
    }

    /// <summary>
    /// Finds the GstAmendments table by case-insensitive name; with no such table, nothing is sent.
    /// Rows without an Id property are skipped.
    /// </summary>
    private static async Task AcknowledgeGstAmendmentsAsync(
        HttpClient server,
        OutletBootstrapSnapshotDto snapshot,
        string manifestVersion,
        CancellationToken cancellationToken)
    {
        var amendmentTable = snapshot.Tables.FirstOrDefault(table => table.TableName.Equals("GstAmendments", StringComparison.OrdinalIgnoreCase));
        if (amendmentTable is null)
        {
            return;
        }

        // RowsJson must be a JSON array, and each Id must be an integral number that fits a long,
        // or parsing throws.
        using var amendments = JsonDocument.Parse(amendmentTable.RowsJson);
        var amendmentIds = amendments.RootElement.EnumerateArray()
            .Where(row => row.TryGetProperty("Id", out _))
            .Select(row => row.GetProperty("Id").GetInt64())
            .ToArray();
        await AcknowledgeGstAmendmentsAsync(server, amendmentIds, manifestVersion, cancellationToken);
    }

    private static async Task AcknowledgeGstAmendmentsAsync(
        HttpClient server,
        IReadOnlyCollection<long> amendmentIds,
        string manifestVersion,
        CancellationToken cancellationToken)
    {
        // An empty ID list sends no request.
        if (amendmentIds.Count == 0)
        {
            return;
        }

        using var response = await server.PostAsJsonAsync(
            "api/outlet-sync/gst-amendments/acknowledge",
            new GstAmendmentOutletAcknowledgementDto
            {
                AmendmentIds = amendmentIds.ToList(),
                ManifestVersion = manifestVersion
            },
            cancellationToken);
        await EnsureCloudSuccessAsync(response, "Cloud could not acknowledge the GST amendment baseline", cancellationToken);
    }

    /// <summary>
    /// Turns a non-success reply into InvalidOperationException. Example: a 409 Conflict whose
    /// problem title is "Stale" with no detail yields the operation text followed by " (409
    /// Conflict): Stale". An empty body yields the operation text followed by " (409 Conflict).".
    /// </summary>
    private static async Task EnsureCloudSuccessAsync(HttpResponseMessage response, string operation, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var detail = await ReadCloudProblemAsync(response, cancellationToken);
        throw new InvalidOperationException(
            $"{operation} ({(int)response.StatusCode} {response.ReasonPhrase}){(string.IsNullOrWhiteSpace(detail) ? "." : $": {detail}")}");
    }

    /// <summary>
    /// Reads the body as a problem document and joins the non-blank title and detail with an em
    /// dash. A body that is not JSON is returned whole, and JSON with neither field gives an empty
    /// string.
    /// </summary>
    private static async Task<string> ReadCloudProblemAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var title = root.TryGetProperty("title", out var titleValue) ? titleValue.GetString() : null;
            var detail = root.TryGetProperty("detail", out var detailValue) ? detailValue.GetString() : null;
            return string.Join(" — ", new[] { title, detail }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }
        catch (JsonException)
        {
            return body;
        }
    }
}
