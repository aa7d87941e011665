/*
 * Refreshes the outlet cloud feed's database-side change capture using up to three serializable
 * transactions on one connection, all held under a session lock. The first transaction checks the
 * stored state, the installed triggers and the parent scope cache against the live table metadata,
 * then either updates the timestamp or commits the maintenance flag. If that check fails, a second
 * transaction confirms the flag and rebuilds one trigger per catalog contract. Captured rows are
 * then dispatched until none remain, and a third transaction publishes the new settings and clears
 * maintenance. The cached _contractHash is written only after a committed match or a committed
 * publish.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace POS.Infrastructure;

public sealed partial class OutletCloudChangeFeed
{
    /// <summary>
    /// Verifies the installed capture against the live table metadata. A matching installation only
    /// dispatches committed rows; otherwise capture is parked behind the maintenance barrier, the
    /// triggers are rebuilt, the backlog is drained and the new contract hash is published.
    /// </summary>
    public async Task RefreshCaptureAsync(bool captureEnabled, CancellationToken cancellationToken)
    {
        // The catalog is validated before any connection opens, so a bad contract list fails
        // without touching the database.
        OutletCloudChangeCatalog.Validate(OutletCloudChangeCatalog.Contracts);
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // The lock belongs to this connection and is released in the finally block, so concurrent
        // refreshes are serialized across all three transactions and the drain loop between them.
        await AcquireRefreshSessionLockAsync(connection, cancellationToken);
        try
        {
            string liveHash;
            var current = false;
            await using (var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken))
            {
                try
                {
                    await EnsureFeedSchemaAsync(connection, transaction, cancellationToken);
                    var metadata = new List<TableMetadata>(OutletCloudChangeCatalog.Contracts.Count);
                    foreach (var contract in OutletCloudChangeCatalog.Contracts)
                        metadata.Add(await ReadTableMetadataAsync(connection, transaction, contract, cancellationToken));
                    liveHash = ComputeLiveContractHash(metadata);
                    var state = await ReadRefreshStateAsync(connection, transaction, cancellationToken);
                    var triggersValid = await AreInstalledTriggersValidAsync(connection, transaction, cancellationToken);
                    // When capture is disabled, the parent scope cache is never queried and counts
                    // as valid.
                    var parentScopeValid = !captureEnabled
                        || await IsParentScopeCacheValidAsync(connection, transaction, cancellationToken);
                    // A set maintenance flag forces a rebuild even if everything else matches, so
                    // an interrupted earlier refresh is always completed by the next call.
                    var stateMatches = !state.MaintenanceMode
                        && state.CaptureEnabled == captureEnabled
                        && state.ContractVersion == OutletCloudFeedValidator.ProtocolVersion
                        && state.FeedSchemaVersion == OutletCloudFeedValidator.FeedSchemaVersion
                        && CryptographicEquals(state.ContractHash, liveHash);
                    // All three checks must pass for the fast path; any single mismatch sends the
                    // call to the rebuild phase.
                    current = stateMatches & triggersValid & parentScopeValid;
                    if (current)
                    {
                        await ExecuteAsync(connection, transaction, @"UPDATE cloud_sync.State
SET UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1;", cancellationToken, 30);
                    }
                    else if (await ExecuteScalarIntAsync(connection, transaction, @"UPDATE cloud_sync.State
SET MaintenanceMode=1,UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1;
SELECT @@ROWCOUNT;", cancellationToken) != 1)
                    {
                        throw new InvalidOperationException(
                            "The cloud_sync.State singleton is missing; apply the Cloud operation-feed migration before refreshing capture.");
                    }
                    await transaction.CommitAsync(cancellationToken);
                }
                catch
                {
                    // Rollback uses CancellationToken.None so that a cancelled refresh still
                    // undoes its work before the exception propagates.
                    await transaction.RollbackAsync(CancellationToken.None);
                    throw;
                }
            }

            if (current)
            {
                // Volatile.Write makes the new hash visible to other threads that read
                // _contractHash without a lock.
                Volatile.Write(ref _contractHash, liveHash);
                await DispatchCommittedAsync(cancellationToken);
                return;
            }

            await using (var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken))
            {
                try
                {
                    await EnsureFeedSchemaAsync(connection, transaction, cancellationToken);
                    // HOLDLOCK keeps the state row locked until commit. If the flag is no longer
                    // 1, the rebuild aborts instead of altering triggers outside the barrier.
                    if (await ExecuteScalarIntAsync(connection, transaction,
                            "SELECT CONVERT(int,MaintenanceMode) FROM cloud_sync.State WITH(HOLDLOCK) WHERE Id=1;",
                            cancellationToken) != 1)
                    {
                        throw new InvalidOperationException(
                            "Cloud feed trigger refresh requires the committed maintenance barrier. Retry startup; capture was not changed.");
                    }
                    var metadata = new List<TableMetadata>(OutletCloudChangeCatalog.Contracts.Count);
                    var contracts = OutletCloudChangeCatalog.Contracts;
                    for (var index = 0; index < contracts.Count; index++)
                    {
                        var contract = contracts[index];
                        // Metadata is read again inside this transaction, so the trigger SQL and
                        // the hash come from the same snapshot. The builder receives each
                        // contract's position in the catalog.
                        var table = await ReadTableMetadataAsync(connection, transaction, contract, cancellationToken);
                        metadata.Add(table);
                        var triggerSql = BuildCaptureTrigger(contract, table, index);
                        await ExecuteAsync(connection, transaction, triggerSql, cancellationToken, CaptureMetadataCommandTimeoutSeconds);
                    }
                    if (captureEnabled)
                        await BootstrapParentScopeCacheAsync(connection, transaction, cancellationToken);
                    // Validation runs before commit, so a trigger that fails it is rolled back
                    // together with the rest of the rebuild.
                    await ValidateInstalledTriggersAsync(connection, transaction, cancellationToken);
                    liveHash = ComputeLiveContractHash(metadata);
                    await transaction.CommitAsync(cancellationToken);
                }
                catch
                {
                    await transaction.RollbackAsync(CancellationToken.None);
                    throw;
                }
            }

            // The do-while dispatches at least once and repeats while undispatched rows exist,
            // draining the backlog before the state is published.
            do
            {
                await DispatchCommittedAsync(cancellationToken);
            }
            while (await HasUndispatchedRowsAsync(cancellationToken));

            await using (var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken))
            {
                try
                {
                    // Contract evolution is checked against the hash computed in the rebuild phase
                    // before that hash is stored.
                    await ValidateContractEvolutionAsync(connection, transaction, liveHash, cancellationToken);
                    // NEWID assigns a fresh CurrentServerBootId on every publish.
                    await using (var command = new SqlCommand(@"UPDATE cloud_sync.State
SET CaptureEnabled=@enabled,
    MaintenanceMode=0,
    ContractVersion=@protocol,
    FeedSchemaVersion=@schema,
    ContractHash=@hash,
    CurrentServerBootId=NEWID(),
    UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=1;", connection, transaction))
                    {
                        command.Parameters.AddWithValue("@enabled", captureEnabled);
                        command.Parameters.AddWithValue("@protocol", 3);
                        command.Parameters.AddWithValue("@schema", 1);
                        command.Parameters.AddWithValue("@hash", liveHash);
                        // Any affected-row count other than 1 throws and rolls back, which leaves
                        // maintenance set so the next refresh rebuilds again.
                        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                        {
                            throw new InvalidOperationException(
                                "The cloud_sync.State singleton is missing; apply the Cloud operation-feed migration before enabling capture.");
                        }
                    }
                    await transaction.CommitAsync(cancellationToken);
                    // The cached hash changes only after the commit succeeds; a failed commit
                    // leaves the previous value in place.
                    Volatile.Write(ref _contractHash, liveHash);
                }
                catch
                {
                    await transaction.RollbackAsync(CancellationToken.None);
                    throw;
                }
            }
        }
        finally
        {
            // Runs on every exit path, including the early return and exceptions, so the session
            // lock is never left held by this call.
            await ReleaseRefreshSessionLockAsync(connection);
        }
    }
}
