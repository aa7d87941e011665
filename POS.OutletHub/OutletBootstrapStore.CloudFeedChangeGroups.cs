/*
 * Checks that each cloud-fed row change belongs to this Hub's tenant and outlet, then replays
 * grouped changes into local dbo tables inside one caller-supplied SqlConnection and
 * SqlTransaction. ResolveParentDerivedScopesAsync must run first: it decides where tables whose
 * scope comes from a parent row belong, and PrepareCloudFeedChanges throws for any such change
 * missing from its map. PrepareCloudFeedChanges parses both images, checks stable keys and marks
 * each image as local or not. The remove and upsert group methods then take changes for a single
 * table. They seed identity maps, rewrite cloud keys to local keys, and write the rows. Both also
 * record or retire identity mappings in the shared replay plan.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared;
using POS.Shared.Dtos;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// Returns one scope verdict per change on a parent-derived table, keyed by ChangeId; changes
    /// on other tables get no entry. Dictionary.Add throws if two changes share a ChangeId.
    /// </summary>
    private static async Task<IReadOnlyDictionary<Guid, CloudFeedParentDerivedScope>> ResolveParentDerivedScopesAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        IReadOnlyCollection<OutletCloudRowChangeDto> changes,
        int expectedClientTenantId,
        int expectedOutletId,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, CloudFeedParentDerivedScope>();
        foreach (var change in changes)
        {
            var contract = OutletCloudChangeCatalog.Get(change.TableName);
            if (contract.ScopeKind is not OutletCloudChangeScopeKind.ParentDerivedStoredViaImage &&
                contract.ScopeKind is not OutletCloudChangeScopeKind.ParentDerivedMetadataOnly)
            {
                continue;
            }

            // An image that parses to null counts as not local without a database lookup, because
            // the && short-circuits.
            var beforeRow = ParseCloudFeedRow(change.BeforeJson, change.TableName, "before");
            var afterRow = ParseCloudFeedRow(change.AfterJson, change.TableName, "after");
            // The before image is judged against parent before images in the batch and the after
            // image against parent after images. A parent that moves in the same transaction
            // therefore places the child where the parent was or now is.
            var beforeLocal = beforeRow is not null &&
                await IsParentDerivedImageInScopeAsync(
                    connection,
                    transaction,
                    contract,
                    beforeRow,
                    useParentBeforeImage: true,
                    changes,
                    expectedClientTenantId,
                    expectedOutletId,
                    cancellationToken);
            var afterLocal = afterRow is not null &&
                await IsParentDerivedImageInScopeAsync(
                    connection,
                    transaction,
                    contract,
                    afterRow,
                    useParentBeforeImage: false,
                    changes,
                    expectedClientTenantId,
                    expectedOutletId,
                    cancellationToken);
            // One local side is enough: only before local is a departure from this Hub, and only
            // after local is an arrival.
            if (!beforeLocal && !afterLocal)
            {
                var parent = contract.ParentScope;
                throw new InvalidOperationException(
                    $"Cloud routed an out-of-scope dbo.{change.TableName} operation to this Hub; " +
                    $"its declared dbo.{parent!.ParentTable} parent does not belong to tenant {expectedClientTenantId} and outlet {expectedOutletId}.");
            }
            result.Add(change.ChangeId, new CloudFeedParentDerivedScope(beforeLocal, afterLocal));
        }
        return result;
    }
    /// <summary>
    /// Decides whether one child image belongs to this Hub through its declared parent. Parent
    /// images in the same batch are checked first. Otherwise the cloud parent key is mapped to the
    /// local key and the local parent row is read under lock. A parent that can't be found locally
    /// yields false rather than an error.
    /// </summary>
    private static async Task<bool> IsParentDerivedImageInScopeAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        OutletCloudChangeContract contract,
        JsonObject childRow,
        bool useParentBeforeImage,
        IReadOnlyCollection<OutletCloudRowChangeDto> changes,
        int expectedClientTenantId,
        int expectedOutletId,
        CancellationToken cancellationToken)
    {
        var parent = contract.ParentScope ??
            throw new InvalidOperationException($"dbo.{contract.TableName} has no declared parent scope.");
        // A parent can move to another Outlet/Tenant while its child keeps the same scope stamp, so child
        // stamps cannot decide ownership. Use the mutation's parent before/after image when it changed the
        // parent row. Otherwise, sequential replay follows a child whose stamps were corrected before
        // reaching that parent update, and this lifetime Hub must keep its local parent mapping alive.
        if (contract.OutletColumn is not null &&
            GetNullableInt(childRow, contract.OutletColumn) != expectedOutletId)
        {
            return false;
        }
        // A missing or JSON-null parent key is a hard error, not an out-of-scope result, because
        // ownership can't be decided without it.
        if (!TryFindJsonProperty(childRow, parent.ChildForeignKeyColumn, out var cloudParentKey) || cloudParentKey is null)
            throw new InvalidOperationException($"Cloud dbo.{contract.TableName} row is missing parent key {parent.ChildForeignKeyColumn}.");
        // Holds one verdict for each parent change in the batch whose key equals the child's
        // parent key. JsonNode.DeepEquals compares JSON values, so the number 5 and the string "5"
        // do not match.
        var parentImagesInBatch = new List<bool>();
        foreach (var change in changes.Where(item =>
                     item.TableName.Equals(parent.ParentTable, StringComparison.OrdinalIgnoreCase)))
        {
            var parentRow = ParseCloudFeedRow(
                useParentBeforeImage ? change.BeforeJson : change.AfterJson,
                parent.ParentTable,
                useParentBeforeImage ? "before" : "after");
            if (parentRow is not null &&
                TryFindJsonProperty(parentRow, parent.ParentKeyColumn, out var parentKey) &&
                parentKey is not null &&
                JsonNode.DeepEquals(parentKey, cloudParentKey))
            {
                parentImagesInBatch.Add(IsDeclaredParentInScope(parent, parentRow, expectedClientTenantId, expectedOutletId));
            }
        }
        if (parentImagesInBatch.Count > 0)
        {
            // For example, two updates to the same parent that give [true, false] throw here,
            // while [true, true] returns true.
            if (parentImagesInBatch.Distinct().Count() != 1)
                throw new InvalidOperationException(
                    $"Cloud transaction contains conflicting scope images for dbo.{parent.ParentTable} parent {parent.ParentKeyColumn} of dbo.{contract.TableName}.");
            return parentImagesInBatch[0];
        }
        // No parent image in the batch, so the parent's current state in the local database
        // decides.
        var cloudMetadata = await ReadMergeMetadataAsync(connection, transaction, parent.ParentTable, cancellationToken);
        // The lookup below builds a key-only row from the single declared key column. A composite
        // key, or a key under another name, can't be mapped that way and throws.
        if (cloudMetadata.PrimaryKeys.Count != 1 ||
            !cloudMetadata.PrimaryKeys[0].Equals(parent.ParentKeyColumn, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Declared parent scope for dbo.{contract.TableName} no longer matches the primary key of " +
                $"dbo.{parent.ParentTable}.");
        }
        // A one-property row holding only the cloud key, in the shape that ReadMappedLocalKeyAsync
        // takes. It is deep-cloned because a JsonNode can have only one parent.
        var cloudParentLookup = new JsonObject
        {
            [cloudMetadata.PrimaryKeys[0]] = cloudParentKey.DeepClone()
        };
        // A child can lazily create its parent mapping (for example Outlets -> Tenants). Resolve through
        // the same identity map normally prepared before a sync batch; if this transaction-local parent
        // is genuinely new, cloud identity cannot exist locally and remains fail-closed.
        var localParent = cloudMetadata.HasIdentity
            ? await ReadMappedLocalKeyAsync(connection, transaction, parent.ParentTable, cloudParentLookup, cancellationToken)
            : cloudParentLookup;
        if (localParent is null)
            return false;
        var localParentKey = FindJsonProperty(localParent, parent.ParentKeyColumn) ??
            throw new InvalidOperationException($"Cloud identity map for dbo.{parent.ParentTable} is missing key column {parent.ParentKeyColumn}.");
        // TOP(2) lets a second matching row be detected without reading more. HOLDLOCK keeps the
        // read range locked until the transaction ends, so the parent can't change scope before
        // commit.
        await using var command = new SqlCommand
        {
            Connection = connection,
            Transaction = transaction,
            CommandText = parent.ParentOutletColumn is null
                ? $"SELECT TOP(2) {Quote(parent.ParentTenantColumn)} FROM dbo.{Quote(parent.ParentTable)} WITH(HOLDLOCK) WHERE {Quote(parent.ParentKeyColumn)}=@ParentKey;"
                : $"SELECT TOP(2) {Quote(parent.ParentTenantColumn)},{Quote(parent.ParentOutletColumn)} FROM dbo.{Quote(parent.ParentTable)} WITH(HOLDLOCK) WHERE {Quote(parent.ParentKeyColumn)}=@ParentKey;"
        };
        // The key is turned into a JSON element and then into a plain scalar, so the parameter
        // holds a CLR value rather than a JsonNode.
        command.Parameters.AddWithValue("@ParentKey",
            ConvertJsonScalar(JsonSerializer.SerializeToElement(localParentKey, CloudFeedJson)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No local parent row under the mapped key means the child is treated as out of scope.
        if (!await reader.ReadAsync(cancellationToken))
            return false;
        var tenantId = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
        // The outlet stays null when the parent has no outlet column or the column is NULL. A NULL
        // outlet then fails the outlet comparison below.
        int? outletId = parent.ParentOutletColumn is not null && !reader.IsDBNull(1)
            ? Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture)
            : null;
        if (await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"Declared parent key for dbo.{contract.TableName} matched multiple dbo.{parent.ParentTable} rows.");
        // A tenant-only parent passes on the tenant match alone; otherwise the outlet must match
        // too.
        return tenantId == expectedClientTenantId &&
            (parent.ParentOutletColumn is null || outletId == expectedOutletId);
    }
    /// <summary>
    /// The same tenant and outlet test as the database path, applied to a parent image from the
    /// batch. A null value never equals the expected int.
    /// </summary>
    private static bool IsDeclaredParentInScope(
        OutletCloudChangeParentScope parent,
        JsonObject parentRow,
        int expectedClientTenantId,
        int expectedOutletId)
        => GetNullableInt(parentRow, parent.ParentTenantColumn) == expectedClientTenantId &&
            (parent.ParentOutletColumn is null ||
             GetNullableInt(parentRow, parent.ParentOutletColumn) == expectedOutletId);
    /// <summary>
    /// Parses each change once and keeps input order. Each stable key is checked before any scope
    /// test. Parent-derived tables take the verdicts resolved earlier; all other tables are tested
    /// on their own row stamps.
    /// </summary>
    private static IReadOnlyList<CloudFeedPreparedChange> PrepareCloudFeedChanges(
        IReadOnlyCollection<OutletCloudRowChangeDto> changes,
        IReadOnlyDictionary<Guid, CloudFeedParentDerivedScope> parentDerivedScopes,
        int expectedClientTenantId,
        int expectedOutletId)
    {
        var prepared = new List<CloudFeedPreparedChange>(changes.Count);
        foreach (var change in changes)
        {
            var contract = OutletCloudChangeCatalog.Get(change.TableName);
            var before = ParseCloudFeedRow(change.BeforeJson, change.TableName, "before");
            var after = ParseCloudFeedRow(change.AfterJson, change.TableName, "after");
            ValidateChangeStableKey(change, contract, before, after);
            // A parent-derived change with no resolved verdict throws, which enforces that scope
            // resolution ran first on the same batch.
            CloudFeedParentDerivedScope? parentScope = contract.ScopeKind is OutletCloudChangeScopeKind.ParentDerivedStoredViaImage
                or OutletCloudChangeScopeKind.ParentDerivedMetadataOnly
                    ? parentDerivedScopes.TryGetValue(change.ChangeId, out var validatedScope)
                        ? validatedScope
                        : throw new InvalidOperationException(
                            $"Cloud parent scope for dbo.{change.TableName} was not validated before replay.")
                    : null;
            // The ?? falls back to the row's own stamps only when parentScope is null, meaning the
            // table is not parent-derived. A missing image is never local, whatever the parent
            // verdict says.
            var beforeLocal = before is not null &&
                (parentScope?.BeforeLocal ?? IsCloudFeedRowInScope(
                    contract,
                    before,
                    expectedClientTenantId,
                    expectedOutletId));
            var afterLocal = after is not null &&
                (parentScope?.AfterLocal ?? IsCloudFeedRowInScope(
                    contract,
                    after,
                    expectedClientTenantId,
                    expectedOutletId));
            if (!beforeLocal && !afterLocal)
                throw new InvalidOperationException(
                    $"Cloud routed an out-of-scope dbo.{change.TableName} operation to this Hub.");
            prepared.Add(new CloudFeedPreparedChange(change, contract, before, after, beforeLocal, afterLocal));
        }
        return prepared;
    }
    /// <summary>
    /// Applies the delete side of a group, so every change is taken to share the first change's
    /// table contract. Only in-scope images are seeded into identity maps and rewritten to local
    /// keys. Rows are then deleted in one pass before the old cloud identities are retired.
    /// </summary>
    private static async Task ApplyCloudFeedRemoveGroupAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        IReadOnlyList<CloudFeedPreparedChange> changes,
        int expectedClientTenantId,
        int expectedOutletId,
        CloudFeedReplayPlan replayPlan,
        CancellationToken cancellationToken)
    {
        if (changes.Count == 0)
            return;
        var contract = changes[0].Contract;
        await SeedCloudFeedIdentityMapsAsync(
            connection,
            transaction,
            contract.TableName,
            changes.SelectMany(change => new[] { change.BeforeLocal ? change.Before : null, change.AfterLocal ? change.After : null })
                .OfType<JsonObject>()
                .ToArray(),
            replayPlan,
            cancellationToken);
        var rowsToDelete = new List<JsonObject>();
        var identitiesToDelete = new List<(JsonObject Row, long Sequence)>();
        foreach (var prepared in changes)
        {
            var beforeForeignKeys = prepared.BeforeLocal && prepared.Before is not null
                ? await RewriteCanonicalCloudFeedRowAsync(connection, transaction, prepared.Change.TableName, prepared.Before, replayPlan, cancellationToken)
                : null;
            var afterForeignKeys = prepared.AfterLocal && prepared.After is not null
                ? await RewriteCanonicalCloudFeedRowAsync(connection, transaction, prepared.Change.TableName, prepared.After, replayPlan, cancellationToken)
                : null;
            // A row is removed for a Delete, or for an Update whose local before image either
            // leaves scope or ends on a different stable key after rewriting. For example, an
            // update moving a row from outlet 3 to outlet 9 on the outlet-3 Hub deletes the old
            // row. An update that keeps the same key in scope removes nothing here.
            var firstRemovesRow = prepared.Change.Action == "Delete" ||
                (prepared.Change.Action == "Update" &&
                 prepared.BeforeLocal &&
                 beforeForeignKeys is not null &&
                 (!prepared.AfterLocal || afterForeignKeys is null ||
                  !StableKeysEqual(contract, beforeForeignKeys, afterForeignKeys)));
            if (firstRemovesRow)
            {
                // A Delete whose before image is out of scope or missing reaches here with a null
                // key set and throws.
                if (beforeForeignKeys is null || prepared.Before is null)
                    throw new InvalidOperationException(
                        $"Cloud removal for dbo.{prepared.Change.TableName} has no in-scope before image.");
                rowsToDelete.Add(beforeForeignKeys);
                identitiesToDelete.Add((prepared.Before, prepared.Change.Sequence));
            }
        }
        // Deletes go first and identity marking second, each identity keeping its change Sequence.
        await DeleteCloudFeedRowsAsync(connection, transaction, contract, rowsToDelete, cancellationToken);
        await MarkCloudIdentitiesDeletedAsync(
            connection,
            transaction,
            contract,
            identitiesToDelete,
            replayPlan,
            cancellationToken);
    }
    /// <summary>
    /// Applies the insert and update side of a group for one table. Only in-scope after images are
    /// rewritten to local keys and merged in a single UpsertTableAsync call. Identities whose cloud
    /// primary key changed are then retired, and identities are recorded for every written row.
    /// </summary>
    private static async Task ApplyCloudFeedUpsertGroupAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        IReadOnlyList<CloudFeedPreparedChange> changes,
        int expectedClientTenantId,
        int expectedOutletId,
        bool isPrimary,
        CloudFeedReplayPlan replayPlan,
        CancellationToken cancellationToken)
    {
        if (changes.Count == 0)
            return;
        var contract = changes[0].Contract;
        // Only after images that will be written are seeded; images that leave scope were handled
        // by the remove group.
        await SeedCloudFeedIdentityMapsAsync(
            connection,
            transaction,
            contract.TableName,
            changes.Where(change => change.AfterLocal && change.After is not null)
                .Select(change => change.After!)
                .ToArray(),
            replayPlan,
            cancellationToken);
        var translated = new List<(CloudFeedPreparedChange Prepared, JsonObject Row)>();
        foreach (var prepared in changes)
        {
            // Departures and images with no after row are skipped; they were handled by the remove
            // group.
            if (!prepared.AfterLocal || prepared.After is null)
                continue;
            var row = await RewriteCanonicalCloudFeedRowAsync(connection, transaction, prepared.Change.TableName, prepared.After, replayPlan, cancellationToken);
            translated.Add((prepared, row));
        }
        if (translated.Count == 0)
            return;
        var metadata = replayPlan.MetadataByTable[contract.TableName];
        // Refuse incomplete rows before the combined upsert. A transaction is atomic; failing here leaves
        // the whole batch and every later checkpoint untouched for replay by the matching backend/classifier.
        var seenStableKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in translated)
        {
            var row = item.Row;
            // Take(8) caps how many missing column names the error lists.
            var missingColumns = metadata.InsertColumns.Where(column => !ContainsJsonProperty(row, column)).Take(8).ToArray();
            if (missingColumns.Length > 0)
                throw new InvalidOperationException(
                    $"Cloud dbo.{contract.TableName} row image is incomplete (missing {string.Join(", ", missingColumns)}). " +
                    "The retained batch needs a payload-capable matching release; no checkpoint was advanced.");
            var stableKeyJson = BuildJsonKey(row, contract.StableKeyColumns, contract.TableName).ToJsonString(CloudFeedJson);
            if (!seenStableKeys.Add(stableKeyJson))
                throw new InvalidOperationException(
                    $"Cloud transaction contains duplicate final stable keys for dbo.{contract.TableName}; the complete source batch was retained without replay.");
        }
        // The rows are sent as one JSON array, and the content hash is the uppercase hex SHA-256
        // of that array's UTF-8 text.
        var rowsJson = new JsonArray(translated.Select(item => item.Row.DeepClone()).ToArray()).ToJsonString(CloudFeedJson);
        await UpsertTableAsync(connection, transaction, new OutletBootstrapTableDto
        {
            TableName = contract.TableName,
            RowCount = translated.Count,
            RowsJson = rowsJson,
            ContentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rowsJson)))
        }, expectedClientTenantId, expectedOutletId, cancellationToken, isPrimary, metadata);
        var identitiesToDelete = new List<(JsonObject Row, long Sequence)>();
        // Compares the cloud before and after images, not the rewritten row. An Update that
        // changed the cloud primary key leaves the old cloud identity behind to be marked deleted.
        foreach (var (prepared, row) in translated)
            if (prepared.Change.Action == "Update" &&
                prepared.Before is not null &&
                !CloudPrimaryKeysEqual(metadata, prepared.Before, prepared.After))
                identitiesToDelete.Add((prepared.Before, prepared.Change.Sequence));
        await MarkCloudIdentitiesDeletedAsync(
            connection,
            transaction,
            contract,
            identitiesToDelete,
            replayPlan,
            cancellationToken);
        // Each record pairs the cloud after image with the rewritten local row, so the identity
        // map links cloud and local keys at that Sequence.
        await RecordCloudIdentitiesForRowsAsync(
            connection,
            transaction,
            contract,
            translated.Select(item => new CloudFeedIdentitySource(item.Prepared.After, item.Row, item.Prepared.Change.Sequence)).ToArray(),
            expectedClientTenantId,
            expectedOutletId,
            replayPlan,
            cancellationToken);
    }
    /// <summary>
    /// Deletes rows matched on the contract's stable key columns by bulk-copying the keys into a
    /// per-call temp table and joining it to the target. Empty input returns before any SQL runs.
    /// </summary>
    private static async Task DeleteCloudFeedRowsAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        OutletCloudChangeContract contract,
        IReadOnlyCollection<JsonObject> rows,
        CancellationToken cancellationToken)
    {
        if (rows.Count == 0) return;
        // Duplicate keys keep only their first row, so each key is copied to the temp table once.
        var distinctRows = rows
            .GroupBy(row => BuildJsonKey(row, contract.StableKeyColumns, contract.TableName).ToJsonString(CloudFeedJson), StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        // A new GUID in N format keeps each call's temp table name unique and free of hyphens.
        var tempName = $"#CloudFeedDelete_{Guid.NewGuid():N}";
        var columns = string.Join(",", contract.StableKeyColumns.Select(Quote));
        // SELECT TOP(0) INTO copies the key columns' types from the target table without copying
        // any rows.
        await ExecuteAsync(connection, transaction, $"SELECT TOP(0) {columns} INTO {tempName} FROM dbo.{Quote(contract.TableName)};", cancellationToken);
        var schema = new DataTable(contract.TableName) { Locale = CultureInfo.InvariantCulture };
        await using (var schemaCommand = new SqlCommand($"SELECT TOP(0) {columns} FROM dbo.{Quote(contract.TableName)};", connection, transaction))
        await using (var schemaReader = await schemaCommand.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cancellationToken))
            schema.Load(schemaReader);
        // Cleared so key values from JSON can be assigned even where the schema marks a column as
        // identity or read-only.
        foreach (DataColumn column in schema.Columns) { column.AutoIncrement = false; column.ReadOnly = false; }
        foreach (var jsonRow in distinctRows)
        {
            var row = schema.NewRow();
            foreach (DataColumn column in schema.Columns)
            {
                if (!TryFindJsonProperty(jsonRow, column.ColumnName, out var node))
                    throw new InvalidOperationException($"Cloud delete for dbo.{contract.TableName} is missing stable key {column.ColumnName}.");
                // A JSON null becomes DBNull; a missing property throws instead, because an absent
                // key would silently match nothing.
                row[column] = node is null ? DBNull.Value : ConvertJson(JsonSerializer.SerializeToElement(node, CloudFeedJson), column.DataType);
            }
            schema.Rows.Add(row);
        }
        // KeepIdentity keeps the supplied key values when the temp table has an identity column
        // copied from the target, rather than letting it generate new ones.
        using (var bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.KeepIdentity, transaction) { DestinationTableName = tempName, BatchSize = 500, BulkCopyTimeout = 120 })
        {
            foreach (DataColumn column in schema.Columns) bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
            await bulk.WriteToServerAsync(schema, cancellationToken);
        }
        // Each key column matches when equal or when both sides are NULL, because plain = never
        // matches NULL. With key columns A and B the predicate has two such clauses joined by AND.
        var predicate = string.Join(" AND ", contract.StableKeyColumns.Select(column => $"(target.{Quote(column)}=source.{Quote(column)} OR (target.{Quote(column)} IS NULL AND source.{Quote(column)} IS NULL))"));
        // The temp table is dropped in the same batch as the delete, so repeated calls in one
        // transaction don't pile up temp tables.
        await ExecuteAsync(connection, transaction, $"DELETE target FROM dbo.{Quote(contract.TableName)} target JOIN {tempName} source ON {predicate}; DROP TABLE {tempName};", cancellationToken);
    }
}
