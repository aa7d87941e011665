/*
 * Records the Hub's side of Cloud feed recovery baselines. It marks a committed delivery as
 * needing a baseline when Cloud refuses its acknowledgement. It applies a full snapshot baseline
 * that replaces local data and resets the consumer checkpoint. It then records Cloud's answer to
 * the baseline acknowledgement. Each step runs in its own serializable transaction: it takes the
 * cloud feed state lock, checks tenant, outlet and hub scope, then reads the single checkpoint row
 * (Id=1) for update. A successfully applied baseline leaves its BaselineId pending on that row,
 * and no other baseline can be applied until the acknowledgement step clears it.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// Turns a Cloud rejection of an already committed delivery into a recovery marker. The
    /// delivery keeps its Applied status and only gains an error, while the checkpoint gains
    /// RequiresBaseline=1. A delivery that a baseline has already superseded commits without any
    /// change. Any mismatch throws, and the catch block rolls everything back.
    /// </summary>
    private async Task MarkCloudFeedDeliveryRecoveryRequiredAsync(
        OutletCloudFeedAckRequestDto request,
        OutletCloudFeedAckResponseDto response,
        CancellationToken cancellationToken)
    {
        // Cloud's own error detail is preferred; the fixed text is used only when the response
        // carries none.
        var detail = response.Error?.Detail
            ?? "Cloud requires a verified recovery baseline before this delivery can be acknowledged.";
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);
        try
        {
            // The state lock is taken before anything is read, as in every method here, so two
            // feed transitions on this Hub cannot interleave between the checks and the updates.
            await AcquireCloudFeedStateLockAsync(connection, transaction, cancellationToken);
            var scope = await ReadCloudFeedScopeAsync(connection, transaction, cancellationToken);
            RequireCloudFeedScope(scope, request.ClientTenantId, request.OutletId, request.HubId);
            var retained = await LoadRetainedCloudDeliveryAsync(
                connection,
                transaction,
                scope.HubId,
                request.DeliveryId,
                cancellationToken) ?? throw new InvalidOperationException(
                    "Cloud rejected an acknowledgement for a delivery that is not retained by this Hub.");
            // The acknowledgement request must describe the retained delivery itself, not just
            // reuse its id, before any state changes.
            OutletCloudFeedValidator.ValidateAckRequest(request, retained.Delivery);
            if (retained.Status is not ("Applied" or "Superseded"))
                throw new InvalidOperationException(
                    "Cloud rejected an acknowledgement for a delivery that has not committed locally.");

            var checkpoint = await ReadCloudFeedCheckpointRowAsync(
                connection,
                transaction,
                forUpdate: true,
                cancellationToken);
            RequireCheckpointHub(checkpoint, scope.HubId);
            if (retained.Status == "Superseded")
            {
                // A baseline already replaced this delivery before the Cloud
                // rejection arrived. Leave that baseline and its
                // acknowledgement position untouched; this stale delivery
                // remains harmlessly superseded.
                await transaction.CommitAsync(cancellationToken);
                return;
            }
            // Example: a request with PreviousSequence=100 and ThroughSequence=120 passes when the
            // checkpoint has LastAppliedSequence>=120 and LastAcknowledgedSequence=100. If
            // LastAcknowledgedSequence has already moved to 120, the request is stale and this
            // throws.
            if (checkpoint.LastAppliedSequence < request.ThroughSequence
                || checkpoint.LastAcknowledgedSequence != request.PreviousSequence)
                throw new InvalidOperationException(
                    "The retained delivery and local recovery checkpoint no longer agree.");

            // Each WHERE clause repeats the C# checks and is followed by an @@ROWCOUNT guard, so a
            // concurrent change raises a SQL error that the catch block rolls back. The retention
            // floor CASE only ever raises the stored value: with 500 stored and Cloud reporting
            // 450, or no floor at all, 500 is kept.
            await ExecuteAsync(connection, transaction, """
UPDATE cloud_sync.HubInboxDeliveries
SET LastError=@Reason,LastAttemptAtUtc=SYSUTCDATETIME()
WHERE HubId=@HubId AND DeliveryId=@DeliveryId AND Status=N'Applied';
IF @@ROWCOUNT<>1 THROW 51889,'The applied delivery recovery transition raced another state change.',1;

UPDATE cloud_sync.HubConsumerCheckpoint
SET RequiresBaseline=1,BaselineReason=@Reason,
    RetentionFloorObserved=CASE
        WHEN @RetentionFloor IS NOT NULL AND @RetentionFloor>RetentionFloorObserved THEN @RetentionFloor
        ELSE RetentionFloorObserved END,
    UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1 AND HubId=@HubId AND LastAcknowledgedSequence=@PreviousSequence
  AND LastAppliedSequence>=@ThroughSequence;
IF @@ROWCOUNT<>1 THROW 51890,'The recovery checkpoint could not be retained.',1;

UPDATE dbo.OutletHubConfiguration
SET LastError=@Reason,UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1;
""",
                cancellationToken,
                command =>
                {
                    command.Parameters.AddWithValue("@HubId", scope.HubId);
                    command.Parameters.AddWithValue("@DeliveryId", request.DeliveryId);
                    command.Parameters.AddWithValue("@PreviousSequence", request.PreviousSequence);
                    command.Parameters.AddWithValue("@ThroughSequence", request.ThroughSequence);
                    // Cut to 1000 characters before it is written to the three
                    // LastError/BaselineReason columns.
                    command.Parameters.AddWithValue("@Reason", TruncateCloudFeedError(detail, 1000));
                    // Typed as BigInt explicitly so the parameter keeps a numeric type even when
                    // DBNull is sent because Cloud gave no floor.
                    command.Parameters.Add("@RetentionFloor", SqlDbType.BigInt).Value
                        = response.Error?.RetentionFloorSequence is { } floor
                            ? floor
                            : DBNull.Value;
                });
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Rollback ignores the caller's token so that a cancelled call still releases the
            // transaction; the original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Overload that takes markOperationalReady before the token; it only forwards to the main
    /// overload.
    /// </summary>
    public Task<OutletCloudFeedBaselineAckRequestDto> ApplyCloudFeedBaselineAsync(
        OutletCloudFeedBaselineResponseDto baseline,
        bool markOperationalReady,
        CancellationToken cancellationToken = default)
        => ApplyCloudFeedBaselineAsync(baseline, cancellationToken, markOperationalReady);

    /// <summary>
    /// Applies a verified Cloud snapshot as the new local state and positions the checkpoint at the
    /// baseline watermark. It returns the acknowledgement request that must later be passed, with
    /// Cloud's answer, to MarkCloudFeedBaselineAcknowledgedAsync. The order matters: all guards run
    /// first, then triggers are suspended, data is written, derived state is rebuilt, triggers are
    /// restored, and finally the feed bookkeeping is updated in a single batch.
    /// </summary>
    public async Task<OutletCloudFeedBaselineAckRequestDto> ApplyCloudFeedBaselineAsync(
        OutletCloudFeedBaselineResponseDto baseline,
        CancellationToken cancellationToken = default,
        bool markOperationalReady = true)
    {
        // Validation runs outside both try blocks, so a malformed baseline throws without opening
        // a connection or recording a configuration error.
        OutletCloudFeedValidator.ValidateBaseline(baseline);
        ValidateSnapshot(baseline.Snapshot);

        // Any failure after validation, including a rolled-back transaction, has its message
        // passed to RecordCloudFeedConfigurationErrorAsync before being rethrown.
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
                IsolationLevel.Serializable,
                cancellationToken);
            try
            {
                await AcquireCloudFeedStateLockAsync(connection, transaction, cancellationToken);
                await RequireLocalFeedContractAsync(
                    connection,
                    transaction,
                    baseline.FeedSchemaVersion,
                    baseline.ContractHash,
                    cancellationToken);
                // The sync lock is taken only after the feed contract check passes, and always
                // after the cloud feed state lock.
                await AcquireSyncLockAsync(connection, transaction, cancellationToken);
                var scope = await ReadCloudFeedScopeAsync(
                    connection,
                    transaction,
                    cancellationToken);
                RequireCloudFeedScope(
                    scope,
                    baseline.ClientTenantId,
                    baseline.OutletId,
                    baseline.HubId);
                var checkpoint = await ReadCloudFeedCheckpointRowAsync(
                    connection,
                    transaction,
                    forUpdate: true,
                    cancellationToken);
                RequireCheckpointHub(checkpoint, scope.HubId);
                // An idempotent replay applies when the same BaselineId and content hash
                // (case-insensitive) are already applied at the same watermark. Nothing is
                // rewritten, and the same acknowledgement is returned, so an apply retried after a
                // lost acknowledgement can still send it.
                if (checkpoint.BaselineId == baseline.BaselineId
                    && string.Equals(
                        checkpoint.BaselineContentHash,
                        baseline.ContentHash,
                        StringComparison.OrdinalIgnoreCase)
                    && checkpoint.LastAppliedSequence == baseline.Watermark.ThroughSequence)
                {
                    await transaction.CommitAsync(cancellationToken);
                    return CreateBaselineAcknowledgement(baseline);
                }
                // Any other pending baseline blocks replacement until it is acknowledged, or until
                // a recoverable rejection clears BaselineId.
                if (checkpoint.BaselineId.HasValue)
                    throw new InvalidOperationException(
                        "The previously applied Cloud baseline is still awaiting "
                        + "acknowledgement and cannot be replaced.");
                // The checkpoint may never move backwards. With 200 acknowledged and a watermark
                // of 180, this throws before any data changes.
                if (checkpoint.LastAcknowledgedSequence > baseline.Watermark.ThroughSequence)
                    throw new InvalidOperationException(
                        "The Cloud baseline watermark is behind this Hub's acknowledged "
                        + "feed checkpoint.");

                // Counts unfinished retained deliveries that reach past the watermark. UPDLOCK and
                // HOLDLOCK keep that range locked until commit. Example: with a watermark of 300,
                // an Applied delivery through 320 gives a count of 1 and is refused. Deliveries
                // through 300 or less are superseded later in the final batch.
                await using (var pending = new SqlCommand("""
SELECT COUNT_BIG(1)
FROM cloud_sync.HubInboxDeliveries WITH(UPDLOCK,HOLDLOCK)
WHERE HubId=@HubId
  AND Status NOT IN(N'Acknowledged',N'Superseded')
  AND ThroughSequence>@ThroughSequence;
""", connection, transaction))
                {
                    pending.Parameters.AddWithValue("@HubId", scope.HubId);
                    pending.Parameters.AddWithValue(
                        "@ThroughSequence",
                        baseline.Watermark.ThroughSequence);
                    var unresolved = Convert.ToInt64(
                        await pending.ExecuteScalarAsync(cancellationToken),
                        System.Globalization.CultureInfo.InvariantCulture);
                    if (unresolved != 0)
                        throw new InvalidOperationException(
                            "The recovery baseline is older than retained Cloud work. Obtain a "
                            + "fresh atomic baseline at or beyond every retained delivery; no "
                            + "retained evidence or checkpoint was changed.");
                }

                // The queue hold and the tenant and replay session contexts are set before any
                // snapshot table is touched.
                await HoldPrimaryQueueAsync(connection, transaction, cancellationToken);
                await SetTenantSecurityContextAsync(
                    connection,
                    transaction,
                    scope.ClientTenantId,
                    cancellationToken);
                await SetCloudFeedReplayContextAsync(connection, transaction, cancellationToken);

                var snapshot = baseline.Snapshot;
                // The role must match "Primary" exactly; any other value is treated as
                // non-primary.
                var isPrimary = scope.HubRole == "Primary";
                // Catalog references are remapped only on a Primary Hub that already holds
                // operational data. Otherwise the snapshot tables are used as they are, and
                // authorization references are remapped on the result in both cases.
                var refreshIdentityTables = scope.OperationalDataReady && isPrimary
                    ? await RemapPrimaryCatalogReferencesAsync(
                        connection,
                        transaction,
                        snapshot,
                        cancellationToken)
                    : snapshot.Tables;
                var refreshTables = await RemapAuthorizationReferencesAsync(
                    connection,
                    transaction,
                    refreshIdentityTables,
                    cancellationToken);
                // On a first load (OperationalDataReady false) every table is affected. Later
                // loads affect only the scope root tables and the tables that
                // OutletSnapshotOwnership lets this role refresh.
                var affectedTables = refreshTables
                    .Where(table => !scope.OperationalDataReady
                        || ScopeRootTables.Contains(table.TableName)
                        || OutletSnapshotOwnership.CanRefreshTable(
                            table.TableName,
                            isPrimary))
                    .Select(table => table.TableName)
                    .ToArray();
                // The suspended triggers are returned so that exactly the same set is restored
                // before the bookkeeping update.
                var affectedTriggers = await SuspendSnapshotTriggersAsync(
                    connection,
                    transaction,
                    affectedTables,
                    cancellationToken);
                // Auth sessions are cleared only on the first load into a Hub that is not yet
                // operational.
                if (!scope.OperationalDataReady)
                    await ExecuteAsync(
                        connection,
                        transaction,
                        "DELETE FROM dbo.AuthSessions;",
                        cancellationToken);
                // Foreign-key closure is checked on the remapped tables before any row is written.
                await ValidateForeignKeyClosureAsync(
                    connection,
                    transaction,
                    refreshTables,
                    cancellationToken);
                // Runs over the original snapshot rather than the remapped tables.
                await UpsertSnapshotTablesAsync(
                    connection,
                    transaction,
                    snapshot,
                    true,
                    cancellationToken);
                // The dependency order computed here drives both the deletion of missing rows and
                // the per-table upserts below.
                var orderedTables = await OrderTablesByDependenciesAsync(
                    connection,
                    transaction,
                    refreshTables,
                    cancellationToken);
                // Rows absent from Cloud are deleted only when the Hub already holds operational
                // data; a first load has nothing local to prune.
                if (scope.OperationalDataReady)
                    await DeleteMissingCloudRowsAsync(
                        connection,
                        transaction,
                        orderedTables,
                        scope.ClientTenantId,
                        scope.OutletId,
                        isPrimary,
                        cancellationToken);
                // Scope root tables are skipped here, and the same ownership filter as
                // affectedTables applies. Primary operations are preserved only on a Primary Hub
                // that is already operational.
                foreach (var table in orderedTables.Where(table =>
                    !ScopeRootTables.Contains(table.TableName)
                    && (!scope.OperationalDataReady
                        || OutletSnapshotOwnership.CanRefreshTable(
                            table.TableName,
                            isPrimary))))
                    await UpsertTableAsync(
                        connection,
                        transaction,
                        table,
                        scope.ClientTenantId,
                        scope.OutletId,
                        cancellationToken,
                        preservePrimaryOperations: isPrimary && scope.OperationalDataReady);

                // Operational data is validated only after a first load, when every table has just
                // been written from the snapshot.
                if (!scope.OperationalDataReady)
                    await ValidateOperationalDataAsync(
                        connection,
                        transaction,
                        snapshot,
                        cancellationToken);
                // The identity map is rebuilt from both the original and the remapped tables and
                // tagged with the baseline watermark.
                await RebuildCloudIdentityMapAsync(
                    connection,
                    transaction,
                    snapshot.Tables,
                    refreshTables,
                    scope.ClientTenantId,
                    scope.OutletId,
                    baseline.Watermark.ThroughSequence,
                    cancellationToken);
                await OutletPeriodClosing.CaptureFencesAsync(
                                        connection,
                                        transaction,
                                        scope.ClientTenantId,
                                        scope.OutletId,
                                        cancellationToken);
                // Triggers come back only after all data and derived state are in place, still
                // inside the transaction.
                await RestoreSnapshotTriggersAsync(
                    connection,
                    transaction,
                    affectedTriggers,
                    cancellationToken);

                // Batches are superseded before their deliveries because the join filters on
                // delivery status, which would no longer match once a delivery is Superseded. The
                // checkpoint sets the staged, applied and baseline sequences to the watermark and
                // clears the per-delivery markers and RequiresBaseline. It records BaselineId as
                // pending, while LastAcknowledgedSequence stays unchanged until Cloud accepts.
                // OperationalDataReady is only ever set, never cleared.
                await ExecuteAsync(connection, transaction, """
UPDATE batch
SET Status=N'Superseded',SupersededByBaselineId=@BaselineId,
    SupersededAtUtc=SYSUTCDATETIME()
FROM cloud_sync.HubInboxBatches batch
JOIN cloud_sync.HubInboxDeliveries delivery
  ON delivery.HubId=batch.HubId AND delivery.DeliveryId=batch.DeliveryId
WHERE delivery.HubId=@HubId
  AND delivery.ThroughSequence<=@ThroughSequence
  AND delivery.Status IN(N'Staged',N'Applying',N'Applied',N'Failed')
  AND batch.Status IN(N'Staged',N'Applying',N'Applied',N'Failed');

UPDATE cloud_sync.HubInboxDeliveries
SET Status=N'Superseded',SupersededByBaselineId=@BaselineId,
    SupersededAtUtc=SYSUTCDATETIME()
WHERE HubId=@HubId AND ThroughSequence<=@ThroughSequence
  AND Status IN(N'Staged',N'Applying',N'Applied',N'Failed');

UPDATE cloud_sync.HubConsumerCheckpoint
SET HubId=@HubId,ContractVersion=@ContractVersion,FeedSchemaVersion=@FeedSchemaVersion,
    ContractHash=@ContractHash,LastStagedSequence=@ThroughSequence,
    LastAppliedSequence=@ThroughSequence,BaselineSequence=@ThroughSequence,
    RetentionFloorObserved=@RetentionFloor,RequiresBaseline=0,BaselineReason=N'',
    BaselineId=@BaselineId,BaselineContentHash=@ContentHash,
    LastDeliveryId=NULL,LastAppliedBatchId=NULL,LastServerBootId=NULL,
    LastDeliveryContentHash=NULL,UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1 AND LastAcknowledgedSequence<=@ThroughSequence;
IF @@ROWCOUNT<>1 THROW 51867,'The baseline watermark is behind the local acknowledged checkpoint.',1;

UPDATE dbo.OutletHubConfiguration
SET OperationalDataReady=CASE WHEN @MarkOperationalReady=1 THEN 1 ELSE OperationalDataReady END,
    CloudContentHash=@ContentHash,
    CloudTableManifestJson=@Manifest,LastDownloadAtUtc=SYSUTCDATETIME(),
    UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1;
""",
                    cancellationToken,
                    command =>
                    {
                        command.Parameters.AddWithValue("@HubId", scope.HubId);
                        command.Parameters.AddWithValue("@ContractVersion", baseline.ProtocolVersion);
                        command.Parameters.AddWithValue(
                            "@FeedSchemaVersion",
                            baseline.FeedSchemaVersion);
                        command.Parameters.AddWithValue("@ContractHash", baseline.ContractHash);
                        command.Parameters.AddWithValue(
                            "@ThroughSequence",
                            baseline.Watermark.ThroughSequence);
                        // Unlike the rejection paths, the baseline overwrites the observed
                        // retention floor outright.
                        command.Parameters.AddWithValue(
                            "@RetentionFloor",
                            baseline.Watermark.RetentionFloorSequence);
                        command.Parameters.AddWithValue("@BaselineId", baseline.BaselineId);
                        command.Parameters.AddWithValue("@ContentHash", baseline.ContentHash);
                        command.Parameters.AddWithValue("@MarkOperationalReady", markOperationalReady);
                        // The manifest maps table name to content hash. ToDictionary throws on
                        // names that differ only by case, and that exception rolls back the whole
                        // baseline.
                        command.Parameters.AddWithValue("@Manifest", JsonSerializer.Serialize(
                            snapshot.TableManifest.ToDictionary(
                                item => item.TableName,
                                item => item.ContentHash,
                                StringComparer.OrdinalIgnoreCase)));
                    });
                await transaction.CommitAsync(cancellationToken);
                return CreateBaselineAcknowledgement(baseline);
            }
            catch
            {
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
        }
        catch (Exception exception)
        {
            await RecordCloudFeedConfigurationErrorAsync(exception.Message, cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Settles a pending baseline once Cloud has answered its acknowledgement. A recoverable
    /// rejection code becomes a recovery marker. Any other rejection throws and leaves the applied
    /// baseline and checkpoint as they are. Acceptance advances LastAcknowledgedSequence and clears
    /// BaselineId.
    /// </summary>
    public async Task MarkCloudFeedBaselineAcknowledgedAsync(
        OutletCloudFeedBaselineAckRequestDto request,
        OutletCloudFeedBaselineAckResponseDto response,
        CancellationToken cancellationToken = default)
    {
        OutletCloudFeedValidator.ValidateBaselineAckResponse(request, response);
        if (!response.Accepted)
        {
            // A missing error code is not recoverable and ends at the throw below.
            if (IsRecoverableCloudFeedRejection(response.Error?.Code))
            {
                await MarkCloudFeedBaselineRecoveryRequiredAsync(
                    request,
                    response,
                    cancellationToken);
                return;
            }
            throw new InvalidOperationException(
                (response.Error?.Detail ?? "Cloud rejected the baseline acknowledgement.")
                + " The applied baseline proof and checkpoint were retained for explicit "
                + "reconciliation.");
        }

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);
        try
        {
            await AcquireCloudFeedStateLockAsync(connection, transaction, cancellationToken);
            var scope = await ReadCloudFeedScopeAsync(connection, transaction, cancellationToken);
            RequireCloudFeedScope(
                scope,
                request.ClientTenantId,
                request.OutletId,
                request.HubId);
            // Readiness is checked before the checkpoint is read; a refusal leaves the baseline
            // pending so a later call can retry.
            if (!await IsBaselineAcknowledgementReadyAsync(
                    connection,
                    transaction,
                    cancellationToken))
                throw new InvalidOperationException(
                    "The Cloud baseline cannot be acknowledged until the outlet-schema "
                    + "feature baseline has committed durably while the local workspace "
                    + "remains closed.");

            var checkpoint = await ReadCloudFeedCheckpointRowAsync(
                connection,
                transaction,
                forUpdate: true,
                cancellationToken);
            RequireCheckpointHub(checkpoint, scope.HubId);
            // A cleared BaselineId means a repeat acknowledgement. With 300 acknowledged and a
            // request through 300 this is a no-op commit; with only 280 acknowledged it throws.
            if (checkpoint.BaselineId is null)
            {
                if (checkpoint.LastAcknowledgedSequence < request.ThroughSequence)
                    throw new InvalidOperationException(
                        "The baseline acknowledgement marker is missing before its "
                        + "checkpoint was committed.");
                await transaction.CommitAsync(cancellationToken);
                return;
            }
            // All five identifying fields must match the committed baseline; the hashes are
            // compared case-insensitively.
            if (checkpoint.BaselineId != request.BaselineId
                || checkpoint.FeedSchemaVersion != request.FeedSchemaVersion
                || checkpoint.LastAppliedSequence != request.ThroughSequence
                || !string.Equals(
                    checkpoint.ContractHash,
                    request.ContractHash,
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(
                    checkpoint.BaselineContentHash,
                    request.ContentHash,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The Cloud baseline acknowledgement does not match the baseline committed by "
                    + "this Hub.");

            // Clearing BaselineId here is what allows the next baseline to be applied. The WHERE
            // clause re-checks the pending id and the applied sequence against concurrent changes.
            await ExecuteAsync(connection, transaction, """
UPDATE cloud_sync.HubConsumerCheckpoint
SET LastAcknowledgedSequence=@ThroughSequence,BaselineId=NULL,UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1 AND HubId=@HubId AND BaselineId=@BaselineId
  AND LastAppliedSequence=@ThroughSequence;
IF @@ROWCOUNT<>1 THROW 51868,'The Cloud baseline acknowledgement checkpoint could not be committed.',1;

UPDATE dbo.OutletHubConfiguration
SET LastSuccessfulSyncUtc=SYSUTCDATETIME(),LastDownloadAtUtc=SYSUTCDATETIME(),UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1;
""",
                cancellationToken,
                command =>
                {
                    command.Parameters.AddWithValue("@HubId", scope.HubId);
                    command.Parameters.AddWithValue("@BaselineId", request.BaselineId);
                    command.Parameters.AddWithValue(
                        "@ThroughSequence",
                        request.ThroughSequence);
                });
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Records a recoverable Cloud rejection of a baseline acknowledgement. It keeps the applied
    /// data and sequences, clears the pending BaselineId and sets RequiresBaseline so that a fresh
    /// baseline can replace it. A repeat call that finds the marker already set commits without
    /// change.
    /// </summary>
    private async Task MarkCloudFeedBaselineRecoveryRequiredAsync(
        OutletCloudFeedBaselineAckRequestDto request,
        OutletCloudFeedBaselineAckResponseDto response,
        CancellationToken cancellationToken)
    {
        var detail = response.Error?.Detail
            ?? "Cloud requires a fresh verified baseline before this baseline proof can be "
            + "acknowledged.";
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);
        try
        {
            await AcquireCloudFeedStateLockAsync(connection, transaction, cancellationToken);
            var scope = await ReadCloudFeedScopeAsync(connection, transaction, cancellationToken);
            RequireCloudFeedScope(
                scope,
                request.ClientTenantId,
                request.OutletId,
                request.HubId);
            var checkpoint = await ReadCloudFeedCheckpointRowAsync(
                connection,
                transaction,
                forUpdate: true,
                cancellationToken);
            RequireCheckpointHub(checkpoint, scope.HubId);
            // The rejection must describe the baseline still recorded in the checkpoint. Its id is
            // compared separately because it may already have been cleared.
            var sameApplication = checkpoint.FeedSchemaVersion == request.FeedSchemaVersion
                && checkpoint.BaselineSequence == request.ThroughSequence
                && checkpoint.LastAppliedSequence == request.ThroughSequence
                && string.Equals(
                    checkpoint.ContractHash,
                    request.ContractHash,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    checkpoint.BaselineContentHash,
                    request.ContentHash,
                    StringComparison.OrdinalIgnoreCase);
            if (!sameApplication)
                throw new InvalidOperationException(
                    "Cloud rejected a baseline acknowledgement that no longer matches the "
                    + "locally committed proof.");
            // A cleared id with RequiresBaseline set means this rejection was already recorded. A
            // cleared id without the marker, for example after an accepted acknowledgement, throws
            // instead.
            if (checkpoint.BaselineId is null)
            {
                if (!checkpoint.RequiresBaseline)
                    throw new InvalidOperationException(
                        "The rejected baseline acknowledgement has no pending local "
                        + "recovery marker.");
                await transaction.CommitAsync(cancellationToken);
                return;
            }
            if (checkpoint.BaselineId != request.BaselineId)
                throw new InvalidOperationException(
                    "Cloud rejected a different baseline than the proof pending on this Hub.");

            // The retention floor CASE only raises the stored floor, as in the delivery rejection
            // path. The WHERE clause pins the id, both sequences and the content hash.
            await ExecuteAsync(connection, transaction, """
UPDATE cloud_sync.HubConsumerCheckpoint
SET RequiresBaseline=1,BaselineReason=@Reason,BaselineId=NULL,
    RetentionFloorObserved=CASE
        WHEN @RetentionFloor IS NOT NULL AND @RetentionFloor>RetentionFloorObserved THEN @RetentionFloor
        ELSE RetentionFloorObserved END,
    UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1 AND HubId=@HubId AND BaselineId=@BaselineId
  AND LastAppliedSequence=@ThroughSequence AND BaselineSequence=@ThroughSequence
  AND BaselineContentHash=@ContentHash;
IF @@ROWCOUNT<>1 THROW 51892,'The rejected baseline recovery transition raced another state change.',1;

UPDATE dbo.OutletHubConfiguration
SET LastError=@Reason,UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1;
""",
                cancellationToken,
                command =>
                {
                    command.Parameters.AddWithValue("@HubId", scope.HubId);
                    command.Parameters.AddWithValue("@BaselineId", request.BaselineId);
                    command.Parameters.AddWithValue(
                        "@ThroughSequence",
                        request.ThroughSequence);
                    command.Parameters.AddWithValue("@ContentHash", request.ContentHash);
                    // The reason names the rejected baseline in hyphenated Guid form and is cut to
                    // 240 characters.
                    command.Parameters.AddWithValue(
                        "@Reason",
                        TruncateCloudFeedError(
                            $"Baseline {request.BaselineId:D} was rejected: {detail}",
                            240));
                    command.Parameters.Add("@RetentionFloor", SqlDbType.BigInt).Value
                        = response.Error?.RetentionFloorSequence is { } floor
                            ? floor
                            : DBNull.Value;
                });
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Only these four codes lead to a recovery marker; any other code, or null, is treated as
    /// non-recoverable.
    /// </summary>
    private static bool IsRecoverableCloudFeedRejection(string? errorCode)
        => errorCode is "BaselineRequired" or "SchemaMismatch"
            or "ContractMismatch" or "RetentionGap";
}
