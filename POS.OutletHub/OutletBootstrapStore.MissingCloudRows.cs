/*
 * Removes local rows of hub-master-replicated configuration tables that the cloud's complete
 * bootstrap payload no longer contains, working through the tables in reverse of the given order.
 * For each table, the cloud's key values are bulk-copied into a session temp table. A single
 * DELETE then removes rows that fall inside the table's bootstrap query scope but have no matching
 * key. Everything runs on the caller's connection and transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using POS.Infrastructure;
using POS.Shared.Dtos;
using POS.Shared.Dtos;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    internal static async Task DeleteMissingCloudRowsAsync(SqlConnection c, SqlTransaction tx, IReadOnlyList<OutletBootstrapTableDto> ordered, int tenant, int outlet, bool isPrimary, CancellationToken ct)
    {
        foreach (var table in ordered.Reverse())
        {
            var contract = OutletSyncCatalog.Get(table.TableName);
            // Only hub-master-replicated tables that are not scope roots are pruned.
            if (contract.Ownership != OutletTableOwnership.HubMasterReplicated || ScopeRootTables.Contains(table.TableName)) continue;
            using var json = JsonDocument.Parse(table.RowsJson);
            // A payload whose array length differs from its declared RowCount throws before
            // anything is deleted.
            if (json.RootElement.ValueKind != JsonValueKind.Array || json.RootElement.GetArrayLength() != table.RowCount) throw new InvalidOperationException("Invalid complete configuration table.");
            var metadata = await ReadMergeMetadataAsync(c, tx, table.TableName, ct);
            // Natural merge keys take precedence over primary keys.
            var keys = NaturalMergeKeys.TryGetValue(table.TableName, out var natural) ? natural : metadata.PrimaryKeys;
            if (isPrimary && table.TableName is "Customers" or "Suppliers") keys = ["SyncId"];
            // Key columns are needed to match cloud rows, and primary keys are needed to join the
            // scope query.
            if (keys.Count == 0 || metadata.PrimaryKeys.Count == 0) throw new InvalidOperationException("Configuration deletion requires stable keys.");
            var fields = string.Join(",", keys.Select(Quote));
            var temp = "#Keep_" + Guid.NewGuid().ToString("N");
            // SELECT TOP(0) INTO creates an empty temp table with the key columns' types.
            await ExecuteAsync(c, tx, $"SELECT TOP(0) {fields} INTO {temp} FROM dbo.{Quote(table.TableName)};", ct);
            var rows = new DataTable { Locale = CultureInfo.InvariantCulture };
            await using (var schemaCommand = new SqlCommand("SELECT TOP(0) " + fields + " FROM dbo." + Quote(table.TableName), c, tx))
            await using (var schema = await schemaCommand.ExecuteReaderAsync(CommandBehavior.SchemaOnly, ct)) rows.Load(schema);
            // Columns from the schema read can arrive read-only or auto-increment, which would
            // block assigning JSON values.
            foreach (DataColumn column in rows.Columns) { column.ReadOnly = false; column.AutoIncrement = false; }
            foreach (var item in json.RootElement.EnumerateArray())
            {
                ValidateRowScope(table.TableName, item, tenant, outlet);
                var row = rows.NewRow();
                foreach (DataColumn column in rows.Columns)
                {
                    // Every key column must be present in each row; JSON null becomes DBNull.
                    if (!item.TryGetProperty(column.ColumnName, out var value)) throw new InvalidOperationException("Configuration row is missing its key.");
                    row[column] = value.ValueKind == JsonValueKind.Null ? DBNull.Value : ConvertJson(value, column.DataType);
                }
                rows.Rows.Add(row);
            }
            // KeepIdentity copies identity key values as given instead of letting the temp table
            // generate them.
            using (var copy = new SqlBulkCopy(c, SqlBulkCopyOptions.KeepIdentity, tx) { DestinationTableName = temp })
            {
                foreach (var key in keys) copy.ColumnMappings.Add(key, key);
                await copy.WriteToServerAsync(rows, ct);
            }
            var source = contract.BootstrapSql.Trim().TrimEnd(';');
            var orderBy = source.LastIndexOf(" ORDER BY ", StringComparison.OrdinalIgnoreCase);
            // The query becomes a derived table, so its trailing semicolon and final ORDER BY are
            // stripped; "SELECT ... WHERE x ORDER BY Id;" becomes "SELECT ... WHERE x".
            if (orderBy >= 0) source = source[..orderBy];
            var join = string.Join(" AND ", metadata.PrimaryKeys.Select(k => "t." + Quote(k) + "=s." + Quote(k)));
            // NULL keys count as equal, so a kept row with a NULL key still protects its local
            // match.
            var fk = string.Join(" AND ", keys.Select(k => $"(t.{Quote(k)}=r.{Quote(k)} OR (t.{Quote(k)} IS NULL AND r.{Quote(k)} IS NULL))"));
            // The parameters feed the bootstrap query's tenant and outlet filters, and the temp
            // table is dropped in the same batch.
            await ExecuteAsync(c, tx, $"DELETE t FROM dbo.{Quote(table.TableName)} t JOIN ({source}) s ON {join} WHERE NOT EXISTS(SELECT 1 FROM {temp} r WHERE {fk}); DROP TABLE {temp};", ct, cmd => { cmd.Parameters.AddWithValue("@ClientTenantId", tenant); cmd.Parameters.AddWithValue("@OutletId", outlet); });
        }
    }

    private sealed record CloudFeedScope(string HubId, int ClientTenantId, int OutletId, string HubRole, bool OperationalDataReady);
    private sealed partial record CloudFeedCheckpointRow(
        string HubId, short ContractVersion, int FeedSchemaVersion, string ContractHash,
        long LastStagedSequence, long LastAppliedSequence, long LastAcknowledgedSequence,
        long BaselineSequence, long RetentionFloorObserved, bool RequiresBaseline, string BaselineReason,
        Guid? BaselineId, Guid? LastDeliveryId, Guid? LastAppliedBatchId, Guid? LastServerBootId,
        string LastDeliveryContentHash, string BaselineContentHash);
}
