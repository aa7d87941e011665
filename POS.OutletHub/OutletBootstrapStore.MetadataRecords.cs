/*
 * Declares data-only types nested in OutletBootstrapStore: a replay plan bundling per-table merge
 * metadata and foreign keys with an identity-mapping dictionary, plus records describing snapshot
 * triggers, identity entries, merge column sets and foreign-key column pairs. None of them does
 * more than hold values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using POS.Api;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    private sealed class CloudFeedReplayPlan
    {
        public CloudFeedReplayPlan(
            IReadOnlyDictionary<string, MergeMetadata> metadataByTable,
            IReadOnlyList<ForeignKeyMetadata> foreignKeys)
        {
            MetadataByTable = metadataByTable;
            ForeignKeys = foreignKeys;
            // Starts empty and compares keys ordinally, so keys that differ only in case are
            // separate entries.
            IdentityMappings = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        }

        public IReadOnlyDictionary<string, MergeMetadata> MetadataByTable { get; }

        public IReadOnlyList<ForeignKeyMetadata> ForeignKeys { get; }

        /// <summary>
        /// The only mutable member; the other two keep the references passed to the constructor.
        /// </summary>
        public Dictionary<string, JsonObject> IdentityMappings { get; }
    }

    internal sealed record SnapshotTrigger(string Schema, string Name, string Table);

    private sealed partial record CloudFeedIdentityEntry(
        string TableName,
        int? ClientTenantId,
        int? OutletId,
        string? CloudKeyHash,
        string? CloudKeyJson,
        string? LocalKeyHash,
        string? LocalKeyJson,
        long Sequence,
        bool IsDeleted);

    /// <summary>
    /// Nothing here ties HasIdentity to IdentityColumns, so whoever builds the record sets each one
    /// separately.
    /// </summary>
    private sealed record MergeMetadata(
        List<string> PrimaryKeys,
        List<string> InsertColumns,
        List<string> UpdateColumns,
        List<string> IdentityColumns,
        bool HasIdentity);

    private sealed record ForeignKeyMetadata(
        string Name,
        string ChildTable,
        string ParentTable,
        List<string> ChildColumns,
        List<string> ParentColumns);
}
