using Microsoft.Data.SqlClient;

namespace POS.Infrastructure;

/// <summary>
/// The upload checkpoints that Cloud holds for one Hub: the last applied legacy outbox sequence and
/// the last replication journal sequence received.
/// </summary>
public sealed record OutletRecoveryCheckpoint(long LegacySequence, long ReplicationSequence);

/// <summary>
/// Guards writes on a Hub whose replication state is marked for recovery, and reads the Cloud
/// checkpoints that a recovering Primary resumes from.
/// </summary>
public sealed class OutletRecoveryService(string connectionString)
{
    /// <summary>
    /// Throws while outlet_sync.State is marked RecoveryRequired, so no local write is taken that
    /// the recovery would have to discard.
    /// </summary>
    public async Task EnsureWritesAllowedAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand(
            "SELECT CAST(ISNULL(MAX(CAST(RecoveryRequired AS int)),0) AS bit) FROM outlet_sync.State WHERE Id=1;",
            connection) { CommandTimeout = 5 };
        if (Convert.ToBoolean(await command.ExecuteScalarAsync(ct)))
            throw new InvalidOperationException(
                "This Outlet Hub is waiting for recovery from Cloud. New changes are paused until recovery completes.");
    }

    /// <summary>
    /// Cloud side: the highest applied legacy operation and the highest replication receipt for
    /// this Hub, outlet and tenant. Both are 0 when nothing has been received.
    /// </summary>
    public async Task<OutletRecoveryCheckpoint> ReadCloudCheckpointAsync(
        string hubId, int clientTenantId, int outletId, CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand(
            "SELECT ISNULL(MAX(LocalSequence),0) FROM dbo.OutletCloudSyncOperations WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub AND ProcessingStatus=N'Applied';\r\n" +
            "SELECT ISNULL(MAX(LastSequence),0) FROM outlet_sync.Receipts WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub;",
            connection);
        command.Parameters.AddWithValue("@hub", hubId);
        command.Parameters.AddWithValue("@tenant", clientTenantId);
        command.Parameters.AddWithValue("@outlet", outletId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        var legacy = reader.GetInt64(0);
        await reader.NextResultAsync(ct);
        await reader.ReadAsync(ct);
        return new OutletRecoveryCheckpoint(legacy, reader.GetInt64(0));
    }
}
