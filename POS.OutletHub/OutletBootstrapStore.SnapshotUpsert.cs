/*
 * Applies a cloud outlet snapshot to the local database on a connection and transaction supplied
 * by the caller, and never commits. UpsertSnapshotTablesAsync walks the scope root tables, merges
 * each one through UpsertTableAsync and then confirms that the snapshot's outlet row exists
 * locally. UpsertTableAsync checks a table's JSON rows and bulk copies them into a temporary
 * staging table shaped like the target. It then runs a single MERGE keyed on the primary key,
 * natural key columns or SyncId.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// DeleteOnly shares the value of Remove, so the enum has only two distinct values and those
    /// two names compare equal.
    /// </summary>
    private enum CloudFeedApplyPhase
    {
        Remove,
        DeleteOnly = Remove,
        Upsert
    }

    private static async Task UpsertSnapshotTablesAsync(SqlConnection connection, SqlTransaction transaction, OutletBootstrapSnapshotDto snapshot, bool requireAll, CancellationToken cancellationToken)
    {
        foreach (var tableName in ScopeRootTables)
        {
            var table = snapshot.Tables.SingleOrDefault(candidate => candidate.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
            // With requireAll false an absent root table is skipped, but a table that is present
            // must still pass the single-row check below.
            if (table is null && !requireAll)
            {
                continue;
            }
            if (table is null || table.RowCount != 1)
            {
                throw new InvalidOperationException($"The cloud outlet package must contain exactly one {tableName} scope row.");
            }

            await UpsertTableAsync(connection, transaction, table, snapshot.ClientTenantId, snapshot.OutletId, cancellationToken);
        }

        // This check runs even when root tables were skipped, so the outlet must already exist
        // locally or arrive in this snapshot; otherwise the apply stops before any child table.
        await using var command = new SqlCommand("SELECT COUNT(1) FROM dbo.Outlets WHERE Id=@OutletId AND ClientTenantId=@ClientTenantId;", connection, transaction);
        command.Parameters.AddWithValue("@OutletId", snapshot.OutletId);
        command.Parameters.AddWithValue("@ClientTenantId", snapshot.ClientTenantId);
        if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) != 1)
        {
            throw new InvalidOperationException("The paired cloud outlet could not be materialized locally; no outlet child data was applied.");
        }
    }

    /// <summary>
    /// Merges one table's rows into dbo, inserting new keys and updating matched ones; rows absent
    /// from the payload are never deleted.
    /// </summary>
    private static async Task UpsertTableAsync(SqlConnection connection, SqlTransaction transaction, OutletBootstrapTableDto table, int expectedClientTenantId, int expectedOutletId, CancellationToken cancellationToken, bool preservePrimaryOperations = false, MergeMetadata? cachedMetadata = null, bool useCloudIdentity = true)
    {
        using var document = JsonDocument.Parse(table.RowsJson);
        // The declared RowCount must equal the array length; for example, RowCount 3 with a
        // two-element array throws before any SQL runs.
        if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() != table.RowCount)
        {
            throw new InvalidOperationException($"Cloud row count validation failed for {table.TableName}.");
        }

        // An empty table returns here, so no staging table is created and no metadata is read.
        if (table.RowCount == 0)
        {
            return;
        }

        var metadata = cachedMetadata ?? await ReadMergeMetadataAsync(connection, transaction, table.TableName, cancellationToken);
        if (metadata.PrimaryKeys.Count == 0)
        {
            throw new InvalidOperationException($"Cloud synchronization requires a primary key on {table.TableName}.");
        }

        // The N format yields 32 hex digits without hyphens, so the name is a plain identifier;
        // the # prefix makes it a session-local temporary table.
        var stagingTable = $"#Sync_{Guid.NewGuid():N}";
        // TOP (0) with INTO copies the target's column layout, including any identity property,
        // without copying rows.
        await ExecuteAsync(connection, transaction, $"SELECT TOP (0) * INTO {stagingTable} FROM dbo.{Quote(table.TableName)};", cancellationToken);

        var data = new DataTable(table.TableName);
        data.Locale = CultureInfo.InvariantCulture;
        // A schema-only read fills the DataTable with the target's columns and CLR types, which
        // ConvertJson then uses to convert each JSON value.
        await using (var schemaCommand = new SqlCommand($"SELECT TOP (0) * FROM dbo.{Quote(table.TableName)};", connection, transaction))
        await using (var schemaReader = await schemaCommand.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cancellationToken))
        {
            data.Load(schemaReader);
        }

        ConfigureStagingSchema(data, metadata.InsertColumns, metadata.IdentityColumns);

        foreach (var row in document.RootElement.EnumerateArray())
        {
            ValidateRowScope(table.TableName, row, expectedClientTenantId, expectedOutletId);
            var newRow = data.NewRow();
            foreach (DataColumn column in data.Columns)
            {
                // Read-only columns are skipped, and missing or null JSON properties leave the
                // cell as DBNull.
                if (!column.ReadOnly && row.TryGetProperty(column.ColumnName, out var value) && value.ValueKind != JsonValueKind.Null)
                {
                    newRow[column] = ConvertJson(value, column.DataType);
                }
            }
            data.Rows.Add(newRow);
        }

        // KeepIdentity keeps the cloud's identity values in staging, because the temporary table
        // may have inherited an identity column.
        using var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.KeepIdentity, transaction)
        {
            DestinationTableName = stagingTable,
            BatchSize = 500,
            BulkCopyTimeout = 120
        };
        foreach (DataColumn column in data.Columns)
        {
            if (!column.ReadOnly)
            {
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
            }
        }
        await bulkCopy.WriteToServerAsync(data, cancellationToken);

        // Tables listed in NaturalMergeKeys match on those columns instead of the primary key.
        var requireOriginIdentity = NaturalMergeKeys.TryGetValue(table.TableName, out var originIdentityColumns);
        var isOriginAuthority = false;
        if (preservePrimaryOperations)
        {
            // A catalog lookup that throws InvalidOperationException leaves the table treated as
            // non-origin.
            try
            {
                isOriginAuthority = OutletCloudChangeCatalog.Get(table.TableName).Authority == OutletCloudChangeAuthority.Origin;
            }
            catch (InvalidOperationException) { }
        }
        if (isOriginAuthority)
        {
            requireOriginIdentity = true;
            originIdentityColumns = ["SyncId"];
        }
        var matchColumns = requireOriginIdentity ? originIdentityColumns! : metadata.PrimaryKeys;
        // Every match column must exist in the staged data and must not be in the update set,
        // otherwise the MERGE could not join or would overwrite its own key.
        if (matchColumns.Any(column => !data.Columns.Contains(column) || metadata.UpdateColumns.Contains(column)))
        {
            throw new InvalidOperationException($"Cloud synchronization key metadata is invalid for {table.TableName}.");
        }

        // Without cloud identity (authorization parents matched by Code) the local database
        // assigns identity values, as it does for natural-key and SyncId matches.
        var insertColumns = requireOriginIdentity || !useCloudIdentity
            ? metadata.InsertColumns.Where(column => !metadata.IdentityColumns.Contains(column, StringComparer.OrdinalIgnoreCase)).ToList()
            : metadata.InsertColumns;
        // Match columns and SyncId are never updated, so a matched row keeps its existing SyncId.
        var updateColumns = metadata.UpdateColumns.Where(column => !matchColumns.Contains(column, StringComparer.OrdinalIgnoreCase) && !column.Equals("SyncId", StringComparison.OrdinalIgnoreCase)).ToList();
        var joinPredicate = string.Join(" AND ", matchColumns.Select(column => $"target.{Quote(column)}=source.{Quote(column)}"));
        var updateList = string.Join(", ", updateColumns.Select(column => $"target.{Quote(column)}=source.{Quote(column)}"));
        var insertList = string.Join(", ", insertColumns.Select(Quote));
        var sourceInsert = string.Join(", ", insertColumns.Select(column => $"source.{Quote(column)}"));
        // IDENTITY_INSERT is enabled only for primary-key matches using cloud identity, so
        // inserted rows take the cloud's identity values instead of local ones.
        var writeOriginIdentity = metadata.HasIdentity && !requireOriginIdentity && useCloudIdentity;
        var identityOn = writeOriginIdentity ? $"SET IDENTITY_INSERT dbo.{Quote(table.TableName)} ON;" : string.Empty;
        var identityOff = writeOriginIdentity ? $"SET IDENTITY_INSERT dbo.{Quote(table.TableName)} OFF;" : string.Empty;
        // With no updatable columns the MERGE only inserts missing rows.
        var matched = updateColumns.Count == 0 ? string.Empty : $"WHEN MATCHED THEN UPDATE SET {updateList}";
        var partitionColumns = string.Join(", ", matchColumns.Select(Quote));
        // ROW_NUMBER keeps a single staged row per match key, because MERGE fails when one target
        // row matches several source rows; HOLDLOCK holds key-range locks between the match and
        // the insert.
        var merge = $"""
            {identityOn}
            MERGE dbo.{Quote(table.TableName)} WITH (HOLDLOCK) AS target
            USING (
                SELECT *
                FROM (
                    SELECT staged.*, ROW_NUMBER() OVER (PARTITION BY {partitionColumns} ORDER BY {partitionColumns}) AS __SyncRow
                    FROM {stagingTable} staged
                ) deduplicated
                WHERE __SyncRow=1
            ) AS source
            ON {joinPredicate}
            {matched}
            WHEN NOT MATCHED BY TARGET THEN
                INSERT ({insertList}) VALUES ({sourceInsert});
            {identityOff}
            """;
        await ExecuteAsync(connection, transaction, merge, cancellationToken);
    }
}
