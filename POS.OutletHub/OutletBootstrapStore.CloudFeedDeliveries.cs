/*
 * Applies Cloud feed deliveries that the Hub has already staged locally, reports which
 * acknowledgement Cloud is still owed, and records Cloud's answer to that acknowledgement.
 * ApplyNextStagedCloudFeedDeliveryAsync finds the next delivery that continues the local apply
 * checkpoint. It then re-checks that delivery under locks in a serializable transaction, replays
 * its batches table by table, and advances the checkpoint in the same transaction.
 * GetPendingCloudFeedAcknowledgementAsync returns either the baseline acknowledgement or the
 * oldest applied delivery that is not yet acknowledged. MarkCloudFeedDeliveryAcknowledgedAsync
 * moves an Applied delivery to Acknowledged and advances LastAcknowledgedSequence, so the order is
 * apply, then acknowledge, then mark.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    // A delivery contributes locally only after every batch and row validates.
    // Every command is parameterized; the cardinal checkpoint advance and all
    // row changes share one transaction with the tenant replay security context.
    public async Task<OutletCloudFeedApplyResult?> ApplyNextStagedCloudFeedDeliveryAsync(
        CancellationToken cancellationToken = default)
    {
        // Declared outside the inner try so the failure handler can still reach the hub id after
        // the transactional connection is gone.
        CloudFeedScope scope;
        System.Nullable<System.Guid> deliveryId;
        // This probe connection only picks a candidate without locks; everything it finds is
        // checked again on the second, locked connection.
        SqlConnection probe = new(_connectionString);
        try
        {
            await probe.OpenAsync(cancellationToken);
            scope = await ReadCloudFeedScopeAsync(probe, null, cancellationToken);
            // Picks only the delivery that continues the apply checkpoint. With
            // LastAppliedSequence 120, a delivery starting at 120 qualifies and one starting at
            // 140 does not. Ties are broken by receive time and then by id, so the same row wins
            // on every call.
            const string deliverySql =
                "SELECT TOP(1) d.DeliveryId "
                + "FROM cloud_sync.HubInboxDeliveries d "
                + "JOIN cloud_sync.HubConsumerCheckpoint c ON c.Id=1 AND c.HubId=d.HubId "
                + "WHERE d.HubId=@HubId AND d.Status IN(N'Staged',N'Failed') "
                + "  AND d.PreviousSequence=c.LastAppliedSequence "
                + "ORDER BY d.PreviousSequence,d.ReceivedAtUtc,d.DeliveryId;";
            SqlCommand nextCommand = new(deliverySql, probe);
            try
            {
                nextCommand.Parameters.AddWithValue("@HubId", scope.HubId);
                object? nextIdValue = await nextCommand.ExecuteScalarAsync(cancellationToken);
                // ExecuteScalarAsync yields null when no row matches; any value that is not a Guid
                // is treated as nothing pending.
                switch (nextIdValue)
                {
                    case Guid nextId:
                        deliveryId = nextId;
                        break;
                    default:
                        deliveryId = null;
                        break;
                }
            }
            finally
            {
                if (nextCommand is not null)
                {
                    await nextCommand.DisposeAsync();
                }
            }

            // No contiguous staged or failed delivery exists, so the caller gets null and nothing
            // is written.
            if (!deliveryId.HasValue)
            {
                return null;
            }

            // Holds the batch being worked on so a failure can be recorded against it; it stays
            // null if the failure happens before the first batch starts.
            System.Nullable<System.Guid> activeBatchId = null;
            try
            {
                SqlConnection connection = new(_connectionString);
                try
                {
                    await connection.OpenAsync(cancellationToken);
                    // Serializable isolation keeps the delivery, batch and checkpoint rows read
                    // below stable until the commit.
                    DbTransaction beginTransaction = await connection.BeginTransactionAsync(
                        IsolationLevel.Serializable,
                        cancellationToken);
                    SqlTransaction transaction = (SqlTransaction)beginTransaction;
                    try
                    {
                        // Both locks are taken before any state is re-read, so the scope,
                        // checkpoint and delivery checked below are all read while the locks are
                        // held.
                        await AcquireCloudFeedStateLockAsync(connection, transaction, cancellationToken);
                        await AcquireSyncLockAsync(connection, transaction, cancellationToken);
                        CloudFeedScope scope2 = await ReadCloudFeedScopeAsync(
                            connection,
                            transaction,
                            cancellationToken);
                        // The scope read under lock must still match the one the probe used;
                        // otherwise the replay would run against a different tenant, outlet or
                        // hub.
                        RequireCloudFeedScope(
                            scope2,
                            scope.ClientTenantId,
                            scope.OutletId,
                            scope.HubId);
                        CloudFeedCheckpointRow checkpoint = await ReadCloudFeedCheckpointRowAsync(
                            connection,
                            transaction,
                            true,
                            cancellationToken);
                        RequireCheckpointHub(checkpoint, scope.HubId);
                        RetainedCloudDelivery loaded = await LoadRetainedCloudDeliveryAsync(
                            connection,
                            transaction,
                            scope.HubId,
                            deliveryId.Value,
                            cancellationToken);
                        // The delivery can be removed between the unlocked probe and the locked
                        // read; that case is turned into an error that rolls back and is recorded
                        // as a failure.
                        RetainedCloudDelivery retained = loaded
                            ?? throw new InvalidOperationException(
                                "The retained Cloud delivery disappeared before replay.");
                        // The whole delivery is validated before the first write, so a malformed
                        // payload changes no rows.
                        OutletCloudFeedValidator.ValidateDelivery(retained.Delivery);
                        await RequireLocalFeedContractAsync(
                            connection,
                            transaction,
                            retained.FeedSchemaVersion,
                            retained.ContractHash,
                            cancellationToken);
                        // Another caller may have applied this delivery between the probe and the
                        // lock. In that case null is returned, and disposing the uncommitted
                        // transaction rolls it back with nothing written.
                        string status = retained.Status;
                        bool replayable = status == "Staged" || status == "Failed";
                        if (!replayable)
                        {
                            return null;
                        }
                        // A gap or overlap with the apply checkpoint is an error, not a skip.
                        // Throwing sends it through rollback and the failure record.
                        if (retained.Delivery.PreviousSequence != checkpoint.LastAppliedSequence)
                        {
                            throw new InvalidOperationException(
                                $"Retained Cloud delivery starts at {retained.Delivery.PreviousSequence}"
                                + $", but local apply checkpoint is {checkpoint.LastAppliedSequence}.");
                        }
                        // The staging checkpoint must already cover the delivery. For example,
                        // ThroughSequence 150 with LastStagedSequence 140 throws.
                        if (checkpoint.LastStagedSequence < retained.Delivery.ThroughSequence)
                        {
                            throw new InvalidOperationException(
                                "The retained delivery is ahead of its durable staging checkpoint.");
                        }
                        // The queue hold and both session contexts are set on this connection and
                        // transaction before the first row change, so every replayed write runs
                        // under them.
                        await HoldPrimaryQueueAsync(connection, transaction, cancellationToken);
                        await SetTenantSecurityContextAsync(
                            connection,
                            transaction,
                            scope.ClientTenantId,
                            cancellationToken);
                        await SetCloudFeedReplayContextAsync(connection, transaction, cancellationToken);
                        // The move to Applying and the increased AttemptCount persist only if the
                        // transaction commits. On failure the rollback undoes them, and
                        // RecordCloudFeedFailureAsync later writes the failure outside this
                        // transaction.
                        await ExecuteAsync(
                            connection,
                            transaction,
                            "UPDATE cloud_sync.HubInboxDeliveries "
                            + "SET Status=N'Applying',AttemptCount=AttemptCount+1,"
                            + "ApplyStartedAtUtc=SYSUTCDATETIME(),LastAttemptAtUtc=SYSUTCDATETIME(),"
                            + "LastError=N'' "
                            + "WHERE HubId=@HubId AND DeliveryId=@DeliveryId "
                            + "  AND Status IN(N'Staged',N'Failed');"
                            + "IF @@ROWCOUNT<>1 THROW 51862,"
                            + "N'The retained Cloud delivery is no longer replayable.',1;",
                            cancellationToken,
                            (SqlCommand command) =>
                            {
                                command.Parameters.AddWithValue("@HubId", scope.HubId);
                                command.Parameters.AddWithValue("@DeliveryId", deliveryId.Value);
                            });

                        // Batches are replayed in the order the delivery lists them, all inside
                        // the one transaction.
                        foreach (OutletCloudSourceTransactionBatchDto batch in retained.Delivery.Batches)
                        {
                            // Set before the schema check so that a schema failure is also
                            // reported against this batch.
                            activeBatchId = batch.BatchId;
                            await ValidateDeliverySchemasAsync(
                                connection,
                                transaction,
                                batch.Changes,
                                cancellationToken);
                            // The @@ROWCOUNT guard makes this throw error 51863 when the batch row
                            // is missing or no longer Staged or Failed.
                            await ExecuteAsync(
                                connection,
                                transaction,
                                "UPDATE cloud_sync.HubInboxBatches "
                                + "SET Status=N'Applying',AttemptCount=AttemptCount+1,"
                                + "LastAttemptAtUtc=SYSUTCDATETIME(),LastError=N'' "
                                + "WHERE HubId=@HubId AND DeliveryId=@DeliveryId "
                                + "  AND BatchId=@BatchId AND Status IN(N'Staged',N'Failed');"
                                + "IF @@ROWCOUNT<>1 THROW 51863,"
                                + "N'The retained Cloud transaction batch is no longer replayable.',1;",
                                cancellationToken,
                                (SqlCommand command) =>
                                {
                                    command.Parameters.AddWithValue("@HubId", scope.HubId);
                                    command.Parameters.AddWithValue("@DeliveryId", deliveryId.Value);
                                    command.Parameters.AddWithValue("@BatchId", batch.BatchId);
                                });
                            // The plan, the coalesced change list, the parent-derived scopes and
                            // the dependency order are built fresh for each batch from its own
                            // changes and the current database state.
                            CloudFeedReplayPlan replayPlan = await BuildCloudFeedReplayPlanAsync(
                                connection,
                                transaction,
                                batch.Changes,
                                cancellationToken);
                            // Later steps use the coalesced list rather than batch.Changes, so the
                            // replay writes only the changes that remain after coalescing.
                            IReadOnlyList<OutletCloudRowChangeDto> effectiveChanges =
                                CoalesceCloudFeedChanges(
                                    batch.Changes,
                                    replayPlan,
                                    scope.ClientTenantId,
                                    scope.OutletId);
                            IReadOnlyDictionary<Guid, CloudFeedParentDerivedScope>
                                cloudFeedParentDerivedScopes = await ResolveParentDerivedScopesAsync(
                                    connection,
                                    transaction,
                                    effectiveChanges,
                                    scope.ClientTenantId,
                                    scope.OutletId,
                                    cancellationToken);
                            IReadOnlyDictionary<string, int> dependencyOrder =
                                BuildCloudFeedDependencyOrder(effectiveChanges, replayPlan);
                            IReadOnlyList<CloudFeedPreparedChange> preparedChanges =
                                PrepareCloudFeedChanges(
                                    effectiveChanges,
                                    cloudFeedParentDerivedScopes,
                                    scope.ClientTenantId,
                                    scope.OutletId);

                            // Delete and Update changes are grouped by table name, ignoring case.
                            // Groups with larger dependencyOrder values run first, which is the
                            // reverse of the upsert pass. Every table must have an entry in
                            // dependencyOrder, or the indexer throws and the whole delivery rolls
                            // back.
                            var removeGroups = preparedChanges
                                .Where(static change => change.Change.Action is "Delete" or "Update")
                                .GroupBy(
                                    static change => change.Change.TableName,
                                    StringComparer.OrdinalIgnoreCase)
                                .OrderByDescending(group => dependencyOrder[group.Key])
                                .ThenBy(static group => group.Key, StringComparer.OrdinalIgnoreCase);
                            foreach (var removeGroup in removeGroups)
                            {
                                // Inside one table, changes are applied by Sequence and then
                                // ChangeOrdinal, so the source order is kept.
                                await ApplyCloudFeedRemoveGroupAsync(
                                    connection,
                                    transaction,
                                    removeGroup.OrderBy(static change => change.Change.Sequence)
                                        .ThenBy(static change => change.Change.ChangeOrdinal)
                                        .ToArray(),
                                    scope.ClientTenantId,
                                    scope.OutletId,
                                    replayPlan,
                                    cancellationToken);
                            }

                            // Update changes appear both here and in the remove pass, so each
                            // update is first passed to the remove step and then upserted. Groups
                            // with smaller dependencyOrder values run first; with A at 0 and B at
                            // 1, the upserts go A then B, while the removes went B then A.
                            var upsertGroups = preparedChanges
                                .Where(static change => change.Change.Action is "Insert" or "Update")
                                .GroupBy(
                                    static change => change.Change.TableName,
                                    StringComparer.OrdinalIgnoreCase)
                                .OrderBy(group => dependencyOrder[group.Key])
                                .ThenBy(static group => group.Key, StringComparer.OrdinalIgnoreCase);
                            foreach (var upsertGroup in upsertGroups)
                            {
                                // The flag is true only when the hub's role is exactly "Primary";
                                // the comparison is ordinal and case-sensitive.
                                await ApplyCloudFeedUpsertGroupAsync(
                                    connection,
                                    transaction,
                                    upsertGroup.OrderBy(static change => change.Change.Sequence)
                                        .ThenBy(static change => change.Change.ChangeOrdinal)
                                        .ToArray(),
                                    scope.ClientTenantId,
                                    scope.OutletId,
                                    scope.HubRole == "Primary",
                                    replayPlan,
                                    cancellationToken);
                            }

                            // Only a batch still in Applying is marked Applied, together with its
                            // apply time.
                            await ExecuteAsync(
                                connection,
                                transaction,
                                "UPDATE cloud_sync.HubInboxBatches "
                                + "SET Status=N'Applied',AppliedAtUtc=SYSUTCDATETIME(),LastError=N'' "
                                + "WHERE HubId=@HubId AND DeliveryId=@DeliveryId "
                                + "  AND BatchId=@BatchId AND Status=N'Applying';",
                                cancellationToken,
                                (SqlCommand command) =>
                                {
                                    command.Parameters.AddWithValue("@HubId", scope.HubId);
                                    command.Parameters.AddWithValue("@DeliveryId", deliveryId.Value);
                                    command.Parameters.AddWithValue("@BatchId", batch.BatchId);
                                });
                        }

                        // A delivery with no batches has no last batch, so the checkpoint gets
                        // NULL for both the batch id and the server boot id.
                        OutletCloudSourceTransactionBatchDto? lastBatch =
                            retained.Delivery.Batches.LastOrDefault();
                        // Marking the delivery Applied and advancing the checkpoint happen in one
                        // round trip. The checkpoint update is a compare-and-set on
                        // PreviousSequence: with 120→150 it moves 120 to 150, and if another
                        // writer has changed it, error 51864 rolls back every row change.
                        await ExecuteAsync(
                            connection,
                            transaction,
                            "UPDATE cloud_sync.HubInboxDeliveries "
                            + "SET Status=N'Applied',AppliedAtUtc=SYSUTCDATETIME(),LastError=N'' "
                            + "WHERE HubId=@HubId AND DeliveryId=@DeliveryId AND Status=N'Applying';"
                            + "UPDATE cloud_sync.HubConsumerCheckpoint "
                            + "SET LastAppliedSequence=@ThroughSequence,LastAppliedBatchId=@LastBatchId,"
                            + "    LastServerBootId=@LastServerBootId,LastDeliveryId=@DeliveryId,"
                            + "    LastDeliveryContentHash=@ContentHash,UpdatedAtUtc=SYSUTCDATETIME() "
                            + "WHERE Id=1 AND HubId=@HubId AND LastAppliedSequence=@PreviousSequence;"
                            + "IF @@ROWCOUNT<>1 THROW 51864,"
                            + "N'The Cloud delivery checkpoint changed during replay; all row changes were rolled back.',1;",
                            cancellationToken,
                            (SqlCommand command) =>
                            {
                                command.Parameters.AddWithValue("@HubId", scope.HubId);
                                command.Parameters.AddWithValue("@DeliveryId", deliveryId.Value);
                                command.Parameters.AddWithValue(
                                    "@PreviousSequence",
                                    retained.Delivery.PreviousSequence);
                                command.Parameters.AddWithValue(
                                    "@ThroughSequence",
                                    retained.Delivery.ThroughSequence);
                                command.Parameters.AddWithValue(
                                    "@LastBatchId",
                                    (object?)lastBatch?.BatchId ?? DBNull.Value);
                                command.Parameters.AddWithValue(
                                    "@LastServerBootId",
                                    (object?)lastBatch?.SourceInstanceId ?? DBNull.Value);
                                command.Parameters.AddWithValue(
                                    "@ContentHash",
                                    retained.Delivery.ContentHash);
                            });
                        // The acknowledgement is built before the commit, so a failure while
                        // building it also rolls back the replay.
                        OutletCloudFeedAckRequestDto acknowledgement =
                            CreateDeliveryAcknowledgement(retained.Delivery);
                        await transaction.CommitAsync(cancellationToken);
                        // The reported change total adds up each batch's ChangeCount, not the
                        // number left after coalescing. Two batches with counts 3 and 5 report 8.
                        return new OutletCloudFeedApplyResult(
                            retained.Delivery.DeliveryId,
                            retained.Delivery.Batches.Count,
                            retained.Delivery.Batches.Sum(static batch => batch.ChangeCount),
                            acknowledgement);
                    }
                    catch
                    {
                        // CancellationToken.None lets the rollback finish even when the caller's
                        // token is what caused the failure.
                        await transaction.RollbackAsync(CancellationToken.None);
                        throw;
                    }
                    finally
                    {
                        if (transaction != null)
                        {
                            await transaction.DisposeAsync();
                        }
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        await connection.DisposeAsync();
                    }
                }
            }
            catch (Exception errorDocument)
            {
                // This runs after the transaction has been rolled back and disposed. deliveryId
                // has a value here because the null case returned before this try.
                await RecordCloudFeedFailureAsync(
                    scope.HubId,
                    deliveryId.Value,
                    activeBatchId,
                    errorDocument.Message,
                    cancellationToken);
                // The original exception is rethrown after the failure is recorded, so the caller
                // still sees the error.
                throw;
            }
        }
        finally
        {
            if (probe is not null)
            {
                await probe.DisposeAsync();
            }
        }
    }

    /// <summary>Returns pending Cloud acknowledgement evidence.</summary>
    public async Task<OutletCloudFeedPendingAcknowledgement?> GetPendingCloudFeedAcknowledgementAsync(
        CancellationToken cancellationToken = default)
    {
        SqlConnection connection = new(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            // These reads use no transaction and take no locks, so the answer reflects the state
            // at the moment of the call.
            CloudFeedScope scope = await ReadCloudFeedScopeAsync(connection, null, cancellationToken);
            CloudFeedCheckpointRow checkpoint = await ReadCloudFeedCheckpointRowAsync(
                connection,
                null,
                false,
                cancellationToken);
            RequireCheckpointHub(checkpoint, scope.HubId);
            // A pending baseline takes priority: while BaselineId is set, only the baseline
            // acknowledgement can be returned, never a delivery acknowledgement.
            if (checkpoint.BaselineId is Guid baselineId)
            {
                bool pendingBaselineReady = await IsBaselineAcknowledgementReadyAsync(
                    connection,
                    null,
                    cancellationToken);
                if (!pendingBaselineReady)
                {
                    return null;
                }
                // The baseline acknowledgement cannot be built without its stored content hash and
                // contract hash, so a missing value is an error rather than a null result.
                if (string.IsNullOrWhiteSpace(checkpoint.BaselineContentHash)
                    || checkpoint.ContractHash is null)
                {
                    throw new InvalidOperationException(
                        "The applied Cloud baseline is missing its durable acknowledgement proof.");
                }
                // ThroughSequence is the current apply checkpoint, and AppliedAtUtc is the clock
                // time of this call, not a stored apply time.
                OutletCloudFeedBaselineAckRequestDto baseline = new()
                {
                    BaselineId = baselineId,
                    ClientTenantId = scope.ClientTenantId,
                    OutletId = scope.OutletId,
                    HubId = scope.HubId,
                    FeedSchemaVersion = checkpoint.FeedSchemaVersion,
                    ContractHash = checkpoint.ContractHash,
                    ThroughSequence = checkpoint.LastAppliedSequence,
                    ContentHash = checkpoint.BaselineContentHash,
                    AppliedAtUtc = DateTime.UtcNow
                };
                return new OutletCloudFeedPendingAcknowledgement(null, baseline);
            }
            // A required baseline that has not been received yet blocks delivery acknowledgements
            // as well.
            if (checkpoint.RequiresBaseline)
            {
                return null;
            }

            // A ReadCommitted transaction wraps the single lookup. If the lookup throws, disposing
            // the uncommitted transaction rolls it back.
            DbTransaction beginTransaction = await connection.BeginTransactionAsync(
                IsolationLevel.ReadCommitted,
                cancellationToken);
            SqlTransaction? transaction = (SqlTransaction)beginTransaction;
            try
            {
                // The lookup is keyed on LastAcknowledgedSequence, which ties the result to the
                // applied delivery whose acknowledgement is still pending.
                RetainedCloudDelivery? retained = await LoadAppliedDeliveryForAckAsync(
                    connection,
                    transaction,
                    scope.HubId,
                    checkpoint.LastAcknowledgedSequence,
                    cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return retained is null
                    ? null
                    : new OutletCloudFeedPendingAcknowledgement(
                        CreateDeliveryAcknowledgement(retained.Delivery),
                        null);
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }
        finally
        {
            if (connection != null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    public async Task MarkCloudFeedDeliveryAcknowledgedAsync(
        OutletCloudFeedAckRequestDto request,
        OutletCloudFeedAckResponseDto response,
        CancellationToken cancellationToken = default)
    {
        // The response is checked against the request before anything else, so a response meant
        // for a different acknowledgement is rejected before any state is touched.
        OutletCloudFeedValidator.ValidateAckResponse(request, response);
        if (!response.Accepted)
        {
            string? error = response.Error?.Code;
            // Only these four error codes move the feed into recovery; any other rejection leaves
            // local state as it is and throws.
            bool recoveryRequired =
                error == "BaselineRequired"
                || error == "SchemaMismatch"
                || error == "ContractMismatch"
                || error == "RetentionGap";
            if (recoveryRequired)
            {
                await MarkCloudFeedDeliveryRecoveryRequiredAsync(request, response, cancellationToken);
            }
            else
            {
                throw new InvalidOperationException(
                    (response.Error?.Detail ?? "Cloud rejected the delivery acknowledgement.")
                    + " The applied delivery and checkpoint were retained for explicit reconciliation.");
            }
            // A rejection never reaches the state transition below.
            return;
        }

        SqlConnection connection = new(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            DbTransaction t = await connection.BeginTransactionAsync(
                System.Data.IsolationLevel.Serializable,
                cancellationToken);
            SqlTransaction transaction = (SqlTransaction)t;
            try
            {
                // Only the feed state lock is taken here, not the sync lock that apply also takes.
                await AcquireCloudFeedStateLockAsync(connection, transaction, cancellationToken);
                CloudFeedScope scope = await ReadCloudFeedScopeAsync(
                    connection,
                    transaction,
                    cancellationToken);
                RequireCloudFeedScope(
                    scope,
                    request.ClientTenantId,
                    request.OutletId,
                    request.HubId);
                // Cloud can only acknowledge a delivery this Hub still holds; an unknown id throws
                // and the transaction rolls back.
                RetainedCloudDelivery retained = await LoadRetainedCloudDeliveryAsync(
                    connection,
                    transaction,
                    scope.HubId,
                    request.DeliveryId,
                    cancellationToken)
                    ?? throw new InvalidOperationException(
                        "The server acknowledged a delivery that is not retained by this Hub.");
                OutletCloudFeedValidator.ValidateAckRequest(request, retained.Delivery);
                CloudFeedCheckpointRow checkpoint = await ReadCloudFeedCheckpointRowAsync(
                    connection,
                    transaction,
                    true,
                    cancellationToken);
                RequireCheckpointHub(checkpoint, scope.HubId);

                // Repeating the acknowledgement is harmless: an already acknowledged delivery
                // commits with no change, as long as the checkpoint already covers it.
                if (retained.Status == "Acknowledged")
                {
                    if (checkpoint.LastAcknowledgedSequence < request.ThroughSequence)
                    {
                        throw new InvalidOperationException(
                            "The delivery is marked acknowledged but its local checkpoint was not advanced.");
                    }
                    await transaction.CommitAsync(cancellationToken);
                    return;
                }
                // Staged, Failed or Applying deliveries cannot be acknowledged; only one whose
                // replay transaction has committed can.
                if (retained.Status != "Applied")
                {
                    throw new InvalidOperationException(
                        "A Cloud delivery cannot be acknowledged before its local transaction commits.");
                }
                // The request must continue the acknowledgement checkpoint and stay within what
                // has been applied. With LastAcknowledged 120, LastApplied 150 and a request for
                // 120→150 it passes; a request for 120→160 throws.
                if (checkpoint.LastAcknowledgedSequence != request.PreviousSequence
                    || checkpoint.LastAppliedSequence < request.ThroughSequence)
                {
                    throw new InvalidOperationException(
                        "The local acknowledgement checkpoint does not match the applied delivery.");
                }

                // The status change, the checkpoint advance and the sync timestamps commit
                // together. Each guarded update throws (51865 or 51866) if it matched no row,
                // which rolls back the other updates as well.
                await ExecuteAsync(
                    connection,
                    transaction,
                    "UPDATE cloud_sync.HubInboxDeliveries "
                    + "SET Status=N'Acknowledged',AcknowledgedAtUtc=SYSUTCDATETIME(),LastError=N'' "
                    + "WHERE HubId=@HubId AND DeliveryId=@DeliveryId AND Status=N'Applied';"
                    + "IF @@ROWCOUNT<>1 THROW 51865,"
                    + "N'The applied Cloud delivery acknowledgement raced another state change.',1;"
                    + "UPDATE cloud_sync.HubConsumerCheckpoint "
                    + "SET LastAcknowledgedSequence=@ThroughSequence,UpdatedAtUtc=SYSUTCDATETIME() "
                    + "WHERE Id=1 AND HubId=@HubId AND LastAcknowledgedSequence=@PreviousSequence "
                    + "  AND LastAppliedSequence>=@ThroughSequence;"
                    + "IF @@ROWCOUNT<>1 THROW 51866,"
                    + "N'The Cloud acknowledgement checkpoint could not be committed.',1;"
                    + "UPDATE dbo.OutletHubConfiguration "
                    + "SET LastSuccessfulSyncUtc=SYSUTCDATETIME(),LastDownloadAtUtc=SYSUTCDATETIME(),"
                    + "UpdatedAtUtc=SYSUTCDATETIME() WHERE Id=1;",
                    cancellationToken,
                    (SqlCommand command) =>
                    {
                        command.Parameters.AddWithValue("@HubId", scope.HubId);
                        command.Parameters.AddWithValue("@DeliveryId", request.DeliveryId);
                        command.Parameters.AddWithValue("@PreviousSequence", request.PreviousSequence);
                        command.Parameters.AddWithValue("@ThroughSequence", request.ThroughSequence);
                    });
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // CancellationToken.None keeps a cancelled token from stopping the rollback.
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }
        finally
        {
            if (connection != null)
            {
                await connection.DisposeAsync();
            }
        }
    }
}
