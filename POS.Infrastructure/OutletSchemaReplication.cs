/*
 * Keeps the [outlet] tables of a Hub Primary and of Cloud in step. On the Hub, RefreshAsync
 * installs an AFTER trigger on each table; while outlet_sync.State allows capture, these triggers
 * append statement-level JSON images to outlet_sync.Journal. CreateJournalBatch packages journal
 * entries for upload, and ApplyJournalBatchAsync replays them on Cloud under a chain of receipts
 * kept per Hub. A new Primary is seeded in the other direction: Cloud reads a per-table snapshot
 * with CaptureFeatureSnapshotAsync, and the Hub replaces its outlet rows with it before capture
 * starts, either at once or after Cloud acknowledges. Every step relies on table metadata and a
 * schema hash read from the system catalog, so both sides must agree on each table's columns and
 * key.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;

namespace POS.Infrastructure;

/// <summary>
/// The Cloud's copy of the outlet-schema (feature) tables for one outlet, which a first-time
/// Primary applies before it starts capturing its own changes. ContentHash is the SHA-256 of
/// RowsJson in upper-case hex.
/// </summary>
public sealed class OutletFeatureSnapshot
{
    public int ClientTenantId { get; set; }
    public int OutletId { get; set; }
    /// <summary>
    /// The highest receipt LastSequence Cloud held from the Primary when the rows were read, or 0
    /// if none. The Hub stores it in its replica baseline.
    /// </summary>
    public long ReplicationSequence { get; set; }
    /// <summary>
    /// When applied, the list must name each outlet table of the receiving database exactly once
    /// and no other table.
    /// </summary>
    public List<OutletFeatureSnapshotTable> Tables { get; set; } = new();
}

public sealed class OutletFeatureSnapshotTable
{
    public string TableName { get; set; } = string.Empty;
    /// <summary>
    /// The default equals what CaptureFeatureSnapshotAsync stores for a table with no rows.
    /// </summary>
    public string RowsJson { get; set; } = "[]";
    /// <summary>
    /// Checked against the hash of RowsJson before any row is deleted on the Hub.
    /// </summary>
    public string ContentHash { get; set; } = string.Empty;
}

/// <summary>
/// Replicates the outlet schema: every table in [outlet] gets an AFTER trigger that writes each
/// statement's before and after images to outlet_sync.Journal, grouped by transaction into
/// batches, while outlet_sync.State.CaptureEnabled is set. The trigger carries the table's schema
/// hash, so a migration that changes a table is picked up by the next refresh.
/// </summary>
public sealed class OutletSchemaReplication(string connectionString)
{
    /// <summary>
    /// ValidateCaptureAsync looks triggers up by the name built from this suffix. Changing it
    /// creates new triggers under the new name and reports every table as uncaptured until a
    /// refresh.
    /// </summary>
    private const string TriggerSuffix = "_OutletSyncCapture";

    /// <summary>
    /// PrimaryKey is in key-ordinal order. SchemaHash is the hash of the fingerprint built in
    /// ReadTablesAsync.
    /// </summary>
    private sealed record TableMetadata(string Name, List<ColumnMetadata> Columns, List<string> PrimaryKey, string SchemaHash);

    /// <summary>
    /// MaxLength is the byte length from sys.columns, with -1 meaning max; SqlType converts it.
    /// </summary>
    private sealed record ColumnMetadata(string Name, string TypeName, short MaxLength, byte Precision, byte Scale, bool IsNullable, bool IsComputed);

    /// <summary>
    /// Rebuilds the capture trigger of every outlet-schema table and sets capture. Capture is only
    /// switched on for a Primary whose replica baseline is stored and that is not in recovery, so a
    /// restart never starts journaling before the initial feature snapshot has been applied.
    /// </summary>
    public async Task RefreshAsync(bool captureEnabled, CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        // All triggers and the capture flag change commit together or not at all.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Each trigger is built with CREATE OR ALTER, so repeated refreshes are harmless. A table
        // without a primary key makes ReadTablesAsync throw, and nothing changes.
        foreach (var table in await ReadTablesAsync(connection, transaction, ct))
            await ExecuteAsync(connection, transaction, BuildCaptureTrigger(table), ct);
        // The flag is decided in SQL. With captureEnabled true but no stored baseline, or with
        // recovery pending, it is still set to 0.
        await ExecuteAsync(connection, transaction,
            "UPDATE outlet_sync.State SET CaptureEnabled=CASE WHEN @enabled=1 AND ReplicaBaselineJson IS NOT NULL AND RecoveryRequired=0 THEN 1 ELSE 0 END WHERE Id=1;",
            ct, ("@enabled", captureEnabled));
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Sets the flag exactly as given, without the baseline and recovery conditions that
    /// RefreshAsync adds. It throws 51460 when the State row with Id 1 does not exist.
    /// </summary>
    public async Task SetCaptureEnabledAsync(bool enabled, CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await ExecuteAsync(connection, null,
            "UPDATE outlet_sync.State SET CaptureEnabled=@enabled WHERE Id=1;\r\nIF @@ROWCOUNT<>1 THROW 51460,'Outlet replication state is missing.',1;",
            ct, ("@enabled", enabled));
    }

    /// <summary>
    /// Legacy bootstrap: applies the feature snapshot, then starts capture and marks the outlet data
    /// ready in the same transaction.
    /// </summary>
    public Task ApplyInitialPrimaryFeatureSnapshotAsync(OutletFeatureSnapshot snapshot, CancellationToken ct)
        => ApplyFeatureSnapshotAsync(snapshot, activate: true, ct);

    /// <summary>
    /// Protocol-v3 bootstrap: applies the feature snapshot and stores the replica baseline, but
    /// capture stays off until Cloud has acknowledged the outlet baseline.
    /// </summary>
    public Task ApplyStagedInitialPrimaryFeatureSnapshotAsync(OutletFeatureSnapshot snapshot, CancellationToken ct)
        => ApplyFeatureSnapshotAsync(snapshot, activate: false, ct);

    /// <summary>
    /// Runs ActivationSql on its own. It fails with 51461 when the baseline is missing or recovery
    /// is pending, and with 51462 when this Hub is not a Primary.
    /// </summary>
    public async Task ActivateStagedPrimaryAfterCloudAcknowledgementAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await ExecuteAsync(connection, null, ActivationSql, ct);
    }

    /// <summary>
    /// Cloud side: the outlet-schema rows of one outlet with the replication checkpoint received
    /// from its Primary, read in one serializable transaction so the rows match the checkpoint.
    /// </summary>
    public async Task<OutletFeatureSnapshot> CaptureFeatureSnapshotAsync(string hubId, int clientTenantId, int outletId, CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the rows read below consistent with the checkpoint read
        // first.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Records the tenant and IsSuperAdmin=0 in the session context for the reads that follow.
        await ExecuteAsync(connection, transaction,
            "EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;",
            ct, ("@tenant", clientTenantId));
        var snapshot = new OutletFeatureSnapshot { ClientTenantId = clientTenantId, OutletId = outletId };
        await using (var checkpoint = new SqlCommand(
            "SELECT ISNULL(MAX(LastSequence),0) FROM outlet_sync.Receipts WHERE HubId=@hub AND ClientTenantId=@tenant AND OutletId=@outlet;",
            connection, transaction))
        {
            checkpoint.Parameters.AddWithValue("@hub", hubId);
            checkpoint.Parameters.AddWithValue("@tenant", clientTenantId);
            checkpoint.Parameters.AddWithValue("@outlet", outletId);
            // The checkpoint is the highest receipt for this Hub, tenant and outlet, or 0 when
            // there are none.
            snapshot.ReplicationSequence = Convert.ToInt64(await checkpoint.ExecuteScalarAsync(ct));
        }
        // ReadTablesAsync returns tables ordered by name, so snapshot tables always appear in the
        // same order.
        foreach (var table in await ReadTablesAsync(connection, transaction, ct))
        {
            // FOR JSON can split long output across rows, so the rows are joined.
            await using var command = new SqlCommand(
                $"SELECT * FROM [outlet].{Q(table.Name)} WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY {string.Join(",", table.PrimaryKey.Select(Q))} FOR JSON PATH,INCLUDE_NULL_VALUES;",
                connection, transaction);
            command.Parameters.AddWithValue("@tenant", clientTenantId);
            command.Parameters.AddWithValue("@outlet", outletId);
            var json = new StringBuilder();
            await using (var reader = await command.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct)) json.Append(reader.GetString(0));
            // An empty result is stored as "[]".
            var rows = json.Length == 0 ? "[]" : json.ToString();
            // Hash covers the UTF-8 bytes of the joined JSON text; ApplyFeatureSnapshotAsync
            // recomputes it the same way.
            snapshot.Tables.Add(new OutletFeatureSnapshotTable { TableName = table.Name, RowsJson = rows, ContentHash = Hash(rows) });
        }
        await transaction.CommitAsync(ct);
        return snapshot;
    }

    /// <summary>
    /// Hub side: one journal transaction as it is uploaded, after the Hub's acknowledged sequence.
    /// </summary>
    public static OutletJournalBatchDto CreateJournalBatch(string hubId, long acknowledgedSequence, Guid batchId, List<OutletJournalEntryDto> entries) => new()
    {
        HubId = hubId, BatchId = batchId, PreviousSequence = acknowledgedSequence,
        LastSequence = entries[^1].Sequence, ContentHash = Hash(JsonSerializer.Serialize(entries)), Entries = entries
    };

    /// <summary>
    /// What Cloud checks before it opens a connection: 1 to 512 entries in rising Sequence order
    /// ending at LastSequence, which lies past the receipt the batch follows, and content that
    /// matches its hash. Null when the batch passes, else the reason.
    /// </summary>
    public static string? CheckJournalBatch(OutletJournalBatchDto? batch)
    {
        // Null, an empty BatchId, a blank Hub or an entry count outside 1-512 is refused first.
        if (batch is null || batch.BatchId == Guid.Empty || string.IsNullOrWhiteSpace(batch.HubId) || batch.Entries is not { Count: > 0 and <= 512 })
            return "A journal batch needs its Hub, its BatchId and 1 to 512 entries.";
        // The batch must move past its receipt. Previous 40 with last 41 passes; last 40 fails.
        if (batch.PreviousSequence < 0 || batch.LastSequence <= batch.PreviousSequence)
            return $"Batch {batch.BatchId} ends at sequence {batch.LastSequence}, which does not follow receipt {batch.PreviousSequence}.";
        // Zip with Skip(1) pairs each entry with the next one, so sequences must rise strictly.
        // Entries 41, 43, 45 with LastSequence 45 pass; 41, 41 or an end of 44 fails.
        if (batch.Entries[^1].Sequence != batch.LastSequence || batch.Entries.Zip(batch.Entries.Skip(1)).Any(x => x.First.Sequence >= x.Second.Sequence))
            return $"The entries of batch {batch.BatchId} are not in Sequence order ending at {batch.LastSequence}.";
        // The hash is recomputed over the same serialization CreateJournalBatch hashes, so any
        // change to any entry field fails. Case is ignored.
        return string.Equals(Hash(JsonSerializer.Serialize(batch.Entries)), batch.ContentHash, StringComparison.OrdinalIgnoreCase)
            ? null : $"Batch {batch.BatchId} failed its content check.";
    }

    /// <summary>
    /// Cloud side: applies one journal batch of a Primary to the outlet tables in one transaction
    /// and records its receipt. A batch already received answers its stored receipt. Otherwise it
    /// must follow the Hub's last receipt, every entry must carry the schema hash of Cloud's own
    /// table and every row must belong to the Hub's outlet. After images are written by key; an
    /// empty after image deletes the before rows.
    /// </summary>
    public async Task<OutletJournalReceiptDto> ApplyJournalBatchAsync(string hubId, int clientTenantId, int outletId, OutletJournalBatchDto batch, CancellationToken ct)
    {
        // The batch is checked before any connection is opened, and the reason becomes the
        // exception message.
        if (CheckJournalBatch(batch) is { } problem) throw new InvalidOperationException(problem);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Records the tenant and IsSuperAdmin=0 in the session context for the statements of this
        // transaction.
        await ExecuteAsync(connection, transaction,
            "EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;",
            ct, ("@tenant", clientTenantId));
        // ContentHash is stored upper-cased, so receipts of the same content always compare equal.
        var receipt = new OutletJournalReceiptDto
        {
            HubId = hubId, BatchId = batch.BatchId, ClientTenantId = clientTenantId, OutletId = outletId,
            LastSequence = batch.LastSequence, ContentHash = batch.ContentHash.ToUpperInvariant()
        };
        // Declared outside the using block so it is still available after the reader is disposed.
        long last;
        // The Hub's receipts stay locked to the commit, so two uploads cannot both follow one receipt.
        await using (var command = new SqlCommand("""
SELECT ClientTenantId,OutletId,LastSequence,ContentHash,AppliedAtUtc FROM outlet_sync.Receipts WITH(UPDLOCK,HOLDLOCK) WHERE HubId=@hub AND BatchId=@batch;
SELECT ISNULL(MAX(LastSequence),0) FROM outlet_sync.Receipts WITH(UPDLOCK,HOLDLOCK) WHERE HubId=@hub AND ClientTenantId=@tenant AND OutletId=@outlet;
""", connection, transaction))
        {
            command.Parameters.AddWithValue("@hub", hubId);
            command.Parameters.AddWithValue("@batch", batch.BatchId);
            command.Parameters.AddWithValue("@tenant", clientTenantId);
            command.Parameters.AddWithValue("@outlet", outletId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            // A stored receipt for this BatchId means a retry. The receipt must match tenant,
            // outlet, LastSequence and hash, and then its original AppliedAtUtc is returned
            // without applying anything. This path never commits, so it writes nothing.
            if (await reader.ReadAsync(ct))
            {
                if (reader.GetInt32(0) != clientTenantId || reader.GetInt32(1) != outletId || reader.GetInt64(2) != batch.LastSequence
                    || !string.Equals(reader.GetString(3), batch.ContentHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Batch {batch.BatchId} was already received with other content; nothing was applied.");
                receipt.AppliedAtUtc = reader.GetDateTime(4);
                return receipt;
            }
            // The second result set is the Hub's highest receipt for this tenant and outlet, or 0
            // when there are none.
            await reader.NextResultAsync(ct);
            await reader.ReadAsync(ct);
            last = reader.GetInt64(0);
        }
        // The batch must continue exactly from the last receipt. If Cloud holds 120, a batch
        // claiming previous 100 is refused, and a Hub's first batch must claim 0.
        if (last != batch.PreviousSequence)
            throw new InvalidOperationException($"Batch {batch.BatchId} follows receipt {batch.PreviousSequence}, but Cloud's last receipt from this Hub is {last}; nothing was applied.");

        // Keys carry the "outlet." prefix because the trigger records TableName as
        // N'outlet.<name>'.
        var tables = (await ReadTablesAsync(connection, transaction, ct)).ToDictionary(x => "outlet." + x.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in batch.Entries)
        {
            // A matching schema hash guarantees that the OPENJSON column shapes built from Cloud's
            // metadata fit the images the Hub captured.
            if (!tables.TryGetValue(entry.TableName, out var table) || !string.Equals(table.SchemaHash, entry.SchemaHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{entry.TableName} (sequence {entry.Sequence}) does not match Cloud's outlet schema; nothing was applied.");
            var after = Rows(entry.AfterJson);
            // A row lacking ClientTenantId or OutletId yields null here and is refused just like a
            // row of another outlet.
            if (Rows(entry.BeforeJson).Concat(after).Any(row => row?["ClientTenantId"]?.GetValue<int>() != clientTenantId || row?["OutletId"]?.GetValue<int>() != outletId))
                throw new InvalidOperationException($"{entry.TableName} (sequence {entry.Sequence}) holds rows of another outlet; nothing was applied.");
            // An empty after image means a delete, so the keys of the before rows are removed.
            // Otherwise the after rows are merged by key; the before image of an update is not
            // used.
            await ExecuteAsync(connection, transaction, after.Count == 0 ? DeleteByKeySql(table) : WriteByKeySql(table), ct,
                ("@rows", after.Count == 0 ? entry.BeforeJson : entry.AfterJson), ("@tenant", clientTenantId), ("@outlet", outletId));
        }

        // OUTPUT returns the AppliedAtUtc the row was stored with, and this becomes the receipt's
        // time.
        await using (var insert = new SqlCommand(
            "INSERT outlet_sync.Receipts(HubId,BatchId,ClientTenantId,OutletId,LastSequence,ContentHash) OUTPUT inserted.AppliedAtUtc VALUES(@hub,@batch,@tenant,@outlet,@last,@hash);",
            connection, transaction))
        {
            insert.Parameters.AddWithValue("@hub", hubId);
            insert.Parameters.AddWithValue("@batch", batch.BatchId);
            insert.Parameters.AddWithValue("@tenant", clientTenantId);
            insert.Parameters.AddWithValue("@outlet", outletId);
            insert.Parameters.AddWithValue("@last", batch.LastSequence);
            insert.Parameters.AddWithValue("@hash", receipt.ContentHash);
            receipt.AppliedAtUtc = (DateTime)(await insert.ExecuteScalarAsync(ct))!;
        }
        // Receipt and row writes commit together, so a failed batch leaves no receipt and can be
        // sent again.
        await transaction.CommitAsync(ct);
        return receipt;
    }

    /// <summary>
    /// Throws when an outlet-schema table has no enabled capture trigger or its trigger was built
    /// for another schema of the table.
    /// </summary>
    public async Task ValidateCaptureAsync(CancellationToken ct)
    {
        // Reads without a transaction. It collects every problem and throws once, naming each
        // table.
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        var problems = new List<string>();
        foreach (var table in await ReadTablesAsync(connection, null, ct))
        {
            await using var command = new SqlCommand(
                "SELECT OBJECT_DEFINITION(t.object_id),t.is_disabled FROM sys.triggers t WHERE t.parent_id=OBJECT_ID(@table) AND t.name=@name;",
                connection);
            command.Parameters.AddWithValue("@table", "outlet." + table.Name);
            command.Parameters.AddWithValue("@name", TriggerName(table.Name));
            await using var reader = await command.ExecuteReaderAsync(ct);
            // A missing row or is_disabled = 1 counts as no capture trigger.
            if (!await reader.ReadAsync(ct) || reader.GetBoolean(1))
                problems.Add($"outlet.{table.Name} has no enabled capture trigger");
            else if (reader.IsDBNull(0) || !reader.GetString(0).Contains(table.SchemaHash, StringComparison.Ordinal))
                problems.Add($"outlet.{table.Name} capture trigger is out of date with its schema");
        }
        if (problems.Count > 0)
            throw new InvalidOperationException("Outlet replication capture is incomplete: " + string.Join("; ", problems) + ".");
    }

    /// <summary>
    /// Both conditions are checked under UPDLOCK,HOLDLOCK, and only then are CaptureEnabled and
    /// OperationalDataReady set together. It runs inside the snapshot transaction or on its own.
    /// </summary>
    private const string ActivationSql = """
IF NOT EXISTS(SELECT 1 FROM outlet_sync.State WITH(UPDLOCK,HOLDLOCK) WHERE Id=1 AND ReplicaBaselineJson IS NOT NULL AND RecoveryRequired=0)
 THROW 51461,'The outlet feature baseline is missing or recovery is pending; the Primary was not activated.',1;
IF NOT EXISTS(SELECT 1 FROM dbo.OutletHubConfiguration WITH(UPDLOCK,HOLDLOCK) WHERE Id=1 AND HubRole=N'Primary')
 THROW 51462,'Only a paired Primary can start outlet replication.',1;
UPDATE outlet_sync.State SET CaptureEnabled=1 WHERE Id=1;
UPDATE dbo.OutletHubConfiguration SET OperationalDataReady=1,UpdatedAtUtc=SYSUTCDATETIME() WHERE Id=1;
""";

    private async Task ApplyFeatureSnapshotAsync(OutletFeatureSnapshot snapshot, bool activate, CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the checks below and the row replacement in one unit:
        // either the whole snapshot lands or nothing does.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The snapshot replaces the outlet rows only while nothing local is waiting for upload:
        // capture must be off, no recovery pending and every journal entry acknowledged.
        await ExecuteAsync(connection, transaction, """
IF NOT EXISTS(SELECT 1 FROM dbo.OutletHubConfiguration WITH(UPDLOCK,HOLDLOCK) WHERE Id=1 AND HubRole=N'Primary' AND ClientTenantId=@tenant AND OutletId=@outlet)
 THROW 51463,'The feature snapshot belongs to another outlet or this Hub is not its Primary.',1;
IF NOT EXISTS(SELECT 1 FROM outlet_sync.State WITH(UPDLOCK,HOLDLOCK) WHERE Id=1 AND CaptureEnabled=0 AND RecoveryRequired=0)
 THROW 51464,'Outlet capture must be off and no recovery pending before the feature snapshot is applied.',1;
IF EXISTS(SELECT 1 FROM outlet_sync.Journal WITH(UPDLOCK,HOLDLOCK) WHERE Sequence>(SELECT AcknowledgedSequence FROM outlet_sync.State WHERE Id=1))
 THROW 51465,'Unacknowledged outlet changes are retained; the feature snapshot was not applied.',1;
""", ct, ("@tenant", snapshot.ClientTenantId), ("@outlet", snapshot.OutletId));

        // Names are matched without regard to case. A snapshot with an extra or a missing table
        // fails the comparison of counts and names below.
        var tables = await ReadTablesAsync(connection, transaction, ct);
        var byName = snapshot.Tables.ToDictionary(x => x.TableName, StringComparer.OrdinalIgnoreCase);
        if (byName.Count != snapshot.Tables.Count || tables.Count != byName.Count || tables.Any(x => !byName.ContainsKey(x.Name)))
            throw new InvalidOperationException("The feature snapshot does not cover exactly the outlet tables of this database.");
        // Every table's rows are verified before any delete runs, so a bad snapshot leaves the
        // outlet rows untouched.
        foreach (var table in snapshot.Tables)
            if (!string.Equals(Hash(table.RowsJson), table.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"The feature snapshot of outlet.{table.TableName} failed its content check.");

        // Returns parents before children, as computed from foreign keys between outlet tables.
        var ordered = await OrderByDependencyAsync(connection, transaction, tables, ct);
        // Children are cleared before their parents, and parents inserted before their children.
        foreach (var table in Enumerable.Reverse(ordered))
            await ExecuteAsync(connection, transaction, $"DELETE FROM [outlet].{Q(table.Name)} WHERE ClientTenantId=@tenant AND OutletId=@outlet;",
                ct, ("@tenant", snapshot.ClientTenantId), ("@outlet", snapshot.OutletId));
        foreach (var table in ordered)
        {
            // Computed columns are left out because their values cannot be inserted.
            var columns = table.Columns.Where(x => !x.IsComputed).ToList();
            var names = string.Join(",", columns.Select(x => Q(x.Name)));
            // Each column is read from RowsJson by the path $.<column> with the table's own SQL
            // type.
            var shape = string.Join(",", columns.Select(x => $"{Q(x.Name)} {SqlType(x)} {SqlLiteral("$." + x.Name)}"));
            // The WHERE clause keeps only rows of the snapshot's tenant and outlet; any other rows
            // in RowsJson are skipped.
            await ExecuteAsync(connection, transaction,
                $"INSERT [outlet].{Q(table.Name)}({names}) SELECT {names} FROM OPENJSON(@rows) WITH({shape}) WHERE ClientTenantId=@tenant AND OutletId=@outlet;",
                ct, ("@rows", byName[table.Name].RowsJson), ("@tenant", snapshot.ClientTenantId), ("@outlet", snapshot.OutletId));
        }

        // The baseline records the checkpoint, the time it was applied and each table's hash. Its
        // presence is what RefreshAsync and ActivationSql require before capture may start.
        var baseline = JsonSerializer.Serialize(new
        {
            snapshot.ReplicationSequence,
            AppliedAtUtc = DateTime.UtcNow,
            Tables = snapshot.Tables.Select(x => new { x.TableName, x.ContentHash })
        });
        await ExecuteAsync(connection, transaction, "UPDATE outlet_sync.State SET ReplicaBaselineJson=@baseline WHERE Id=1;", ct, ("@baseline", baseline));
        // Legacy bootstrap activates in the same transaction; the staged path leaves activation to
        // ActivateStagedPrimaryAfterCloudAcknowledgementAsync.
        if (activate)
            await ExecuteAsync(connection, transaction, ActivationSql, ct);
        await transaction.CommitAsync(ct);
    }

    private static async Task<List<TableMetadata>> ReadTablesAsync(SqlConnection connection, SqlTransaction? transaction, CancellationToken ct)
    {
        await using var command = new SqlCommand("""
SELECT t.name,c.name,TYPE_NAME(c.user_type_id),c.max_length,c.precision,c.scale,c.is_nullable,c.is_computed,
       CAST(CASE WHEN ic.column_id IS NULL THEN 0 ELSE 1 END AS bit),ISNULL(ic.key_ordinal,0)
FROM sys.tables t
JOIN sys.columns c ON c.object_id=t.object_id
LEFT JOIN sys.indexes i ON i.object_id=t.object_id AND i.is_primary_key=1
LEFT JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id AND ic.column_id=c.column_id
WHERE t.schema_id=SCHEMA_ID(N'outlet')
ORDER BY t.name,c.column_id;
""", connection, transaction);
        // One row per column, carrying whether it is in the primary key and its key ordinal.
        var rows = new List<(string Table, ColumnMetadata Column, bool Key, byte KeyOrdinal)>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                rows.Add((reader.GetString(0),
                    new ColumnMetadata(reader.GetString(1), reader.GetString(2), reader.GetInt16(3), reader.GetByte(4), reader.GetByte(5), reader.GetBoolean(6), reader.GetBoolean(7)),
                    reader.GetBoolean(8), reader.GetByte(9)));
        return rows.GroupBy(x => x.Table).Select(group =>
        {
            var columns = group.Select(x => x.Column).ToList();
            // Key columns follow key_ordinal, which gives the key order used for ORDER BY, MERGE
            // and the fingerprint.
            var key = group.Where(x => x.Key).OrderBy(x => x.KeyOrdinal).Select(x => x.Column.Name).ToList();
            if (key.Count == 0)
                throw new InvalidOperationException($"outlet.{group.Key} has no primary key and cannot be replicated.");
            // Columns are sorted by name with ordinal comparison, so their physical order does not
            // change the hash, but the key order does. A part reads like
            // "Id:int:4:10:0:False:False", with the Booleans written by C# ToString.
            var fingerprint = $"outlet-schema-v1|{group.Key}|" + string.Join("|", columns.OrderBy(x => x.Name, StringComparer.Ordinal)
                .Select(x => $"{x.Name}:{x.TypeName}:{x.MaxLength}:{x.Precision}:{x.Scale}:{x.IsNullable}:{x.IsComputed}")) + "|pk:" + string.Join(",", key);
            return new TableMetadata(group.Key, columns, key, Hash(fingerprint));
        }).ToList();
    }

    private static async Task<List<TableMetadata>> OrderByDependencyAsync(SqlConnection connection, SqlTransaction transaction, List<TableMetadata> tables, CancellationToken ct)
    {
        await using var command = new SqlCommand("""
SELECT OBJECT_NAME(fk.parent_object_id),OBJECT_NAME(fk.referenced_object_id)
FROM sys.foreign_keys fk
WHERE OBJECT_SCHEMA_NAME(fk.parent_object_id)=N'outlet' AND OBJECT_SCHEMA_NAME(fk.referenced_object_id)=N'outlet'
  AND fk.parent_object_id<>fk.referenced_object_id;
""", connection, transaction);
        // Each table gets the set of tables it references. Self-references were excluded in the
        // query, so a self-referencing table does not wait on itself.
        var parents = tables.ToDictionary(x => x.Name, _ => new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                if (parents.TryGetValue(reader.GetString(0), out var set)) set.Add(reader.GetString(1));
        var ordered = new List<TableMetadata>();
        // Each pass adds every table whose parents are all placed. With B referencing A and C
        // referencing B, the passes yield A, then B, then C.
        while (ordered.Count < tables.Count)
        {
            var ready = tables.Where(x => !ordered.Contains(x) && parents[x.Name].All(p => ordered.Any(o => o.Name.Equals(p, StringComparison.OrdinalIgnoreCase)))).ToList();
            // No table became ready in a pass, so the remaining tables reference each other in a
            // cycle.
            if (ready.Count == 0)
                throw new InvalidOperationException("The outlet tables reference each other in a cycle and cannot be ordered for the snapshot.");
            ordered.AddRange(ready);
        }
        return ordered;
    }

    /// <summary>
    /// One journal row per statement and table. A transaction's rows share one BatchId, found by
    /// its transaction id and the server start time. The limits are the ones the replication
    /// bounds migration enforces for retained batches: 10 MiB per image, 512 entries, 10,000 rows
    /// and a 64 MiB envelope per batch; a write that would break them is rolled back.
    /// </summary>
    private static string BuildCaptureTrigger(TableMetadata table)
    {
        // The key columns are used only to count the distinct keys touched by a statement.
        var keys = string.Join(",", table.PrimaryKey.Select(Q));
        // The trigger returns early when capture is off or when a statement touched no rows.
        // Pairing CURRENT_TRANSACTION_ID with the server start time keeps a transaction id reused
        // after a restart from joining an old batch. The wire bound adds 5 characters for every
        // character that is not an ASCII letter or digit: the image [{"A":1}] has 9 characters, 7
        // of them other, giving 9+35=44. The limits are checked after the insert, so the new entry
        // counts, and XACT_ABORT makes a THROW roll back the whole writing transaction.
        return $"""
CREATE OR ALTER TRIGGER [outlet].{Q(TriggerName(table.Name))}
ON [outlet].{Q(table.Name)}
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    -- Outlet replication schema hash: {table.SchemaHash}
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    IF NOT EXISTS(SELECT 1 FROM outlet_sync.State WHERE Id=1 AND CaptureEnabled=1) RETURN;
    DECLARE @before nvarchar(max)=(SELECT * FROM deleted FOR JSON PATH,INCLUDE_NULL_VALUES);
    DECLARE @after nvarchar(max)=(SELECT * FROM inserted FOR JSON PATH,INCLUDE_NULL_VALUES);
    IF @before IS NULL AND @after IS NULL RETURN;
    SET @before=ISNULL(@before,N'[]');
    SET @after=ISNULL(@after,N'[]');
    IF CONVERT(bigint,DATALENGTH(@before))/2>10485760 OR CONVERT(bigint,DATALENGTH(@after))/2>10485760
        THROW 51243,'An outlet row image is above the 10 MiB JSON character limit; the change was rolled back.',1;
    DECLARE @transactionId bigint=CURRENT_TRANSACTION_ID();
    DECLARE @startedAt datetime=(SELECT sqlserver_start_time FROM sys.dm_os_sys_info);
    DECLARE @batchId uniqueidentifier=(SELECT TOP (1) BatchId FROM outlet_sync.Journal
        WHERE TransactionId=@transactionId AND ServerStartedAt=@startedAt ORDER BY Sequence);
    IF @batchId IS NULL SET @batchId=NEWID();
    INSERT outlet_sync.Journal(BatchId,TransactionId,ServerStartedAt,TableName,SchemaHash,BeforeJson,AfterJson,ContentWireUpperBoundBytes,AffectedRowCount)
    SELECT @batchId,@transactionId,@startedAt,N'outlet.{table.Name.Replace("'", "''")}','{table.SchemaHash}',@before,@after,
           (CONVERT(bigint,DATALENGTH(@before))/2
            +5*(CONVERT(bigint,DATALENGTH(REPLACE(TRANSLATE(@before COLLATE Latin1_General_100_BIN2,
                N'0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz',REPLICATE(N'0',62)),N'0',N'')))/2))
          +(CONVERT(bigint,DATALENGTH(@after))/2
            +5*(CONVERT(bigint,DATALENGTH(REPLACE(TRANSLATE(@after COLLATE Latin1_General_100_BIN2,
                N'0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz',REPLICATE(N'0',62)),N'0',N'')))/2)),
           (SELECT COUNT_BIG(*) FROM (SELECT {keys} FROM deleted UNION SELECT {keys} FROM inserted) affected);
    IF (SELECT COUNT_BIG(*) FROM outlet_sync.Journal WHERE BatchId=@batchId)>512
        THROW 51240,'An outlet transaction would exceed 512 change envelopes; the change was rolled back.',1;
    IF (SELECT SUM(CONVERT(decimal(38,0),AffectedRowCount)) FROM outlet_sync.Journal WHERE BatchId=@batchId)>10000
        THROW 51241,'An outlet transaction would exceed 10,000 affected rows; the change was rolled back.',1;
    IF (SELECT CONVERT(decimal(38,0),8192)+SUM(CONVERT(decimal(38,0),ContentWireUpperBoundBytes)+CONVERT(decimal(38,0),4097))
        FROM outlet_sync.Journal WHERE BatchId=@batchId)>67108864
        THROW 51242,'An outlet transaction would exceed the 64 MiB replication envelope; the change was rolled back.',1;
END;
""";
    }

    /// <summary>
    /// A null or blank image, or the JSON literal null, becomes an empty array.
    /// </summary>
    private static JsonArray Rows(string? json) => string.IsNullOrWhiteSpace(json) ? new JsonArray() : JsonNode.Parse(json)?.AsArray() ?? new JsonArray();

    /// <summary>
    /// Builds an OPENJSON WITH clause that reads each column by the path $.&lt;column&gt; with its
    /// SQL type.
    /// </summary>
    private static string Shape(IEnumerable<ColumnMetadata> columns) => string.Join(",", columns.Select(x => $"{Q(x.Name)} {SqlType(x)} {SqlLiteral("$." + x.Name)}"));

    /// <summary>
    /// Compares the target t and the source s on every key column.
    /// </summary>
    private static string KeyMatch(TableMetadata table) => string.Join(" AND ", table.PrimaryKey.Select(x => $"t.{Q(x)}=s.{Q(x)}"));

    /// <summary>
    /// Reads only key columns from the before image. Only rows of this tenant and outlet are
    /// deleted.
    /// </summary>
    private static string DeleteByKeySql(TableMetadata table) =>
        $"DELETE t FROM [outlet].{Q(table.Name)} t WHERE t.ClientTenantId=@tenant AND t.OutletId=@outlet AND EXISTS(SELECT 1 FROM OPENJSON(@rows) WITH({Shape(table.Columns.Where(x => table.PrimaryKey.Contains(x.Name)))}) s WHERE {KeyMatch(table)});";

    /// <summary>
    /// Updates the rows of this outlet by key and inserts the rest. A key held by another outlet's
    /// row is not matched, so its insert fails on the primary key and the batch rolls back.
    /// </summary>
    private static string WriteByKeySql(TableMetadata table)
    {
        var columns = table.Columns.Where(x => !x.IsComputed).ToList();
        var names = string.Join(",", columns.Select(x => Q(x.Name)));
        // Key columns are never updated. For a table made only of key columns, no WHEN MATCHED
        // clause is emitted and a matched row is left as it is.
        var set = string.Join(",", columns.Where(x => !table.PrimaryKey.Contains(x.Name)).Select(x => $"{Q(x.Name)}=s.{Q(x.Name)}"));
        return $"""
MERGE [outlet].{Q(table.Name)} AS t
USING (SELECT {names} FROM OPENJSON(@rows) WITH({Shape(columns)})) AS s
ON {KeyMatch(table)} AND t.ClientTenantId=@tenant AND t.OutletId=@outlet
{(set.Length == 0 ? "" : "WHEN MATCHED THEN UPDATE SET " + set)}
WHEN NOT MATCHED THEN INSERT({names}) VALUES({string.Join(",", columns.Select(x => "s." + Q(x.Name)))});
""";
    }

    /// <summary>
    /// A table Orders gets the trigger TR_Orders_OutletSyncCapture.
    /// </summary>
    private static string TriggerName(string table) => "TR_" + table + TriggerSuffix;

    /// <summary>
    /// sys.columns gives nvarchar and nchar lengths in bytes, so they are halved: nvarchar(50) has
    /// max_length 100, and -1 becomes max. Types not listed, such as int, use their bare name.
    /// </summary>
    private static string SqlType(ColumnMetadata column) => column.TypeName switch
    {
        "nvarchar" or "nchar" => $"{column.TypeName}({(column.MaxLength < 0 ? "max" : (column.MaxLength / 2).ToString())})",
        "varchar" or "char" or "varbinary" or "binary" => $"{column.TypeName}({(column.MaxLength < 0 ? "max" : column.MaxLength.ToString())})",
        "decimal" or "numeric" => $"{column.TypeName}({column.Precision},{column.Scale})",
        "datetime2" or "datetimeoffset" or "time" => $"{column.TypeName}({column.Scale})",
        _ => column.TypeName
    };

    /// <summary>
    /// Doubles any closing bracket, so a]b becomes [a]]b].
    /// </summary>
    private static string Q(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Quotes a JSON path such as $.Name for use in a WITH clause, doubling any single quote.
    /// </summary>
    private static string SqlLiteral(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 text, the same form ContentHash uses throughout this
    /// file.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Every statement run here gets a 120-second timeout. AddWithValue infers each parameter's
    /// type from its .NET value.
    /// </summary>
    private static async Task ExecuteAsync(SqlConnection connection, SqlTransaction? transaction, string sql, CancellationToken ct, params (string Name, object Value)[] values)
    {
        await using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = 120 };
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync(ct);
    }
}
