/*
 * Checks protocol-v3 Cloud feed messages in two layers. OutletCloudFeedIntegrity recomputes
 * SHA-256 hashes over JSON-serialized anonymous objects, and OutletCloudFeedValidator checks
 * structure, scope and sequence ranges, throwing InvalidOperationException at the first failure.
 * The hashes nest: each change's PayloadHash feeds its batch hash, and each batch's ContentHash
 * feeds the delivery hash, so verification has to recompute from the bottom up. A pull response is
 * first matched against the request it answers, and then its delivery is checked alone by walking
 * batches and changes with a running sequence cursor. Acknowledgements and baselines are matched
 * field by field against the message they name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using POS.Shared.Dtos;

namespace POS.Infrastructure;

/// <summary>
/// Content hashes of the protocol-v3 Cloud feed. Cloud and Hub compute them with the same code, so
/// a change, batch or delivery that differs in any carried field no longer matches its hash.
/// </summary>
public static class OutletCloudFeedIntegrity
{
    /// <summary>
    /// Hashes every field of the change except PayloadHash itself.
    /// </summary>
    public static string ComputeRowChangeHash(OutletCloudRowChangeDto change) => Hash(new
    {
        change.ChangeId,
        change.BatchId,
        change.ClientTenantId,
        change.OutletId,
        change.HubId,
        change.Sequence,
        change.ChangeOrdinal,
        change.SchemaName,
        change.TableName,
        change.Action,
        change.RecordKeyJson,
        change.BeforeJson,
        change.AfterJson,
        change.SchemaHash,
        OccurredAtUtc = DateTime.SpecifyKind(change.OccurredAtUtc, DateTimeKind.Utc)
    });

    /// <summary>
    /// Covers the batch header and, in order, the payload hash of each change.
    /// </summary>
    public static string ComputeBatchHash(OutletCloudSourceTransactionBatchDto batch) => Hash(new
    {
        batch.BatchId,
        batch.SourceInstanceId,
        batch.SourceTransactionId,
        batch.ClientTenantId,
        batch.OutletId,
        batch.HubId,
        batch.OriginHubId,
        batch.FirstSequence,
        batch.LastSequence,
        batch.ChangeCount,
        batch.IsComplete,
        SourceStartedAtUtc = DateTime.SpecifyKind(batch.SourceStartedAtUtc, DateTimeKind.Utc),
        CommittedAtUtc = DateTime.SpecifyKind(batch.CommittedAtUtc, DateTimeKind.Utc),
        Changes = batch.Changes.Select(x => x.PayloadHash).ToArray()
    });

    /// <summary>
    /// Covers the delivery header and, in order, each batch id with its content hash.
    /// </summary>
    public static string ComputeDeliveryHash(OutletCloudFeedDeliveryDto delivery) => Hash(new
    {
        delivery.DeliveryId,
        delivery.ClientTenantId,
        delivery.OutletId,
        delivery.HubId,
        delivery.PreviousSequence,
        delivery.ThroughSequence,
        Batches = delivery.Batches.Select(x => new { x.BatchId, x.ContentHash }).ToArray()
    });

    /// <summary>
    /// Recomputes every change, batch and delivery hash bottom-up; one stale hash fails the whole
    /// delivery.
    /// </summary>
    public static bool VerifyDeliveryHash(OutletCloudFeedDeliveryDto delivery)
    {
        // A null delivery or batch list returns false instead of throwing, so a malformed delivery
        // is reported the same way as a hash mismatch.
        if (delivery?.Batches is null) return false;
        foreach (var batch in delivery.Batches)
        {
            // The stated ChangeCount must equal the real list length before any hashing is done.
            if (batch?.Changes is null || batch.ChangeCount != batch.Changes.Count) return false;
            // Each change is checked against its own recomputed hash first. The batch hash covers
            // only the PayloadHash strings, so a change edited without updating its PayloadHash
            // would still pass at batch level.
            if (batch.Changes.Any(change => change is null || !FixedTimeEquals(change.PayloadHash, ComputeRowChangeHash(change))))
                return false;
            // The batch hash is recomputed from the PayloadHash values that the line above has
            // just proven match their changes.
            if (!FixedTimeEquals(batch.ContentHash, ComputeBatchHash(batch))) return false;
        }
        // The delivery hash is compared last. It covers batch ids and ContentHash values that have
        // all been verified by this point.
        return FixedTimeEquals(delivery.ContentHash, ComputeDeliveryHash(delivery));
    }

    /// <summary>
    /// Compares two hex hashes without regard to case and in time independent of where they
    /// differ.
    /// </summary>
    public static bool FixedTimeEquals(string? left, string? right) =>
        left is not null && right is not null &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(left.ToUpperInvariant()),
            Encoding.ASCII.GetBytes(right.ToUpperInvariant()));

    /// <summary>
    /// Hashes the default System.Text.Json serialization of the value, so the names and order of
    /// the anonymous-type members above are part of every hash. Renaming or reordering one breaks
    /// agreement between Cloud and Hub. DateTime values are set to Utc first, because the
    /// serializer writes a trailing Z only for Utc kind. The output is 64 upper-case hex
    /// characters, which is why FixedTimeEquals upper-cases both sides.
    /// </summary>
    private static string Hash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}

/// <summary>
/// Structural checks of protocol-v3 Cloud feed messages. Every check throws
/// InvalidOperationException, so a malformed message is refused before any checkpoint moves.
/// </summary>
public static class OutletCloudFeedValidator
{
    /// <summary>
    /// Pull requests, pull responses, acknowledgement requests and baselines must carry exactly
    /// this version.
    /// </summary>
    public const int ProtocolVersion = 3;
    /// <summary>
    /// Responses and baselines must carry exactly this value. A pull request only needs a positive
    /// one, so an older Hub is still answered rather than refused.
    /// </summary>
    public const int FeedSchemaVersion = 1;
    /// <summary>
    /// The upper bound both for a request's MaxBatches and for the batch count of any delivery.
    /// </summary>
    public const int MaximumBatches = 250;
    /// <summary>
    /// 64 × 1024 × 1024 bytes, the largest MaxBytes a pull request may ask for.
    /// </summary>
    public const int MaximumBytes = 67108864;
    /// <summary>
    /// Used by IsScope; a longer Hub id fails every scope check.
    /// </summary>
    private const int MaximumHubIdLength = 120;
    /// <summary>
    /// Contains uses ordinal string equality here, so "insert" or "DELETE" is refused.
    /// </summary>
    private static readonly string[] Actions = ["Insert", "Update", "Delete"];

    /// <summary>
    /// True for exactly 64 hex digits of either case, since Uri.IsHexDigit accepts 0-9, a-f and
    /// A-F. Null or any other length gives false.
    /// </summary>
    public static bool IsSha256Hex(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// An empty KnownContractHash means the Hub holds no contract yet and is accepted. Any
    /// non-empty value must be a full SHA-256 hex string. For the limits, MaxBatches 1 to 250
    /// passes while 0 or 251 fails, and MaxBytes must lie between 1 and 67108864.
    /// </summary>
    public static void ValidatePullRequest(OutletCloudFeedPullRequestDto request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The Hub's schema and contract are not refused here: a mismatch is answered with a
        // baseline requirement instead.
        if (request.ProtocolVersion != ProtocolVersion || !IsScope(request.HubId, request.ClientTenantId, request.OutletId) ||
            request.FeedSchemaVersion <= 0 || request.PreviousSequence < 0 ||
            (request.KnownContractHash.Length != 0 && !IsSha256Hex(request.KnownContractHash)) ||
            request.MaxBatches is < 1 or > MaximumBatches || request.MaxBytes is < 1 or > MaximumBytes)
            throw new InvalidOperationException(
                $"Cloud feed pull request scope, checkpoint, contract hash or limits are invalid (1-{MaximumBatches} batches, at most {MaximumBytes:N0} bytes).");
    }

    /// <summary>
    /// The checks run in a fixed order: envelope against request, then refusal shape, then
    /// continuation flag, then an empty or filled delivery. A refusal therefore returns before
    /// HasMore is looked at.
    /// </summary>
    public static void ValidatePullResponse(OutletCloudFeedPullRequestDto request, OutletCloudFeedPullResponseDto response)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(response);
        // The response must echo the request's scope and starting checkpoint and keep
        // PreviousSequence ≤ ThroughSequence ≤ HighWatermark. For example, previous 100, through
        // 140 and high 200 passes; through 90 or high 130 fails.
        if (response.ProtocolVersion != ProtocolVersion || response.HubId != request.HubId ||
            response.ClientTenantId != request.ClientTenantId || response.OutletId != request.OutletId ||
            response.PreviousSequence != request.PreviousSequence || response.ThroughSequence < response.PreviousSequence ||
            response.HighWatermark < response.ThroughSequence || response.RetentionFloorSequence < 0 ||
            response.FeedSchemaVersion != FeedSchemaVersion || !IsSha256Hex(response.ContractHash) ||
            response.ServerTimeUtc == default)
            throw new InvalidOperationException("Cloud feed response does not answer the requested scope and checkpoint.");
        // Either flag alone marks a refusal. So RequiresBaseline without an Error, or with an
        // Error whose code is blank, fails the check below.
        if (response.RequiresBaseline || response.Error is not null)
        {
            // A refusal carries a reason and never a delivery, and it never moves the checkpoint.
            if (response.Error is null || string.IsNullOrWhiteSpace(response.Error.Code) ||
                response.Delivery is not null || response.ThroughSequence != response.PreviousSequence)
                throw new InvalidOperationException("Cloud feed refusal must carry an error and no delivery.");
            return;
        }
        // HasMore must be true exactly when the page stopped short of the watermark. Through 140
        // with high 200 needs HasMore; through 200 with high 200 forbids it.
        if (response.HasMore != response.ThroughSequence < response.HighWatermark)
            throw new InvalidOperationException("Cloud feed response continuation flag disagrees with its watermark.");
        // A missing delivery is accepted only as an empty page that leaves the checkpoint where it
        // was.
        if (response.Delivery is null)
        {
            if (response.ThroughSequence != response.PreviousSequence)
                throw new InvalidOperationException("Cloud feed response advanced its checkpoint without a delivery.");
            return;
        }
        // The delivery is validated on its own first, so the comparison below can rely on Batches
        // being non-null.
        ValidateDelivery(response.Delivery);
        if (response.Delivery.HubId != response.HubId || response.Delivery.ClientTenantId != response.ClientTenantId ||
            response.Delivery.OutletId != response.OutletId || response.Delivery.PreviousSequence != response.PreviousSequence ||
            response.Delivery.ThroughSequence != response.ThroughSequence || response.Delivery.Batches.Count > request.MaxBatches)
            throw new InvalidOperationException("Cloud feed delivery does not match its response envelope.");
    }

    /// <summary>
    /// Checks one delivery on its own: its range, batch order and every change's place in its
    /// batch. Hashes are checked by OutletCloudFeedIntegrity.VerifyDeliveryHash.
    /// </summary>
    public static void ValidateDelivery(OutletCloudFeedDeliveryDto delivery)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        // ThroughSequence must be strictly above PreviousSequence, so a delivery always advances
        // the checkpoint. An empty advance is expressed by having no delivery at all.
        if (delivery.DeliveryId == Guid.Empty || !IsScope(delivery.HubId, delivery.ClientTenantId, delivery.OutletId) ||
            delivery.PreviousSequence < 0 || delivery.ThroughSequence <= delivery.PreviousSequence ||
            !IsSha256Hex(delivery.ContentHash) || delivery.Batches is null || delivery.Batches.Count > MaximumBatches)
            throw new InvalidOperationException("Cloud feed delivery identity, range or hash is invalid.");
        // This cursor holds the last sequence covered so far, and each batch must start beyond it.
        // For example, previous 100, batch A 101-105 and batch B 108-110 passes with through 112;
        // gaps between batches are allowed, overlaps are not.
        var after = delivery.PreviousSequence;
        // Add returns false on a repeated id, which rejects a delivery that lists one batch twice.
        var batchIds = new HashSet<Guid>();
        foreach (var batch in delivery.Batches)
        {
            // Batches follow one another without overlap and stay inside the delivery range.
            if (batch is null || batch.BatchId == Guid.Empty || !batchIds.Add(batch.BatchId) || !batch.IsComplete ||
                batch.HubId != delivery.HubId || batch.ClientTenantId != delivery.ClientTenantId || batch.OutletId != delivery.OutletId ||
                batch.FirstSequence <= after || batch.LastSequence < batch.FirstSequence || batch.LastSequence > delivery.ThroughSequence ||
                batch.Changes is null || batch.Changes.Count == 0 || batch.ChangeCount != batch.Changes.Count ||
                !IsSha256Hex(batch.ContentHash))
                throw new InvalidOperationException("Cloud feed delivery contains an incomplete, misplaced or overlapping source transaction.");
            // The cursor starts one below FirstSequence so the first change may sit exactly at
            // FirstSequence. Changes need not begin or end on the batch's bounds, only stay inside
            // them.
            var previous = batch.FirstSequence - 1;
            for (var index = 0; index < batch.Changes.Count; index++)
                ValidateChange(batch, batch.Changes[index], index, ref previous);
            // The cursor moves to the batch's declared LastSequence, not to its last change, so
            // the next batch must start after the whole declared range.
            after = batch.LastSequence;
        }
    }

    /// <summary>
    /// previous is passed by ref so successive calls enforce strictly rising sequences across the
    /// batch. An Update must carry both images, because neither of the two paired null tests below
    /// exempts it.
    /// </summary>
    private static void ValidateChange(OutletCloudSourceTransactionBatchDto batch, OutletCloudRowChangeDto change, int ordinal, ref long previous)
    {
        // Changes are numbered 0..n-1 in ascending sequence, and each action carries exactly the
        // images it needs: an insert only the after image, a delete only the before image.
        if (change is null || change.ChangeId == Guid.Empty || change.BatchId != batch.BatchId || change.ChangeOrdinal != ordinal ||
            change.HubId != batch.HubId || change.ClientTenantId != batch.ClientTenantId || change.OutletId != batch.OutletId ||
            change.Sequence <= previous || change.Sequence > batch.LastSequence ||
            string.IsNullOrWhiteSpace(change.SchemaName) || string.IsNullOrWhiteSpace(change.TableName) ||
            string.IsNullOrWhiteSpace(change.RecordKeyJson) || !Actions.Contains(change.Action) ||
            (change.BeforeJson is null) != (change.Action == "Insert") || (change.AfterJson is null) != (change.Action == "Delete") ||
            !IsSha256Hex(change.SchemaHash) || !IsSha256Hex(change.PayloadHash))
            throw new InvalidOperationException($"Cloud feed change {ordinal} of batch {batch.BatchId:D} is invalid.");
        // Advances the caller's cursor only after this change has passed every check.
        previous = change.Sequence;
    }

    /// <summary>
    /// AppliedBatchIds must match the delivery's batches both in count and as a set, so duplicates
    /// fail. With batches {A,B}, the list [A,A] has count 2 but its set {A} differs. AppliedAtUtc
    /// must also have Kind Utc; a Local or Unspecified value fails even when its clock time is
    /// right.
    /// </summary>
    public static void ValidateAckRequest(OutletCloudFeedAckRequestDto request, OutletCloudFeedDeliveryDto delivery)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(delivery);
        // The acknowledgement must name exactly the delivery applied, batch for batch.
        if (request.ProtocolVersion != ProtocolVersion || request.DeliveryId != delivery.DeliveryId ||
            request.HubId != delivery.HubId || request.ClientTenantId != delivery.ClientTenantId || request.OutletId != delivery.OutletId ||
            request.PreviousSequence != delivery.PreviousSequence || request.ThroughSequence != delivery.ThroughSequence ||
            !string.Equals(request.ContentHash, delivery.ContentHash, StringComparison.OrdinalIgnoreCase) ||
            request.AppliedBatchIds is null || request.AppliedBatchIds.Count != delivery.Batches.Count ||
            !request.AppliedBatchIds.ToHashSet().SetEquals(delivery.Batches.Select(x => x.BatchId)) ||
            request.AppliedAtUtc == default || request.AppliedAtUtc.Kind != DateTimeKind.Utc)
            throw new InvalidOperationException("Cloud feed acknowledgement does not match the delivery it names.");
    }

    /// <summary>
    /// The response must name the same delivery and range, and its HighWatermark may not lie below
    /// the acknowledged range end.
    /// </summary>
    public static void ValidateAckResponse(OutletCloudFeedAckRequestDto request, OutletCloudFeedAckResponseDto response)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(response);
        if (response.DeliveryId != request.DeliveryId || response.HubId != request.HubId ||
            response.ClientTenantId != request.ClientTenantId || response.OutletId != request.OutletId ||
            response.PreviousSequence != request.PreviousSequence || response.ThroughSequence != request.ThroughSequence ||
            !string.Equals(response.ContentHash, request.ContentHash, StringComparison.OrdinalIgnoreCase) ||
            response.HighWatermark < response.ThroughSequence)
            throw new InvalidOperationException("Cloud feed acknowledgement response names a different delivery.");
        // An accepted acknowledgement has moved the checkpoint to at least its range end; a
        // rejected one explains why and is never marked as already acknowledged.
        if (response.Accepted ? response.Error is not null || response.CurrentSequence < request.ThroughSequence
                              : response.Error is null || string.IsNullOrWhiteSpace(response.Error.Code) || response.AlreadyAcknowledged)
            throw new InvalidOperationException("Cloud feed acknowledgement response outcome is inconsistent.");
    }

    /// <summary>
    /// The watermark must describe a closed baseline: HighWatermark equals ThroughSequence, and the
    /// retention floor lies between 0 and ThroughSequence. The snapshot's own ContentHash must
    /// equal the header's, ignoring case.
    /// </summary>
    public static void ValidateBaseline(OutletCloudFeedBaselineResponseDto baseline)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        var watermark = baseline.Watermark;
        if (baseline.ProtocolVersion != ProtocolVersion || baseline.BaselineId == Guid.Empty ||
            !IsScope(baseline.HubId, baseline.ClientTenantId, baseline.OutletId) || baseline.FeedSchemaVersion != FeedSchemaVersion ||
            !IsSha256Hex(baseline.ContractHash) || !IsSha256Hex(baseline.ContentHash) || baseline.Snapshot is null ||
            !string.Equals(baseline.Snapshot.ContentHash, baseline.ContentHash, StringComparison.OrdinalIgnoreCase) ||
            watermark is null || watermark.BaselineId != baseline.BaselineId || watermark.HubId != baseline.HubId ||
            watermark.ClientTenantId != baseline.ClientTenantId || watermark.OutletId != baseline.OutletId ||
            watermark.FeedSchemaVersion != baseline.FeedSchemaVersion || watermark.ContractHash != baseline.ContractHash ||
            watermark.ThroughSequence < 0 || watermark.HighWatermark != watermark.ThroughSequence ||
            watermark.RetentionFloorSequence < 0 || watermark.RetentionFloorSequence > watermark.ThroughSequence)
            throw new InvalidOperationException("Cloud feed baseline identity, snapshot hash or watermark is invalid.");
    }

    /// <summary>
    /// Accepted requires no error and a CurrentSequence at or past the requested ThroughSequence.
    /// Rejection requires an error with a non-blank code.
    /// </summary>
    public static void ValidateBaselineAckResponse(OutletCloudFeedBaselineAckRequestDto request, OutletCloudFeedBaselineAckResponseDto response)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(response);
        if (response.BaselineId != request.BaselineId || response.HubId != request.HubId ||
            response.ClientTenantId != request.ClientTenantId || response.OutletId != request.OutletId ||
            response.ThroughSequence != request.ThroughSequence ||
            !string.Equals(response.ContentHash, request.ContentHash, StringComparison.OrdinalIgnoreCase) ||
            (response.Accepted ? response.Error is not null || response.CurrentSequence < request.ThroughSequence
                               : response.Error is null || string.IsNullOrWhiteSpace(response.Error.Code)))
            throw new InvalidOperationException("Cloud feed baseline acknowledgement response is inconsistent with its request.");
    }

    /// <summary>
    /// True for a Hub id of 1 to 120 characters that is not all blank, together with positive
    /// tenant and outlet ids; zero or negative ids fail.
    /// </summary>
    private static bool IsScope(string? hubId, int tenantId, int outletId) =>
        !string.IsNullOrWhiteSpace(hubId) && hubId.Length <= MaximumHubIdLength && tenantId > 0 && outletId > 0;
}
