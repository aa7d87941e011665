/*
 * Translates cloud-side foreign key values in replayed feed rows into the local keys of their
 * parent rows. Both methods build a parent-key object from each foreign key's child columns. They
 * skip foreign keys whose parent is neither in the change catalog nor a primary-catalog identity
 * table, and foreign keys whose parent primary key does not line up with the foreign key. The
 * seeding method looks up many of these keys at once and stores the results in the replay plan's
 * IdentityMappings. The rewrite method then reads one row's mappings, through the plan's cached
 * lookup when a plan is given, and copies the local values into a cloned row.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
	// Cloud JSON is canonicalized once and hashed as the lookup key.
	private static async Task SeedCloudFeedIdentityMapsAsync(
		SqlConnection connection,
		SqlTransaction transaction,
		string childTable,
		IReadOnlyCollection<JsonObject> rows,
		CloudFeedReplayPlan replayPlan,
		CancellationToken cancellationToken)
	{
		// With no rows there is nothing to seed, so no query is sent.
		if (rows.Count == 0)
		{
			return;
		}

		// Keys waiting to be looked up, grouped by parent table (case-insensitive) and then by
		// hash, so each distinct key is queried once per table.
		var uploadsByParent = new Dictionary<string, Dictionary<string, (string CloudKeyJson, JsonObject CloudKey)>>(
			StringComparer.OrdinalIgnoreCase);
		var foreignKeys = replayPlan.ForeignKeys.Where(fk => string.Equals(fk.ChildTable, childTable, StringComparison.Ordinal));
		foreach (var foreignKey in foreignKeys)
		{
			OutletCloudChangeContract? metadata = null;
			try
			{
				metadata = OutletCloudChangeCatalog.Get(foreignKey.ParentTable);
			}
			catch (InvalidOperationException)
			{
				// A parent unknown to the change catalog is still handled when it is a
				// primary-catalog identity table; any other unknown parent is skipped.
				if (!CloudFeedPrimaryCatalogIdentityTables.Contains(foreignKey.ParentTable))
				{
					continue;
				}
			}

			// Parents without cached metadata are skipped, as are parents whose key count differs
			// from the foreign key and parents with a dotted key column name, because a key built
			// from such a parent could not match a map entry.
			if (!replayPlan.MetadataByTable.TryGetValue(foreignKey.ParentTable, out var parentMetadata) ||
				parentMetadata.PrimaryKeys.Count != foreignKey.ParentColumns.Count ||
				parentMetadata.PrimaryKeys.Any(column => column.Contains('.', StringComparison.Ordinal)))
			{
				continue;
			}

			foreach (var row in rows)
			{
				var cloudKey = new JsonObject();
				var complete = true;
				foreach (var parentKey in parentMetadata.PrimaryKeys)
				{
					// Each parent key column is matched to its child column by position in the
					// foreign key. For example, child StoreId pointing at parent Id gives a key
					// object of {"Id": 42} for a row with StoreId 42.
					var childIndex = foreignKey.ParentColumns.FindIndex(
						column => column.Equals(parentKey, StringComparison.OrdinalIgnoreCase));
					var value = childIndex < 0
						? null
						: FindJsonProperty(row, foreignKey.ChildColumns[childIndex]);
					// If any part of the key is absent, the row has no usable reference to this
					// parent and is skipped.
					if (value is null)
					{
						complete = false;
						break;
					}
					cloudKey[parentKey] = value.DeepClone();
				}
				if (!complete) continue;

				var cacheKey = IdentityMapCacheKey(foreignKey.ParentTable, cloudKey);
				// Keys already in the plan, including those stored as null, are not looked up
				// again.
				if (replayPlan.IdentityMappings.ContainsKey(cacheKey)) continue;

				var cloudKeyJson = cloudKey.ToJsonString(CloudFeedJson);
				var hash = HashCloudIdentityKey(cloudKeyJson);
				if (!uploadsByParent.TryGetValue(foreignKey.ParentTable, out var parentUploads))
				{
					parentUploads = new Dictionary<string, (string CloudKeyJson, JsonObject CloudKey)>(StringComparer.Ordinal);
					uploadsByParent.Add(foreignKey.ParentTable, parentUploads);
				}
				// A hash seen twice with different key JSON is treated as a collision and throws
				// rather than silently merging two identities.
				if (parentUploads.TryGetValue(hash, out var existingUpload) &&
					!string.Equals(existingUpload.CloudKeyJson, cloudKeyJson, StringComparison.Ordinal))
				{
					throw new InvalidOperationException(
						$"Cloud identity-map hash collision detected for dbo.{foreignKey.ParentTable}.");
				}
				parentUploads[hash] = (cloudKeyJson, cloudKey);
			}
		}

		foreach (var (parentTable, uploadedIdentities) in uploadsByParent)
		{
			if (uploadedIdentities.Count == 0)
			{
				continue;
			}

			// All pending keys for one parent table travel as a single JSON array, which OPENJSON
			// splits into rows so that one round trip covers the whole batch.
			var keys = new JsonArray(uploadedIdentities
				.Select(item => (JsonNode)new JsonObject
				{
					["hash"] = item.Key,
					["keyJson"] = item.Value.CloudKeyJson
				})
				.ToArray())
				.ToJsonString(CloudFeedJson);
			// The LEFT JOIN returns every submitted key even without a map row. HOLDLOCK keeps the
			// matched range locked until the transaction ends.
			await using var command = new SqlCommand(@"SELECT source.CloudKeyHash,source.CloudKeyJson,target.CloudKeyJson,target.LocalKeyJson,target.IsDeleted
FROM OPENJSON(@Keys)
WITH
(
    CloudKeyHash varchar(64) '$.hash',
    CloudKeyJson nvarchar(2000) '$.keyJson'
) source
LEFT JOIN cloud_sync.CloudToLocalIdentityMap target WITH(HOLDLOCK)
  ON target.SchemaName=N'dbo' AND target.TableName=@TableName
 AND target.CloudKeyHash=source.CloudKeyHash;", connection, transaction);
			command.Parameters.AddWithValue("@Keys", keys);
			command.Parameters.AddWithValue("@TableName", parentTable);
			await using var reader = await command.ExecuteReaderAsync(cancellationToken);
			while (await reader.ReadAsync(cancellationToken))
			{
				var hash = reader.GetString(0);
				var cloudKeyJson = reader.GetString(1);
				var cloudIdentity = uploadedIdentities[hash].CloudKey;
				JsonObject? localKey = null;
				// A null target column means no map row matched, so localKey stays null.
				if (!reader.IsDBNull(2))
				{
					var existingJson = reader.GetString(2);
					// The stored key JSON is compared with the submitted JSON so that a matching
					// hash alone is not trusted.
					if (!string.Equals(existingJson, cloudKeyJson, StringComparison.Ordinal))
					{
						throw new InvalidOperationException(
							$"Cloud identity-map hash collision detected for dbo.{parentTable}.");
					}
					// A map row flagged as deleted is cached as null, the same as a missing
					// mapping.
					if (!reader.GetBoolean(4))
					{
						localKey = JsonNode.Parse(reader.GetString(3)) as JsonObject
							?? throw new InvalidOperationException($"Local identity map for dbo.{parentTable} is invalid JSON.");
					}
				}
				// Found, missing and deleted keys are all recorded, so later lookups for these
				// keys skip the database.
				replayPlan.IdentityMappings[IdentityMapCacheKey(parentTable, cloudIdentity)] = localKey;
			}
		}
	}

	private static async Task<JsonObject> RewriteCanonicalCloudFeedRowAsync(
		SqlConnection connection,
		SqlTransaction transaction,
		string tableName,
		JsonObject source,
		CloudFeedReplayPlan replayPlan,
		CancellationToken cancellationToken)
	{
		// Values are written to a clone while every identity is read from the untouched source, so
		// each foreign key sees the original cloud values even when foreign keys share columns.
		var rewritten = source.DeepClone().AsObject();
		// Without a replay plan, foreign keys and parent metadata are read from the database on
		// every call.
		var foreignKeys = replayPlan?.ForeignKeys ?? await ReadForeignKeysAsync(connection, transaction, cancellationToken);
		foreach (var foreignKey in foreignKeys.Where(fk => string.Equals(fk.ChildTable, tableName, StringComparison.Ordinal)))
		{
			OutletCloudChangeContract? metadata = null;
			try
			{
				metadata = OutletCloudChangeCatalog.Get(foreignKey.ParentTable);
			}
			catch (InvalidOperationException)
			{
				if (!CloudFeedPrimaryCatalogIdentityTables.Contains(foreignKey.ParentTable))
				{
					continue;
				}
			}

			var parentMetadata = replayPlan is not null &&
				replayPlan.MetadataByTable.TryGetValue(foreignKey.ParentTable, out var cachedMetadata)
					? cachedMetadata
					: await ReadMergeMetadataAsync(connection, transaction, foreignKey.ParentTable, cancellationToken);
			if (parentMetadata.PrimaryKeys.Count != foreignKey.ParentColumns.Count ||
				parentMetadata.PrimaryKeys.Any(column => column.Contains('.', StringComparison.Ordinal)))
			{
				continue;
			}

			var identity = new JsonObject();
			var hasIdentity = true;
			foreach (var parentKey in parentMetadata.PrimaryKeys)
			{
				var childIndex = foreignKey.ParentColumns.FindIndex(column => column.Equals(parentKey, StringComparison.OrdinalIgnoreCase));
				var value = childIndex < 0 ? null : FindJsonProperty(source, foreignKey.ChildColumns[childIndex]);
				if (value is null)
				{
					hasIdentity = false;
					break;
				}
				identity[parentKey] = value.DeepClone();
			}
			if (!hasIdentity)
			{
				continue;
			}

			var mapped = replayPlan is null
				? await ReadMappedLocalKeyAsync(connection, transaction, foreignKey.ParentTable, identity, cancellationToken)
				: await ReadMappedLocalKeyCachedAsync(connection, transaction, foreignKey.ParentTable, identity, replayPlan, cancellationToken);
			// With no local mapping, a parent that has an identity column throws. Any other parent
			// keeps the cloud values unchanged.
			if (mapped is null)
			{
				if (parentMetadata.HasIdentity)
				{
					// metadata is null only when the parent came through the primary-catalog
					// exception path, which chooses the wording of the message.
					var owner = metadata is null ? "Primary-owned catalog" : "Cloud configuration";
					throw new InvalidOperationException(
						$"{owner} identity mapping for dbo.{foreignKey.ParentTable} is missing while replaying dbo.{tableName}. " +
						"Apply a fresh verified baseline or retry the originating catalog upload after Cloud returns its canonical identity; the numeric foreign key was not guessed.");
				}
				continue;
			}
			// Each parent column value from the mapped local key is written into its matching
			// child column. For example, a mapped {"Id": 7} sets StoreId to 7. If the mapped key
			// lacks a column, the method throws.
			for (var index = 0; index < foreignKey.ParentColumns.Count; index++)
			{
				var value = FindJsonProperty(mapped, foreignKey.ParentColumns[index]);
				if (value is null)
				{
					throw new InvalidOperationException(
						$"Cloud identity map for dbo.{foreignKey.ParentTable} is missing key column {foreignKey.ParentColumns[index]}.");
				}
				SetJsonProperty(rewritten, foreignKey.ChildColumns[index], value.DeepClone());
			}
		}
		return rewritten;
	}
}
