/*
 * Serves the pull and acknowledgement sides of a per-Hub operation feed and builds the SQL
 * fragments that route journal rows to audiences. PullAsync reads the feed singleton and the Hub's
 * registration in one repeatable-read transaction. It then either returns a baseline-required
 * response or the next delivery after the Hub's durable checkpoint. AcknowledgeAsync reads the
 * same two records under serializable isolation, rebuilds the exact delivery for the acknowledged
 * range and checks it against the request. It then records receipts and moves the checkpoint with
 * a compare-and-set update. The static builders produce the INSERT text for JournalTargets and the
 * FOR JSON projections used for row images.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;
using POS.Shared.Dtos;
namespace POS.Infrastructure;
/// <summary>
/// Durable, fail-closed cloud-sequenced operation-only feed pull with an
/// independent per-registration cursor and strict exact-delivery acknowledgement.
/// </summary>
public sealed partial class OutletCloudChangeFeed
{
    /// <summary>
    /// Builds the INSERT that writes one JournalTargets row per distinct (sequence, audience,
    /// tenant) seen in a change's before and after images. mapJoin is pasted in verbatim and must
    /// supply the FROM/JOIN text that defines aliases m and c. ImageMask is 1 for a before-only
    /// match, 2 for after-only and 3 for both: an update keeping tenant 5 on both sides yields one
    /// row with mask 1+2=3, while a move from tenant 5 to 7 yields two rows with masks 1 and 2.
    /// With globalWhenNull, a NULL tenant becomes a Global row, and GROUP BY merges both NULL sides
    /// into one group.
    /// </summary>
    private static string TenantTargets(string mapJoin, bool globalWhenNull) =>
        $@";WITH CandidateTargets AS
(
    SELECT m.JournalSequence,
           CASE WHEN scope.TenantId IS NULL THEN N'Global' ELSE N'Tenant' END AudienceType,
           scope.TenantId ClientTenantId,
           CONVERT(int,NULL) OutletId,
           scope.ImageBit
    {mapJoin}
    CROSS APPLY(VALUES(c.BeforeTenantId,c.HasBefore,1),(c.AfterTenantId,c.HasAfter,2)) scope(TenantId,IsPresent,ImageBit)
    WHERE scope.IsPresent=1 AND {(globalWhenNull ? "(scope.TenantId>0 OR scope.TenantId IS NULL)" : "scope.TenantId>0")}
), DistinctSides AS
(
    SELECT DISTINCT JournalSequence,AudienceType,ClientTenantId,OutletId,ImageBit
    FROM CandidateTargets
)
INSERT cloud_sync.JournalTargets(JournalSequence,AudienceType,ClientTenantId,OutletId,ImageMask)
SELECT JournalSequence,AudienceType,ClientTenantId,OutletId,
       CONVERT(tinyint,MAX(CASE WHEN ImageBit=1 THEN 1 ELSE 0 END)+MAX(CASE WHEN ImageBit=2 THEN 2 ELSE 0 END))
FROM DistinctSides
GROUP BY JournalSequence,AudienceType,ClientTenantId,OutletId;";
    /// <summary>
    /// Builds the outlet-level version of the JournalTargets INSERT. Each present image side with a
    /// positive tenant produces an Outlet row for a specific outlet or a Tenant row for a
    /// tenant-wide one. The two UNION branches use complementary outlet conditions, so a given side
    /// lands in only one of them. Like TenantTargets, mapJoin must define aliases m and c, and
    /// ImageMask merges the before (1) and after (2) bits per group.
    /// </summary>
    private static string OutletTargets(string mapJoin, bool optionalOutlet, bool dualOutlet, int? defaultOutlet)
    {
        // A dual-outlet table contributes both its primary and secondary outlet for each side.
        // DISTINCT later collapses a side whose primary and secondary outlet are the same.
        string outlets = dualOutlet
            ? "(c.BeforeTenantId,c.BeforeOutletId,c.HasBefore,1),(c.BeforeTenantId,c.BeforeSecondaryOutletId,c.HasBefore,1),(c.AfterTenantId,c.AfterOutletId,c.HasAfter,2),(c.AfterTenantId,c.AfterSecondaryOutletId,c.HasAfter,2)"
            : "(c.BeforeTenantId,c.BeforeOutletId,c.HasBefore,1),(c.AfterTenantId,c.AfterOutletId,c.HasAfter,2)";
        // Decides which sides count as tenant-wide. Without optionalOutlet the predicate is 1=0,
        // so the Tenant branch adds nothing. With a defaultOutlet of 4, a side whose outlet is 4
        // is written as a Tenant row rather than an Outlet row.
        string globalOutletCondition = optionalOutlet
            ? defaultOutlet is null ? "scope.OutletId IS NULL" : "scope.OutletId=" + defaultOutlet.Value.ToString(CultureInfo.InvariantCulture)
            : "1=0";
        // Excludes the default outlet from the Outlet branch, so that outlet is never targeted
        // both per-outlet and tenant-wide. The number is formatted with the invariant culture so
        // the SQL literal has no group separators.
        string specificOutletCondition = defaultOutlet is null
            ? "scope.OutletId>0"
            : "scope.OutletId>0 AND scope.OutletId<>" + defaultOutlet.Value.ToString(CultureInfo.InvariantCulture);
        // The UNION ALL branches can repeat a (sequence, audience, tenant, outlet, bit) tuple.
        // DistinctSides removes those repeats before the MAX sums, so a mask never exceeds 3.
        return $@";WITH CandidateTargets AS
(
    SELECT m.JournalSequence,N'Outlet' AudienceType,scope.TenantId ClientTenantId,
           scope.OutletId,scope.ImageBit
    {mapJoin}
    CROSS APPLY(VALUES{outlets}) scope(TenantId,OutletId,IsPresent,ImageBit)
    WHERE scope.IsPresent=1 AND scope.TenantId>0 AND {specificOutletCondition}
    UNION ALL
    SELECT m.JournalSequence,N'Tenant',scope.TenantId,CONVERT(int,NULL),scope.ImageBit
    {mapJoin}
    CROSS APPLY(VALUES{outlets}) scope(TenantId,OutletId,IsPresent,ImageBit)
    WHERE scope.IsPresent=1 AND scope.TenantId>0 AND {globalOutletCondition}
), DistinctSides AS
(
    SELECT DISTINCT JournalSequence,AudienceType,ClientTenantId,OutletId,ImageBit
    FROM CandidateTargets
)
INSERT cloud_sync.JournalTargets(JournalSequence,AudienceType,ClientTenantId,OutletId,ImageMask)
SELECT JournalSequence,AudienceType,ClientTenantId,OutletId,
       CONVERT(tinyint,MAX(CASE WHEN ImageBit=1 THEN 1 ELSE 0 END)+MAX(CASE WHEN ImageBit=2 THEN 2 ELSE 0 END))
FROM DistinctSides
GROUP BY JournalSequence,AudienceType,ClientTenantId,OutletId;";
    }
    /// <summary>
    /// Produces a scalar subquery that serialises one row of the given alias as a single JSON
    /// object. INCLUDE_NULL_VALUES keeps keys whose value is NULL, and WITHOUT_ARRAY_WRAPPER
    /// removes the surrounding array. When includePayload is false and the contract names a payload
    /// column, that column is dropped by a case-insensitive name match. Every other column is kept.
    /// </summary>
    private static string JsonObject(
        string alias,
        IReadOnlyList<ColumnMetadata> columns,
        OutletCloudChangeContract contract,
        bool includePayload) =>
        "(SELECT " + string.Join(",", (includePayload || contract.PayloadColumn is null
                ? columns
                : columns.Where(column =>
                    !column.Name.Equals(contract.PayloadColumn, StringComparison.OrdinalIgnoreCase)))
            .Select(column => JsonColumn(alias, column))) + " FOR JSON PATH,INCLUDE_NULL_VALUES,WITHOUT_ARRAY_WRAPPER)";
    /// <summary>
    /// Renders one column for FOR JSON. The output name always stays the original column name,
    /// whatever conversion is applied.
    /// </summary>
    private static string JsonColumn(string alias, ColumnMetadata column)
    {
        string value = alias + "." + Q(column.Name);
        // Types that FOR JSON cannot emit directly are converted first. Spatial values become WKB,
        // and image values become varbinary; CONVERT style 2 then renders both as hex without a 0x
        // prefix. hierarchyid becomes its string path, and sql_variant, xml, text and ntext become
        // nvarchar(max). Matching is on the lower-cased type name, and every other type passes
        // through unchanged.
        string converted = column.TypeName.ToLowerInvariant() switch
        {
            "geography" or "geometry" => "CONVERT(varchar(max)," + value + ".STAsBinary(),2)",
            "hierarchyid" => "CONVERT(nvarchar(max)," + value + ".ToString())",
            "sql_variant" or "xml" or "text" or "ntext" => "CONVERT(nvarchar(max)," + value + ")",
            "image" => "CONVERT(varchar(max),CONVERT(varbinary(max)," + value + "),2)",
            _ => value,
        };
        return converted + " AS " + Q(column.Name);
    }
    /// <summary>
    /// Serialises only the key columns of a row, in the order given, as one JSON object that keeps
    /// nulls.
    /// </summary>
    private static string JsonKeyObject(string alias, IReadOnlyList<string> keys) =>
        "(SELECT " + string.Join(",", keys.Select(key => $"{alias}.{Q(key)} AS {Q(key)}")) +
        " FOR JSON PATH,INCLUDE_NULL_VALUES,WITHOUT_ARRAY_WRAPPER)";

    /// <summary>
    /// Returns the next delivery after the Hub's checkpoint or a structured refusal. Infrastructure
    /// problems (maintenance, disabled capture, schema drift) throw and roll back. Hub-side
    /// conditions are returned as RequiresBaseline responses so the client can react without an
    /// exception.
    /// </summary>
    public async Task<OutletCloudFeedPullResponseDto> PullAsync(
        string hubId,
        int tenantId,
        int outletId,
        OutletCloudFeedPullRequestDto request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        OutletCloudFeedValidator.ValidatePullRequest(request);
        // Runs before any database work, so a request for another Hub, tenant or outlet is
        // rejected without opening a transaction.
        RequireAuthenticatedScope(hubId, tenantId, outletId, request.HubId, request.ClientTenantId, request.OutletId);
        // Preserve complete capture facts before opening the feed's read
        // snapshot.
        await DispatchCommittedAsync(cancellationToken);
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Repeatable-read keeps the state and registration rows read below stable until commit.
        // That stability lets the delivery be built against the same watermark and checkpoint the
        // checks used.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken);
        try
        {
            // Both reads must happen inside the transaction so the checks below and
            // BuildNextDeliveryAsync see one consistent view.
            var state = await ReadFeedStateAsync(connection, transaction, cancellationToken);
            var registration = await ReadRegistrationAsync(connection, transaction, hubId, tenantId, outletId, cancellationToken);
            var now = DateTime.UtcNow;
            if (state.MaintenanceMode)
            {
                // Never classify a capture rebuild or schema refresh as a
                // Cloud-cursor mismatch: the local Hub still has a valid durable
                // acknowledgement and the API must also not advance it.
                throw new InvalidOperationException(
                    "Cloud operation-feed maintenance is active. Retry after capture refresh completes; no Hub checkpoint was changed.");
            }
            if (!state.CaptureEnabled)
            {
                throw new InvalidOperationException(
                    "Cloud operation-feed capture is disabled. Complete Cloud startup validation before a Hub requests protocol-v3 changes.");
            }
            if (state.FeedSchemaVersion != OutletCloudFeedValidator.FeedSchemaVersion)
            {
                throw new InvalidOperationException(
                    "The enabled Cloud operation-feed schema differs from this API release. Refresh capture before serving Hub changes.");
            }
            OutletCloudFeedPullResponseDto response;
            // The checks run in a fixed order, and the first match decides the error code. A
            // registration that needs a baseline or is below protocol 3 wins over everything else.
            // RetentionGap is tested before InvalidCheckpoint, so a checkpoint below the floor
            // reports the gap rather than a mismatch.
            if (registration.RequiresBaseline || registration.ProtocolVersion < 3)
            {
                // All BaselineRequired responses echo PreviousSequence as ThroughSequence, so the
                // client's checkpoint cannot move.
                response = BaselineRequired(request, state, now, "BaselineRequired",
                    "This Hub must apply one atomic protocol-v3 full baseline before requesting operation-only changes.");
            }
            else if (request.FeedSchemaVersion != OutletCloudFeedValidator.FeedSchemaVersion)
            {
                response = BaselineRequired(request, state, now, "SchemaMismatch",
                    $"Hub feed schema {request.FeedSchemaVersion} does not match required schema 1.");
            }
            else if (!string.Equals(request.KnownContractHash, state.ContractHash, StringComparison.OrdinalIgnoreCase))
            {
                response = BaselineRequired(request, state, now, "ContractMismatch",
                    "The Hub's Cloud feed contract differs from the active release. Upgrade the Hub and apply a fresh verified baseline.");
            }
            else if (request.PreviousSequence < state.RetentionFloorSequence)
            {
                // Example: with a retention floor of 1000 and a Hub checkpoint of 900, the history
                // between them is gone, so only a new baseline can bring the Hub forward.
                response = BaselineRequired(request, state, now, "RetentionGap",
                    $"Checkpoint {request.PreviousSequence} precedes retained Cloud history at {state.RetentionFloorSequence}. Apply a fresh verified baseline.");
            }
            else if (request.PreviousSequence != registration.AcknowledgedSequence)
            {
                // The Hub must present exactly the checkpoint the Cloud durably stored. A lower
                // value means an acknowledgement was lost and a higher one means a skip; neither
                // is served.
                response = BaselineRequired(request, state, now, "InvalidCheckpoint",
                    $"Hub supplied checkpoint {request.PreviousSequence}, but Cloud has durably acknowledged {registration.AcknowledgedSequence}. Retry the last acknowledgement or re-baseline; never skip a checkpoint.");
            }
            else
            {
                try
                {
                    // Builds deliveries starting strictly after PreviousSequence and capped by the
                    // request's batch and byte limits and by the current watermark. It throws
                    // NextBatchTooLargeException when even the first whole transaction cannot fit
                    // in MaxBytes.
                    var delivery = await BuildNextDeliveryAsync(
        connection,
        transaction,
        hubId,
        tenantId,
        outletId,
        request.PreviousSequence,
        state.HighWatermark,
        request.MaxBatches,
        request.MaxBytes,
        cancellationToken);
                    // A null delivery means nothing is pending, so the response stays at the
                    // checkpoint. Example: previous 100 with nothing new gives through 100.
                    // HasMore is then false only if the watermark is also 100.
                    long through = delivery?.ThroughSequence ?? request.PreviousSequence;
                    // HasMore compares the delivered end with the watermark read in this
                    // transaction. Example: through 140 against a watermark of 200 gives HasMore
                    // true.
                    response = new OutletCloudFeedPullResponseDto
                    {
                        ClientTenantId = tenantId,
                        OutletId = outletId,
                        HubId = hubId,
                        PreviousSequence = request.PreviousSequence,
                        ThroughSequence = through,
                        HighWatermark = state.HighWatermark,
                        RetentionFloorSequence = state.RetentionFloorSequence,
                        FeedSchemaVersion = OutletCloudFeedValidator.FeedSchemaVersion,
                        ContractHash = state.ContractHash,
                        HasMore = through < state.HighWatermark,
                        RequiresBaseline = false,
                        ServerTimeUtc = now,
                        Delivery = delivery,
                    };
                }
                catch (NextBatchTooLargeException exception)
                {
                    // An oversized transaction is reported rather than split. The checkpoint is
                    // echoed unchanged and HasMore stays true, so the client can retry with a
                    // larger MaxBytes up to the validator's maximum.
                    response = new OutletCloudFeedPullResponseDto
                    {
                        ClientTenantId = tenantId,
                        OutletId = outletId,
                        HubId = hubId,
                        PreviousSequence = request.PreviousSequence,
                        ThroughSequence = request.PreviousSequence,
                        HighWatermark = state.HighWatermark,
                        RetentionFloorSequence = state.RetentionFloorSequence,
                        FeedSchemaVersion = OutletCloudFeedValidator.FeedSchemaVersion,
                        ContractHash = state.ContractHash,
                        HasMore = true,
                        RequiresBaseline = false,
                        ServerTimeUtc = now,
                        Error = new OutletCloudFeedErrorDto
                        {
                            Code = "BatchTooLarge",
                            Detail =
                                $"The next complete Cloud transaction {exception.BatchId:D} requires {exception.RequiredBytes:N0} bytes, exceeding this request's {request.MaxBytes:N0}-byte limit. Retry the same checkpoint with MaxBytes at least {exception.RequiredBytes:N0} (maximum {OutletCloudFeedValidator.MaximumBytes:N0}); no checkpoint was advanced.",
                            RequiredFeedSchemaVersion = OutletCloudFeedValidator.FeedSchemaVersion,
                            SuppliedFeedSchemaVersion = request.FeedSchemaVersion,
                            RequiredContractHash = state.ContractHash,
                            SuppliedContractHash = request.KnownContractHash,
                        },
                    };
                }
            }
            // Validation happens before commit, so an inconsistent response throws into the catch
            // and is rolled back instead of being returned.
            OutletCloudFeedValidator.ValidatePullResponse(request, response);
            // Commit ends the repeatable-read transaction and releases the shared locks taken by
            // the reads.
            await transaction.CommitAsync(cancellationToken);
            return response;
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled request still releases its
            // transaction.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
    /// <summary>
    /// Moves the Hub's durable checkpoint from PreviousSequence to ThroughSequence only when the
    /// request matches the delivery the Cloud would issue for that exact range. A retry of an
    /// already-recorded acknowledgement is answered as accepted without changing anything.
    /// </summary>
    public async Task<OutletCloudFeedAckResponseDto> AcknowledgeAsync(
        string hubId,
        int tenantId,
        int outletId,
        OutletCloudFeedAckRequestDto request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireAuthenticatedScope(hubId, tenantId, outletId, request.HubId, request.ClientTenantId, request.OutletId);
        // The protocol must equal the validator's version exactly; older or newer acknowledgements
        // are refused before any database access.
        if (request.ProtocolVersion != OutletCloudFeedValidator.ProtocolVersion)
        {
            throw new InvalidOperationException($"Acknowledgement protocol {request.ProtocolVersion} is not galdano-cloud-feed-v3.");
        }
        // Shape checks that need no database. DeliveryId must be non-empty and the hash must be
        // SHA-256 hex. The range must be non-empty and start at 0 or later. Batch ids must be
        // non-null, within the batch limit and free of repeats. AppliedAtUtc must be set and of
        // UTC kind.
        if (request.DeliveryId == Guid.Empty || !OutletCloudFeedValidator.IsSha256Hex(request.ContentHash) ||
            request.PreviousSequence < 0L || request.ThroughSequence <= request.PreviousSequence ||
            request.AppliedBatchIds is null || request.AppliedBatchIds.Count > OutletCloudFeedValidator.MaximumBatches ||
            request.AppliedBatchIds.Count != request.AppliedBatchIds.Distinct().Count() ||
            request.AppliedAtUtc == default || request.AppliedAtUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException("Cloud feed acknowledgement identity, sequence range, hash, batch proof, or applied timestamp is invalid.");
        }
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Serializable isolation holds range locks on what is read, so the registration cannot
        // move between the checks and the conditional update below.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            var state = await ReadFeedStateAsync(connection, transaction, cancellationToken);
            var registration = await ReadRegistrationAsync(connection, transaction, hubId, tenantId, outletId, cancellationToken);
            OutletCloudFeedAckResponseDto? rejected = null;
            // The stored checkpoint already covers this range, which is typical of a client
            // retrying after a lost response.
            if (registration.AcknowledgedSequence >= request.ThroughSequence)
            {
                // Only a byte-exact match against retained receipts counts as a duplicate. It
                // returns Accepted with AlreadyAcknowledged set, and CurrentSequence reports the
                // stored checkpoint rather than the request's end.
                if (await IsExactReceiptAsync(connection, transaction, hubId, request, cancellationToken))
                {
                    OutletCloudFeedAckResponseDto duplicate =
                        AcceptedAcknowledgement(request, registration.AcknowledgedSequence, state.HighWatermark, true);
                    OutletCloudFeedValidator.ValidateAckResponse(request, duplicate);
                    await transaction.CommitAsync(cancellationToken);
                    return duplicate;
                }
                // A covered range without a matching receipt is refused, since accepting it would
                // confirm a delivery the Cloud cannot match.
                rejected = RejectedAcknowledgement(request, registration.AcknowledgedSequence,
                    state.HighWatermark, state.ContractHash, "InvalidCheckpoint",
                    $"Cloud checkpoint {registration.AcknowledgedSequence} already covers this sequence range, but no exact retained delivery receipt matches the acknowledgement. No checkpoint was changed.");
            }
            else if (registration.ProtocolVersion < 3)
            {
                rejected = RejectedAcknowledgement(request, registration.AcknowledgedSequence,
                    state.HighWatermark, state.ContractHash, "BaselineRequired",
                    "A protocol-v3 baseline must be acknowledged before operation deliveries can advance.");
            }
            else if (registration.RequiresBaseline && request.ThroughSequence > state.ContractEpochStartSequence)
            {
                // A Hub flagged for a baseline may still finish a delivery that ends at or before
                // the contract epoch start. Example: with an epoch start of 500, an
                // acknowledgement of 450 through 480 passes this check, while one through 520 is
                // rejected.
                rejected = RejectedAcknowledgement(request, registration.AcknowledgedSequence,
                    state.HighWatermark, state.ContractHash, "BaselineRequired",
                    "The Cloud schema contract changed after this delivery was issued. A prior exact delivery may be acknowledged only through the prior contract epoch; then apply a fresh baseline.");
            }
            else if (request.PreviousSequence < state.RetentionFloorSequence)
            {
                rejected = RejectedAcknowledgement(request, registration.AcknowledgedSequence,
                    state.HighWatermark, state.ContractHash, "RetentionGap",
                    "The delivery's starting checkpoint is no longer retained; a fresh baseline is required.",
                    state.RetentionFloorSequence);
            }
            else if (registration.AcknowledgedSequence != request.PreviousSequence)
            {
                // The acknowledgement must start exactly at the stored checkpoint; partial or
                // overlapping ranges are refused.
                rejected = RejectedAcknowledgement(request, registration.AcknowledgedSequence,
                    state.HighWatermark, state.ContractHash, "InvalidCheckpoint",
                    $"Cloud checkpoint is {registration.AcknowledgedSequence}, not delivery predecessor {request.PreviousSequence}. No checkpoint was changed.");
            }
            else if (request.ThroughSequence > state.HighWatermark)
            {
                // The range cannot reach past the watermark read in this transaction, because
                // deliveries never extend beyond it.
                rejected = RejectedAcknowledgement(request, registration.AcknowledgedSequence,
                    state.HighWatermark, state.ContractHash, "InvalidCheckpoint",
                    "The acknowledgement extends beyond the durable Cloud journal watermark.");
            }
            // Rejections are committed rather than rolled back. Nothing was written at this point,
            // and committing just ends the transaction.
            if (rejected is not null)
            {
                await transaction.CommitAsync(cancellationToken);
                return rejected;
            }
            // Rebuilds the delivery for exactly this range from the journal. Both the hash and the
            // DeliveryId are compared against this rebuilt copy, not against anything the client
            // stored.
            var delivery = await BuildExactDeliveryAsync(connection, transaction, hubId, tenantId, outletId,
                request.PreviousSequence, request.ThroughSequence, cancellationToken);
            // Null means ThroughSequence falls inside a transaction batch rather than at its end.
            if (delivery is null)
            {
                throw new InvalidOperationException("The acknowledgement range does not end at a complete durable Cloud transaction batch.");
            }
            OutletCloudFeedValidator.ValidateAckRequest(request, delivery);
            // The rebuilt delivery's own hash is verified first. Then the request's DeliveryId and
            // ContentHash must equal the rebuilt values, with the hash compared via
            // CryptographicEquals.
            if (!OutletCloudFeedIntegrity.VerifyDeliveryHash(delivery) ||
                request.DeliveryId != delivery.DeliveryId ||
                !CryptographicEquals(request.ContentHash, delivery.ContentHash))
            {
                throw new InvalidOperationException(
                    "The acknowledgement does not match the exact immutable delivery issued from the Cloud journal. No checkpoint was changed.");
            }
            // Receipts are written before the checkpoint update. If the update then fails, the
            // throw rolls both back together, so no receipt outlives a failed advance.
            await InsertReceiptsAsync(connection, transaction, hubId, request, delivery, cancellationToken);
            // Compare-and-set update: it changes a row only while that registration is enabled and
            // still at @previous. The baseline-epoch rule is repeated here so the condition also
            // holds at the moment of writing. A successful update sets the stored protocol to 3.
            const string updateSql =
                @"UPDATE dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK)
SET CloudFeedProtocolVersion=@protocol,
    CloudFeedAcknowledgedSequence=@through,
    CloudFeedAcknowledgedAtUtc=SYSUTCDATETIME(),
    UpdatedAtUtc=SYSUTCDATETIME()
WHERE HubId=@hub AND ClientTenantId=@tenant AND OutletId=@outlet
  AND IsEnabled=1 AND CloudFeedAcknowledgedSequence=@previous
  AND (CloudFeedRequiresBaseline=0 OR @through<=@epoch);";
            await using var update = new SqlCommand(updateSql, connection, transaction);
            update.Parameters.AddWithValue("@protocol", 3);
            update.Parameters.AddWithValue("@through", request.ThroughSequence);
            update.Parameters.AddWithValue("@hub", hubId);
            update.Parameters.AddWithValue("@tenant", tenantId);
            update.Parameters.AddWithValue("@outlet", outletId);
            update.Parameters.AddWithValue("@previous", request.PreviousSequence);
            update.Parameters.AddWithValue("@epoch", state.ContractEpochStartSequence);
            // Any count other than one means the registration was disabled, moved or blocked by
            // the epoch rule. Throwing sends control to the catch, which rolls back the inserted
            // receipts.
            if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
            {
                throw new InvalidOperationException("The Hub feed checkpoint changed while its acknowledgement was being committed. No partial receipt was retained.");
            }
            // Unlike the duplicate path, CurrentSequence here is the new checkpoint, which equals
            // the request's ThroughSequence.
            OutletCloudFeedAckResponseDto accepted =
                AcceptedAcknowledgement(request, request.ThroughSequence, state.HighWatermark, false);
            OutletCloudFeedValidator.ValidateAckResponse(request, accepted);
            await transaction.CommitAsync(cancellationToken);
            return accepted;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
    /// <summary>
    /// Builds a non-advancing pull response. Through equals previous and HasMore is false, so the
    /// client must rebaseline rather than poll again. The error carries both the required and the
    /// supplied schema and contract values so the client can see which one differs.
    /// </summary>
    private static OutletCloudFeedPullResponseDto BaselineRequired(
        OutletCloudFeedPullRequestDto request,
        FeedState state,
        DateTime now,
        string code,
        string detail)
        => new OutletCloudFeedPullResponseDto
        {
            ClientTenantId = request.ClientTenantId,
            OutletId = request.OutletId,
            HubId = request.HubId,
            PreviousSequence = request.PreviousSequence,
            ThroughSequence = request.PreviousSequence,
            HighWatermark = state.HighWatermark,
            RetentionFloorSequence = state.RetentionFloorSequence,
            FeedSchemaVersion = OutletCloudFeedValidator.FeedSchemaVersion,
            ContractHash = state.ContractHash,
            HasMore = false,
            RequiresBaseline = true,
            ServerTimeUtc = now,
            Error = new OutletCloudFeedErrorDto
            {
                Code = code,
                Detail = detail,
                RetentionFloorSequence = state.RetentionFloorSequence,
                RequiredFeedSchemaVersion = OutletCloudFeedValidator.FeedSchemaVersion,
                SuppliedFeedSchemaVersion = request.FeedSchemaVersion,
                RequiredContractHash = state.ContractHash,
                SuppliedContractHash = request.KnownContractHash,
            },
        };

    /// <summary>
    /// The watermark reported is never below the acknowledged end. Max(200, 180) reports 200, and
    /// Max(200, 210) reports 210.
    /// </summary>
    private static OutletCloudFeedAckResponseDto AcceptedAcknowledgement(
        OutletCloudFeedAckRequestDto request, long current, long high, bool alreadyAcknowledged)
        => new OutletCloudFeedAckResponseDto
        {
            DeliveryId = request.DeliveryId,
            ClientTenantId = request.ClientTenantId,
            OutletId = request.OutletId,
            HubId = request.HubId,
            PreviousSequence = request.PreviousSequence,
            ThroughSequence = request.ThroughSequence,
            CurrentSequence = current,
            HighWatermark = Math.Max(high, request.ThroughSequence),
            ContentHash = request.ContentHash,
            Accepted = true,
            AlreadyAcknowledged = alreadyAcknowledged,
            ServerTimeUtc = DateTime.UtcNow,
        };

    /// <summary>
    /// Echoes the request's identity and range with Accepted false. CurrentSequence carries the
    /// stored checkpoint so the client can resynchronise. The retention floor is filled in only
    /// when a caller passes one, as the RetentionGap branch does.
    /// </summary>
    private static OutletCloudFeedAckResponseDto RejectedAcknowledgement(
        OutletCloudFeedAckRequestDto request, long current, long high,
        string requiredContractHash, string code, string detail, long? retentionFloor = null)
        => new OutletCloudFeedAckResponseDto
        {
            DeliveryId = request.DeliveryId,
            ClientTenantId = request.ClientTenantId,
            OutletId = request.OutletId,
            HubId = request.HubId,
            PreviousSequence = request.PreviousSequence,
            ThroughSequence = request.ThroughSequence,
            CurrentSequence = current,
            HighWatermark = Math.Max(high, request.ThroughSequence),
            ContentHash = request.ContentHash,
            Accepted = false,
            AlreadyAcknowledged = false,
            ServerTimeUtc = DateTime.UtcNow,
            Error = new OutletCloudFeedErrorDto
            {
                Code = code,
                Detail = detail,
                RetentionFloorSequence = retentionFloor,
                RequiredFeedSchemaVersion = OutletCloudFeedValidator.FeedSchemaVersion,
                SuppliedFeedSchemaVersion = OutletCloudFeedValidator.FeedSchemaVersion,
                RequiredContractHash = requiredContractHash,
                SuppliedContractHash = requiredContractHash,
            },
        };

    /// <summary>
    /// Reads the singleton feed row. HOLDLOCK keeps it locked until the caller's transaction ends,
    /// so the flags and sequences cannot change under a pull or an acknowledgement.
    /// </summary>
    private static async Task<FeedState> ReadFeedStateAsync(
        SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
    {
        // ISNULL turns a missing contract hash into an empty string so GetString cannot hit
        // DBNull. The column order here must match the ordinals read below.
        await using var command = new SqlCommand(
            @"SELECT s.CaptureEnabled,s.MaintenanceMode,s.FeedSchemaVersion,ISNULL(s.ContractHash,''),s.RetentionFloorSequence,
       s.CurrentServerBootId,s.LastDispatchedSequence,s.ContractEpochStartSequence
FROM cloud_sync.State s WITH(HOLDLOCK)
WHERE s.Id=1;",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // With no Id=1 row there is no state to check against, so the call fails instead of
        // inventing defaults.
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("The cloud_sync.State singleton is missing; apply the Cloud operation-feed migration.");
        }
        // Values are passed to FeedState positionally, so reordering the SELECT list silently
        // mismatches fields.
        return new FeedState(reader.GetBoolean(0), reader.GetBoolean(1), reader.GetInt32(2), reader.GetString(3),
            reader.GetInt64(4), reader.GetGuid(5), reader.GetInt64(6), reader.GetInt64(7));
    }
    /// <summary>
    /// Checks every catalog contract's capture trigger. It reports false at the first one that is
    /// missing, disabled, lacks a required text marker or the current revision, or contains
    /// sp_getapplock. When the catalog is empty the loop never runs and the result is true.
    /// </summary>
    private static async Task<bool> AreInstalledTriggersValidAsync(
        SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
    {
        foreach (var contract in OutletCloudChangeCatalog.Contracts)
        {
            // The one-row VALUES seed with LEFT JOINs always returns a row, so a missing trigger
            // yields 0 rather than no result at all.
            await using var command = new SqlCommand(
                @"SELECT CASE WHEN tr.object_id IS NOT NULL AND tr.is_disabled=0
                 AND sm.definition LIKE N'%cloud_sync.Journal%'
                 AND sm.definition LIKE N'%cloud_sync.JournalTargets%'
                 AND sm.definition LIKE N'%BeforeKeyJson%'
                 AND sm.definition LIKE N'%AfterKeyJson%'
                 AND sm.definition LIKE N'%ImageMask%'
                 AND sm.definition LIKE N'%MaintenanceMode%'
                 AND sm.definition LIKE N'%51840%'
                 AND sm.definition LIKE N'%@CloudFeedChanges%'
                 AND sm.definition LIKE N'%'+@revision+N'%'
                 AND sm.definition NOT LIKE N'%sp_getapplock%'
            THEN 1 ELSE 0 END
FROM (VALUES(1)) seed(n)
LEFT JOIN sys.triggers tr ON tr.parent_id=OBJECT_ID(N'dbo.'+@table) AND tr.name=@trigger
LEFT JOIN sys.sql_modules sm ON sm.object_id=tr.object_id;",
                connection,
                transaction);
            command.Parameters.AddWithValue("@table", contract.TableName);
            command.Parameters.AddWithValue("@trigger", CaptureTriggerName(contract.TableName));
            command.Parameters.AddWithValue("@revision", CaptureContractRevision);
            // The scalar is converted with the invariant culture. Anything other than 1 fails the
            // whole check.
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) != 1)
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Turns a failed trigger check into an exception, so callers cannot go on with a partial or
    /// outdated set of triggers.
    /// </summary>
    private static async Task ValidateInstalledTriggersAsync(
        SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
    {
        if (!await AreInstalledTriggersValidAsync(connection, transaction, cancellationToken))
        {
            throw new InvalidOperationException("One or more Cloud change-feed capture triggers are missing, disabled, or do not implement the active maintenance/row-image contract; capture remains fail-closed.");
        }
    }
    /// <summary>
    /// Derives the expected trigger name from the table name, so the same table always gets the
    /// same name.
    /// </summary>
    private static string CaptureTriggerName(string tableName)
    {
        string full = "TR_CloudFeed_" + tableName;
        if (full.Length <= 128)
        {
            return full;
        }
        // Trigger names are limited to SQL Server's 128-character identifier
        // cap; longer names are truncated and given a stable hash suffix.
        string suffix = Sha256(tableName).Substring(0, 16);
        // Keeps 111 characters, an underscore and the 16-character suffix, for exactly 128.
        // Example: a 200-character table name gives a 213-character full name, which is cut to 111
        // characters plus "_" plus the first 16 characters of Sha256(tableName).
        return full[..(128 - suffix.Length - 1)] + "_" + suffix;
    }
}
