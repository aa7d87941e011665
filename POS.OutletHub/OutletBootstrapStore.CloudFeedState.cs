/*
 * Guards and bookkeeping for the Hub's pull of the Cloud change feed, all working on a caller's
 * SqlConnection and SqlTransaction. Checks compare an incoming delivery or baseline with the
 * paired scope, the durable checkpoint row and the live schema, and throw
 * InvalidOperationException before anything is staged or advanced. Readers load the singleton
 * configuration and checkpoint rows, and an application lock serialises access to the feed state.
 * Failure recorders open their own connections so the error text is written even when the caller's
 * transaction rolls back.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// Builds the acknowledgement from the delivery's identity, sequence range and content hash,
    /// listing batch IDs in delivery order. AppliedAtUtc is the clock time when this object is
    /// built, not a time stored with the apply.
    /// </summary>
    private static OutletCloudFeedAckRequestDto CreateDeliveryAcknowledgement(OutletCloudFeedDeliveryDto delivery) =>
        new()
        {
            DeliveryId = delivery.DeliveryId,
            ClientTenantId = delivery.ClientTenantId,
            OutletId = delivery.OutletId,
            HubId = delivery.HubId,
            PreviousSequence = delivery.PreviousSequence,
            ThroughSequence = delivery.ThroughSequence,
            ContentHash = delivery.ContentHash,
            AppliedBatchIds = delivery.Batches.Select(batch => batch.BatchId).ToList(),
            AppliedAtUtc = DateTime.UtcNow
        };

    /// <summary>
    /// Mirrors the delivery acknowledgement for a baseline. The through-sequence comes from the
    /// baseline's watermark, and the contract and schema version are echoed back.
    /// </summary>
    private static OutletCloudFeedBaselineAckRequestDto CreateBaselineAcknowledgement(
        OutletCloudFeedBaselineResponseDto baseline) =>
        new()
        {
            BaselineId = baseline.BaselineId,
            ClientTenantId = baseline.ClientTenantId,
            OutletId = baseline.OutletId,
            HubId = baseline.HubId,
            FeedSchemaVersion = baseline.FeedSchemaVersion,
            ContractHash = baseline.ContractHash,
            ThroughSequence = baseline.Watermark.ThroughSequence,
            ContentHash = baseline.ContentHash,
            AppliedAtUtc = DateTime.UtcNow
        };

    private static async Task RequireLocalFeedContractAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        int feedSchemaVersion,
        string contractHash,
        CancellationToken cancellationToken)
    {
        // The schema version is checked first because it needs no database read, so a version
        // mismatch fails before the state row is touched.
        if (feedSchemaVersion != OutletCloudFeedValidator.FeedSchemaVersion)
        {
            throw new InvalidOperationException(
                $"Cloud feed schema {feedSchemaVersion} is incompatible with this Hub " +
                $"(required: {1}). Upgrade Cloud and Hub together.");
        }

        // HOLDLOCK keeps the shared lock on the state row until the transaction ends, so the
        // contract hash compared below cannot change while the caller stages or applies under the
        // same transaction.
        await using var command = new SqlCommand(
            "SELECT ContractHash FROM cloud_sync.State WITH(HOLDLOCK) WHERE Id=1;",
            connection,
            transaction);
        // A missing row or a NULL column yields an empty string here. That value fails the SHA-256
        // hex check below and is reported as an uninitialised contract rather than as a mismatch.
        var localContractHash = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken)) ?? string.Empty;
        if (!OutletCloudFeedValidator.IsSha256Hex(localContractHash))
        {
            throw new InvalidOperationException(
                "The Hub's live database synchronization contract has not been initialized. Restart the updated Outlet " +
                "Hub so startup schema validation can complete; no checkpoint was advanced.");
        }

        // Hashes are compared case-insensitively, so upper- and lower-case hex forms of the same
        // digest match.
        if (!string.Equals(contractHash, localContractHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The Cloud change-feed contract differs from this Hub's live database schema. No delivery was staged " +
                "or applied; deploy matching Cloud/Hub migrations and then obtain a verified baseline.");
        }
    }

    private static void RequireCloudFeedScope(
        CloudFeedScope local,
        int clientTenantId,
        int outletId,
        string hubId)
    {
        // Tenant and outlet are compared as integers. HubId uses an ordinal, case-sensitive
        // comparison, so "hub-A" and "HUB-A" count as different Hubs.
        if (local.ClientTenantId != clientTenantId ||
            local.OutletId != outletId ||
            !local.HubId.Equals(hubId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Cloud feed data crosses this Hub's paired tenant, outlet, or Hub boundary.");
        }
    }

    private static void RequireCheckpointHub(CloudFeedCheckpointRow checkpoint, string hubId)
    {
        // A NULL HubId on the checkpoint passes, so a checkpoint not yet bound to any Hub is
        // accepted. Only a checkpoint that names a different Hub is rejected.
        if (checkpoint.HubId is not null && !checkpoint.HubId.Equals(hubId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The durable Cloud feed checkpoint belongs to another Hub.");
        }
    }

    private static void RequireCurrentPullCheckpoint(CloudFeedCheckpointRow checkpoint, long previousSequence)
    {
        // The response must start exactly at the last acknowledged sequence. For example, with 120
        // acknowledged, a response whose previous sequence is 118 or 125 throws.
        if (checkpoint.LastAcknowledgedSequence != previousSequence)
        {
            throw new InvalidOperationException(
                $"Cloud feed response starts at stale sequence {previousSequence}, but this Hub has acknowledged " +
                $"{checkpoint.LastAcknowledgedSequence}. No recovery marker or checkpoint was changed.");
        }
    }

    private static void RequireSameDelivery(
        OutletCloudFeedDeliveryDto retained,
        OutletCloudFeedDeliveryDto received)
    {
        // Every immutable field must match: ID, scope, both sequences, the content hash
        // (case-insensitive) and the batch IDs in order. The same batch IDs in a different order
        // still throw. The count check runs before SequenceEqual, so lists of different lengths
        // are rejected without a full comparison.
        if (retained.DeliveryId != received.DeliveryId ||
            retained.ClientTenantId != received.ClientTenantId ||
            retained.OutletId != received.OutletId ||
            !retained.HubId.Equals(received.HubId, StringComparison.Ordinal) ||
            retained.PreviousSequence != received.PreviousSequence ||
            retained.ThroughSequence != received.ThroughSequence ||
            !retained.ContentHash.Equals(received.ContentHash, StringComparison.OrdinalIgnoreCase) ||
            retained.Batches.Count != received.Batches.Count ||
            !retained.Batches.Select(batch => batch.BatchId)
                .SequenceEqual(received.Batches.Select(batch => batch.BatchId)))
        {
            throw new InvalidOperationException(
                "A duplicate Cloud delivery ID was received with different immutable content. The retained delivery was not replaced.");
        }
    }

    private static async Task AcquireCloudFeedStateLockAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        // LockOwner=Transaction ties the lock to the caller's open transaction, and commit or
        // rollback releases it. A negative return from sp_getapplock (timeout after 15 seconds,
        // deadlock or error) is raised as error 51860, which reaches the caller as a SqlException.
        await ExecuteAsync(connection, transaction,
@"DECLARE @result int;
EXEC @result=sys.sp_getapplock
    @Resource=N'GaldaNo.OutletHub.CloudFeedState.v3',
    @LockMode=N'Exclusive',
    @LockOwner=N'Transaction',
    @LockTimeout=15000;
IF @result<0 THROW 51860,'The local Cloud feed state is busy; retry shortly.',1;",
            cancellationToken);
    }

    private static Task SetCloudFeedReplayContextAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Both keys are set on the session, not the transaction. They stay in effect for any later
        // commands on this connection until the session ends or is reset.
        return ExecuteAsync(connection, transaction,
            @"EXEC sys.sp_set_session_context @key=N'OutletCloudFeedReplay',@value=1;
EXEC sys.sp_set_session_context @key=N'OutletCloudFeedSuppressCapture',@value=1;",
            cancellationToken);
    }

    private static async Task<CloudFeedScope> ReadCloudFeedScopeAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(
            @"SELECT HubId,ClientTenantId,OutletId,HubRole,OperationalDataReady
FROM dbo.OutletHubConfiguration
WHERE Id=1;",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        // Only HubId, ClientTenantId and OutletId are checked for NULL, and a missing row is
        // treated the same as an unpaired Hub. HubRole and OperationalDataReady are read as
        // non-null values.
        if (!await reader.ReadAsync(cancellationToken) || reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2))
        {
            throw new InvalidOperationException(
                "Pair this Outlet Hub before starting protocol-v3 Cloud synchronization.");
        }

        return new CloudFeedScope(
            reader.GetString(0),
            reader.GetInt32(1),
            reader.GetInt32(2),
            OutletHubRoles.Normalize(reader.GetString(3)),
            reader.GetBoolean(4));
    }

    private static async Task<CloudFeedCheckpointRow> ReadCloudFeedCheckpointRowAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        bool forUpdate,
        CancellationToken cancellationToken)
    {
        // With forUpdate, UPDLOCK plus HOLDLOCK makes other transactions that read for update wait
        // until this transaction ends. Without it, the read takes ordinary locks under the
        // session's isolation level.
        var tableHints = forUpdate ? " WITH(UPDLOCK,HOLDLOCK)" : string.Empty;
        await using var command = new SqlCommand(
$@"SELECT HubId,ContractVersion,FeedSchemaVersion,ContractHash,
       LastStagedSequence,LastAppliedSequence,LastAcknowledgedSequence,
       BaselineSequence,RetentionFloorObserved,RequiresBaseline,BaselineReason,
       BaselineId,LastDeliveryId,LastAppliedBatchId,LastServerBootId,
       LastDeliveryContentHash,BaselineContentHash
FROM cloud_sync.HubConsumerCheckpoint{tableHints}
WHERE Id=1;",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(
            CommandBehavior.SingleRow,
            cancellationToken);
        // The checkpoint is a single row with Id=1. Its absence is a setup error, not an empty
        // checkpoint, so no default row is ever synthesised.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException(
                "The protocol-v3 Hub checkpoint is missing. Apply the Cloud operation-feed migration before synchronization.");

        // Columns 0, 3 and 11 to 16 may be NULL and map to null. All sequence, version, flag and
        // reason columns are read as non-null, and a NULL there makes the reader throw.
        var hubId = reader.IsDBNull(0) ? null : reader.GetString(0);
        var contractVersion = reader.GetInt16(1);
        var feedSchemaVersion = reader.GetInt32(2);
        var contractHash = reader.IsDBNull(3) ? null : reader.GetString(3);
        var lastStagedSequence = reader.GetInt64(4);
        var lastAppliedSequence = reader.GetInt64(5);
        var lastAcknowledgedSequence = reader.GetInt64(6);
        var baselineSequence = reader.GetInt64(7);
        var retentionFloorObserved = reader.GetInt64(8);
        var requiresBaseline = reader.GetBoolean(9);
        var baselineReason = reader.GetString(10);
        var baselineId = reader.IsDBNull(11) ? (Guid?)null : reader.GetGuid(11);
        var lastDeliveryId = reader.IsDBNull(12) ? (Guid?)null : reader.GetGuid(12);
        var lastAppliedBatchId = reader.IsDBNull(13) ? (Guid?)null : reader.GetGuid(13);
        var lastServerBootId = reader.IsDBNull(14) ? (Guid?)null : reader.GetGuid(14);
        var lastDeliveryContentHash = reader.IsDBNull(15) ? null : reader.GetString(15);
        var baselineContentHash = reader.IsDBNull(16) ? null : reader.GetString(16);
        return new CloudFeedCheckpointRow(
            hubId,
            contractVersion,
            feedSchemaVersion,
            contractHash,
            lastStagedSequence,
            lastAppliedSequence,
            lastAcknowledgedSequence,
            baselineSequence,
            retentionFloorObserved,
            requiresBaseline,
            baselineReason,
            baselineId,
            lastDeliveryId,
            lastAppliedBatchId,
            lastServerBootId,
            lastDeliveryContentHash,
            baselineContentHash);
    }


    private static async Task<bool> IsBaselineAcknowledgementReadyAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Returns true when the Hub is operationally ready, or when a Primary Hub that is not yet
        // ready has capture off, no recovery pending and a stored replica baseline. Both singleton
        // rows must exist; the cross join yields no row otherwise, so the result is false.
        await using var command = new SqlCommand(
            @"SELECT CASE WHEN EXISTS (
    SELECT 1
    FROM dbo.OutletHubConfiguration configuration
    CROSS JOIN outlet_sync.State replicationState
    WHERE configuration.Id=1
      AND replicationState.Id=1
      AND (
          configuration.OperationalDataReady=1
          OR (
              configuration.HubRole=N'Primary'
              AND configuration.OperationalDataReady=0
              AND replicationState.CaptureEnabled=0
              AND replicationState.RecoveryRequired=0
              AND replicationState.ReplicaBaselineJson IS NOT NULL
          )
      )
) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END;",
            connection,
            transaction);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // The CASE always produces a bit, so the scalar result is never NULL.
        return Convert.ToBoolean(result, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static async Task<RetainedCloudDelivery?> LoadAppliedDeliveryForAckAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        string hubId,
        long previousSequence,
        CancellationToken cancellationToken)
    {
        Guid? deliveryId;
        // Picks the applied delivery that continues from previousSequence. When several match, the
        // lowest ThroughSequence wins, then the earliest receipt, then the smallest DeliveryId, so
        // the choice is deterministic.
        await using (var command = new SqlCommand(
            @"SELECT TOP(1) DeliveryId
FROM cloud_sync.HubInboxDeliveries
WHERE HubId=@HubId AND Status=N'Applied' AND PreviousSequence=@PreviousSequence
ORDER BY ThroughSequence,ReceivedAtUtc,DeliveryId;",
            connection,
            transaction))
        {
            command.Parameters.AddWithValue("@HubId", hubId);
            command.Parameters.AddWithValue("@PreviousSequence", previousSequence);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            // No matching row gives a null scalar, and then the method returns null without
            // loading anything.
            deliveryId = result is Guid guid ? guid : null;
        }

        return deliveryId.HasValue
            ? await LoadRetainedCloudDeliveryAsync(
                connection,
                transaction,
                hubId,
                deliveryId.Value,
                cancellationToken)
            : null;
    }

    /// <summary>
    /// Runs on a fresh connection, outside any caller transaction. The failure record and the error
    /// text therefore commit independently of whatever transaction failed.
    /// </summary>
    private async Task RecordCloudFeedFailureAsync(
        string hubId,
        Guid deliveryId,
        Guid? batchId,
        string error,
        CancellationToken cancellationToken)
    {
        var detail = TruncateCloudFeedError(error, 2000);
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // XACT_ABORT ON makes any runtime error roll back all three updates together. Only rows in
        // Staged, Applying or Failed are marked, so an Applied delivery or batch keeps its status.
        // AttemptCount increases on each call.
        await using var command = new SqlCommand(
@"SET XACT_ABORT ON;
BEGIN TRANSACTION;
UPDATE cloud_sync.HubInboxDeliveries
SET Status=N'Failed',AttemptCount=AttemptCount+1,LastAttemptAtUtc=SYSUTCDATETIME(),LastError=@Error
WHERE HubId=@HubId AND DeliveryId=@DeliveryId AND Status IN(N'Staged',N'Applying',N'Failed');
UPDATE cloud_sync.HubInboxBatches
SET Status=N'Failed',AttemptCount=AttemptCount+1,LastAttemptAtUtc=SYSUTCDATETIME(),LastError=@Error
WHERE HubId=@HubId AND DeliveryId=@DeliveryId AND BatchId=@BatchId
  AND Status IN(N'Staged',N'Applying',N'Failed');
UPDATE dbo.OutletHubConfiguration SET LastError=@Error,UpdatedAtUtc=SYSUTCDATETIME() WHERE Id=1;
COMMIT;",
            connection);
        command.Parameters.AddWithValue("@HubId", hubId);
        command.Parameters.AddWithValue("@DeliveryId", deliveryId);
        command.Parameters.AddWithValue("@BatchId", batchId ?? Guid.Empty);
        command.Parameters.AddWithValue("@Error", detail);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private async Task RecordCloudFeedConfigurationErrorAsync(string error, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);
            await using var command = new SqlCommand(
                "UPDATE dbo.OutletHubConfiguration SET LastError=@Error,UpdatedAtUtc=SYSUTCDATETIME() WHERE Id=1;",
                connection);
            // Errors in the configuration row are cut to 1000 characters here, against 2000 for
            // delivery failures.
            command.Parameters.AddWithValue("@Error", TruncateCloudFeedError(error, 1000));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Trims first and then cuts to maxLength. For example, "  timeout  " with a maxLength of 4
    /// becomes "time". Null, empty or whitespace-only input is replaced by a fixed message.
    /// </summary>
    private static string TruncateCloudFeedError(string value, int maxLength) =>
        string.IsNullOrWhiteSpace(value)
            ? "Cloud synchronization failed without a diagnostic message."
            : value.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];

    private static async Task ValidateDeliverySchemasAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        IEnumerable<OutletCloudRowChangeDto> changes,
        CancellationToken cancellationToken)
    {
        // Changes are grouped case-insensitively by schema and table, so each distinct table costs
        // one local metadata read. An empty change list performs no checks.
        foreach (var group in changes.GroupBy(change => $"{change.SchemaName}.{change.TableName}",
            StringComparer.OrdinalIgnoreCase))
        {
            var first = group.First();
            if (!first.SchemaName.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Cloud feed schema '{first.SchemaName}' is not a supported business-data schema.");
            }

            // Resolve the local rule before reading schema metadata so an unknown table fails with
            // the allow-list diagnostic rather than a database-object diagnostic.
            OutletCloudChangeCatalog.Get(first.TableName);
            // All changes for one table must carry the same schema hash before the single local
            // comparison below can stand for the whole group.
            if (group.Any(change => !change.SchemaHash.Equals(first.SchemaHash, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    $"Cloud delivery contains conflicting schema hashes for dbo.{first.TableName}.");
            }

            var localSchemaHash = await ReadLocalCloudFeedSchemaHashAsync(
                connection,
                transaction,
                first.TableName,
                cancellationToken);
            if (!localSchemaHash.Equals(first.SchemaHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Cloud feed schema mismatch for dbo.{first.TableName}. The retained batch needs matching Cloud/Hub " +
                    "migrations or an explicit verified baseline; no checkpoint was advanced.");
            }
        }
    }

    private static async Task<string> ReadLocalCloudFeedSchemaHashAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        // The first result set lists columns in column_id order and the second lists primary-key
        // columns in key ordinal order. Both orders are fixed, so the fingerprint is stable across
        // runs.
        var descriptors = new List<OutletCloudFeedSchemaColumn>();
        var primaryKeys = new List<string>();
        await using (var command = new SqlCommand(
            @"SELECT c.column_id,c.name,t.name,c.max_length,c.precision,c.scale,c.is_nullable,c.is_computed,c.generated_always_type
FROM sys.tables tb
JOIN sys.schemas s ON s.schema_id=tb.schema_id
JOIN sys.columns c ON c.object_id=tb.object_id
JOIN sys.types t ON t.user_type_id=c.user_type_id
WHERE s.name=N'dbo' AND tb.name=@TableName
ORDER BY c.column_id;

SELECT c.name
FROM sys.tables tb
JOIN sys.schemas s ON s.schema_id=tb.schema_id
JOIN sys.indexes ix ON ix.object_id=tb.object_id AND ix.is_primary_key=1
JOIN sys.index_columns ic ON ic.object_id=ix.object_id AND ic.index_id=ix.index_id
JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id
WHERE s.name=N'dbo' AND tb.name=@TableName
ORDER BY ic.key_ordinal;",
            connection,
            transaction))
        {
            command.Parameters.AddWithValue("@TableName", tableName);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // column_id in position 0 is used only for ordering and is not stored. max_length
                // is read as a 16-bit value, precision and scale as bytes, and
                // generated_always_type as a byte.
                descriptors.Add(new OutletCloudFeedSchemaColumn(
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt16(3),
                    reader.GetByte(4),
                    reader.GetByte(5),
                    reader.GetBoolean(6),
                    reader.GetBoolean(7),
                    reader.GetByte(8)));
            }

            // An empty first result set means no dbo table has this name. The check runs before
            // the primary-key result set is read.
            if (descriptors.Count == 0)
            {
                throw new InvalidOperationException($"Cloud feed table dbo.{tableName} does not exist in the local Hub database.");
            }

            if (await reader.NextResultAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    primaryKeys.Add(reader.GetString(0));
                }
            }
        }

        // A table with columns but no primary key is rejected, so the fingerprint always includes
        // at least one key column.
        if (primaryKeys.Count == 0)
        {
            throw new InvalidOperationException($"Cloud feed table dbo.{tableName} has no local primary key.");
        }

        return OutletCloudFeedSchemaFingerprint.Compute(tableName, descriptors, primaryKeys);
    }
}
