/*
 * Captures an outlet's bootstrapped tables as a hashed JSON package, checks a package against the
 * live database, and restores source rows that the target lacks, all inside one serializable
 * transaction per call. CaptureAsync builds a package at the current sync checkpoint,
 * ValidatePackage checks its scope, shape and hashes, and AssessAsync counts missing stable
 * identities without writing rows. ApplyAsync reads schema metadata from the SQL Server catalog
 * views, indexes source and target rows per table, then resolves every source row recursively: it
 * finds a matching target row, or it translates the row's foreign keys through its
 * already-resolved parents and inserts it. Both AssessAsync and ApplyAsync require the package
 * sequences to equal the current checkpoint, so any sync activity after capture makes a package
 * unusable. Per-call state lives in RecoveryTable instances and in the local maps that
 * ApplyAsync's nested Resolve function closes over.
 */
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace POS.Infrastructure;

/// <summary>
/// Holds only the connection string. Each public method opens its own connection and transaction
/// and disposes them before returning.
/// </summary>
public sealed class OutletRecordRecoveryService(string connectionString)
{
    /// <summary>
    /// Returns per-table inserted and updated counts, conflict messages and the number of advanced
    /// counters. A conflict skips only the affected row. Any exception aborts the whole batch,
    /// because the transaction is committed only as the last step. Passing local=true selects the
    /// hub-side checkpoint and the outbox as the source of deletions, and also disables cloud-feed
    /// triggers and skips catalog repair.
    /// </summary>
    public async Task<OutletRecordRecoveryResult> ApplyAsync(OutletRecordRecoveryPackage source, string hub, int tenant, int outlet, bool local = false, CancellationToken cancellationToken = default)
    {
        var result = new OutletRecordRecoveryResult();
        // Maps a table name to the rows deliberately deleted from it. This empty instance is
        // replaced by ReadRecoveryDeletions once the table indexes are built.
        var deleted = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        // Maps each source row to its target row, whether matched or inserted. Reference equality
        // keeps two source rows with identical content as separate entries.
        var mapped = new Dictionary<JsonObject, JsonObject>(ReferenceEqualityComparer.Instance);
        // Holds the source rows, not the target copies, whose target was inserted during this
        // call. Ownership checks and the later dependency checks read it.
        var inserted = new HashSet<JsonObject>(ReferenceEqualityComparer.Instance);
        // Holds the source rows currently on Resolve's recursion stack. A row met again while
        // still on it closes a dependency cycle, and that resolution yields null.
        var resolving = new HashSet<JsonObject>(ReferenceEqualityComparer.Instance);
        // Holds target rows that a source row has already claimed, so fingerprint matches pair one
        // to one. For example, two identical source rows and one identical target row produce only
        // one reuse.
        var consumed = new HashSet<JsonObject>(ReferenceEqualityComparer.Instance);
        // Runs before any connection is opened, so a malformed or mis-scoped package fails without
        // database work.
        ValidatePackage(source, hub, tenant, outlet);
        await using var c = new SqlConnection(connectionString); await c.OpenAsync(cancellationToken);
        // Every read, lock, update and insert below runs in this transaction. Leaving without
        // CommitAsync rolls all of it back when the transaction is disposed.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            // Takes an exclusive application lock owned by the transaction on one fixed resource
            // name, so apply calls run one at a time across the whole database. The lock waits up
            // to 15 seconds, and a negative return raises error 51450. The lock is released at
            // commit or rollback.
            await Execute(c, tx, "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N'outlet-record-recovery',@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000; IF @r<0 THROW 51450,'Recovery is busy; retry.',1;", cancellationToken);
            // Sets the session context, verifies that the hub is the active Primary with no
            // pending work, and reads both sequences under update locks.
            var cp = await Checkpoint(c, tx, hub, tenant, outlet, local, cancellationToken);
            // Both sequences must match exactly. Any upload or replay applied after capture
            // changes at least one of them.
            if (source.LegacySequence != cp.LegacySequence || source.ReplicationSequence != cp.ReplicationSequence) throw new InvalidOperationException("Recovery waits for matching upload checkpoints.");
            var tables = await Metadata(c, tx, cancellationToken);
            foreach (var contract in Contracts)
            {
                // Metadata creates an entry for every contract, so this lookup cannot miss.
                var table = tables[contract.Name];
                // ValidatePackage already proved that each contract name appears exactly once,
                // which makes Single safe here.
                table.Source = JsonNode.Parse(source.Tables.Single(x => x.TableName == contract.Name).RowsJson)!.AsArray().Select(x => x!.AsObject()).ToList();
                // Each source row must have exactly as many properties as the live table has
                // columns and must name every column. A renamed, added or dropped column aborts
                // the apply.
                if (table.Source.Any(row => row.Count != table.Columns.Count || table.Columns.Any(column => !row.ContainsKey(column.Name)))) throw new InvalidOperationException($"Recovery schema differs for {table.Name}.");
                var key = StableKey(table);
                if (key is not null)
                {
                    // Only uniqueidentifier columns of the stable key are checked here: each must
                    // parse as a non-empty GUID. Other key column types pass through unchecked.
                    foreach (var row in table.Source) foreach (var k in key.Where(name => table.Columns.Single(x => x.Name == name).Type == "uniqueidentifier")) if (!Guid.TryParse(row[k]?.GetValue<string>(), out var g) || g == Guid.Empty) throw new InvalidOperationException($"Recovery identity is invalid for {table.Name}.");
                    // Rows are compared on their canonical key strings, so two source rows that
                    // share a stable identity abort the apply.
                    if (table.Source.Select(row => RecoveryKey(row, key)).Distinct().Count() != table.Source.Count) throw new InvalidOperationException($"Duplicate source identity in {table.Name}.");
                }
                // Reads the target rows with the same bootstrap query that CaptureAsync uses,
                // scoped by the tenant and outlet parameters.
                table.Local = JsonNode.Parse(await Json(c, tx, contract.BootstrapSql, tenant, outlet, cancellationToken))!.AsArray().Select(x => x!.AsObject()).ToList();
                // Writable non-identity columns form the row fingerprint. They are also the column
                // set that InsertRecoveryRow writes.
                table.ComparableColumns = table.Columns.Where(x => x.Writable && !x.Identity).Select(x => x.Name).ToArray();
                // Fingerprint buckets hold lists because the target may contain several rows with
                // identical content.
                foreach (var row in table.Local) IndexRecoveryFingerprint(table, row);
                // This index lets a child find its parent when a foreign key targets the parent's
                // primary key.
                foreach (var row in table.Source) if (!table.SourcePrimaryIndex.TryAdd(RecoveryKey(row, table.PrimaryKey), row)) throw new InvalidOperationException($"Duplicate source primary key in {table.Name}.");
                // The target must have at most one row per stable key. Otherwise a source row
                // could map to either row, so the apply aborts.
                if (key is not null)
                    foreach (var row in table.Local)
                        if (!table.LocalStableIndex.TryAdd(RecoveryKey(row, key), row)) throw new InvalidOperationException($"Ambiguous target identity in {table.Name}.");
            }
            // Deletion history and sync payloads are read under HOLDLOCK inside the same
            // transaction, so they cannot change before the commit.
            deleted = await ReadRecoveryDeletions(c, tx, tenant, outlet, local, cancellationToken);

            // Records each distinct message once. A conflict never aborts the apply; the row that
            // caused it stays unmapped.
            void Conflict(string name) { if (!result.Conflicts.Contains(name)) result.Conflicts.Add(name); }

            // Returns the target row for a source row, or null. Steps run in order: cache lookup,
            // cycle guard, direct stable match with catalog repair, translation of foreign keys
            // through recursively resolved parents, history reference, match against an existing
            // row, permission checks, and finally insertion. Only successes are cached, so a
            // failed row is evaluated again whenever it is reached, and Conflict deduplicates the
            // repeated messages.
            async Task<JsonObject?> Resolve(RecoveryTable table, JsonObject row)
            {
                if (mapped.TryGetValue(row, out var known)) return known;
                // A cycle returns null without recording a conflict. Callers decide whether to
                // record one.
                if (!resolving.Add(row)) return null;
                try
                {
                    var key = StableKey(table);
                    // The untranslated source key can be looked up directly only when it has no
                    // identity column, no foreign-key column other than tenant or outlet, and the
                    // table is not journals or stock movements. For example, a product keyed by a
                    // GUID SyncId matches the same SyncId in the target.
                    if (key is not null && !key.Any(k => table.Columns.Any(x => x.Name == k && x.Identity)) && !key.Any(k => table.ForeignKeys.Any(f => f.ChildColumns.Contains(k) && k is not "ClientTenantId" and not "OutletId")) && table.Name is not "FinancialJournals" and not "StockMovements" && table.LocalStableIndex.TryGetValue(RecoveryKey(row, key), out var match))
                    {
                        var repaired = false;
                        // Catalog repair applies only when restoring to the cloud, where the
                        // source's catalog values overwrite those of the matched target row.
                        if (!local && AuthoritativeCatalogFields(table.Name) is { Length: > 0 } catalog)
                        {
                            // Picks the writable, non-identity, non-foreign-key fields whose
                            // canonical values differ. For example, a SellingPrice of 99.5 in the
                            // source against 95 in the target selects SellingPrice.
                            var fields = catalog.Where(name => table.Columns.Any(x => x.Name == name && x.Writable && !x.Identity) && !table.ForeignKeys.Any(f => f.ChildColumns.Contains(name))).Where(name => Value(row[name]) != Value(match[name])).ToArray();
                            if (fields.Length != 0)
                            {
                                // The database is updated first and the in-memory target is
                                // updated second. Later comparisons in this call then see the
                                // repaired values.
                                await RepairAuthoritativeCatalogAsync(c, tx, table, key, row, fields, cancellationToken);
                                foreach (var field in fields) match[field] = row[field]?.DeepClone();
                                repaired = true;
                            }
                        }
                        // Repoints the target row's parent reference to the target counterpart of
                        // the source row's parent.
                        if (!local && AuthoritativeCatalogRelationships(table.Name) is { Length: > 0 } relationships)
                            foreach (var relationship in relationships)
                            {
                                // Requires exactly one single-column foreign key on the
                                // relationship column. Any other count throws.
                                var foreignKey = table.ForeignKeys.Single(x => x.ChildColumns.Count == 1 && x.ChildColumns[0] == relationship && x.ParentColumns.Count == 1);
                                // A null source relationship leaves targetValue null, so the
                                // target column is cleared when it differs.
                                JsonNode? targetValue = null;
                                if (row[relationship] is not null)
                                {
                                    var parentTable = tables[foreignKey.Parent];
                                    JsonObject? parent = null;
                                    // Finds the parent through the primary-key index, or by
                                    // scanning the parent rows. SingleOrDefault throws if the scan
                                    // finds several candidates.
                                    if (foreignKey.ParentColumns.SequenceEqual(parentTable.PrimaryKey)) parentTable.SourcePrimaryIndex.TryGetValue(RecoveryKey(row, foreignKey.ChildColumns), out parent);
                                    else parent = parentTable.Source.SingleOrDefault(candidate => Value(candidate[foreignKey.ParentColumns[0]]) == Value(row[relationship]));
                                    // Skips only this relationship. The row itself still maps to
                                    // its match.
                                    if (parent is null) { Conflict(table.Name + ": missing authoritative catalog relationship"); continue; }
                                    var resolved = await Resolve(parentTable, parent);
                                    if (resolved is null) { Conflict(table.Name + ": unresolved authoritative catalog relationship"); continue; }
                                    // Takes the resolved target parent's key value. For example,
                                    // source CategoryId 7 resolves to target category 12, which
                                    // gives targetValue 12.
                                    targetValue = resolved[foreignKey.ParentColumns[0]]?.DeepClone();
                                }
                                if (Value(targetValue) != Value(match[relationship]))
                                {
                                    // Works on a clone, so the stable key used in the WHERE clause
                                    // stays the source's own key while only the relationship
                                    // column is overridden.
                                    var repair = (JsonObject)row.DeepClone(); repair[relationship] = targetValue;
                                    await RepairAuthoritativeCatalogAsync(c, tx, table, key, repair, [relationship], cancellationToken);
                                    match[relationship] = targetValue?.DeepClone(); repaired = true;
                                }
                            }
                        // Counts a row once, however many fields or relationships were repaired.
                        if (repaired) result.Updated[table.Name] = result.Updated.GetValueOrDefault(table.Name) + 1;
                        mapped[row] = match;
                        return match;
                    }
                    // The clone receives target-side values in its foreign-key columns, while the
                    // source row keeps its original values for lookups.
                    var translated = (JsonObject)row.DeepClone();
                    var parents = new List<(string Column, JsonObject Row)>();
                    foreach (var fk in table.ForeignKeys)
                    {
                        // A foreign key with any null child column is an absent optional reference
                        // and needs no parent.
                        if (fk.ChildColumns.Any(k => row[k] is null)) continue;
                        // Tables holds only contract tables, so a parent outside that set cannot
                        // be recovered.
                        if (!tables.TryGetValue(fk.Parent, out var parentTable)) { Conflict(table.Name + ": dependency outside recovery scope"); return null; }
                        var candidates = new List<JsonObject>();
                        // A primary-key reference uses the index. Any other reference scans for
                        // parents whose referenced columns all equal the child's columns. Exactly
                        // one candidate is required.
                        if (fk.ParentColumns.SequenceEqual(parentTable.PrimaryKey)) { if (parentTable.SourcePrimaryIndex.TryGetValue(RecoveryKey(row, fk.ChildColumns), out var candidate)) candidates.Add(candidate); }
                        else candidates = parentTable.Source.Where(p => fk.ChildColumns.Select((k, i) => Value(row[k]) == Value(p[fk.ParentColumns[i]])).All(x => x)).ToList();
                        if (candidates.Count != 1) { Conflict(table.Name + ": missing source dependency"); return null; }
                        var parent = await Resolve(parentTable, candidates[0]);
                        // Propagates the parent's failure without another message, because the
                        // parent recorded its own conflict or hit a cycle.
                        if (parent is null) return null;
                        // For example, source InvoiceId 40 resolves to target invoice 95, and the
                        // translated row then carries InvoiceId 95.
                        for (var i = 0; i < fk.ChildColumns.Count; i++) translated[fk.ChildColumns[i]] = parent[fk.ParentColumns[i]]?.DeepClone();
                        // Remembers the first child column and the source parent row so an owner
                        // can be ranked below.
                        parents.Add((fk.ChildColumns[0], candidates[0]));
                    }
                    // History references are polymorphic links through ReferenceId that no foreign
                    // key declares. They are resolved like a parent.
                    var reference = RecoveryReference(table.Name, row);
                    if (reference is { } link)
                    {
                        var historyTable = tables[link.Table];
                        // The referenced row must exist in the source package. SingleOrDefault
                        // throws on duplicates.
                        var parentRow = historyTable.Source.SingleOrDefault(p => Value(p[link.ParentColumn]) == Value(row[link.Column]));
                        if (parentRow is null) { Conflict(table.Name + ": missing history reference"); return null; }
                        var history = await Resolve(historyTable, parentRow);
                        if (history is null) return null;
                        translated[link.Column] = history[link.ParentColumn]?.DeepClone();
                        // Placed first and ranked 0, so a resolved history link always becomes the
                        // owner.
                        parents.Insert(0, ("$history", parentRow));
                    }
                    // Journals and stock movements without a recognized reference are never
                    // inserted. They may only reuse an unclaimed target row with identical
                    // comparable values.
                    if (table.Name is "FinancialJournals" or "StockMovements" && !reference.HasValue)
                    {
                        var existing = table.LocalFingerprintIndex.TryGetValue(RecoveryKey(translated, table.ComparableColumns), out var fingerprinted) ? fingerprinted.FirstOrDefault(x => !consumed.Contains(x)) : null;
                        if (existing is not null) { mapped[row] = existing; consumed.Add(existing); return existing; }
                        Conflict(table.Name + ": history reference needs an explicit contract");
                        return null;
                    }
                    var comparable = table.ComparableColumns;
                    var matches = new List<JsonObject>();
                    // A keyless table matches on the fingerprint of the translated row and takes
                    // up to two unclaimed rows. A keyed table looks up its translated stable key.
                    if (key is null) { if (table.LocalFingerprintIndex.TryGetValue(RecoveryKey(translated, comparable), out var similar)) matches = similar.Where(x => !consumed.Contains(x)).Take(2).ToList(); }
                    else if (table.LocalStableIndex.TryGetValue(RecoveryKey(translated, key), out var stable)) matches.Add(stable);
                    if (matches.Count > 0)
                    {
                        if (key is not null && matches.Count > 1) throw new InvalidOperationException($"Ambiguous recovery identity in {table.Name}.");
                        // Claims the first match, so the same target row cannot satisfy another
                        // source row.
                        mapped[row] = matches[0]; consumed.Add(matches[0]);
                        return matches[0];
                    }
                    // The lowest-ranked parent is the owner, and with no parents the default tuple
                    // has a null row. For example, a journal line with FinancialJournalId (rank 1)
                    // and FinancialAccountId (rank 9) is owned by its journal.
                    var owner = parents.OrderBy(p => RecoveryOwnerRank(table.Name, p.Column)).FirstOrDefault();
                    // An owner inserted in this call allows its children to be inserted too.
                    var ownerInserted = owner.Row is not null && inserted.Contains(owner.Row);
                    var ownerMatches = false;
                    // An owner mapped to an existing target row qualifies only if their writable
                    // values match, with ReferenceId ignored for journals, and only for journals,
                    // inventory balances, or journal lines whose target already holds part of the
                    // source's lines.
                    if (owner.Row is not null && mapped.TryGetValue(owner.Row, out var storedOwner))
                    {
                        var ownerTable = owner.Column == "$history" ? tables[reference!.Value.Table] : tables[table.ForeignKeys.First(f => f.ChildColumns[0] == owner.Column).Parent];
                        ownerMatches = Same(owner.Row, storedOwner, ownerTable.Columns.Where(x => x.Writable && !x.Identity && (ownerTable.Name != "FinancialJournals" || x.Name != "ReferenceId")).Select(x => x.Name))
                            && (table.Name is "FinancialJournals" or "InventoryBalances" || table.Name == "FinancialJournalLines" && RecoveryLinesAreSubset(tables, owner.Row, storedOwner, mapped));
                        // A deletion record for a line of the owner's target journal shows the
                        // lines were removed on purpose, so they are not added back.
                        if (ownerMatches && table.Name == "FinancialJournalLines" && deleted.TryGetValue(table.Name, out var removed) && removed.Any(d => Value(d["FinancialJournalId"]) == Value(storedOwner["Id"]))) ownerMatches = false;
                    }
                    // An independent row has a stable key free of foreign keys other than tenant
                    // and outlet, and no non-GUID Id. Such a row may be inserted without an owner.
                    var independent = key is not null && !key.Any(k => table.ForeignKeys.Any(f => f.ChildColumns.Contains(k) && k is not "ClientTenantId" and not "OutletId")) && !key.Any(k => k == "Id" && table.Columns.Single(x => x.Name == k).Type != "uniqueidentifier") && table.Name is not "FinancialJournals" and not "StockMovements";
                    var ownership = Contracts.Single(x => x.Name == table.Name).Ownership;
                    // Insertion needs outlet or shared ownership (or a local apply), and also an
                    // independent row, an inserted owner, or a matching owner.
                    if (!(ownership is OutletTableOwnership.Outlet or OutletTableOwnership.Shared || local) || !(independent || ownerInserted || ownerMatches))
                    {
                        Conflict(table.Name + ": existing aggregate or reference requires review");
                        return null;
                    }
                    // Allows at most one open shift. Target rows include those inserted earlier in
                    // this call, so a second open source shift is refused too.
                    if (table.Name == "ShiftSessions" && row["Status"]?.GetValue<string>() == "Open" && table.Local.Any(x => x["Status"]?.GetValue<string>() == "Open"))
                    {
                        Conflict("ShiftSessions: an active shift already exists; review the missing open shift");
                        return null;
                    }
                    // Compares against deletion records using the stable key, or all comparable
                    // columns when there is no key, on translated values. Same also falls back to
                    // case-insensitive field names.
                    if (deleted.TryGetValue(table.Name, out var deletions) && deletions.Any(d => key is not null ? Same(d, translated, key) : Same(d, translated, comparable)))
                    {
                        Conflict(table.Name + ": deliberate deletion retained");
                        return null;
                    }
                    // The returned copy carries the generated identity value, which children then
                    // copy through translation.
                    var insertedRow = await InsertRecoveryRow(c, tx, table, translated, cancellationToken);
                    // Registering the new row in the maps and indexes lets later source rows match
                    // it instead of inserting a duplicate.
                    mapped[row] = insertedRow; inserted.Add(row); consumed.Add(insertedRow);
                    table.Local.Add(insertedRow); IndexRecoveryFingerprint(table, insertedRow);
                    if (key is not null) table.LocalStableIndex.Add(RecoveryKey(insertedRow, key), insertedRow);
                    result.Inserted[table.Name] = result.Inserted.GetValueOrDefault(table.Name) + 1;
                    return insertedRow;
                }
                finally { resolving.Remove(row); }
            }

            // Collects enabled triggers on in-scope dbo tables. On a cloud apply, triggers whose
            // names start with TR_CloudFeed_ (case-insensitive) stay enabled and are not
            // collected.
            var triggers = new List<(string Name, string Table)>();
            await using (var cmd = Command(c, tx, "SELECT tr.name,t.name FROM sys.triggers tr JOIN sys.tables t ON t.object_id=tr.parent_id WHERE tr.is_disabled=0 AND t.schema_id=SCHEMA_ID('dbo') ORDER BY t.name,tr.name"))
            {
                await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await r.ReadAsync(cancellationToken))
                {
                    var name = r.GetString(0); var owner = r.GetString(1);
                    if (tables.ContainsKey(owner) && (local || !name.StartsWith("TR_CloudFeed_", StringComparison.OrdinalIgnoreCase))) triggers.Add((name, owner));
                }
            }
            // Disabling triggers is part of the transaction, so a rollback restores them as well.
            foreach (var t in triggers) await Execute(c, tx, $"DISABLE TRIGGER dbo.{Q(t.Name)} ON dbo.{Q(t.Table)};", cancellationToken);
            // Resolve reaches parents through recursion, so each row's dependencies are handled
            // before the row itself, whatever order this loop takes.
            foreach (var table in tables.Values)
                foreach (var row in table.Source)
                    _ = await Resolve(table, row);
            // Lists, per table, the source rows that were inserted in this call.
            var by = tables.Values.ToDictionary(t => t.Name, t => t.Source.Where(inserted.Contains).ToList());
            // Checks each mapped child against its inserted source parents: the child's target
            // must point at that parent's new target. A child matched to an existing row under
            // another parent aborts the batch.
            foreach (var table in tables.Values)
                foreach (var row in table.Source.Where(mapped.ContainsKey))
                    foreach (var fk in table.ForeignKeys.Where(f => tables.ContainsKey(f.Parent)))
                    {
                        var candidates = by[fk.Parent].Where(p => fk.ChildColumns.Select((k, i) => Value(row[k]) == Value(p[fk.ParentColumns[i]])).All(x => x)).ToList();
                        foreach (var parent in candidates)
                            if (!fk.ChildColumns.Select((k, i) => Value(mapped[row][k]) == Value(mapped[parent][fk.ParentColumns[i]])).All(x => x))
                                throw new InvalidOperationException("An existing recovery identity belongs to a different aggregate; the batch was rolled back.");
                    }
            // Aborts if any unmapped source row references an inserted parent, either through a
            // foreign key or a history link. This prevents committing a new parent without its
            // children.
            foreach (var table in tables.Values)
                foreach (var row in table.Source.Where(x => !mapped.ContainsKey(x)))
                {
                    foreach (var fk in table.ForeignKeys.Where(f => tables.ContainsKey(f.Parent)))
                        if (by[fk.Parent].Any(p => fk.ChildColumns.Select((k, i) => Value(row[k]) == Value(p[fk.ParentColumns[i]])).All(x => x))) throw new InvalidOperationException($"Recovery of {table.Name} has an unresolved dependency; the entire batch was rolled back.");
                    var link = RecoveryReference(table.Name, row);
                    if (link is not null && by[link.Value.Table].Any(p => Value(p[link.Value.ParentColumn]) == Value(row[link.Value.Column]))) throw new InvalidOperationException("Recovery history is incomplete; the entire batch was rolled back.");
                }
            // Checks jobsheet advances and journal balance. This runs after every insertion,
            // because it reads the target lines that include the new rows.
            await ValidateRecoveredJournals(c, tx, tables, inserted, mapped, cancellationToken);
            // Counters advance after insertion, so the new rows' numbers lie below the next
            // values.
            await AdvanceRecoveryCounters(c, tx, tables, mapped, result, cancellationToken);
            // Re-enables exactly the triggers disabled above, before the receipt insert and the
            // commit.
            foreach (var t in triggers) await Execute(c, tx, $"ENABLE TRIGGER dbo.{Q(t.Name)} ON dbo.{Q(t.Table)};", cancellationToken);
            // A receipt is written only when something changed. SourceHash hashes the name-ordered
            // list of table names and content hashes. Counts merge the inserted counts with the
            // updated counts under an "Updated:" prefix, for example
            // {"Products":2,"Updated:Categories":1}.
            if (result.Inserted.Count > 0 || result.Updated.Count > 0 || result.AdvancedCounters > 0) await Execute(c, tx, "INSERT outlet_sync.RecordRecoveryReceipts(ClientTenantId,OutletId,HubId,SourceHash,LegacySequence,ReplicationSequence,AppliedToHub,InsertedCountsJson,AdvancedCounters)\r\nVALUES(@tenant,@outlet,@hub,@hash,@legacy,@replication,@local,@counts,@counters);", cancellationToken, ("@tenant",tenant),("@outlet",outlet),("@hub",hub),("@hash",Hash(JsonSerializer.Serialize(source.Tables.OrderBy(x => x.TableName).Select(x => new { x.TableName, x.ContentHash })))),("@legacy",source.LegacySequence),("@replication",source.ReplicationSequence),("@local",local),("@counts",JsonSerializer.Serialize(result.Inserted.Concat(result.Updated.Select(x => new KeyValuePair<string, int>("Updated:" + x.Key, x.Value))).ToDictionary(x => x.Key, x => x.Value))),("@counters",result.AdvancedCounters));
            // Conflicts return with a successful commit, so rows that were skipped stay
            // unrestored.
            await tx.CommitAsync(cancellationToken); return result;
        }
        finally { await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Loops run in this array's order, and package validation requires exactly these table names.
    /// </summary>
    static readonly OutletTableContract[] Contracts = OutletSyncCatalog.Tables.Where(x => x.IsBootstrapped).ToArray();
    /// <summary>
    /// Creates the table's list the first time it is used, then appends the row.
    /// </summary>
    static void AddDeleted(string table, JsonObject row, ref Dictionary<string, List<JsonObject>> r) { if (!r.TryGetValue(table, out var l)) r[table]=l=[]; l.Add(row); }
    sealed record RecoveryColumn(string Name, string Type, bool Identity, bool Writable);
    sealed record RecoveryForeignKey(string Parent, List<string> ChildColumns, List<string> ParentColumns);
    /// <summary>
    /// Holds one table's live schema together with the source rows, target rows and indexes for the
    /// current call. Every index key is a RecoveryKey string.
    /// </summary>
    sealed class RecoveryTable(string name)
    {
        public string Name { get; } = name; public List<RecoveryColumn> Columns { get; } = []; public List<string> PrimaryKey { get; } = []; public List<List<string>> UniqueKeys { get; } = [];
        public List<RecoveryForeignKey> ForeignKeys { get; } = []; public List<JsonObject> Source { get; set; } = []; public List<JsonObject> Local { get; set; } = []; public string[] ComparableColumns { get; set; } = [];
        public Dictionary<string, JsonObject> SourcePrimaryIndex { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, JsonObject> LocalStableIndex { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<JsonObject>> LocalFingerprintIndex { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Lists the catalog columns whose source values overwrite the matched target row on a cloud
    /// apply.
    /// </summary>
    static string[]? AuthoritativeCatalogFields(string tableName) => tableName switch
    {
        "Categories" => ["Name", "Description", "IsActive"],
        "Products" => ["Name", "Barcode", "UniversalBarcode", "BarcodeLabelName", "ProductCode", "HsnCode", "GstType", "TaxRate", "CessRate", "PurchasePrice", "SellingPrice", "WholesalePrice", "SpecialPrice", "TrackStock", "TrackingMode", "IsActive"],
        "ProductVariants" => ["Name", "Barcode", "UniversalBarcode", "PurchasePrice", "SellingPrice", "TrackStock", "ReorderLevel", "IsDefault", "IsActive"],
        _ => null
    };

    /// <summary>
    /// Lists the parent-reference columns that a cloud apply repoints to the source's resolved
    /// parent.
    /// </summary>
    static string[]? AuthoritativeCatalogRelationships(string tableName) => tableName switch
    {
        "Categories" => ["ParentCategoryId"],
        "Products" => ["CategoryId"],
        "ProductVariants" => ["ProductId"],
        _ => null
    };

    static async Task RepairAuthoritativeCatalogAsync(SqlConnection c, SqlTransaction tx, RecoveryTable table, IReadOnlyList<string> stableKey, JsonObject source, IReadOnlyList<string> fields, CancellationToken ct)
    {
        var where = string.Join(" AND ", stableKey.Select((name, i) => Q(name) + "=@k" + i));
        await using var repair = Command(c, tx, $"UPDATE dbo.{Q(table.Name)} SET {string.Join(',', fields.Select((name, i) => Q(name) + "=@v" + i))} WHERE {where};");
        for (var i = 0; i < fields.Count; i++)
        {
            var column = table.Columns.Single(x => x.Name == fields[i]);
            repair.Parameters.AddWithValue("@v" + i, RecoverySqlValue(source[fields[i]], column.Type));
        }
        for (var i = 0; i < stableKey.Count; i++)
        {
            var column = table.Columns.Single(x => x.Name == stableKey[i]);
            repair.Parameters.AddWithValue("@k" + i, RecoverySqlValue(source[stableKey[i]], column.Type));
        }
        if (await repair.ExecuteNonQueryAsync(ct) != 1) throw new InvalidOperationException("Catalog repair identity changed; batch rolled back.");
    }

    /// <summary>
    /// JSON null becomes DBNull. Integer types widen to long, and dates and binary data parse from
    /// their JSON string form. Any other type is passed as a string.
    /// </summary>
    static object RecoverySqlValue(JsonNode? node, string type)
    {
        if (node is null) return DBNull.Value;
        return type switch
        {
            "uniqueidentifier" => Guid.Parse(node.GetValue<string>()),
            "bit" => node.GetValue<bool>(),
            "int" or "tinyint" or "smallint" or "bigint" => node.GetValue<long>(),
            "decimal" or "numeric" or "money" or "smallmoney" => node.GetValue<decimal>(),
            "float" or "real" => node.GetValue<double>(),
            "datetime" or "date" or "datetime2" or "smalldatetime" => DateTime.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            "datetimeoffset" => DateTimeOffset.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture),
            "binary" or "image" or "varbinary" => Convert.FromBase64String(node.GetValue<string>()),
            _ => node.GetValue<string>()
        };
    }

    /// <summary>
    /// Checks scope, protocol version and integrity without touching the database, and throws on
    /// the first failure.
    /// </summary>
    public static void ValidatePackage(OutletRecordRecoveryPackage package, string hub, int tenant, int outlet)
    {
        // Tenant, outlet and hub must be valid and must equal the package's own values. Both
        // sequences must be non-negative.
        if (package.Version != 1 || tenant <= 0 || outlet <= 0 || string.IsNullOrWhiteSpace(hub) || package.HubId != hub || package.ClientTenantId != tenant || package.OutletId != outlet || package.LegacySequence < 0 || package.ReplicationSequence < 0) throw new InvalidOperationException("Recovery package scope or protocol is invalid.");
        // The package must hold exactly the contract tables, each name once, matched ordinally.
        if (package.Tables is null || package.Tables.Count != Contracts.Length || package.Tables.Select(x => x.TableName).Distinct(StringComparer.Ordinal).Count() != Contracts.Length || package.Tables.Any(x => Contracts.All(c => c.Name != x.TableName))) throw new InvalidOperationException("Recovery requires the complete matching table contract.");
        foreach (var table in package.Tables)
        {
            // The content hash must be the SHA-256 of RowsJson, compared as hex without regard to
            // case.
            if (string.IsNullOrWhiteSpace(table.RowsJson) || !string.Equals(Hash(table.RowsJson), table.ContentHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Recovery content hash is invalid for {table.TableName}.");
            using var doc = JsonDocument.Parse(table.RowsJson);
            // The root must be an array whose length equals the declared row count.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() != table.RowCount) throw new InvalidOperationException($"Recovery row count is invalid for {table.TableName}.");
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                // Each row must be an object whose property names are unique even when case is
                // ignored, so "Id" and "id" together are rejected.
                if (row.ValueKind != JsonValueKind.Object || row.EnumerateObject().Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != row.EnumerateObject().Count()) throw new InvalidOperationException($"Recovery row structure is invalid for {table.TableName}.");
                // Scope columns, when present and not null, must be integers equal to the caller's
                // values. For example, OutletId 3 in a package for outlet 4 is rejected.
                foreach (var (field, expected) in new[]{("ClientTenantId", tenant),("OutletId",outlet)})
                    if (row.TryGetProperty(field, out var value) && value.ValueKind != JsonValueKind.Null && (!value.TryGetInt32(out var actual) || actual != expected)) throw new InvalidOperationException($"Recovery row scope is invalid for {table.TableName}.");
                // Scope root tables may hold only the caller's own tenant or outlet row.
                if (table.TableName is "ClientTenants" or "Outlets")
                {
                    var expected = table.TableName == "ClientTenants" ? tenant : outlet;
                    if (!row.TryGetProperty("Id", out var id) || !id.TryGetInt32(out var actual) || actual != expected) throw new InvalidOperationException("Recovery scope root is invalid.");
                }
            }
        }
    }
    /// <summary>
    /// Compares without inserting anything and takes no application lock, though it still checks
    /// the checkpoint under the same locks.
    /// </summary>
    public async Task<OutletRecordRecoveryAssessment> AssessAsync(OutletRecordRecoveryPackage source,string hub,int tenant,int outlet,bool local,CancellationToken ct=default)
    {
        ValidatePackage(source,hub,tenant,outlet);
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            var cp=await Checkpoint(c,tx,hub,tenant,outlet,local,ct);
            if(source.LegacySequence!=cp.LegacySequence||source.ReplicationSequence!=cp.ReplicationSequence)throw new InvalidOperationException("Recovery assessment waits for matching upload checkpoints.");
            var tables=await Metadata(c,tx,ct);
            var result=new OutletRecordRecoveryAssessment();
            foreach(var contract in Contracts)
            {
                var table=tables[contract.Name];
                var incoming=source.Tables.Single(x=>x.TableName==contract.Name);
                table.Source=JsonNode.Parse(incoming.RowsJson)!.AsArray().Select(x=>x!.AsObject()).ToList();
                // Rejects unknown fields and missing columns in each source row.
                if(table.Source.Any(row=>row.Any(field=>!table.Columns.Any(column=>column.Name==field.Key))||table.Columns.Any(column=>!row.ContainsKey(column.Name))))throw new InvalidOperationException($"Recovery schema differs for {table.Name}.");
                table.Local=JsonNode.Parse(await Json(c,tx,contract.BootstrapSql,tenant,outlet,ct))!.AsArray().Select(x=>x!.AsObject()).ToList();
                var key=StableKey(table);
                // Tables without a GUID stable key, or whose key contains a foreign-key column,
                // are flagged only when their row counts differ.
                if(key is null||!key.Any(k=>table.Columns.Any(x=>x.Name==k&&x.Type=="uniqueidentifier"))||key.Any(table.ForeignKeys.SelectMany(f=>f.ChildColumns).Contains))
                {
                    if(incoming.RowCount!=table.Local.Count) result.RequiresAggregateContract.Add(table.Name);
                    continue;
                }
                // Joins the key values with "|", normalizing GUIDs to "D" format. An empty or
                // unparseable GUID throws.
                string Identity(JsonObject row)=>string.Join("|",key!.Select(name=>table.Columns.Single(column=>column.Name==name).Type!="uniqueidentifier"?Value(row[name]):Guid.TryParse(row[name]?.GetValue<string>(),out var id)&&id!=Guid.Empty?id.ToString("D"):throw new InvalidOperationException($"Recovery stable identity is invalid for {table.Name}.")));
                var sourceKeys=table.Source.Select(Identity).ToArray();
                var targetKeys=table.Local.Select(Identity).ToArray();
                if(sourceKeys.Distinct().Count()!=sourceKeys.Length||targetKeys.Distinct().Count()!=targetKeys.Length)throw new InvalidOperationException($"Recovery stable identity is ambiguous for {table.Name}.");
                // Counts the distinct source keys that the target lacks.
                var missing=sourceKeys.Except(targetKeys).Count();
                if(missing>0)result.MissingStableRecords.Add(table.Name,missing);
            }
            if(result.MissingStableRecords.Count>0)result.Conflicts.Add("Missing identities require deletion-history and complete aggregate validation before restoration.");
            await tx.CommitAsync(ct);
            return result;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// A lower rank wins ownership. The rank depends only on the column name. Tenant and outlet
    /// columns rank 100, so they own a row only when no other parent exists.
    /// </summary>
    static int RecoveryOwnerRank(string table, string column) => column switch
    {
        "$history" => 0,
        "FinancialJournalId" => 1,
        "JobsheetId" => 2,
        "InvoiceItemId" => 3,
        "InvoiceId" => 4,
        "GoodsReceiptNoteId" or "PurchaseReturnId" or "PurchaseOrderId" => 5,
        "SupplierPaymentId" or "FinancialOperationId" => 6,
        "ProductVariantId" => 7,
        "ProductId" => 8,
        "FinancialAccountId" => 9,
        "OutletId" or "ClientTenantId" => 100,
        _ => 20
    };

    /// <summary>
    /// Returns the referenced table, the child column and the parent column for a polymorphic
    /// reference, or null when the type is not recognized.
    /// </summary>
    static (string Table, string Column, string ParentColumn)? RecoveryReference(string table, JsonObject row)
    {
        if (table == "FinancialJournals")
        {
            // Manual journals link their PostingKey to a sync command's OperationId rather than to
            // an Id.
            if (row["ReferenceType"]?.GetValue<string>() == "ManualJournal") return ("FinancialSyncCommands", "PostingKey", "OperationId");
            string? parent = row["ReferenceType"]?.GetValue<string>() switch
            {
                "Jobsheet" => "Jobsheets",
                "JobsheetDelivery" => "JobsheetDeliveries",
                "JobsheetReceivablePayment" => "JobsheetReceivablePayments",
                "Invoice" or "SalesReturn" => "Invoices",
                "Payment" or "Refund" => "Payments",
                "FinancialOperation" => "FinancialOperations",
                "OperatingExpense" or "OperatingExpenseAdjustment" => "OperatingExpenses",
                "SupplierPayment" => "SupplierPayments",
                "OpeningBalance" => "FinancialOpeningBalances",
                "AccountTransfer" => "FinancialTransfers",
                "Purchase" or "GoodsReceiptNote" or "GRN" or "GoodsReceipt" => "GoodsReceiptNotes",
                "Shift" => "ShiftSessions",
                "PurchaseReturn" => "PurchaseReturns",
                "ReceivableAllocation" => "Invoices",
                "RecurringExpense" => "RecurringFinancialRules",
                _ => null
            };
            if (parent is not null) return (parent, "ReferenceId", "Id");
            return null;
        }
        if (table == "StockMovements")
        {
            var reason = row["Reason"]?.GetValue<string>();
            if (reason is "Repair part issued to jobsheet" or "Repair parts finalized") return ("Jobsheets", "ReferenceId", "Id");
            if (reason == "Outlet stock count from product setup") return ("Products", "ReferenceId", "Id");
            // ReferenceType 1 or 5 points at the product only when ReferenceId equals the row's
            // own ProductId.
            if (row["ReferenceType"]?.GetValue<int>() is 1 or 5 && Value(row["ReferenceId"]) == Value(row["ProductId"])) return ("Products", "ReferenceId", "Id");
            string? parent = row["ReferenceType"]?.GetValue<int>() switch
            {
                2 => "Invoices",
                3 => "GoodsReceiptNotes",
                4 => "PurchaseReturns",
                _ => null
            };
            if (parent is not null) return (parent, "ReferenceId", "Id");
        }
        return null;
    }

    /// <summary>
    /// Merges explicit deletion history with deletions inferred from sync payloads, keyed by table
    /// name.
    /// </summary>
    static async Task<Dictionary<string, List<JsonObject>>> ReadRecoveryDeletions(SqlConnection c, SqlTransaction tx, int tenant, int outlet, bool local, CancellationToken ct)
    {
        var result = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        // Includes tenant-wide history rows, whose OutletId is null, alongside this outlet's rows.
        await using (var cmd = Command(c, tx, "SELECT TableName,RowJson FROM outlet_sync.RecordDeletionHistory WITH(HOLDLOCK) WHERE ClientTenantId=@tenant AND (OutletId IS NULL OR OutletId=@outlet)", ("@tenant", tenant), ("@outlet", outlet)))
        {
            await using var reader = await cmd.ExecuteReaderAsync(ct); while (await reader.ReadAsync(ct)) AddDeleted(reader.GetString(0), JsonNode.Parse(reader.GetString(1))!.AsObject(), ref result);
        }
        // A local apply reads the hub outbox, and a cloud apply reads the received cloud
        // operations.
        var sql = local ? "SELECT PayloadJson FROM dbo.OutletSyncOutbox WITH(HOLDLOCK) WHERE ClientTenantId=@tenant AND OutletId=@outlet" : "SELECT PayloadJson FROM dbo.OutletCloudSyncOperations WITH(HOLDLOCK) WHERE ClientTenantId=@tenant AND OutletId=@outlet";
        await using var c2 = Command(c, tx, sql, ("@tenant", tenant), ("@outlet", outlet));
        await using var r2 = await c2.ExecuteReaderAsync(ct);
        while (await r2.ReadAsync(ct))
        {
            var payload = JsonNode.Parse(r2.GetString(0))?.AsObject(); if (payload is null) continue;
            // A payload that wraps its body in a PayloadJson string is unwrapped one level.
            if (payload.FirstOrDefault(x => x.Key.Equals("PayloadJson", StringComparison.OrdinalIgnoreCase)).Value is JsonValue value && value.TryGetValue<string>(out var text)) payload = JsonNode.Parse(text)?.AsObject();
            if (payload is null) continue;
            foreach (var (prefix, table) in new[] { ("Product", "Products"), ("Category", "Categories") })
            {
                var before = payload.FirstOrDefault(x => x.Key.Equals(prefix + "Before", StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
                var after = payload.FirstOrDefault(x => x.Key.Equals(prefix + "After", StringComparison.OrdinalIgnoreCase));
                // A product or category counts as deleted when its Before object exists and its
                // After property is present but null.
                if (before is not null && after.Key is not null && after.Value is null) AddDeleted(table, before, ref result);
            }
            var previous = payload.FirstOrDefault(x => x.Key.Equals("Before", StringComparison.OrdinalIgnoreCase)).Value as JsonObject; var next = payload.FirstOrDefault(x => x.Key.Equals("After", StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
            // A jobsheet counts as deleted when Before.Job is an object and After has no Job
            // value. A missing Job key also yields null here.
            if (previous?.FirstOrDefault(x => x.Key.Equals("Job", StringComparison.OrdinalIgnoreCase)).Value is JsonObject job && next is not null && next.FirstOrDefault(x => x.Key.Equals("Job", StringComparison.OrdinalIgnoreCase)).Value is null) AddDeleted("Jobsheets", job, ref result);
        }
        return result;
    }
    /// <summary>
    /// Throws when restored accounting history lacks evidence or does not balance. Nothing is
    /// written here.
    /// </summary>
    static async Task ValidateRecoveredJournals(SqlConnection c,SqlTransaction tx,Dictionary<string,RecoveryTable> tables,HashSet<JsonObject> inserted,Dictionary<JsonObject,JsonObject> mapped,CancellationToken ct)
    {
        // After any insertion, every journal or stock-movement source row must be either mapped or
        // linked through a recognized reference.
        if(inserted.Count>0&&new[]{"FinancialJournals","StockMovements"}.Any(name=>tables[name].Source.Any(row=>!mapped.ContainsKey(row)&&!RecoveryReference(name,row).HasValue)))throw new InvalidOperationException("Recovery history has an unresolved reference; the entire batch was rolled back.");
        // An inserted jobsheet with a non-zero AdvanceAmount needs a mapped journal of type
        // Jobsheet that references its Id.
        foreach(var job in tables["Jobsheets"].Source.Where(inserted.Contains))
            if(job["AdvanceAmount"]!.GetValue<decimal>()!=0&&!tables["FinancialJournals"].Source.Any(j=>j["ReferenceType"]?.GetValue<string>()=="Jobsheet"&&Value(j["ReferenceId"])==Value(job["Id"])&&mapped.ContainsKey(j)))
                throw new InvalidOperationException("The jobsheet advance has no accounting evidence; recovery was rolled back.");
        // Covers journals that were inserted or gained inserted lines. Each needs at least two
        // lines, all mapped, with equal totals. For example, a line with debit 100 and one with
        // credit 100 pass.
        foreach(var journal in tables["FinancialJournals"].Source.Where(j=>inserted.Contains(j)||tables["FinancialJournalLines"].Source.Any(l=>inserted.Contains(l)&&Value(l["FinancialJournalId"])==Value(j["Id"]))))
        {
            var lines=tables["FinancialJournalLines"].Source.Where(x=>Value(x["FinancialJournalId"])==Value(journal["Id"])).ToList();
            if(lines.Count<2||lines.Any(x=>!mapped.ContainsKey(x))||lines.Sum(x=>x["DebitAmount"]!.GetValue<decimal>())!=lines.Sum(x=>x["CreditAmount"]!.GetValue<decimal>()))
                throw new InvalidOperationException("Recovered accounting history is incomplete or unbalanced; recovery was rolled back.");
            // The target journal must end with the same line count as the source, and with
            // balanced totals.
            var targetLines=tables["FinancialJournalLines"].Local.Where(x=>Value(x["FinancialJournalId"])==Value(mapped[journal]["Id"])).ToList();
            if(targetLines.Count!=lines.Count||targetLines.Sum(x=>x["DebitAmount"]!.GetValue<decimal>())!=targetLines.Sum(x=>x["CreditAmount"]!.GetValue<decimal>()))throw new InvalidOperationException("Recovered ledger totals do not balance; recovery was rolled back.");
        }
        await Task.CompletedTask;
    }
    /// <summary>
    /// Returns true only when every existing target line matches a distinct source line, translated
    /// to target ids, and at least one source line remains unmatched.
    /// </summary>
    static bool RecoveryLinesAreSubset(Dictionary<string,RecoveryTable> tables,JsonObject journal,JsonObject target,Dictionary<JsonObject,JsonObject> mapped)
    {
        var table=tables["FinancialJournalLines"];
        var expected=new List<JsonObject>();
        foreach(var row in table.Source.Where(x=>Value(x["FinancialJournalId"])==Value(journal["Id"])))
        {
            // Line accounts are translated through the mapping. An unmapped account returns false.
            var sourceAccount=tables["FinancialAccounts"].Source.SingleOrDefault(x=>Value(x["Id"])==Value(row["FinancialAccountId"]));
            if(sourceAccount is null||!mapped.TryGetValue(sourceAccount,out var account))return false;
            var copy=(JsonObject)row.DeepClone();copy["FinancialJournalId"]=target["Id"]?.DeepClone();copy["FinancialAccountId"]=account["Id"]?.DeepClone();expected.Add(copy);
        }
        var fields=table.Columns.Where(x=>x.Writable&&!x.Identity).Select(x=>x.Name).ToArray();
        foreach(var row in table.Local.Where(x=>Value(x["FinancialJournalId"])==Value(target["Id"])))
        {
            // Each target line consumes one equal expected line, so duplicate lines are counted as
            // a multiset.
            var index=expected.FindIndex(x=>Same(x,row,fields));if(index<0)return false;expected.RemoveAt(index);
        }
        return expected.Count>0;
    }
    /// <summary>
    /// Counters only move forward. For example, source NextInvoiceNumber 120 against target 118
    /// updates to 120, while target 125 stays. Rows qualify only when their settings columns match,
    /// ignoring counters and timestamps.
    /// </summary>
    static async Task AdvanceRecoveryCounters(SqlConnection c,SqlTransaction tx,Dictionary<string,RecoveryTable> tables,Dictionary<JsonObject,JsonObject> mapped,OutletRecordRecoveryResult result,CancellationToken ct)
    {
        (string Table,string[] Counters)[] definitions=[("JobsheetSeriesSettings",["NextNumber"]),("InvoiceSeriesSettings",["NextInvoiceNumber","NextKotNumber"]),("OutletBarcodeCounters",["LastNumber"])];
        foreach(var(tableName,counters) in definitions)
        {
            var table=tables[tableName];
            var settings=table.Columns.Where(x=>x.Writable&&!x.Identity&&!counters.Contains(x.Name)&&x.Name is not "CreatedAt" and not "UpdatedAt").Select(x=>x.Name).ToArray();
            foreach(var row in table.Source)
                if(mapped.TryGetValue(row,out var target)&&Same(row,target,settings))
                    foreach(var counter in counters)
                    {
                        var next=row[counter]!.GetValue<long>();
                        if(next>target[counter]!.GetValue<long>())
                        {
                            // Primary-key values are read as long for the WHERE clause.
                            var values=table.PrimaryKey.Select((key,i)=>("@k"+i,(object)target[key]!.GetValue<long>())).ToList();
                            values.Add(("@next",next));
                            // The extra condition counter<@next repeats the forward-only rule in
                            // SQL.
                            await Execute(c,tx,$"UPDATE dbo.{Q(table.Name)} SET {Q(counter)}=@next WHERE {string.Join(" AND ",table.PrimaryKey.Select((key,i)=>Q(key)+"=@k"+i))} AND {Q(counter)}<@next",ct,values.ToArray());
                            target[counter]=next;result.AdvancedCounters++;
                        }
                    }
        }
    }
    /// <summary>
    /// Builds the column, unique-key, primary-key and foreign-key metadata for the contract tables
    /// from the catalog views.
    /// </summary>
    static async Task<Dictionary<string, RecoveryTable>> Metadata(SqlConnection c, SqlTransaction tx,CancellationToken ct)
    {
        // Table-name lookups ignore case, matching names returned by the catalog.
        var tables = Contracts.ToDictionary(x => x.Name, x => new RecoveryTable(x.Name), StringComparer.OrdinalIgnoreCase);
        // Computed columns, generated-always columns and one system type are marked non-writable,
        // so they are never inserted or compared.
        await using (var cmd = Command(c, tx, """
SELECT t.name,c.name,ty.name,c.is_identity,CAST(CASE WHEN c.is_computed=0 AND c.system_type_id<>189 AND c.generated_always_type=0 THEN 1 ELSE 0 END AS bit)
FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.types ty ON ty.user_type_id=c.user_type_id
WHERE t.schema_id=SCHEMA_ID('dbo') ORDER BY t.name,c.column_id;
""")) { await using var r=await cmd.ExecuteReaderAsync(ct); while(await r.ReadAsync(ct)) if(tables.TryGetValue(r.GetString(0),out var table))table.Columns.Add(new(r.GetString(1),r.GetString(2),r.GetBoolean(3),r.GetBoolean(4))); }
        // Reads only unique, unfiltered indexes, grouped per table and index, with columns kept in
        // key order. The primary key's columns are collected separately.
        var indexes=new Dictionary<string,List<string>>();await using(var cmd=Command(c,tx,"""
SELECT t.name,i.name,i.is_primary_key,c.name FROM sys.tables t JOIN sys.indexes i ON i.object_id=t.object_id
JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id
JOIN sys.columns c ON c.object_id=t.object_id AND c.column_id=ic.column_id
WHERE t.schema_id=SCHEMA_ID('dbo') AND i.is_unique=1 AND i.has_filter=0 AND ic.key_ordinal>0
ORDER BY t.name,i.index_id,ic.key_ordinal;
""")){await using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))if(tables.TryGetValue(r.GetString(0),out var table)){var name=table.Name+"."+r.GetString(1);if(!indexes.TryGetValue(name,out var ordered)){ordered=[];indexes.Add(name,ordered);table.UniqueKeys.Add(ordered);}ordered.Add(r.GetString(3));if(r.GetBoolean(2))table.PrimaryKey.Add(r.GetString(3));}}
        // Groups multi-column foreign keys by constraint name, with column pairs in order. Only
        // child tables in scope are recorded; the parent may lie outside the scope.
        var foreignKeys=new Dictionary<string,RecoveryForeignKey>();await using(var cmd=Command(c,tx,"""
SELECT fk.name,OBJECT_NAME(fk.parent_object_id),OBJECT_NAME(fk.referenced_object_id),cc.name,pc.name
FROM sys.foreign_keys fk JOIN sys.foreign_key_columns f ON f.constraint_object_id=fk.object_id
JOIN sys.columns cc ON cc.object_id=f.parent_object_id AND cc.column_id=f.parent_column_id
JOIN sys.columns pc ON pc.object_id=f.referenced_object_id AND pc.column_id=f.referenced_column_id
WHERE OBJECT_SCHEMA_NAME(fk.parent_object_id)='dbo' ORDER BY fk.name,f.constraint_column_id;
""")){await using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))if(tables.TryGetValue(r.GetString(1),out var table)){if(!foreignKeys.TryGetValue(r.GetString(0),out var fk)){fk=new(r.GetString(2),[],[]);foreignKeys.Add(r.GetString(0),fk);table.ForeignKeys.Add(fk);}fk.ChildColumns.Add(r.GetString(3));fk.ParentColumns.Add(r.GetString(4));}}
        // Every contract table must exist with at least one column and a primary key.
        if(tables.Values.Any(x=>x.Columns.Count==0||x.PrimaryKey.Count==0))throw new InvalidOperationException("Recovery requires matching table schemas and primary keys.");
        return tables;
    }

    /// <summary>
    /// Canonical comparison string: GUID strings become lowercase "D" format, and any other node
    /// becomes its JSON text, with null as "null". So the number 5 and the string "5" differ.
    /// </summary>
    static string? Value(JsonNode? value) => value is JsonValue json && json.TryGetValue<string>(out var text) && Guid.TryParse(text, out var id) ? id.ToString("D") : value?.ToJsonString() ?? "null";

    /// <summary>
    /// Compares canonical values of the given columns. A column absent from both rows counts as
    /// equal.
    /// </summary>
    static bool Same(JsonObject a, JsonObject b, IEnumerable<string> columns) => columns.All(x => Value(RecoveryField(a, x)) == Value(RecoveryField(b, x)));
    /// <summary>
    /// Tries the exact property name first, then a case-insensitive match.
    /// </summary>
    static JsonNode? RecoveryField(JsonObject row, string name) => row.TryGetPropertyValue(name, out var value) ? value : row.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Produces a JSON array of canonical strings, for example ["5","\"abc\""], which serves as a
    /// dictionary key.
    /// </summary>
    static string RecoveryKey(JsonObject row, IEnumerable<string> columns) => JsonSerializer.Serialize(columns.Select(k => Value(row[k])));

    static void IndexRecoveryFingerprint(RecoveryTable table, JsonObject row)
    {
        var key = RecoveryKey(row, table.ComparableColumns);
        if (!table.LocalFingerprintIndex.TryGetValue(key, out var rows))
            table.LocalFingerprintIndex[key] = rows = [];
        rows.Add(row);
    }

    /// <summary>
    /// Prefers the first unique key that contains a GUID SyncId, PublicToken or OperationId, in
    /// that order. Otherwise it takes the smallest unique key without identity columns, or null if
    /// there is none.
    /// </summary>
    static List<string>? StableKey(RecoveryTable table)
    {
        // Inventory balances use a fixed key, whatever their unique indexes say.
        if (table.Name == "InventoryBalances") return ["ClientTenantId", "OutletId", "ProductId", "ProductVariantId"];
        foreach (var name in new[] { "SyncId", "PublicToken", "OperationId" })
            if (table.UniqueKeys.Any(x => x.Contains(name)) && table.Columns.Any(x => x.Name == name && x.Type == "uniqueidentifier"))
                return table.UniqueKeys.First(x => x.Contains(name));
        return table.UniqueKeys.Where(x => !x.Any(k => table.Columns.Any(c => c.Name == k && c.Identity)))
            .OrderBy(x => x.Count).FirstOrDefault();
    }

    /// <summary>
    /// Brackets an identifier and doubles any closing bracket, so "a]b" becomes "[a]]b]".
    /// </summary>
    static string Q(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
    /// <summary>
    /// Returns the uppercase hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Every command joins the shared transaction with a 90-second timeout.
    /// </summary>
    static SqlCommand Command(SqlConnection c, SqlTransaction tx, string sql, params (string Name, object? Value)[] values)
    { var cmd = new SqlCommand(sql, c, tx) { CommandTimeout = 90 }; foreach (var (n, v) in values) cmd.Parameters.AddWithValue(n, v); return cmd; }
    static async Task Execute(SqlConnection c, SqlTransaction tx, string sql, CancellationToken ct, params (string Name, object? Value)[] values)
    { await using var cmd = Command(c, tx, sql, values); await cmd.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// FOR JSON can split long output across several rows, so the rows are concatenated. No rows
    /// yields an empty array.
    /// </summary>
    static async Task<string> Json(SqlConnection c, SqlTransaction tx, string sql, int tenant, int outlet, CancellationToken ct)
    {
        await using var cmd = Command(c, tx, sql + " FOR JSON PATH,INCLUDE_NULL_VALUES", ("@ClientTenantId", tenant), ("@OutletId", outlet));
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var result = new StringBuilder();
        while (await reader.ReadAsync(ct)) result.Append(reader.GetString(0));
        return result.Length == 0 ? "[]" : result.ToString();
    }
    /// <summary>
    /// Returns the legacy and replication sequences, and raises error 51450 if the hub is not an
    /// eligible Primary or still has unfinished work.
    /// </summary>
    static async Task<(long LegacySequence, long ReplicationSequence)> Checkpoint(SqlConnection c, SqlTransaction tx, string hub, int tenant, int outlet, bool local, CancellationToken ct)
    {
        // Sets the tenant and a non-super-admin flag in the session context before the checkpoint
        // reads.
        await Execute(c, tx, "EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;", ct, ("@tenant", tenant));
        // Both scripts return two single-value result sets, legacy first and replication second.
        var sql = local
            ? "IF NOT EXISTS(SELECT 1 FROM dbo.OutletHubConfiguration WITH(UPDLOCK,HOLDLOCK)\r\n WHERE Id=1 AND HubId=@hub AND ClientTenantId=@tenant AND OutletId=@outlet AND HubRole=N'Primary' AND OperationalDataReady=1 AND EntitlementExpiresAtUtc>SYSUTCDATETIME())\r\n THROW 51450,'Record recovery requires this paired, ready Primary.',1;\r\nIF EXISTS(SELECT 1 FROM dbo.OutletSyncOutbox WITH(UPDLOCK,HOLDLOCK) WHERE Status<>N'Acknowledged')\r\n OR EXISTS(SELECT 1 FROM outlet_sync.Journal WITH(UPDLOCK,HOLDLOCK) WHERE Sequence>(SELECT AcknowledgedSequence FROM outlet_sync.State WHERE Id=1))\r\n THROW 51450,'Record recovery waits for outstanding local writes.',1;\r\nSELECT ISNULL(MAX(LocalSequence),0) FROM dbo.OutletSyncOutbox WHERE ClientTenantId=@tenant AND OutletId=@outlet;\r\nSELECT AcknowledgedSequence FROM outlet_sync.State WITH(UPDLOCK,HOLDLOCK) WHERE Id=1;"
            : "IF NOT EXISTS(SELECT 1 FROM dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK)\r\n WHERE HubId=@hub AND ClientTenantId=@tenant AND OutletId=@outlet AND HubRole=N'Primary' AND IsEnabled=1 AND AuthorityClaimed=1\r\n AND EntitlementExpiresAtUtc>SYSUTCDATETIME()) THROW 51450,'Record recovery requires the active Primary authority.',1;\r\nIF EXISTS(SELECT 1 FROM dbo.OutletCloudSyncOperations WITH(UPDLOCK,HOLDLOCK)\r\n WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub AND ProcessingStatus<>N'Applied')\r\n THROW 51450,'Record recovery waits for outstanding Cloud replay operations.',1;\r\nSELECT ISNULL(MAX(LocalSequence),0) FROM dbo.OutletCloudSyncOperations WITH(UPDLOCK,HOLDLOCK)\r\n WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub AND ProcessingStatus=N'Applied';\r\nSELECT ISNULL(MAX(LastSequence),0) FROM outlet_sync.Receipts WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub;";
        await using var cmd = Command(c, tx, sql, ("@hub", hub), ("@tenant", tenant), ("@outlet", outlet));
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct); var legacy = reader.GetInt64(0);
        await reader.NextResultAsync(ct); await reader.ReadAsync(ct);
        return (legacy, reader.GetInt64(0));
    }
    /// <summary>
    /// The package's sequences come from the same transaction as the rows, so they describe exactly
    /// the captured state.
    /// </summary>
    public async Task<OutletRecordRecoveryPackage> CaptureAsync(string hub, int tenant, int outlet, bool local = false, CancellationToken cancellationToken = default)
    {
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(cancellationToken);
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);
        try
        {
            var cp=await Checkpoint(c,tx,hub,tenant,outlet,local,cancellationToken);
            var package=new OutletRecordRecoveryPackage{HubId=hub,ClientTenantId=tenant,OutletId=outlet,LegacySequence=cp.LegacySequence,ReplicationSequence=cp.ReplicationSequence,CapturedAtUtc=DateTime.UtcNow};
            foreach(var contract in Contracts)
            {
                var payload=await Json(c,tx,contract.BootstrapSql,tenant,outlet,cancellationToken); var rows=JsonNode.Parse(payload)!.AsArray();
                // Drops rows belonging to other outlets. Rows without an OutletId value are kept.
                foreach(var item in rows.ToList()){var value=item?["OutletId"]; if(value is not null && value.GetValue<int>()!=outlet) rows.Remove(item);}
                // Re-serializes the rows so the hash and row count describe exactly the stored
                // text.
                payload=rows.ToJsonString();using var doc=JsonDocument.Parse(payload);
                package.Tables.Add(new(){TableName=contract.Name,RowsJson=payload,RowCount=doc.RootElement.GetArrayLength(),ContentHash=Hash(payload)});
            }
            await tx.CommitAsync(cancellationToken);return package;
        }
        finally{await tx.DisposeAsync();}
    }

    /// <summary>
    /// Inserts the writable non-identity columns and returns a copy of the row with the generated
    /// identity filled in.
    /// </summary>
    static async Task<JsonObject> InsertRecoveryRow(SqlConnection c, SqlTransaction tx, RecoveryTable table, JsonObject row, CancellationToken ct)
    {
        var columns = table.Columns.Where(x => x.Writable && !x.Identity).ToArray();
        // SingleOrDefault throws if the table lists more than one identity column.
        var identity = table.Columns.SingleOrDefault(x => x.Identity);
        // SCOPE_IDENTITY returns the generated identity value, which ExecuteScalar reads. Unlike
        // OUTPUT without INTO, it is allowed on a table whose cloud feed trigger stays enabled.
        await using var cmd = Command(c, tx, $"INSERT dbo.{Q(table.Name)} ({string.Join(',', columns.Select(x => Q(x.Name)))}) VALUES ({string.Join(',', columns.Select((_, i) => "@p" + i))});{(identity is null ? "" : " SELECT SCOPE_IDENTITY();")}");
        try
        {
            for (var i = 0; i < columns.Length; i++)
            {
                var column = columns[i];
                var node = row[column.Name];
                object? value = node is null ? DBNull.Value : column.Type switch
                {
                    "uniqueidentifier" => Guid.Parse(node.GetValue<string>()),
                    "bit" => node.GetValue<bool>(),
                    "int" or "tinyint" or "smallint" or "bigint" => node.GetValue<long>(),
                    "decimal" or "numeric" or "money" or "smallmoney" => node.GetValue<decimal>(),
                    "float" or "real" => node.GetValue<double>(),
                    "datetime" or "date" or "datetime2" or "smalldatetime" => DateTime.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    "datetimeoffset" => DateTimeOffset.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture),
                    "binary" or "image" or "varbinary" => Convert.FromBase64String(node.GetValue<string>()),
                    _ => node.GetValue<string>()
                };
                var parameter = cmd.Parameters.AddWithValue("@p" + i, value);
                // Forces datetime2 because AddWithValue would infer datetime and narrow both
                // precision and range.
                if (column.Type == "datetime2") parameter.SqlDbType = SqlDbType.DateTime2;
            }
            // Cloned before execution, so the caller's translated row is not modified.
            var copy = (JsonObject)row.DeepClone();
            var generated = await cmd.ExecuteScalarAsync(ct);
            // SCOPE_IDENTITY returns a decimal, which is converted to long for the JSON copy.
            if (identity is not null) copy[identity.Name] = Convert.ToInt64(generated, CultureInfo.InvariantCulture);
            return copy;
        }
        finally { await cmd.DisposeAsync(); }
    }
}
