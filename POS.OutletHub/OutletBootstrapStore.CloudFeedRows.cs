/*
 * Applies Cloud feed rows to the local outlet database inside the caller's SQL transaction. It
 * tests whether a row belongs to the outlet's tenant and outlet scope, upserts complete row images
 * through the shared table upsert, and deletes rows by stable key. It also records or tombstones
 * Cloud-to-local primary-key mappings in cloud_sync.CloudToLocalIdentityMap. Mappings are looked
 * up by table name plus a SHA-256 of the key's JSON, and the stored JSON is compared to catch hash
 * collisions. An optional CloudFeedReplayPlan caches merge metadata and mappings so one replay
 * avoids repeated reads, and each mapping write updates that cache after the SQL succeeds.
 */
#pragma warning disable CA1416
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using POS.Infrastructure;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// Each scope kind is matched against the outlet's tenant and outlet ids. A null tenant or
    /// outlet never equals an int, so a row that lacks the column fails every kind that compares
    /// it. For example, ClientTenantOrGlobal accepts a row with a null tenant but ClientTenant
    /// rejects it. ClientOrSystemOutlet and Account ignore the tenant entirely, and unknown kinds
    /// are rejected.
    /// </summary>
    private static bool IsCloudFeedRowInScope(OutletCloudChangeContract contract,JsonObject row,int expectedClientTenantId,int expectedOutletId)
    {
        // A contract without a tenant column leaves tenant null, so any kind that compares the
        // tenant evaluates to false.
        var tenant=contract.TenantColumn is null?null:GetNullableInt(row,contract.TenantColumn);
        var rowOutlet=contract.OutletColumn is null?null:GetNullableInt(row,contract.OutletColumn);
        var secondaryOutlet=contract.SecondaryOutletColumn is null?null:GetNullableInt(row,contract.SecondaryOutletColumn);
        return contract.ScopeKind switch
        {
            OutletCloudChangeScopeKind.Global=>true,
            OutletCloudChangeScopeKind.ClientTenant=>tenant==expectedClientTenantId,
            OutletCloudChangeScopeKind.ClientTenantOrGlobal=>!tenant.HasValue||tenant==expectedClientTenantId,
            OutletCloudChangeScopeKind.Outlet=>tenant==expectedClientTenantId&&rowOutlet==expectedOutletId,
            OutletCloudChangeScopeKind.ClientGeneralOrOutlet=>tenant==expectedClientTenantId&&(!rowOutlet.HasValue||rowOutlet==expectedOutletId),
            OutletCloudChangeScopeKind.ClientOutletOrSecondary=>tenant==expectedClientTenantId&&(rowOutlet==expectedOutletId||secondaryOutlet==expectedOutletId),
            OutletCloudChangeScopeKind.ClientOutletOrDefault=>tenant==expectedClientTenantId&&(rowOutlet==expectedOutletId||rowOutlet==contract.DefaultOutletId),
            OutletCloudChangeScopeKind.ClientOrSystemOutlet=>contract.OutletColumn is null||rowOutlet==expectedOutletId,
            OutletCloudChangeScopeKind.Account=>rowOutlet==expectedOutletId,
            _=>false
        };
    }
    /// <summary>
    /// A missing property and a JSON null both give null. A number is accepted as an int, or as a
    /// long inside int range: 42 gives 42, while 3000000000 or a string such as "42" throws instead
    /// of widening or parsing.
    /// </summary>
    private static int? GetNullableInt(JsonObject row,string property)
    {
        var value=FindJsonProperty(row,property); if(value is null) return null;
        if(value is JsonValue jsonValue&&jsonValue.TryGetValue<int>(out var exact)) return exact;
        if(value is JsonValue jsonLong&&jsonLong.TryGetValue<long>(out var wide)&&wide is>=int.MinValue and<=int.MaxValue) return (int)wide;
        throw new InvalidOperationException($"Cloud row scope property '{property}' is not an integer.");
    }
    private static async Task<JsonObject?> ReadMappedLocalKeyCachedAsync(SqlConnection connection,SqlTransaction transaction,string tableName,JsonObject cloudKey,CloudFeedReplayPlan replayPlan,CancellationToken cancellationToken)
    {
        // A cached null is a known absence, so a key already found unmapped is not queried again.
        // Values are cloned on the way in and on the way out, so callers can mutate the result
        // without corrupting the cache.
        var cacheKey=IdentityMapCacheKey(tableName,cloudKey);
        if(replayPlan.IdentityMappings.TryGetValue(cacheKey,out var cached))return cached?.DeepClone().AsObject();
        var result=await ReadMappedLocalKeyAsync(connection,transaction,tableName,cloudKey,cancellationToken);
        replayPlan.IdentityMappings[cacheKey]=result?.DeepClone().AsObject();return result;
    }
    /// <summary>
    /// The full key JSON is included next to its hash, so two different keys can never share a
    /// cache entry even if their hashes collide. The table name is upper-cased, so lookups ignore
    /// the table name's case.
    /// </summary>
    private static string IdentityMapCacheKey(string tableName,JsonObject cloudKey){var json=cloudKey.ToJsonString(CloudFeedJson);return $"{tableName.ToUpperInvariant()}\n{HashCloudIdentityKey(json)}\n{json}";}
    private static async Task<JsonObject?> ReadMappedLocalKeyAsync(SqlConnection connection,SqlTransaction transaction,string tableName,JsonObject cloudKey,CancellationToken cancellationToken)
    {
        // Hashing must use the same serializer options and property order as the writes.
        // BuildJsonKey fixes the order as the primary-key column order.
        var json=cloudKey.ToJsonString(CloudFeedJson);var hash=HashCloudIdentityKey(json);
        // HOLDLOCK keeps the read range locked until the transaction ends, so no other transaction
        // can insert a mapping for this key in the meantime. Tombstoned mappings count as absent.
        await using var command=new SqlCommand("""
SELECT CloudKeyJson,LocalKeyJson
FROM cloud_sync.CloudToLocalIdentityMap WITH(HOLDLOCK)
WHERE SchemaName=N'dbo' AND TableName=@TableName AND CloudKeyHash=@CloudKeyHash
  AND IsDeleted=0;
""",connection,transaction);
        command.Parameters.AddWithValue("@TableName",tableName);command.Parameters.AddWithValue("@CloudKeyHash",hash);
        await using var reader=await command.ExecuteReaderAsync(CommandBehavior.SingleRow,cancellationToken);if(!await reader.ReadAsync(cancellationToken))return null;
        var storedCloudKey=JsonNode.Parse(reader.GetString(0))!;
        // The hash only narrows the search; a stored key whose JSON differs is treated as a
        // collision and fails rather than returning another row's local key.
        if(!JsonNode.DeepEquals(storedCloudKey,cloudKey))throw new InvalidOperationException($"Cloud identity-map hash collision detected for dbo.{tableName}.");
        return JsonNode.Parse(reader.GetString(1)) as JsonObject??throw new InvalidOperationException($"Local identity map for dbo.{tableName} is invalid JSON.");
    }
    /// <summary>
    /// Completeness is checked first, so a partial image never reaches the upsert. The row is then
    /// wrapped as a one-row table DTO with the same content hash form as bootstrap tables, and
    /// UpsertTableAsync applies it.
    /// </summary>
    private static async Task UpsertCloudFeedRowAsync(SqlConnection connection,SqlTransaction transaction,string tableName,JsonObject row,int expectedClientTenantId,int expectedOutletId,bool isPrimary,CancellationToken cancellationToken)
    {
        await ValidateCloudFeedImageCompletenessAsync(connection,transaction,tableName,row,cancellationToken);
        var rowsJson=new JsonArray(row.DeepClone()).ToJsonString(CloudFeedJson);
        var dto=new OutletBootstrapTableDto{TableName=tableName,RowCount=1,RowsJson=rowsJson,ContentHash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rowsJson)))};
        await UpsertTableAsync(connection,transaction,dto,expectedClientTenantId,expectedOutletId,cancellationToken,isPrimary,null);
    }
    private static async Task ValidateCloudFeedImageCompletenessAsync(SqlConnection connection,SqlTransaction transaction,string tableName,JsonObject row,CancellationToken cancellationToken)
    {
        // The query lists every stored column of the local table, skipping computed columns and
        // system type 189 (rowversion). None of these can be written.
        await using var command=new SqlCommand("""
SELECT c.name
FROM sys.columns c
WHERE c.object_id=OBJECT_ID(N'dbo.'+@TableName)
  AND c.is_computed=0 AND c.system_type_id<>189
ORDER BY c.column_id;
""",connection,transaction);
        command.Parameters.AddWithValue("@TableName",tableName);
        var missing=new List<string>();
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken))
        {
            var column=reader.GetString(0);
            if(!ContainsJsonProperty(row,column))missing.Add(column);
        }
        // Only the first eight missing names are shown, to keep the message short. Throwing lets
        // the caller's transaction fail without applying the row.
        if(missing.Count>0)throw new InvalidOperationException(
            $"Cloud dbo.{tableName} row image is incomplete (missing {string.Join(", ",missing.Take(8))}). The retained batch needs a payload-capable matching release; no checkpoint was advanced.");
    }
    /// <summary>
    /// Every stable key column must be present in the row, even with a null value. A null becomes
    /// IS NULL, because = NULL never matches. Deleting zero rows is not an error.
    /// </summary>
    private static async Task DeleteCloudFeedRowAsync(SqlConnection connection,SqlTransaction transaction,OutletCloudChangeContract contract,JsonObject row,CancellationToken cancellationToken)
    {
        await using var command=new SqlCommand{Connection=connection,Transaction=transaction};
        var predicates=new List<string>(contract.StableKeyColumns.Count);
        for(var i=0;i<contract.StableKeyColumns.Count;i++)
        {
            var column=contract.StableKeyColumns[i];
            if(!TryFindJsonProperty(row,column,out var value))throw new InvalidOperationException($"Cloud delete for dbo.{contract.TableName} is missing stable key {column}.");
            if(value is null)predicates.Add($"{Quote(column)} IS NULL");
            else{var parameter=$"@p{i}";predicates.Add($"{Quote(column)}={parameter}");command.Parameters.AddWithValue(parameter,ConvertJsonScalar(System.Text.Json.JsonSerializer.SerializeToElement(value,CloudFeedJson)));}
        }
        command.CommandText=$"DELETE FROM dbo.{Quote(contract.TableName)} WHERE {string.Join(" AND ",predicates)};";
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Compares only the stable-key projections, so changes to other columns do not count. A
    /// missing key column throws instead of returning false.
    /// </summary>
    private static bool StableKeysEqual(OutletCloudChangeContract contract,JsonObject before,JsonObject after)=>JsonNode.DeepEquals(BuildJsonKey(before,contract.StableKeyColumns,contract.TableName),BuildJsonKey(after,contract.StableKeyColumns,contract.TableName));
    private static bool CloudPrimaryKeysEqual(MergeMetadata metadata,JsonObject before,JsonObject after)=>JsonNode.DeepEquals(BuildJsonKey(before,metadata.PrimaryKeys,"row"),BuildJsonKey(after,metadata.PrimaryKeys,"row"));
    /// <summary>
    /// The key keeps the column order and spelling from the list, whatever the row's order or
    /// casing. That keeps its JSON, and so its hash, canonical. Values are deep-cloned because a
    /// JsonNode can belong to only one parent.
    /// </summary>
    private static JsonObject BuildJsonKey(JsonObject row,IReadOnlyList<string> columns,string tableName)
    {
        var key=new JsonObject();foreach(var column in columns)
        {
            if(!TryFindJsonProperty(row,column,out var value))throw new InvalidOperationException($"Cloud dbo.{tableName} row is missing key column {column}.");
            key[column]=value?.DeepClone();
        }
        return key;
    }
    /// <summary>
    /// All three lookups ignore case and take the first match. TryFindJsonProperty alone
    /// distinguishes a present null from an absent property.
    /// </summary>
    private static bool ContainsJsonProperty(JsonObject row,string property)=>row.Any(item=>item.Key.Equals(property,StringComparison.OrdinalIgnoreCase));
    private static JsonNode? FindJsonProperty(JsonObject row,string property)=>row.FirstOrDefault(item=>item.Key.Equals(property,StringComparison.OrdinalIgnoreCase)).Value;
    private static bool TryFindJsonProperty(JsonObject row,string property,out JsonNode? value)
    {
        foreach(var item in row)if(item.Key.Equals(property,StringComparison.OrdinalIgnoreCase)){value=item.Value;return true;}
        value=null;return false;
    }
    /// <summary>
    /// An existing key keeps its casing, so setting "id" on a row holding "Id" overwrites it
    /// instead of adding a second property. A missing key gives a null name, so the given name is
    /// used.
    /// </summary>
    private static void SetJsonProperty(JsonObject row,string property,JsonNode? value)
    {
        var existing=row.FirstOrDefault(item=>item.Key.Equals(property,StringComparison.OrdinalIgnoreCase)).Key;
        row[string.IsNullOrEmpty(existing)?property:existing]=value;
    }
    private static string HashCloudIdentityKey(string json)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    /// <summary>
    /// The Cloud key comes from the Cloud row's primary key. The local key comes from finding the
    /// just-written local row by stable key, and no unique match throws. The mapping is then
    /// upserted as live and cached.
    /// </summary>
    private static async Task RecordCloudIdentityForRowAsync(SqlConnection connection,SqlTransaction transaction,OutletCloudChangeContract contract,JsonObject cloudRow,JsonObject localMatchRow,int expectedClientTenantId,int expectedOutletId,long journalSequence,CancellationToken cancellationToken,CloudFeedReplayPlan? replayPlan=null)
    {
        var metadata=replayPlan is not null&&replayPlan.MetadataByTable.TryGetValue(contract.TableName,out var cached)?cached:await ReadMergeMetadataAsync(connection,transaction,contract.TableName,cancellationToken);
        // A table without a primary key yields an empty key, so every row would share one mapping;
        // this check fails before that can happen.
        if(metadata.PrimaryKeys.Count==0)throw new InvalidOperationException($"Cloud identity mapping requires a primary key on dbo.{contract.TableName}.");
        var cloudKey=BuildJsonKey(cloudRow,metadata.PrimaryKeys,contract.TableName);
        var localKey=await ReadLocalPrimaryKeyByStableKeyAsync(connection,transaction,contract,metadata,localMatchRow,cancellationToken)
            ?? throw new InvalidOperationException($"Cloud dbo.{contract.TableName} row committed without a unique local stable-key match; the feed transaction was rolled back.");
        var scope=ResolveIdentityMapScope(contract,cloudRow,expectedClientTenantId,expectedOutletId);
        await UpsertCloudIdentityMapAsync(connection,transaction,contract.TableName,scope.CloudTenantId,scope.CloudOutletId,cloudKey,localKey,journalSequence,false,cancellationToken);
        if(replayPlan!=null)replayPlan.IdentityMappings[IdentityMapCacheKey(contract.TableName,cloudKey)]=localKey.DeepClone().AsObject();
    }
    /// <summary>
    /// Tombstones the mapping instead of deleting it. Lookups already filter IsDeleted=0, so
    /// caching null gives the same answer as the database.
    /// </summary>
    private static async Task MarkCloudIdentityDeletedAsync(SqlConnection connection,SqlTransaction transaction,OutletCloudChangeContract contract,JsonObject cloudRow,long journalSequence,CancellationToken cancellationToken,CloudFeedReplayPlan? replayPlan=null)
    {
        var metadata=replayPlan is not null&&replayPlan.MetadataByTable.TryGetValue(contract.TableName,out var cached)?cached:await ReadMergeMetadataAsync(connection,transaction,contract.TableName,cancellationToken);
        var cloudKey=BuildJsonKey(cloudRow,metadata.PrimaryKeys,contract.TableName);
        var cloudKeyJson=cloudKey.ToJsonString(CloudFeedJson);var hash=HashCloudIdentityKey(cloudKeyJson);
        // The collision check also covers tombstoned rows. It raises error 51869 before any
        // update, so the caller's transaction receives an error.
        await using var command=new SqlCommand("""
IF EXISTS
(
    SELECT 1 FROM cloud_sync.CloudToLocalIdentityMap
    WHERE SchemaName=N'dbo' AND TableName=@TableName AND CloudKeyHash=@CloudKeyHash
      AND CloudKeyJson<>@CloudKeyJson
)
    THROW 51869,'Cloud identity-map hash collision detected while deleting a row.',1;

UPDATE cloud_sync.CloudToLocalIdentityMap
SET IsDeleted=1,LastSeenJournalSequence=@Sequence,UpdatedAtUtc=SYSUTCDATETIME()
WHERE SchemaName=N'dbo' AND TableName=@TableName AND CloudKeyHash=@CloudKeyHash
  AND CloudKeyJson=@CloudKeyJson;
""",connection,transaction);
        command.Parameters.AddWithValue("@TableName",contract.TableName);command.Parameters.AddWithValue("@CloudKeyHash",hash);command.Parameters.AddWithValue("@CloudKeyJson",cloudKeyJson);command.Parameters.AddWithValue("@Sequence",journalSequence);
        await command.ExecuteNonQueryAsync(cancellationToken);
        if(replayPlan!=null)replayPlan.IdentityMappings[IdentityMapCacheKey(contract.TableName,cloudKey)]=null;
    }
    /// <summary>
    /// The table's merge metadata must already be in the plan, because the indexer throws for a
    /// missing table. localKeys must line up with rows by index.
    /// </summary>
    private static async Task RecordCloudIdentitiesForRowsAsync(SqlConnection connection,SqlTransaction transaction,OutletCloudChangeContract contract,IReadOnlyList<CloudFeedIdentitySource> rows,int expectedClientTenantId,int expectedOutletId,CloudFeedReplayPlan replayPlan,CancellationToken cancellationToken)
    {
        if(rows.Count==0)return;
        var metadata=replayPlan.MetadataByTable[contract.TableName];
        var localKeys=await ReadLocalPrimaryKeysByStableKeysAsync(connection,transaction,contract,metadata,rows.Select(row=>row.LocalMatchRow).ToArray(),cancellationToken);
        var entries=new List<CloudFeedIdentityEntry>(rows.Count);
        for(var i=0;i<rows.Count;i++)
        {
            var source=rows[i];
            var cloudKey=BuildJsonKey(source.CloudRow,metadata.PrimaryKeys,contract.TableName);
            var localKey=localKeys[i];
            var scope=ResolveIdentityMapScope(contract,source.CloudRow,expectedClientTenantId,expectedOutletId);
            entries.Add(CreateCloudFeedIdentityEntry(contract.TableName,scope.CloudTenantId,scope.CloudOutletId,cloudKey,localKey,source.Sequence,false));
        }
        // All entries are written in one call, and the cache is updated only after that call
        // completes.
        await WriteCloudIdentityEntriesAsync(connection,transaction,entries,cancellationToken);
        foreach(var entry in entries)
        {
            // The cache is refilled from each entry's stored JSON, so it holds exactly what was
            // written.
            var cloudKey=JsonNode.Parse(entry.CloudKeyJson)?.AsObject()??throw new InvalidOperationException("A generated Cloud identity key is invalid JSON.");
            var localKey=JsonNode.Parse(entry.LocalKeyJson)?.AsObject()??throw new InvalidOperationException("A generated local identity key is invalid JSON.");
            replayPlan.IdentityMappings[IdentityMapCacheKey(contract.TableName,cloudKey)]=localKey;
        }
    }
}
