/*
 * Replays a batch of Cloud row changes into the Hub's local tables inside the caller's SQL
 * connection and transaction. BuildCloudFeedReplayPlanAsync reads the foreign keys and merge
 * metadata that CoalesceCloudFeedChanges and BuildCloudFeedDependencyOrder both depend on, so the
 * plan must be built before either runs. CoalesceCloudFeedChanges joins each logical row's changes
 * by primary key and reduces them to one net Insert, Update or Delete, and
 * BuildCloudFeedDependencyOrder ranks the changed tables parents-first.
 * ApplyCloudFeedRowChangeAsync then applies one change in a given phase, rewriting its images to
 * local form and keeping the Cloud identity records in step with the written rows.
 */
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared.Dtos;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// Apply a validated cloud change.
    /// </summary>
    private static async Task ApplyCloudFeedRowChangeAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        OutletCloudRowChangeDto change,
        int expectedClientTenantId,
        int expectedOutletId,
        bool isPrimary,
        CloudFeedApplyPhase phase,
        IReadOnlyDictionary<Guid, CloudFeedParentDerivedScope> parentDerivedScopes,
        CancellationToken cancellationToken)
    {
        // Only dbo is accepted; any other schema throws before the catalog or ownership checks
        // run.
        if (!change.SchemaName.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Cloud row operation schema '{change.SchemaName}' is not supported.");

        // The replay plan builder treats an InvalidOperationException from Get as meaning the
        // table is outside the catalog.
        var contract = OutletCloudChangeCatalog.Get(change.TableName);
        if (!OutletSnapshotOwnership.CanRefreshTable(change.TableName, isPrimary))
            throw new InvalidOperationException(
                $"Cloud attempted to overwrite Primary-owned dbo.{change.TableName} through the configuration feed.");

        // A null or blank image parses to null, which every later check reads as that image being
        // absent.
        var before = ParseCloudFeedRow(change.BeforeJson, change.TableName, "before");
        var after = ParseCloudFeedRow(change.AfterJson, change.TableName, "after");
        ValidateChangeStableKey(change, contract, before, after);
        // Order- and shift-derived rows take their scope from a parent decision computed earlier
        // and keyed by ChangeId; a missing entry throws instead of falling back to the row's own
        // columns.
        var parentScope = contract.ScopeKind is OutletCloudChangeScopeKind.OrderDerived
            or OutletCloudChangeScopeKind.ShiftDerived
            ? parentDerivedScopes.TryGetValue(change.ChangeId, out var validatedParentScope)
                ? validatedParentScope
                : throw new InvalidOperationException(
                    $"Cloud parent scope for dbo.{change.TableName} was not validated before replay.")
            : null;
        // A parent scope, when present, replaces the row's own scope check, and an absent image is
        // never local whatever the parent scope says.
        var beforeLocal = before != null && (parentScope?.BeforeLocal
            ?? IsCloudFeedRowInScope(contract, before, expectedClientTenantId, expectedOutletId));
        var afterLocal = after != null && (parentScope?.AfterLocal
            ?? IsCloudFeedRowInScope(contract, after, expectedClientTenantId, expectedOutletId));
        if (!beforeLocal && !afterLocal)
            throw new InvalidOperationException(
                $"Cloud routed an out-of-scope dbo.{change.TableName} operation to this Hub.");

        // Only in-scope images are rewritten to their local form; an out-of-scope image stays null
        // here, so the branches below treat it like a missing one.
        JsonObject? translatedBefore = beforeLocal && before != null
            ? await RewriteCanonicalCloudFeedRowAsync(
                connection,
                transaction,
                change.TableName,
                before,
                null,
                cancellationToken)
            : null;
        JsonObject? translatedAfter = afterLocal && after != null
            ? await RewriteCanonicalCloudFeedRowAsync(
                connection,
                transaction,
                change.TableName,
                after,
                null,
                cancellationToken)
            : null;

        // DeleteOnly runs deletes and the removal half of key-moving updates; Upsert runs inserts
        // and the write half of updates.
        switch (change.Action)
        {
            case "Insert":
                if (phase == CloudFeedApplyPhase.DeleteOnly)
                    return;
                // A replayed insert may carry a newer same-PK after image.
                if (!afterLocal || translatedAfter == null)
                    throw new InvalidOperationException(
                        $"Cloud insert for dbo.{change.TableName} has no in-scope after image.");
                // The translated row is written, while identity is recorded against both the raw
                // Cloud image and the translated row, tagged with the change's Sequence.
                await UpsertCloudFeedRowAsync(
                    connection,
                    transaction,
                    change.TableName,
                    translatedAfter,
                    expectedClientTenantId,
                    expectedOutletId,
                    isPrimary,
                    cancellationToken);
                await RecordCloudIdentityForRowAsync(
                    connection,
                    transaction,
                    contract,
                    after!,
                    translatedAfter,
                    expectedClientTenantId,
                    expectedOutletId,
                    change.Sequence,
                    cancellationToken);
                break;

            case "Update":
                if (phase == CloudFeedApplyPhase.DeleteOnly)
                {
                    // If the row left this Outlet's scope or its stable key
                    // changed, remove the old row during the delete phase.
                    if (beforeLocal && translatedBefore != null && (
                        !afterLocal || translatedAfter == null ||
                        !StableKeysEqual(contract, translatedBefore, translatedAfter)))
                    {
                        // The local row is removed through its translated key, but the identity
                        // record is marked deleted through the raw Cloud before image.
                        await DeleteCloudFeedRowAsync(
                            connection,
                            transaction,
                            contract,
                            translatedBefore,
                            cancellationToken);
                        await MarkCloudIdentityDeletedAsync(
                            connection,
                            transaction,
                            contract,
                            before!,
                            change.Sequence,
                            cancellationToken);
                    }
                    // In the delete phase an update never writes its after image; that happens
                    // only in the upsert phase.
                    return;
                }
                // A row that moved out of this Outlet is done here: for example beforeLocal true
                // and afterLocal false means the delete phase already removed it and nothing is
                // written now.
                if (!afterLocal || translatedAfter == null)
                    break;
                await UpsertCloudFeedRowAsync(
                    connection,
                    transaction,
                    change.TableName,
                    translatedAfter,
                    expectedClientTenantId,
                    expectedOutletId,
                    isPrimary,
                    cancellationToken);
                // afterLocal being true implies after is non-null, so after! cannot be null here.
                if (before != null)
                {
                    // Metadata is read again from the database here, not from the replay plan, to
                    // compare the Cloud primary keys of the two images.
                    var metadata = await ReadMergeMetadataAsync(
                        connection, transaction, change.TableName, cancellationToken);
                    // When the primary key changed, the old key's identity is marked deleted
                    // before the new key's identity is recorded below.
                    if (!CloudPrimaryKeysEqual(metadata, before, after!))
                        await MarkCloudIdentityDeletedAsync(
                            connection,
                            transaction,
                            contract,
                            before,
                            change.Sequence,
                            cancellationToken);
                }
                await RecordCloudIdentityForRowAsync(
                    connection,
                    transaction,
                    contract,
                    after!,
                    translatedAfter,
                    expectedClientTenantId,
                    expectedOutletId,
                    change.Sequence,
                    cancellationToken);
                break;

            case "Delete":
                // Deletes are skipped in the upsert phase so they run only in the delete phase.
                if (phase == CloudFeedApplyPhase.Upsert)
                    return;
                if (!beforeLocal || translatedBefore == null)
                    throw new InvalidOperationException(
                        $"Cloud delete for dbo.{change.TableName} has no in-scope before image.");
                await DeleteCloudFeedRowAsync(
                    connection,
                    transaction,
                    contract,
                    translatedBefore,
                    cancellationToken);
                await MarkCloudIdentityDeletedAsync(
                    connection,
                    transaction,
                    contract,
                    before!,
                    change.Sequence,
                    cancellationToken);
                break;

            default:
                // Action is matched ordinally, so any other spelling or casing of the three names
                // throws.
                throw new InvalidOperationException(
                    $"Unsupported Cloud row operation '{change.Action}'.");
        }
    }

    /// <summary>
    /// Read the foreign keys and the merge metadata of the changed tables and
    /// of their foreign-key parents.
    /// </summary>
    private static async Task<CloudFeedReplayPlan> BuildCloudFeedReplayPlanAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        IReadOnlyCollection<OutletCloudRowChangeDto> changes,
        CancellationToken cancellationToken)
    {
        // All foreign keys are read once and reused by BuildCloudFeedDependencyOrder through the
        // plan.
        var foreignKeys = await ReadForeignKeysAsync(
            connection, transaction, cancellationToken);
        var changedTables = changes.Select(change => change.TableName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var closureTables = new HashSet<string>(changedTables, StringComparer.OrdinalIgnoreCase);
        // The closure goes one level up only: parents of the changed tables join, but their own
        // parents are not added.
        foreach (var foreignKey in foreignKeys.Where(item =>
            changedTables.Contains(item.ChildTable)))
        {
            // Parents covered by the Cloud change catalog join the closure.
            try
            {
                // Get serves as a membership test here; its result is discarded and only whether
                // it throws matters.
                OutletCloudChangeCatalog.Get(foreignKey.ParentTable);
                closureTables.Add(foreignKey.ParentTable);
            }
            catch (InvalidOperationException)
            {
                // Parents outside the catalog join only when they belong to
                // the Primary identity graph.
                if (CloudFeedPrimaryCatalogIdentityTables.Contains(foreignKey.ParentTable))
                    closureTables.Add(foreignKey.ParentTable);
            }
        }

        var metadata = new Dictionary<string, MergeMetadata>(StringComparer.OrdinalIgnoreCase);
        // Sorting the names gives a fixed order for the metadata reads.
        foreach (var tableName in closureTables.OrderBy(name => name,
            StringComparer.OrdinalIgnoreCase))
        {
            var tableMetadata = await ReadMergeMetadataAsync(
                connection, transaction, tableName, cancellationToken);
            // Changed tables need a primary key because coalescing keys its chains on it; parent
            // tables may lack one and are still kept.
            if (changedTables.Contains(tableName) && tableMetadata.PrimaryKeys.Count == 0)
                throw new InvalidOperationException(
                    $"Cloud feed table dbo.{tableName} has no local primary key for transaction replay.");
            metadata.Add(tableName, tableMetadata);
        }

        return new CloudFeedReplayPlan(metadata, foreignKeys);
    }

    /// <summary>
    /// Coalesce the changes of each logical row so only its terminal state is
    /// applied. An update that changes a primary key joins the chains of its
    /// old and new key.
    /// </summary>
    private static IReadOnlyList<OutletCloudRowChangeDto> CoalesceCloudFeedChanges(
        IReadOnlyCollection<OutletCloudRowChangeDto> changes,
        CloudFeedReplayPlan replayPlan,
        int expectedClientTenantId,
        int expectedOutletId)
    {
        // chains keeps creation order, and chainByKey maps a table plus primary-key JSON to the
        // chain that owns that key.
        var chains = new List<CloudFeedLogicalChain>();
        var chainByKey = new Dictionary<string, CloudFeedLogicalChain>(StringComparer.Ordinal);
        // Source order by Sequence then ChangeOrdinal lets each chain grow in the order the
        // changes happened.
        foreach (var change in changes.OrderBy(item => item.Sequence)
            .ThenBy(item => item.ChangeOrdinal))
        {
            var contract = OutletCloudChangeCatalog.Get(change.TableName);
            var before = ParseCloudFeedRow(change.BeforeJson, change.TableName, "before");
            var after = ParseCloudFeedRow(change.AfterJson, change.TableName, "after");
            ValidateChangeStableKey(change, contract, before, after);
            if (before == null && after == null)
                throw new InvalidOperationException(
                    $"Cloud dbo.{change.TableName} operation has neither a before nor an after image.");
            // Scope here is each image's own check; parent-derived scope is not consulted during
            // coalescing.
            var beforeLocal = before != null && IsCloudFeedRowInScope(
                contract, before, expectedClientTenantId, expectedOutletId);
            var afterLocal = after != null && IsCloudFeedRowInScope(
                contract, after, expectedClientTenantId, expectedOutletId);
            if (!beforeLocal && !afterLocal)
                throw new InvalidOperationException(
                    $"Cloud routed an out-of-scope dbo.{change.TableName} operation to this Hub.");

            var metadata = replayPlan.MetadataByTable[change.TableName];
            // The set collapses equal before and after keys, so an update that keeps its key
            // yields one key and a key-changing update yields two.
            var imageKeys = new HashSet<string>(StringComparer.Ordinal);
            if (before != null)
                imageKeys.Add(BuildJsonKey(
                    before, metadata.PrimaryKeys, change.TableName).ToJsonString(CloudFeedJson));
            if (after != null)
                imageKeys.Add(BuildJsonKey(
                    after, metadata.PrimaryKeys, change.TableName).ToJsonString(CloudFeedJson));

            // Only active chains match; a match on both keys means this change bridges two chains.
            var matches = imageKeys.Select(key => ChainMapKey(change.TableName, key))
                .Select(key => chainByKey.GetValueOrDefault(key))
                .Where(chain => chain != null && chain.Active)
                .Distinct()
                .Cast<CloudFeedLogicalChain>()
                .ToArray();
            CloudFeedLogicalChain target;
            if (matches.Length == 0)
            {
                // chains.Count as the ordinal records the chain's creation rank, which later fixes
                // output order.
                target = new CloudFeedLogicalChain(change.TableName, chains.Count);
                chains.Add(target);
            }
            else
            {
                // A primary-key update bridges two chains; merge them into the
                // one that already holds the most keys.
                target = matches.OrderByDescending(match => match.PrimaryKeys.Count).First();
                foreach (var absorbed in matches.Where(match => !ReferenceEquals(match, target)))
                {
                    // The absorbed chain is retired and its steps appended unsorted; they are
                    // re-sorted by Sequence when the chain is reduced.
                    absorbed.Active = false;
                    // Keeping the smaller ordinal places the merged chain where its earliest
                    // change first appeared.
                    target.FirstOrdinal = Math.Min(target.FirstOrdinal, absorbed.FirstOrdinal);
                    target.PrimaryKeys.UnionWith(absorbed.PrimaryKeys);
                    target.Steps.AddRange(absorbed.Steps);
                    foreach (var absorbedKey in absorbed.PrimaryKeys)
                        chainByKey[ChainMapKey(change.TableName, absorbedKey)] = target;
                }
            }
            // Example: insert with key 1, update key 1 to 2, then a non-key update on 2 all land
            // in one chain holding keys {1,2} and three steps.
            target.PrimaryKeys.UnionWith(imageKeys);
            target.Steps.Add(new CloudFeedChainStep(change, before, after));
            foreach (var key in imageKeys)
                chainByKey[ChainMapKey(change.TableName, key)] = target;
        }

        var coalesced = new List<OutletCloudRowChangeDto>(
            chains.Count(chain => chain.Active));
        // Chains are emitted in FirstOrdinal order, the creation rank of their earliest change.
        foreach (var chain in chains.Where(chain => chain.Active)
            .OrderBy(chain => chain.FirstOrdinal))
        {
            // Re-sorting is needed because absorbed steps were appended after the target's own
            // steps.
            var ordered = chain.Steps.OrderBy(step => step.Change.Sequence)
                .ThenBy(step => step.Change.ChangeOrdinal).ToArray();
            // The first before image is the row's state before the batch; null means the row did
            // not exist yet.
            var first = ordered[0].Before;
            var terminal = first;
            foreach (var step in ordered)
            {
                // Each step's before must deep-equal the previous step's after; the first step
                // compares with itself. Example: an insert of image A followed by a delete whose
                // before is A' throws.
                if (!CloudFeedRowsEqual(terminal, step.Before))
                    throw new InvalidOperationException(
                        $"Cloud transaction contains a discontinuous dbo.{chain.TableName} row history. "
                        + "The complete source batch was retained without replay.");
                terminal = step.After;
            }

            // A row inserted and then deleted within the batch leaves no net change and is
            // dropped.
            if (first == null && terminal == null) continue;
            var contract = OutletCloudChangeCatalog.Get(chain.TableName);
            var firstLocal = first != null && IsCloudFeedRowInScope(
                contract, first, expectedClientTenantId, expectedOutletId);
            var terminalLocal = terminal != null && IsCloudFeedRowInScope(
                contract, terminal, expectedClientTenantId, expectedOutletId);
            // A row whose start and end both lie outside this Outlet is dropped even if a middle
            // step was local, for example a row moved in and back out.
            if (!firstLocal && !terminalLocal) continue;
            var firstChange = ordered[0].Change;
            var lastChange = ordered[^1].Change;
            // For a net delete the stable key comes from the first image, matching
            // ValidateChangeStableKey, which keys deletes on the before image.
            var effectiveAfter = terminal ?? first!;
            // Identity fields come from the last change; BeforeJson keeps the first change's raw
            // text and AfterJson the last change's.
            var effective = new OutletCloudRowChangeDto
            {
                ChangeId = lastChange.ChangeId,
                BatchId = lastChange.BatchId,
                ClientTenantId = lastChange.ClientTenantId,
                OutletId = lastChange.OutletId,
                HubId = lastChange.HubId,
                Sequence = lastChange.Sequence,
                ChangeOrdinal = lastChange.ChangeOrdinal,
                SchemaName = lastChange.SchemaName,
                TableName = lastChange.TableName,
                Action = first == null ? "Insert" : terminal == null ? "Delete" : "Update",
                RecordKeyJson = BuildJsonKey(
                    effectiveAfter,
                    contract.StableKeyColumns,
                    chain.TableName).ToJsonString(CloudFeedJson),
                BeforeJson = first == null ? null : firstChange.BeforeJson,
                AfterJson = terminal == null ? null : lastChange.AfterJson,
                SchemaHash = lastChange.SchemaHash,
                OccurredAtUtc = lastChange.OccurredAtUtc
            };
            // The hash is recomputed because the synthesized change's fields differ from every
            // source change.
            effective.PayloadHash = OutletCloudFeedIntegrity.ComputeRowChangeHash(effective);
            coalesced.Add(effective);
        }
        return coalesced;
    }

    /// <summary>
    /// Uppercasing the table name lets different casings of one table share chains; the newline
    /// separates the name from the key JSON.
    /// </summary>
    private static string ChainMapKey(string tableName, string primaryKeyJson) =>
        tableName.ToUpperInvariant() + "\n" + primaryKeyJson;

    /// <summary>
    /// Two absent images count as equal, while an absent and a present one never do.
    /// </summary>
    private static bool CloudFeedRowsEqual(JsonObject? left, JsonObject? right) =>
        left == null ? right == null : right != null && JsonNode.DeepEquals(left, right);

    /// <summary>
    /// Ranks changed tables so foreign-key parents get lower numbers than their children, with ties
    /// broken by catalog position and then name. Example: tables P and X with no dependencies and C
    /// referencing P get P and X first in catalog order, then C.
    /// </summary>
    private static IReadOnlyDictionary<string, int> BuildCloudFeedDependencyOrder(
        IReadOnlyCollection<OutletCloudRowChangeDto> changes,
        CloudFeedReplayPlan replayPlan)
    {
        var changedTables = changes.Select(change => change.TableName)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var changedTableSet = changedTables.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var catalogRank = OutletCloudChangeCatalog.Contracts
            .Select((contract, index) => new { contract.TableName, index })
            .ToDictionary(item => item.TableName, item => item.index, StringComparer.OrdinalIgnoreCase);
        // Every changed table must appear in the catalog, since its index is the tie-break rank
        // below.
        foreach (var tableName in changedTables)
        {
            if (!catalogRank.TryGetValue(tableName, out _))
                throw new InvalidOperationException(
                    $"dbo.{tableName} has no Cloud feed dependency contract.");
        }

        var dependencies = changedTables.ToDictionary(
            table => table,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        // Self-references are skipped, since a table depending on itself would never become ready;
        // only edges between changed tables count.
        foreach (var foreignKey in replayPlan.ForeignKeys)
            if (!foreignKey.ChildTable.Equals(foreignKey.ParentTable, StringComparison.OrdinalIgnoreCase)
                && changedTableSet.Contains(foreignKey.ChildTable)
                && changedTableSet.Contains(foreignKey.ParentTable))
                dependencies[foreignKey.ChildTable].Add(foreignKey.ParentTable);

        var ordered = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var remaining = new HashSet<string>(changedTables, StringComparer.OrdinalIgnoreCase);
        var next = 0;
        while (remaining.Count > 0)
        {
            // Every table whose parents are all ranked becomes ready in the same round and
            // receives consecutive ranks.
            var ready = remaining.Where(table =>
                    dependencies[table].All(parent => !remaining.Contains(parent)))
                .OrderBy(table => catalogRank[table])
                .ThenBy(table => table, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The cycle fallback ranks just one table, then the loop retries, so its children can
            // become ready next round.
            if (ready.Count == 0)
            {
                // A foreign-key cycle leaves no table ready; take the next
                // one in catalog order.
                ready.Add(remaining
                    .OrderBy(table => catalogRank[table])
                    .ThenBy(table => table, StringComparer.OrdinalIgnoreCase)
                    .First());
            }
            foreach (var table in ready)
            {
                ordered[table] = next++;
                remaining.Remove(table);
            }
        }
        return ordered;
    }

    private static JsonObject? ParseCloudFeedRow(string? json, string tableName, string image)
    {
        // A null or blank string means the image is absent, not an error.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Valid JSON that is not an object, including a literal null, throws the not-an-object
            // error.
            return JsonNode.Parse(json) as JsonObject
                ?? throw new InvalidOperationException(
                    $"Cloud dbo.{tableName} {image} image is not a JSON object.");
        }
        catch (JsonException exception)
        {
            // Parse errors are rethrown as InvalidOperationException with the table and image
            // named, keeping the original as the inner exception.
            throw new InvalidOperationException(
                $"Cloud dbo.{tableName} {image} image is invalid JSON.", exception);
        }
    }

    private static void ValidateChangeStableKey(
        OutletCloudRowChangeDto change,
        OutletCloudChangeContract contract,
        JsonObject? before,
        JsonObject? after)
    {
        // Deletes own their stable key through the before image; inserts and updates through the
        // after image.
        var owner = change.Action == "Delete" ? before : after;
        if (owner == null)
            throw new InvalidOperationException(
                $"Cloud dbo.{change.TableName} change is missing the image that owns its stable key.");
        var computed = BuildJsonKey(owner, contract.StableKeyColumns, change.TableName);
        // RecordKeyJson that is not a JSON object throws here; the key computed from the image
        // must equal it.
        var supplied = JsonNode.Parse(change.RecordKeyJson) as JsonObject
            ?? throw new InvalidOperationException(
                $"Cloud dbo.{change.TableName} stable key is invalid.");
        if (!JsonNode.DeepEquals(computed, supplied))
            throw new InvalidOperationException(
                $"Cloud dbo.{change.TableName} stable key does not match its row image.");
    }
}
