/*
 * Declares the private nested record and class types that carry cloud feed data inside the store.
 * A retained delivery pairs a delivery with its schema version, contract hash and status. A
 * logical chain collects change steps for one table along with the primary keys it covers. The
 * other records attach optional before and after JSON images, local-scope flags or a sequence
 * number to a row change or cloud row.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    private sealed partial record CloudFeedCheckpointRow
    {
    }

    private sealed record RetainedCloudDelivery(
        OutletCloudFeedDeliveryDto Delivery,
        int FeedSchemaVersion,
        string ContractHash,
        string Status);

    private sealed class CloudFeedLogicalChain
    {
        public CloudFeedLogicalChain(string tableName, int firstOrdinal)
        {
            TableName = tableName;
            // Ordinal comparison makes keys that differ only in case count as separate entries.
            PrimaryKeys = new HashSet<string>(StringComparer.Ordinal);
            Steps = [];
            FirstOrdinal = firstOrdinal;
            // A new chain starts active, and its first ordinal can be changed later through the
            // setter.
            Active = true;
        }

        public string TableName { get; }
        public HashSet<string> PrimaryKeys { get; }
        public List<CloudFeedChainStep> Steps { get; }
        public int FirstOrdinal { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>
    /// Before or After may be null, so a step can carry only one side of a change.
    /// </summary>
    private sealed record CloudFeedChainStep(
        OutletCloudRowChangeDto Change,
        JsonObject? Before,
        JsonObject? After);

    private sealed record CloudFeedParentDerivedScope(
        bool BeforeLocal,
        bool AfterLocal);

    /// <summary>
    /// Joins a change with its contract, its JSON images and both local-scope flags.
    /// </summary>
    private sealed record CloudFeedPreparedChange(
        OutletCloudRowChangeDto Change,
        OutletCloudChangeContract Contract,
        JsonObject? Before,
        JsonObject? After,
        bool BeforeLocal,
        bool AfterLocal);

    /// <summary>
    /// Holds a cloud row, an optional matching local row and a sequence number.
    /// </summary>
    private sealed record CloudFeedIdentitySource(
        JsonObject CloudRow,
        JsonObject? LocalMatchRow,
        long Sequence);
}
