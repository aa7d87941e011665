/*
 * Refreshes authorization rows from the Cloud, reads the local Cloud feed checkpoint, and prunes
 * old inbox deliveries. For the authorization refresh, the Permissions and Roles rows are upserted
 * first, because the map from Cloud Ids to local Ids is then built by matching each row's Code
 * against the local table. Every row's Id, PermissionId and RoleId values are then rewritten to
 * local Ids in cloned table copies. Inbox pruning runs inside one serializable transaction under
 * the feed state lock and is limited to once a day by a marker column on the checkpoint row. Each
 * public method opens its own connection from the stored connection string.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Infrastructure;
using POS.Infrastructure;
using POS.Infrastructure;
using POS.Shared.Dtos;
using POS.Shared.Dtos;
using POS.Shared.Dtos;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// Maps each foreign key property to the table whose Id it points at, with case-insensitive
    /// keys. The same pairs drive both the text scan that finds which parent tables rows refer to
    /// and the per-row remapping.
    /// </summary>
    private static readonly Dictionary<string, string> AuthorizationReferenceParents =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["PermissionId"] = "Permissions",
            ["RoleId"] = "Roles",
        };

    private static readonly JsonSerializerOptions CloudFeedJson;
    private static readonly HashSet<string> CloudFeedPrimaryCatalogIdentityTables;
    private readonly string _connectionString;
    private static readonly Dictionary<string, List<string>> NaturalMergeKeys;
    private static readonly string[] ScopeRootTables;
    private static readonly HashSet<string> AllowedTables;

    /// <summary>
    /// Expects the caller's open connection and transaction, so the parent upserts and the Id
    /// lookups see the same uncommitted state. It returns new table objects and does not change the
    /// caller's collection.
    /// </summary>
    internal static async Task<List<OutletBootstrapTableDto>> RemapAuthorizationReferencesAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        IReadOnlyCollection<OutletBootstrapTableDto> tables,
        CancellationToken cancellationToken
        )
    {
        // Works on clones so the RowsJson assignment below does not alter the caller's DTOs.
        var remappedTables = tables.Select(CloneTable).ToList();
        // This is a case-insensitive substring scan for a quoted property name such as "RoleId",
        // not a JSON parse.
        var referencedParents = remappedTables
            .Where(table => RowsContainAuthorizationReferences(table.RowsJson))
            .SelectMany(table => ReferencedAuthorizationParents(table.RowsJson))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var maps = new Dictionary<string, Dictionary<int, int>>(StringComparer.OrdinalIgnoreCase);
        // Permissions is handled before Roles, and each parent's map is built right after its own
        // upsert.
        foreach (var parentName in new[] { "Permissions", "Roles" })
        {
            // SingleOrDefault throws if the input holds two tables whose names differ only by
            // case.
            var parent = remappedTables.SingleOrDefault(table => table.TableName.Equals(
                parentName,
                StringComparison.OrdinalIgnoreCase
            ));
            if (parent is null)
            {
                // A missing parent is an error only when some row names its key. Otherwise no map
                // is stored, and RemapIdentity would throw later only if a row carries a positive
                // value for that key.
                if (referencedParents.Contains(parentName))
                {
                    throw new InvalidOperationException(
                        $"The Cloud authorization refresh references {parentName} " +
                        "but does not include its identity rows. Upgrade Cloud and Hub together."
                    );
                }

                continue;
            }

            // Local Ids are not forced to the Cloud values (useCloudIdentity is false), so they
            // can differ from the Cloud Ids. That is why the Code-based map below is needed.
            await UpsertTableAsync(
                connection,
                transaction,
                parent,
                0,
                0,
                cancellationToken,
                useCloudIdentity: false
            );
            // The map is built after the upsert so that Codes inserted by this refresh already
            // exist locally.
            maps[parentName] = await BuildAuthorizationIdMapAsync(connection, transaction, parent, cancellationToken);
        }

        foreach (var table in remappedTables)
        {
            // A JSON null throws here, and AsArray throws if the top-level value is not an array.
            var rows = JsonNode.Parse(table.RowsJson)?.AsArray() ??
                       throw new InvalidOperationException(
                           $"Cloud rows for {table.TableName} are invalid."
                       );
            foreach (var node in rows)
            {
                // Null or non-object array entries are left unchanged in the output.
                if (node is not JsonObject row)
                    continue;

                // A parent table's own primary key is rewritten too. For example, a Cloud
                // Permissions row with Id 7 whose Code is local Id 12 is written back with Id 12.
                if (table.TableName.Equals("Permissions", StringComparison.OrdinalIgnoreCase))
                {
                    RemapIdentity(
                        row,
                        "Id",
                        maps.GetValueOrDefault("Permissions"),
                        table.TableName
                    );
                }

                if (table.TableName.Equals("Roles", StringComparison.OrdinalIgnoreCase))
                {
                    RemapIdentity(row, "Id", maps.GetValueOrDefault("Roles"), table.TableName);
                }

                // Every table, including Permissions and Roles themselves, has its PermissionId
                // and RoleId values translated.
                foreach (var (property, parent) in AuthorizationReferenceParents)
                {
                    RemapIdentity(
                        row,
                        property,
                        maps.GetValueOrDefault(parent),
                        table.TableName
                    );
                }
            }

            table.RowsJson = rows.ToJsonString();
        }

        return remappedTables;
    }

    private static OutletBootstrapTableDto CloneTable(
        OutletBootstrapTableDto table
    ) => new()
    {
        TableName = table.TableName,
        RowCount = table.RowCount,
        ContentHash = table.ContentHash,
        RowsJson = table.RowsJson,
    };

    private static bool RowsContainAuthorizationReferences(
        string rowsJson
    ) => AuthorizationReferenceParents.Keys.Any(key =>
        rowsJson.Contains($"\"{key}\"", StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> ReferencedAuthorizationParents(
        string rowsJson
    ) => AuthorizationReferenceParents
        .Where(pair => rowsJson.Contains(
            $"\"{pair.Key}\"",
            StringComparison.OrdinalIgnoreCase
        ))
        .Select(pair => pair.Value);

    /// <summary>
    /// Returns a map from Cloud Id to local Id, joined on Code. It throws when a Cloud row is not
    /// an object, has no Id, has no Code, has a Code unknown locally, or repeats a Cloud Id.
    /// </summary>
    private static async Task<Dictionary<int, int>> BuildAuthorizationIdMapAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        OutletBootstrapTableDto parent,
        CancellationToken cancellationToken
        )
    {
        // Codes are compared case-insensitively. If two local rows share a Code, the row read last
        // wins.
        var localIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await using (var command = new SqlCommand(
                         $"SELECT Id,Code FROM dbo.[{parent.TableName}]",
                         connection,
                         transaction
                     ))
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // GetString throws if a local Code is NULL.
                localIds[reader.GetString(1)] = reader.GetInt32(0);
            }
        }

        var result = new Dictionary<int, int>();
        foreach (var node in JsonNode.Parse(parent.RowsJson)!.AsArray())
        {
            if (node?.AsObject() is not { } row)
            {
                throw new InvalidOperationException(
                    $"A Cloud {parent.TableName} row is invalid."
                );
            }

            // GetValue<int> throws if the Id is not an integer.
            var cloudId = (row["Id"] ?? throw new InvalidOperationException(
                $"A Cloud {parent.TableName} row has no identity."
            ))
                .GetValue<int>();
            var code = row["Code"]?.GetValue<string>();
            // Example: Cloud row {Id:3, Code:"ADMIN"} with local row Code "admin", Id 9 yields the
            // entry 3→9.
            if (string.IsNullOrWhiteSpace(code) || !localIds.TryGetValue(
                    code,
                    out var localId
                ))
            {
                throw new InvalidOperationException(
                    $"A Cloud {parent.TableName} row has no matching local authorization identity."
                );
            }

            // TryAdd fails on a repeated Cloud Id, which would otherwise make the mapping
            // ambiguous.
            if (!result.TryAdd(cloudId, localId))
            {
                throw new InvalidOperationException(
                    $"Cloud {parent.TableName} contains a duplicate identity."
                );
            }
        }

        return result;
    }

    /// <summary>
    /// Missing, non-integer, zero or negative values are treated as no reference and left as they
    /// are. Example: RoleId 3 with map {3:9} becomes 9, while RoleId 4, or any positive value with
    /// a null map, throws.
    /// </summary>
    private static void RemapIdentity(
        JsonObject row,
        string property,
        IReadOnlyDictionary<int, int>? map,
        string tableName
    )
    {
        if (row[property] is not JsonValue value ||
            !value.TryGetValue<int>(out var cloudId) ||
            cloudId <= 0)
            return;

        if (map is null || !map.TryGetValue(cloudId, out var localId))
        {
            throw new InvalidOperationException(
                $"The {tableName} authorization refresh references an unknown {property}."
            );
        }

        row[property] = localId;
    }

    /// <summary>
    /// Reads without a transaction and returns the Hub scope together with the checkpoint fields. A
    /// checkpoint with no HubId is accepted, but one tagged with a different HubId (compared
    /// ordinally) is refused.
    /// </summary>
    public async Task<OutletCloudFeedCheckpointState> GetCloudFeedCheckpointAsync(
        CancellationToken cancellationToken = default
    )
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        var scope = await ReadCloudFeedScopeAsync(connection, null, cancellationToken);
        var checkpoint =
            await ReadCloudFeedCheckpointRowAsync(connection, null, false, cancellationToken);
        if (checkpoint.HubId is not null &&
            !checkpoint.HubId.Equals(scope.HubId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The local Cloud feed checkpoint belongs to another Hub. " +
                "Restore the matching Hub database or perform an explicit verified recovery."
            );
        }

        // ContractVersion is narrowed to int, and a null ContractHash becomes an empty string.
        return new OutletCloudFeedCheckpointState(
            scope.HubId,
            scope.ClientTenantId,
            scope.OutletId,
            (int)checkpoint.ContractVersion,
            checkpoint.FeedSchemaVersion,
            checkpoint.ContractHash ?? string.Empty,
            checkpoint.LastStagedSequence,
            checkpoint.LastAppliedSequence,
            checkpoint.LastAcknowledgedSequence,
            checkpoint.RetentionFloorObserved,
            checkpoint.RequiresBaseline,
            checkpoint.BaselineReason,
            checkpoint.BaselineId,
            checkpoint.BaselineContentHash
        );
    }

    /// <summary>
    /// Returns the number of inbox deliveries deleted, or 0 when the last cleanup ran less than a
    /// day ago.
    /// </summary>
    public async Task<int> PruneTerminalCloudFeedInboxAsync(
        int retentionDays = 30,
        CancellationToken cancellationToken = default
    )
    {
        if (retentionDays is < 1 or > 3_650)
            throw new ArgumentOutOfRangeException(
                nameof(retentionDays),
                "Cloud feed inbox retention must be between 1 and 3650 days."
            );

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken
        );
        try
        {
            // The state lock is taken before the scope and checkpoint are read, so they cannot
            // change underneath the delete.
            await AcquireCloudFeedStateLockAsync(connection, transaction, cancellationToken);
            var scope = await ReadCloudFeedScopeAsync(
                connection,
                transaction,
                cancellationToken
            );
            var checkpoint = await ReadCloudFeedCheckpointRowAsync(
                connection,
                transaction,
                true,
                cancellationToken
            );
            RequireCheckpointHub(checkpoint, scope.HubId);

            DateTime? lastCleanupAtUtc;
            // UPDLOCK with HOLDLOCK keeps the checkpoint row locked until commit, so a concurrent
            // prune waits here instead of also passing the cadence check.
            await using (var cadence = new SqlCommand(
                             "SELECT LastInboxCleanupAtUtc\r\n" +
                             "FROM cloud_sync.HubConsumerCheckpoint WITH(UPDLOCK,HOLDLOCK)\r\n" +
                             "WHERE Id=1 AND HubId=@HubId;",
                             connection,
                             transaction
                         ))
            {
                cadence.Parameters.AddWithValue("@HubId", scope.HubId);
                var rawTimestamp = await cadence.ExecuteScalarAsync(cancellationToken);
                // A missing row or a NULL column yields null, which lets the cleanup proceed.
                lastCleanupAtUtc = rawTimestamp is DateTime timestamp
                    ? timestamp
                    : null;
            }

            var nowUtc = DateTime.UtcNow;
            // Example: a last cleanup 10 hours ago is later than now minus one day, so the
            // transaction commits with nothing deleted. A cleanup two days ago, or none recorded,
            // continues.
            if (lastCleanupAtUtc.HasValue &&
                lastCleanupAtUtc.Value > nowUtc.AddDays(-1))
            {
                await transaction.CommitAsync(cancellationToken);
                return 0;
            }

            int removed;
            // Deletes only Acknowledged or Superseded deliveries whose matching timestamp is older
            // than the cutoff, and always keeps the checkpoint's LastDeliveryId. ISNULL replaces a
            // null parameter with a constant because comparing against NULL would be unknown and
            // exclude every row.
            await using (var cleanup = new SqlCommand(
                             "DELETE delivery\r\n" +
                             "FROM cloud_sync.HubInboxDeliveries delivery\r\n" +
                             "WHERE delivery.HubId=@HubId\r\n" +
                             "  AND delivery.Status IN(N'Acknowledged',N'Superseded')\r\n" +
                             "  AND delivery.DeliveryId<>" +
                             "ISNULL(@LastDeliveryId,'00000000-0000-0000-0000-000000000000')\r\n" +
                             "  AND CASE WHEN delivery.Status=N'Acknowledged'\r\n" +
                             "           THEN delivery.AcknowledgedAtUtc\r\n" +
                             "           ELSE delivery.SupersededAtUtc END < @CutoffUtc;\r\n" +
                             "SELECT @@ROWCOUNT;",
                             connection,
                             transaction
                         ))
            {
                cleanup.Parameters.AddWithValue("@HubId", scope.HubId);
                cleanup.Parameters.Add("@LastDeliveryId", SqlDbType.UniqueIdentifier).Value =
                    (object?)checkpoint.LastDeliveryId ?? DBNull.Value;
                // Example: with retentionDays 30, a delivery acknowledged 31 days ago is removed
                // and one acknowledged 29 days ago stays.
                cleanup.Parameters.Add("@CutoffUtc", SqlDbType.DateTime2).Value =
                    nowUtc.AddDays(-retentionDays);
                removed = Convert.ToInt32(
                    await cleanup.ExecuteScalarAsync(cancellationToken),
                    CultureInfo.InvariantCulture
                );
            }

            // The marker is updated in the same transaction as the delete. If the update does not
            // touch exactly one row, THROW aborts, and the catch rolls back the deletions as well.
            await ExecuteAsync(
                connection,
                transaction,
                "UPDATE cloud_sync.HubConsumerCheckpoint\r\n" +
                "SET LastInboxCleanupAtUtc=@NowUtc,UpdatedAtUtc=@NowUtc\r\n" +
                "WHERE Id=1 AND HubId=@HubId;\r\n" +
                "IF @@ROWCOUNT<>1 THROW 51891," +
                "'The Cloud inbox cleanup marker could not be retained.',1;",
                cancellationToken,
                command =>
                {
                    command.Parameters.AddWithValue("@HubId", scope.HubId);
                    command.Parameters.Add("@NowUtc", SqlDbType.DateTime2).Value = nowUtc;
                }
            );
            await transaction.CommitAsync(cancellationToken);
            return removed;
        }
        catch
        {
            // Rollback ignores the caller's token so that a cancellation cannot leave the
            // transaction open, and the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
}
