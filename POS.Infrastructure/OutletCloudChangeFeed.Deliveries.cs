/*
 * Turns the Cloud change journal into size-limited, hash-stamped deliveries for one Hub, tenant
 * and outlet, all inside a caller-supplied SQL transaction. ReadVisibleBatchWindowsAsync finds
 * which source-transaction batches the audience may see and their full sequence span.
 * BuildNextDeliveryAsync packs whole batches until the serialized JSON would pass maxBytes, and
 * BuildExactDeliveryAsync rebuilds one fixed range. BuildBatch and BuildDelivery turn journal rows
 * into DTOs and stamp each with its hashes. The serialized-size helpers count JSON bytes without
 * buffering them, so the size limit can be checked before anything is returned.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;

namespace POS.Infrastructure;

public sealed partial class OutletCloudChangeFeed
{
    /// <summary>
    /// Reads the singleton row Id=1 with UPDLOCK and HOLDLOCK, so the row stays locked until the
    /// caller's transaction ends. A null ContractHash comes back as an empty string, so GetString
    /// never fails on it; a missing row throws instead of returning defaults.
    /// </summary>
    private static async Task<RefreshState> ReadRefreshStateAsync(
        SqlConnection connection, SqlTransaction transaction, CancellationToken ct)
    {
        await using var command = new SqlCommand(@"SELECT CaptureEnabled,MaintenanceMode,ContractVersion,FeedSchemaVersion,ISNULL(ContractHash,N'')
FROM cloud_sync.State WITH(UPDLOCK,HOLDLOCK)
WHERE Id=1;", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            throw new InvalidOperationException("The cloud_sync.State singleton is missing; apply the Cloud operation-feed migration.");
        }

        return new RefreshState(
            reader.GetBoolean(0),
            reader.GetBoolean(1),
            reader.GetInt16(2),
            reader.GetInt32(3),
            reader.GetString(4));
    }

    /// <summary>
    /// Loads and locks this Hub's registration for the tenant and outlet until the transaction
    /// ends. It throws when the row is absent or IsEnabled is false; otherwise it returns the
    /// protocol version, the acknowledged sequence and the baseline flag, in that column order.
    /// </summary>
    private static async Task<RegistrationState> ReadRegistrationAsync(
        SqlConnection connection, SqlTransaction transaction,
        string hubId, int tenantId, int outletId, CancellationToken ct)
    {
        await using var command = new SqlCommand(@"SELECT IsEnabled,CloudFeedProtocolVersion,CloudFeedAcknowledgedSequence,CloudFeedRequiresBaseline
FROM dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK,INDEX(IX_OutletHubRegistrations_CloudFeed))
WHERE HubId=@hub AND ClientTenantId=@tenant AND OutletId=@outlet;", connection, transaction);
        command.Parameters.AddWithValue("@hub", hubId);
        command.Parameters.AddWithValue("@tenant", tenantId);
        command.Parameters.AddWithValue("@outlet", outletId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            throw new InvalidOperationException("The authenticated Hub is not registered for this tenant and outlet.");
        }

        if (!reader.GetBoolean(0))
        {
            throw new InvalidOperationException("The authenticated Hub registration is disabled. Re-enable or replace it before synchronizing.");
        }

        return new RegistrationState(reader.GetInt16(1), reader.GetInt64(2), reader.GetBoolean(3));
    }

    private static async Task<OutletCloudFeedDeliveryDto?> BuildNextDeliveryAsync(
        SqlConnection connection, SqlTransaction transaction,
        string hubId, int tenantId, int outletId,
        long previousSequence, long highWatermark,
        int maxBatches, int maxBytes, CancellationToken ct)
    {
        // Nothing lies past the checkpoint, so no delivery is built, not even an empty one.
        if (previousSequence >= highWatermark) return null;

        // One extra window is requested past maxBatches so that a full page can tell whether more
        // visible batches wait beyond it.
        var candidates = await ReadVisibleBatchWindowsAsync(
            connection, transaction, hubId, tenantId, outletId,
            previousSequence, highWatermark, maxBatches + 1, ct);
        if (candidates.Count == 0)
        {
            // No batch in the range is visible to this audience, so an empty delivery moves the
            // checkpoint straight to highWatermark.
            return BuildDelivery(hubId, tenantId, outletId, previousSequence, highWatermark, []);
        }

        // Windows span each whole batch, including rows outside the range. A first window starting
        // at or before the checkpoint therefore means an earlier delivery stopped partway through
        // a batch.
        if (candidates[0].FirstSequence <= previousSequence)
        {
            throw new InvalidOperationException(
                "The Hub checkpoint falls inside a Cloud source transaction. Apply a verified baseline rather than splitting the transaction.");
        }

        var hasMoreVisibleBatches = candidates.Count > maxBatches;
        var windows = candidates.Take(maxBatches).ToList();
        var batches = new List<OutletCloudSourceTransactionBatchDto>(windows.Count);
        var through = previousSequence;
        long serializedBatchBytes = 0;
        var consumedAllCandidates = true;
        for (var i = 0; i < windows.Count; i++)
        {
            var window = windows[i];
            // Passing FirstSequence - 1 and the batch id restricts the read to exactly this
            // batch's rows.
            var rows = await ReadVisibleJournalRowsAsync(
                connection, transaction, hubId, tenantId, outletId,
                window.FirstSequence - 1, window.LastSequence, window.BatchId, ct);
            if (rows.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Cloud feed target index references batch {window.BatchId:D}, but no audience-safe dispatched rows were found. Repair the immutable journal before advancing this Hub.");
            }

            var batch = BuildBatch(window, rows, hubId, tenantId, outletId);
            var batchBytes = GetSerializedByteCount(batch);
            var candidateBatchCount = batches.Count + 1;
            var candidateBatchByteTotal = serializedBatchBytes + batchBytes;
            // The envelope is sized with the through value it would really carry, since the
            // number's digit count changes the byte count. With maxBatches 2 and two candidates,
            // the second window is sized with highWatermark; with three candidates it uses its own
            // LastSequence.
            var candidateThrough = i == windows.Count - 1 && !hasMoreVisibleBatches
                ? highWatermark
                : window.LastSequence;
            var candidateEnvelopeBytes = ComputeSerializedDeliveryBytes(
                hubId, tenantId, outletId, previousSequence, candidateThrough,
                candidateBatchByteTotal, candidateBatchCount);
            // Enforce the JSON payload exactly. A single indivisible batch that
            // cannot fit is a typed error rather than an incorrectly advanced
            // checkpoint or an anonymous SQL failure.
            if (candidateEnvelopeBytes > maxBytes)
            {
                // Batches are never split. If even the first one cannot fit, the checkpoint cannot
                // advance at all, so the caller gets the batch id and size.
                if (batches.Count == 0)
                {
                    throw new NextBatchTooLargeException(window.BatchId, candidateEnvelopeBytes);
                }
                // Earlier batches already fit, so this one is left for the next delivery and
                // through stays at the last accepted batch.
                consumedAllCandidates = false;
                break;
            }

            batches.Add(batch);
            serializedBatchBytes = candidateBatchByteTotal;
            through = window.LastSequence;
        }

        // Reached only when no batch was accepted, for example when maxBatches is zero and Take
        // yields no window.
        if (through == previousSequence) return null;
        // All visible batches up to highWatermark were included, so the checkpoint can skip the
        // trailing sequences this audience cannot see.
        if (consumedAllCandidates && !hasMoreVisibleBatches) through = highWatermark;

        var delivery = BuildDelivery(hubId, tenantId, outletId, previousSequence, through, batches);
        // Re-measures the finished delivery, because the size estimate used an empty envelope
        // whose hash and id may not serialize to exactly the same length.
        if (GetSerializedByteCount(delivery) > maxBytes)
        {
            throw new InvalidOperationException(
                $"Cloud feed delivery serialization exceeded its enforced {maxBytes:N0}-byte limit. No checkpoint was advanced; preserve the immutable journal and retry after upgrading the feed service.");
        }

        return delivery;
    }

    /// <summary>
    /// Estimates the delivery's JSON length without building it: the empty envelope plus each
    /// batch's own bytes plus one comma between array elements. For batches of 1000, 2000 and 500
    /// bytes and an empty envelope of E bytes, the result is E + 3500 + 2. The checked block throws
    /// OverflowException instead of wrapping.
    /// </summary>
    private static long ComputeSerializedDeliveryBytes(
        string hubId, int tenantId, int outletId, long checkpoint, long through,
        long serializedBatchBytes, int batchCount)
    {
        var emptyDelivery = BuildDelivery(
            hubId, tenantId, outletId, checkpoint, through,
            []);
        return checked(
            GetSerializedByteCount(emptyDelivery) +
            serializedBatchBytes +
            Math.Max(0, batchCount - 1));
    }

    /// <summary>
    /// Serializes into a stream that only counts bytes, so large payloads are measured without
    /// holding them in memory. It uses the same JsonOptions as real output, keeping the counts
    /// comparable.
    /// </summary>
    private static long GetSerializedByteCount<T>(T value)
    {
        using var counter = new CountingWriteStream();
        JsonSerializer.Serialize(counter, value, JsonOptions);
        return counter.BytesWritten;
    }

    /// <summary>
    /// Builds a row whose fixed fields have their longest wire form. System.Text.Json always
    /// escapes the control character U+0001 as six bytes, so each string field costs six bytes per
    /// character, and the MinValue numbers carry a sign plus every digit. The key and before/after
    /// images are left empty or null, so the result leaves out the variable payload.
    /// </summary>
    private static long ComputeMaximumRowEnvelopeFixedWireBytes()
    {
        var maxHub = new string('\u0001', 120);
        var maxName = new string('\u0001', 128);
        var maxHash = new string('\u0001', 64);
        var row = new OutletCloudRowChangeDto
        {
            ChangeId = Guid.Empty,
            BatchId = Guid.Empty,
            ClientTenantId = int.MinValue,
            OutletId = int.MinValue,
            HubId = maxHub,
            Sequence = long.MinValue,
            ChangeOrdinal = int.MinValue,
            SchemaName = maxName,
            TableName = maxName,
            Action = new string('\u0001', "Update".Length),
            RecordKeyJson = string.Empty,
            BeforeJson = null,
            AfterJson = null,
            SchemaHash = maxHash,
            PayloadHash = maxHash,
            OccurredAtUtc = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc),
        };
        return GetSerializedByteCount(row);
    }

    /// <summary>
    /// Same worst case for a batch envelope: both hub fields at 120 escaped characters, the longest
    /// signed numbers, the latest UTC timestamps and an empty Changes array.
    /// </summary>
    private static long ComputeMaximumBatchEnvelopeFixedWireBytes()
    {
        var maxHub = new string('\u0001', 120);
        var batch = new OutletCloudSourceTransactionBatchDto
        {
            BatchId = Guid.Empty,
            SourceInstanceId = Guid.Empty,
            SourceTransactionId = long.MinValue,
            ClientTenantId = int.MinValue,
            OutletId = int.MinValue,
            HubId = maxHub,
            OriginHubId = maxHub,
            FirstSequence = long.MinValue,
            LastSequence = long.MinValue,
            ChangeCount = int.MinValue,
            IsComplete = false,
            SourceStartedAtUtc = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc),
            CommittedAtUtc = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc),
            ContentHash = new string('\u0001', 64),
            Changes = [],
        };
        return GetSerializedByteCount(batch);
    }

    /// <summary>
    /// Worst case for a delivery envelope with no batches, sized the same way as the row and batch
    /// versions.
    /// </summary>
    private static long ComputeMaximumDeliveryEnvelopeFixedWireBytes()
    {
        var delivery = new OutletCloudFeedDeliveryDto
        {
            DeliveryId = Guid.Empty,
            ClientTenantId = int.MinValue,
            OutletId = int.MinValue,
            HubId = new string('\u0001', 120),
            PreviousSequence = long.MinValue,
            ThroughSequence = long.MinValue,
            ContentHash = new string('\u0001', 64),
            Batches = [],
        };
        return GetSerializedByteCount(delivery);
    }

    /// <summary>
    /// Rebuilds the delivery for an exact previous and through range. It returns null when that
    /// range holds more batches than the validator allows, any batch crosses either bound, or any
    /// batch has no visible rows.
    /// </summary>
    private static async Task<OutletCloudFeedDeliveryDto?> BuildExactDeliveryAsync(
        SqlConnection connection, SqlTransaction transaction,
        string hubId, int tenantId, int outletId,
        long previousSequence, long throughSequence, CancellationToken ct)
    {
        var windows = await ReadVisibleBatchWindowsAsync(
            connection, transaction, hubId, tenantId, outletId,
            previousSequence, throughSequence, OutletCloudFeedValidator.MaximumBatches + 1, ct);

        if (windows.Count > OutletCloudFeedValidator.MaximumBatches ||
            windows.Any(x => x.FirstSequence <= previousSequence || x.LastSequence > throughSequence))
        {
            return null;
        }

        // A null batch id reads every visible row in the range at once, and the rows are then
        // grouped by batch.
        var rows = await ReadVisibleJournalRowsAsync(
            connection, transaction, hubId, tenantId, outletId,
            previousSequence, throughSequence, null, ct);
        // Group once and preserve the read order within each source
        // transaction. This keeps exact replay linear instead of rescanning the
        // requested completed delivery for every retained transaction.
        var byBatch = rows.GroupBy(x => x.BatchId).ToDictionary(x => x.Key, x => x.ToList());
        var batches = windows
            .Where(window => byBatch.TryGetValue(window.BatchId, out var batch) && batch.Count > 0)
            .Select(window => BuildBatch(window, byBatch[window.BatchId], hubId, tenantId, outletId))
            .ToList();

        // A window whose rows are missing was dropped by the Where clause, so a count mismatch
        // means the range cannot be rebuilt in full.
        if (batches.Count != windows.Count) return null;
        return BuildDelivery(hubId, tenantId, outletId, previousSequence, throughSequence, batches);
    }

    /// <summary>
    /// The DeliveryId is a deterministic GUID over the version tag, tenant, outlet, hub, both
    /// sequences and each batch id with its content hash. Rebuilding the same range with the same
    /// batch contents therefore gives the same id. The content hash is set only after every other
    /// field is filled, and validation may throw before anything is returned.
    /// </summary>
    private static OutletCloudFeedDeliveryDto BuildDelivery(
        string hubId, int tenantId, int outletId,
        long previousSequence, long throughSequence,
        List<OutletCloudSourceTransactionBatchDto> batches)
    {
        const string delimiter = "|";
        var identity = string.Join(delimiter,
        [
            "galdano-cloud-feed-v3",
            tenantId.ToString(CultureInfo.InvariantCulture),
            outletId.ToString(CultureInfo.InvariantCulture),
            hubId,
            previousSequence.ToString(CultureInfo.InvariantCulture),
            throughSequence.ToString(CultureInfo.InvariantCulture),
            string.Join(",", batches.Select(x => $"{x.BatchId:N}:{x.ContentHash}"))
        ]);
        var delivery = new OutletCloudFeedDeliveryDto
        {
            DeliveryId = DeterministicGuid(identity),
            ClientTenantId = tenantId,
            OutletId = outletId,
            HubId = hubId,
            PreviousSequence = previousSequence,
            ThroughSequence = throughSequence,
            Batches = batches,
        };
        delivery.ContentHash = OutletCloudFeedIntegrity.ComputeDeliveryHash(delivery);
        OutletCloudFeedValidator.ValidateDelivery(delivery);
        return delivery;
    }

    private static OutletCloudSourceTransactionBatchDto BuildBatch(
        BatchWindow window,
        IReadOnlyList<JournalRow> sourceRows,
        string hubId, int tenantId, int outletId)
    {
        // Rows are ordered by sequence, so ChangeOrdinal runs 0, 1, 2 in journal order whatever
        // order the caller passed.
        var rows = sourceRows.OrderBy(x => x.Sequence).ToArray();
        var changes = new List<OutletCloudRowChangeDto>(rows.Length);
        for (var index = 0; index < rows.Length; index++)
        {
            var row = rows[index];
            // ImageMask 1 carries only a before image and becomes Delete, and 2 carries only an
            // after image and becomes Insert. Mask 3 carries both and uses the operation code.
            // With a single image, the record key comes from that image's key column; the image
            // fields are nulled to match the mask.
            var change = new OutletCloudRowChangeDto
            {
                ChangeId = row.EventId,
                BatchId = row.BatchId,
                ClientTenantId = tenantId,
                OutletId = outletId,
                HubId = hubId,
                Sequence = row.Sequence,
                ChangeOrdinal = index,
                SchemaName = row.SchemaName,
                TableName = row.TableName,
                Action = row.ImageMask switch
                {
                    1 => "Delete",
                    2 => "Insert",
                    3 => row.Operation switch
                    {
                        "I" => "Insert",
                        "U" => "Update",
                        "D" => "Delete",
                        _ => throw new InvalidOperationException(
                            $"Cloud journal contains unsupported operation '{row.Operation}' at delivery sequence {row.Sequence}."),
                    },
                    _ => throw new InvalidOperationException(
                        $"Cloud journal contains invalid target image mask {row.ImageMask} at delivery sequence {row.Sequence}."),
                },
                RecordKeyJson = row.ImageMask switch
                {
                    1 => row.BeforeKeyJson ??
                        throw new InvalidOperationException(
                            $"Cloud journal before-image key is missing at delivery sequence {row.Sequence}."),
                    2 => row.AfterKeyJson ??
                        throw new InvalidOperationException(
                            $"Cloud journal after-image key is missing at delivery sequence {row.Sequence}."),
                    _ => row.RecordKeyJson,
                },
                BeforeJson = row.ImageMask is 1 or 3 ? row.BeforeJson : null,
                AfterJson = row.ImageMask is 2 or 3 ? row.AfterJson : null,
                SchemaHash = row.SchemaHash,
                OccurredAtUtc = AsUtc(row.DispatchedAtUtc),
            };
            // PayloadHash is computed last because it covers the fields set above.
            change.PayloadHash = OutletCloudFeedIntegrity.ComputeRowChangeHash(change);
            changes.Add(change);
        }

        // OriginHubId is kept only when every row in the batch shares one origin; mixed origins
        // produce null.
        var originHubIds = rows.Select(x => x.OriginHubId).Distinct(StringComparer.Ordinal).ToArray();
        var batch = new OutletCloudSourceTransactionBatchDto
        {
            BatchId = window.BatchId,
            SourceInstanceId = window.ServerBootId,
            SourceTransactionId = window.TransactionId,
            ClientTenantId = tenantId,
            OutletId = outletId,
            HubId = hubId,
            OriginHubId = originHubIds.Length == 1 ? originHubIds[0] : null,
            FirstSequence = window.FirstSequence,
            LastSequence = window.LastSequence,
            ChangeCount = changes.Count,
            IsComplete = true,
            SourceStartedAtUtc = AsUtc(window.StartedAtUtc),
            CommittedAtUtc = AsUtc(window.CommittedAtUtc),
            Changes = changes,
        };
        // The batch hash is taken after Changes and the other fields are in place.
        batch.ContentHash = OutletCloudFeedIntegrity.ComputeBatchHash(batch);
        return batch;
    }

    private static async Task<List<BatchWindow>> ReadVisibleBatchWindowsAsync(
        SqlConnection connection, SqlTransaction transaction,
        string hubId, int tenantId, int outletId,
        long previousSequence, long upperSequence, int limit, CancellationToken ct)
    {
        await using var command = new SqlCommand(@";WITH TargetSequences AS
(
    SELECT JournalSequence FROM cloud_sync.JournalTargets
    WHERE AudienceType=N'Global' AND DeliverySequence>@previous AND DeliverySequence<=@upper
    UNION
    SELECT JournalSequence FROM cloud_sync.JournalTargets
    WHERE AudienceType=N'Tenant' AND ClientTenantId=@tenant AND DeliverySequence>@previous AND DeliverySequence<=@upper
    UNION
    SELECT JournalSequence FROM cloud_sync.JournalTargets
    WHERE AudienceType=N'Outlet' AND ClientTenantId=@tenant AND OutletId=@outlet
      AND DeliverySequence>@previous AND DeliverySequence<=@upper
), CandidateBatches AS
(
    SELECT TOP (@limit) j.BatchId,MIN(j.DeliverySequence) FirstVisibleSequence
    FROM TargetSequences t
    JOIN cloud_sync.Journal j WITH(HOLDLOCK) ON j.JournalSequence=t.JournalSequence
    WHERE (j.OriginHubId IS NULL OR j.OriginHubId<>@hub)
    GROUP BY j.BatchId
    ORDER BY MIN(j.DeliverySequence)
)
SELECT j.BatchId,MIN(j.DeliverySequence),MAX(j.DeliverySequence),MIN(j.TransactionId),
       MAX(CONVERT(varchar(36),j.ServerBootId)),MIN(j.TransactionStartedAtUtc),MAX(j.DispatchedAtUtc)
FROM CandidateBatches c
JOIN cloud_sync.Journal j WITH(HOLDLOCK) ON j.BatchId=c.BatchId
WHERE j.DeliverySequence IS NOT NULL
GROUP BY j.BatchId
ORDER BY MIN(c.FirstVisibleSequence);", connection, transaction);
        command.Parameters.AddWithValue("@limit", limit);
        command.Parameters.AddWithValue("@previous", previousSequence);
        command.Parameters.AddWithValue("@upper", upperSequence);
        command.Parameters.AddWithValue("@hub", hubId);
        command.Parameters.AddWithValue("@tenant", tenantId);
        command.Parameters.AddWithValue("@outlet", outletId);
        var result = new List<BatchWindow>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // ServerBootId is converted to varchar(36) in SQL, so it is parsed back into a Guid
            // here.
            result.Add(new BatchWindow(
                reader.GetGuid(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3),
                Guid.Parse(reader.GetString(4)), reader.GetDateTime(5), reader.GetDateTime(6)));
        }

        return result;
    }
}
