/*
 * Stages one pulled Cloud feed response into the Hub's local inbox tables inside a single
 * serializable SQL transaction. The response is validated first. The method then takes the feed
 * state lock and checks the local contract, the tenant/outlet/hub scope and the singleton
 * checkpoint row. After that it branches: a baseline demand or an empty pull only updates the
 * checkpoint, and a delivery already retained is compared and left alone. A new contiguous
 * delivery writes one delivery row, one row per batch, and an advanced LastStagedSequence. Any
 * failure after the transaction starts is rolled back and rethrown.
 */
namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// Returns true only when a new delivery was written. It returns false for a baseline demand,
    /// an empty pull or a repeat of a retained delivery, so callers can tell whether there is
    /// staged work to replay.
    /// </summary>
    public async Task<bool> StageCloudFeedResponseAsync(POS.Shared.Dtos.OutletCloudFeedPullRequestDto request, POS.Shared.Dtos.OutletCloudFeedPullResponseDto response, CancellationToken cancellationToken = default)
    {
        POS.Infrastructure.OutletCloudFeedValidator.ValidatePullResponse(request, response);
        // This runs before any connection is opened, so an oversized source transaction leaves
        // every local table and the checkpoint untouched.
        if (response.Error?.Code == "BatchTooLarge")
        {
            throw new InvalidOperationException(
                response.Error.Detail + " The complete source transaction " +
                "remains pending at the current Cloud feed checkpoint. Deploy a " +
                "release with a supported larger envelope or reduce the " +
                "originating transaction; retained local work was not cleared.");
        }

        await using var connection = new Microsoft.Data.SqlClient.SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Serializable isolation keeps the checkpoint read and the batch existence checks locked
        // until commit. Without it, a concurrent stager could pass the same sequence checks.
        var rawTransaction = await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        // BeginTransactionAsync returns a DbTransaction; the cast gives the SqlTransaction that
        // the SqlCommand constructors below require.
        await using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)rawTransaction;
        try
        {
            // The lock is taken before anything is read, so two staging calls for this Hub cannot
            // interleave between checking the checkpoint and updating it.
            await AcquireCloudFeedStateLockAsync(connection, transaction, cancellationToken);
            // The response's feed schema version and contract hash are checked before any write,
            // so rows are never staged under a contract this Hub does not hold.
            await RequireLocalFeedContractAsync(
                connection, transaction, response.FeedSchemaVersion,
                response.ContractHash, cancellationToken);
            var scope = await ReadCloudFeedScopeAsync(connection, transaction, cancellationToken);
            RequireCloudFeedScope(
                scope, request.ClientTenantId, request.OutletId, request.HubId);
            // forUpdate: true reads the checkpoint row for update ahead of the UPDATE statements
            // on it below.
            var checkpoint = await ReadCloudFeedCheckpointRowAsync(
                connection, transaction, forUpdate: true, cancellationToken);
            RequireCheckpointHub(checkpoint, scope.HubId);

            // On a baseline demand only the demand is recorded and nothing is staged. The
            // retention floor only rises: a stored floor of 40 with a response floor of 55 becomes
            // 55, while a response floor of 30 leaves it at 40.
            if (response.RequiresBaseline)
            {
                // The request must have started from the checkpoint's current position, so a stale
                // pull cannot record a baseline demand.
                RequireCurrentPullCheckpoint(checkpoint, request.PreviousSequence);
                await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    UPDATE cloud_sync.HubConsumerCheckpoint
                    SET HubId=COALESCE(HubId,@HubId), RequiresBaseline=1, BaselineReason=@Reason,
                        RetentionFloorObserved=CASE WHEN @RetentionFloor>RetentionFloorObserved
                                                    THEN @RetentionFloor ELSE RetentionFloorObserved END,
                        UpdatedAtUtc=SYSUTCDATETIME()
                    WHERE Id=1;
                    """,
                    cancellationToken,
                    command =>
                    {
                        command.Parameters.AddWithValue("@HubId", scope.HubId);
                        // The reason column receives at most 240 characters of the server's error
                        // detail.
                        command.Parameters.AddWithValue(
                            "@Reason", TruncateCloudFeedError(response.Error!.Detail, 240));
                        command.Parameters.AddWithValue(
                            "@RetentionFloor", response.RetentionFloorSequence);
                    });
                await transaction.CommitAsync(cancellationToken);
                return false;
            }

            // An empty pull touches only the hub id, the retention floor and the timestamp; no
            // sequence column moves.
            if (response.Delivery is null)
            {
                RequireCurrentPullCheckpoint(checkpoint, request.PreviousSequence);
                await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    UPDATE cloud_sync.HubConsumerCheckpoint
                    SET HubId=COALESCE(HubId,@HubId),
                        RetentionFloorObserved=CASE WHEN @RetentionFloor>RetentionFloorObserved
                                                    THEN @RetentionFloor ELSE RetentionFloorObserved END,
                        UpdatedAtUtc=SYSUTCDATETIME()
                    WHERE Id=1;
                    """,
                    cancellationToken,
                    command =>
                    {
                        command.Parameters.AddWithValue("@HubId", scope.HubId);
                        command.Parameters.AddWithValue(
                            "@RetentionFloor", response.RetentionFloorSequence);
                    });
                await transaction.CommitAsync(cancellationToken);
                return false;
            }
            // Deliveries are refused while a recorded baseline demand is still open, because the
            // operations would build on state this Hub must first replace.
            if (checkpoint.RequiresBaseline)
            {
                throw new InvalidOperationException(
                    $"Cloud feed delivery was retained at sequence {checkpoint.LastAcknowledgedSequence}, but a verified baseline is still required: {checkpoint.BaselineReason}");
            }
            // A set BaselineId means a baseline was applied locally but not yet acknowledged by
            // the server; later operations must wait for that acknowledgement.
            if (checkpoint.BaselineId.HasValue)
            {
                throw new InvalidOperationException(
                    "A locally applied Cloud baseline is awaiting server acknowledgement; acknowledge it before staging later operations.");
            }

            var delivery = response.Delivery;
            // The lookup runs before the retained-work check below, so re-pulling a delivery that
            // is staged but not yet applied is accepted as a repeat instead of being rejected.
            var existing = await LoadRetainedCloudDeliveryAsync(
                connection, transaction, scope.HubId, delivery.DeliveryId,
                cancellationToken);
            if (existing != null)
            {
                // A repeated DeliveryId must carry the same content. The commit only releases the
                // locks and writes nothing, and false reports that no new work exists.
                RequireSameDelivery(existing.Delivery, delivery);
                await transaction.CommitAsync(cancellationToken);
                return false;
            }
            // Staging requires the staged, applied and acknowledged sequences to be equal. For
            // example, acknowledged 100 with staged 120 means delivery 100–120 still awaits
            // replay, so nothing new may be stacked on it.
            if (checkpoint.LastStagedSequence != checkpoint.LastAcknowledgedSequence
                || checkpoint.LastAppliedSequence != checkpoint.LastAcknowledgedSequence)
            {
                throw new InvalidOperationException(
                    $"Cloud feed sequence {checkpoint.LastAcknowledgedSequence} has retained local work. Replay and acknowledge it before staging another delivery.");
            }
            // Deliveries must be contiguous: with 100 acknowledged, only a delivery whose
            // PreviousSequence is 100 is accepted, and any gap or overlap is refused.
            if (delivery.PreviousSequence != checkpoint.LastAcknowledgedSequence)
            {
                throw new InvalidOperationException(
                    $"Cloud delivery starts at sequence {delivery.PreviousSequence}, but this Hub has acknowledged {checkpoint.LastAcknowledgedSequence}. The delivery was not staged.");
            }

            // The delivery row totals its batches' change counts. For example, batches of 3 and 5
            // changes give ChangeCount 8.
            await using (var insert = new Microsoft.Data.SqlClient.SqlCommand(
                """
                INSERT cloud_sync.HubInboxDeliveries
                    (HubId,DeliveryId,ContractVersion,FeedSchemaVersion,ContractHash,PreviousSequence,ThroughSequence,
                     BatchCount,ChangeCount,ContentHash,Status)
                VALUES
                    (@HubId,@DeliveryId,@ContractVersion,@FeedSchemaVersion,@ContractHash,@PreviousSequence,@ThroughSequence,
                     @BatchCount,@ChangeCount,@ContentHash,N'Staged');
                """,
                connection,
                transaction))
            {
                insert.Parameters.AddWithValue("@HubId", scope.HubId);
                insert.Parameters.AddWithValue("@DeliveryId", delivery.DeliveryId);
                insert.Parameters.AddWithValue("@ContractVersion", response.ProtocolVersion);
                insert.Parameters.AddWithValue("@FeedSchemaVersion", response.FeedSchemaVersion);
                insert.Parameters.AddWithValue("@ContractHash", response.ContractHash);
                insert.Parameters.AddWithValue("@PreviousSequence", delivery.PreviousSequence);
                insert.Parameters.AddWithValue("@ThroughSequence", delivery.ThroughSequence);
                insert.Parameters.AddWithValue("@BatchCount", delivery.Batches.Count);
                insert.Parameters.AddWithValue(
                    "@ChangeCount", delivery.Batches.Sum(batch => batch.ChangeCount));
                insert.Parameters.AddWithValue("@ContentHash", delivery.ContentHash);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var batch in delivery.Batches)
            {
                // The full batch is kept as JSON serialized with CloudFeedJson, so replay can
                // rebuild it from the inbox without the Cloud.
                var payload = System.Text.Json.JsonSerializer.Serialize(batch, CloudFeedJson);
                // A batch id may be retained only once per Hub under any delivery.
                // UPDLOCK,HOLDLOCK holds the key range until commit. THROW 51861 surfaces as a
                // SqlException, which the catch turns into a rollback that also removes the
                // delivery row inserted above.
                await using var insert = new Microsoft.Data.SqlClient.SqlCommand(
                    """
                    IF EXISTS
                    (
                        SELECT 1 FROM cloud_sync.HubInboxBatches WITH(UPDLOCK,HOLDLOCK)
                        WHERE HubId=@HubId AND BatchId=@BatchId
                    )
                        THROW 51861,'A Cloud source transaction batch was already retained under another delivery.',1;

                    INSERT cloud_sync.HubInboxBatches
                        (HubId,DeliveryId,BatchId,TransactionId,ServerBootId,FirstJournalSequence,LastJournalSequence,
                         ChangeCount,ContentHash,PayloadJson,Status)
                    VALUES
                        (@HubId,@DeliveryId,@BatchId,@TransactionId,@ServerBootId,@FirstSequence,@LastSequence,
                         @ChangeCount,@ContentHash,@PayloadJson,N'Staged');
                    """,
                    connection,
                    transaction);
                insert.Parameters.AddWithValue("@HubId", scope.HubId);
                insert.Parameters.AddWithValue("@DeliveryId", delivery.DeliveryId);
                insert.Parameters.AddWithValue("@BatchId", batch.BatchId);
                insert.Parameters.AddWithValue("@TransactionId", batch.SourceTransactionId);
                // The batch's SourceInstanceId is stored in the ServerBootId column.
                insert.Parameters.AddWithValue("@ServerBootId", batch.SourceInstanceId);
                insert.Parameters.AddWithValue("@FirstSequence", batch.FirstSequence);
                insert.Parameters.AddWithValue("@LastSequence", batch.LastSequence);
                insert.Parameters.AddWithValue("@ChangeCount", batch.ChangeCount);
                insert.Parameters.AddWithValue("@ContentHash", batch.ContentHash);
                insert.Parameters.AddWithValue("@PayloadJson", payload);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            // Only LastStagedSequence advances to ThroughSequence, while the applied and
            // acknowledged sequences stay put. The gap this opens makes the retained-work check
            // refuse further deliveries until replay and acknowledgement close it.
            await ExecuteAsync(
                connection,
                transaction,
                """
                UPDATE cloud_sync.HubConsumerCheckpoint
                SET HubId=COALESCE(HubId,@HubId), ContractVersion=@ContractVersion,
                    FeedSchemaVersion=@FeedSchemaVersion, ContractHash=@ContractHash,
                    LastStagedSequence=@ThroughSequence,
                    RetentionFloorObserved=CASE WHEN @RetentionFloor>RetentionFloorObserved
                                                THEN @RetentionFloor ELSE RetentionFloorObserved END,
                    LastDeliveryId=@DeliveryId, LastDeliveryContentHash=@ContentHash,
                    UpdatedAtUtc=SYSUTCDATETIME()
                WHERE Id=1;
                """,
                cancellationToken,
                command =>
                {
                    command.Parameters.AddWithValue("@HubId", scope.HubId);
                    command.Parameters.AddWithValue("@ContractVersion", response.ProtocolVersion);
                    command.Parameters.AddWithValue(
                        "@FeedSchemaVersion", response.FeedSchemaVersion);
                    command.Parameters.AddWithValue("@ContractHash", response.ContractHash);
                    command.Parameters.AddWithValue(
                        "@ThroughSequence", delivery.ThroughSequence);
                    command.Parameters.AddWithValue(
                        "@RetentionFloor", response.RetentionFloorSequence);
                    command.Parameters.AddWithValue("@DeliveryId", delivery.DeliveryId);
                    command.Parameters.AddWithValue("@ContentHash", delivery.ContentHash);
                });
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        catch
        {
            // Rollback uses CancellationToken.None so an already cancelled token cannot stop the
            // rollback. The bare throw rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
}
