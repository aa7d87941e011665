/*
 * Exercises the protocol-v3 Cloud feed without a database. The Batch and Delivery helpers build
 * messages and stamp each row, batch and delivery hash through OutletCloudFeedIntegrity as they
 * go. Tests then change a built message without rehashing it, so a stale hash or a broken
 * structural rule must make OutletCloudFeedValidator or the hash check refuse it. Tenant 7, outlet
 * 3 and one Hub id run through every message, so only the field under test differs. Catalog
 * validation, reconciliation snapshots and schema fingerprints are checked the same way: a
 * known-good input is altered and the outcome compared.
 */
using POS.Infrastructure;
using POS.Shared.Dtos;

namespace POS.Tests.OutletSync;

/// <summary>
/// The protocol-v3 Cloud feed rules that need no database: the shipped contract catalog, the
/// content hashes Cloud and Hub share, and the structural checks both sides run on every message.
/// </summary>
public class OutletCloudFeedTests
{
    /// <summary>
    /// The Hub id carried by every DTO built here; the pull request and the pull responses must
    /// agree on it.
    /// </summary>
    private const string Hub = "hub-1";
    /// <summary>
    /// Sixty-four characters, the length of a hex SHA-256 digest. It serves as both contract hash
    /// and row schema hash, and the tests only ever compare it with itself.
    /// </summary>
    private static readonly string Sha = new('A', 64);

    /// <summary>
    /// Validate reports a bad catalog by throwing, so returning normally is the whole assertion.
    /// </summary>
    [Fact]
    public void ShippedCatalogPassesStartupValidation()
    {
        // Startup refuses to capture when the catalog and the sync catalog disagree.
        OutletCloudChangeCatalog.Validate(OutletCloudChangeCatalog.Contracts);
    }

    [Fact]
    public void CatalogValidationReportsEveryBadContract()
    {
        // A mutable copy of the list, and the edits below replace entries with `with` copies, so
        // the shipped Contracts stay as they are.
        var contracts = OutletCloudChangeCatalog.Contracts.ToList();
        // FindIndex takes the first global contract and the first tenant contract. This relies on
        // the shipped catalog holding at least one of each, since an index of -1 would make the
        // indexer throw.
        var global = contracts.FindIndex(x => x.ScopeKind == OutletCloudChangeScopeKind.Global);
        var tenant = contracts.FindIndex(x => x.ScopeKind == OutletCloudChangeScopeKind.Tenant);
        // Three separate problems at once: a global contract given a tenant column, a tenant
        // contract that no longer routes before images, and a copy of the first entry appended
        // below.
        contracts[global] = contracts[global] with { TenantColumn = "ClientTenantId" };
        contracts[tenant] = contracts[tenant] with { RequiresBeforeImageRouting = false };
        contracts.Add(contracts[0]);

        // One exception carries all three messages, so Validate gathers every problem before it
        // throws instead of stopping at the first.
        var error = Assert.Throws<InvalidOperationException>(() => OutletCloudChangeCatalog.Validate(contracts));

        Assert.Contains("is global and cannot declare tenant", error.Message);
        Assert.Contains("must route both before and after images", error.Message);
        // The duplicate is reported by its table name.
        Assert.Contains("Duplicate feed contracts: " + contracts[0].TableName, error.Message);
    }

    [Fact]
    public void DeliveryHashesDetectAnyChangedRowBatchOrOrder()
    {
        // Batch(1, 3, ...) emits sequences 1 and 2 but claims 3 as its last. The next batch starts
        // at 5 and the delivery runs through 10, so gaps between batches and after the last batch
        // are accepted.
        var delivery = Delivery(0, 10, Batch(1, 3, "Insert", "Update"), Batch(5, 6, "Delete"));
        OutletCloudFeedValidator.ValidateDelivery(delivery);
        Assert.True(OutletCloudFeedIntegrity.VerifyDeliveryHash(delivery));

        // Editing a row after hashing leaves its PayloadHash, the batch hash and the delivery hash
        // all stale, and VerifyDeliveryHash must notice.
        delivery.Batches[0].Changes[1].AfterJson = "{\"Id\":1,\"Name\":\"changed\"}";
        Assert.False(OutletCloudFeedIntegrity.VerifyDeliveryHash(delivery));

        // The delivery hash is taken over the original order, and reversing Batches afterwards has
        // to fail verification, so batch order is part of what the hash covers.
        var reordered = Delivery(0, 10, Batch(1, 3, "Insert", "Update"), Batch(5, 6, "Delete"));
        reordered.Batches.Reverse();
        Assert.False(OutletCloudFeedIntegrity.VerifyDeliveryHash(reordered));
    }

    [Fact]
    public void DeliveryValidationRejectsMisplacedOrMalformedChanges()
    {
        // PreviousSequence 2, while the first batch starts at sequence 1, a point the delivery
        // claims to have already passed.
        Assert.Throws<InvalidOperationException>(() =>
            OutletCloudFeedValidator.ValidateDelivery(Delivery(2, 10, Batch(1, 3, "Insert"))));
        // Batches running 1 to 4 and 4 to 6 both claim sequence 4.
        Assert.Throws<InvalidOperationException>(() =>
            OutletCloudFeedValidator.ValidateDelivery(Delivery(0, 10, Batch(1, 4, "Insert"), Batch(4, 6, "Update"))));

        // An Insert must carry no before image. No hash is recomputed here or below, so these
        // cases show only that the message is refused, not which check refuses it.
        var insertWithBefore = Delivery(0, 10, Batch(1, 2, "Insert"));
        insertWithBefore.Batches[0].Changes[0].BeforeJson = "{}";
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidateDelivery(insertWithBefore));

        var wrongOrdinal = Delivery(0, 10, Batch(1, 3, "Insert", "Update"));
        // Setting the second ordinal to 0 repeats the first change's ordinal.
        wrongOrdinal.Batches[0].Changes[1].ChangeOrdinal = 0;
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidateDelivery(wrongOrdinal));
    }

    [Fact]
    public void AcknowledgementMustNameTheExactAppliedBatches()
    {
        var delivery = Delivery(0, 10, Batch(1, 3, "Insert"), Batch(5, 6, "Delete"));
        // The hash is lower-cased and the batch ids reversed, yet the ack is accepted. So the
        // validator compares the hash without regard to case and the ids without regard to order.
        var ack = new OutletCloudFeedAckRequestDto
        {
            DeliveryId = delivery.DeliveryId, ClientTenantId = 7, OutletId = 3, HubId = Hub,
            PreviousSequence = 0, ThroughSequence = 10, ContentHash = delivery.ContentHash.ToLowerInvariant(),
            AppliedBatchIds = delivery.Batches.Select(x => x.BatchId).Reverse().ToList(), AppliedAtUtc = DateTime.UtcNow
        };
        OutletCloudFeedValidator.ValidateAckRequest(ack, delivery);

        // Swapping one id for a fresh Guid keeps the count right but names a batch the delivery
        // never held.
        ack.AppliedBatchIds[0] = Guid.NewGuid();
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidateAckRequest(ack, delivery));
    }

    [Fact]
    public void PullMessagesKeepLimitsAndNeverMoveTheCheckpointOnRefusal()
    {
        // Both limits sit exactly at the validator's maxima, which are accepted; one batch more is
        // refused.
        var request = new OutletCloudFeedPullRequestDto
        {
            HubId = Hub, ClientTenantId = 7, OutletId = 3, KnownContractHash = Sha, PreviousSequence = 4,
            MaxBatches = OutletCloudFeedValidator.MaximumBatches, MaxBytes = OutletCloudFeedValidator.MaximumBytes
        };
        OutletCloudFeedValidator.ValidatePullRequest(request);
        request.MaxBatches = OutletCloudFeedValidator.MaximumBatches + 1;
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidatePullRequest(request));
        // Back within the limits, so the responses below are judged against a valid request.
        request.MaxBatches = 10;

        // A refusal with an error and RequiresBaseline whose ThroughSequence equals
        // PreviousSequence 4, which leaves the Hub's checkpoint where it was.
        var refusal = new OutletCloudFeedPullResponseDto
        {
            HubId = Hub, ClientTenantId = 7, OutletId = 3, PreviousSequence = 4, ThroughSequence = 4, HighWatermark = 9,
            FeedSchemaVersion = 1, ContractHash = Sha, RequiresBaseline = true, ServerTimeUtc = DateTime.UtcNow,
            Error = new OutletCloudFeedErrorDto { Code = "RetentionGap" }
        };
        OutletCloudFeedValidator.ValidatePullResponse(request, refusal);
        // The same refusal claiming to advance to 9 must be rejected.
        refusal.ThroughSequence = 9;
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidatePullResponse(request, refusal));

        // No error and no batches, still at 4 while the high watermark is 9, yet HasMore is false;
        // the test expects this answer to be refused.
        var caughtUp = new OutletCloudFeedPullResponseDto
        {
            HubId = Hub, ClientTenantId = 7, OutletId = 3, PreviousSequence = 4, ThroughSequence = 4, HighWatermark = 9,
            FeedSchemaVersion = 1, ContractHash = Sha, HasMore = false, ServerTimeUtc = DateTime.UtcNow
        };
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidatePullResponse(request, caughtUp));
    }

    [Fact]
    public void ReconciliationComparesOnlyMatchingCompleteCheckpoints()
    {
        // Outlet 3 against outlet 4: snapshots of different outlets are not compared and come back
        // Unavailable.
        var local = new OutletReconciliationSnapshot { ClientTenantId = 7, OutletId = 3, LegacySequence = 5, ReplicationSequence = 8 };
        var cloud = new OutletReconciliationSnapshot { ClientTenantId = 7, OutletId = 4, LegacySequence = 5, ReplicationSequence = 8 };
        Assert.Equal("Unavailable", OutletReconciliationService.Compare(local, cloud).Status);

        cloud.OutletId = 3;
        // Same outlet, with Cloud one replication sequence ahead (9 against 8), gives Pending.
        cloud.ReplicationSequence = 9;
        Assert.Equal("Pending", OutletReconciliationService.Compare(local, cloud).Status);

        // Both sequences now match, but only the outlet and the two sequences are set. Compare
        // reports this as incomplete evidence, not as a match.
        cloud.ReplicationSequence = 8;
        var incomplete = OutletReconciliationService.Compare(local, cloud);
        Assert.Equal("Unavailable", incomplete.Status);
        Assert.Equal(new[] { "Incomplete reconciliation evidence" }, incomplete.Failures);
    }

    [Fact]
    public void SchemaFingerprintIgnoresColumnOrderButNotKeyOrderOrTypes()
    {
        // Two int columns whose descriptors differ only by name; the other arguments stay the same
        // in every call below.
        var id = new OutletCloudFeedSchemaColumn("Id", "int", 4, 10, 0, false, false, 0);
        var tenant = new OutletCloudFeedSchemaColumn("ClientTenantId", "int", 4, 10, 0, false, false, 0);
        var hash = OutletCloudFeedSchemaFingerprint.Compute("Outlets", [id, tenant], ["Id", "ClientTenantId"]);

        // Swapping the column list keeps the hash. Reversing the key list changes it, and so does
        // changing one column's TypeName to bigint.
        Assert.Equal(hash, OutletCloudFeedSchemaFingerprint.Compute("Outlets", [tenant, id], ["Id", "ClientTenantId"]));
        Assert.NotEqual(hash, OutletCloudFeedSchemaFingerprint.Compute("Outlets", [tenant, id], ["ClientTenantId", "Id"]));
        Assert.NotEqual(hash, OutletCloudFeedSchemaFingerprint.Compute("Outlets", [tenant, id with { TypeName = "bigint" }], ["Id", "ClientTenantId"]));
    }

    /// <summary>
    /// Builds a complete batch whose changes take consecutive sequences from first and ordinals
    /// from 0. Inserts get no before image and Deletes no after image, and last is stored as given
    /// without being checked against the number of changes.
    /// </summary>
    private static OutletCloudSourceTransactionBatchDto Batch(long first, long last, params string[] actions)
    {
        var batch = new OutletCloudSourceTransactionBatchDto
        {
            BatchId = Guid.NewGuid(), SourceInstanceId = Guid.NewGuid(), SourceTransactionId = first, ClientTenantId = 7,
            OutletId = 3, HubId = Hub, FirstSequence = first, LastSequence = last, IsComplete = true,
            SourceStartedAtUtc = DateTime.UtcNow, CommittedAtUtc = DateTime.UtcNow
        };
        for (var index = 0; index < actions.Length; index++)
        {
            var change = new OutletCloudRowChangeDto
            {
                ChangeId = Guid.NewGuid(), BatchId = batch.BatchId, ClientTenantId = 7, OutletId = 3, HubId = Hub,
                Sequence = first + index, ChangeOrdinal = index, SchemaName = "dbo", TableName = "Categories",
                Action = actions[index], RecordKeyJson = "{\"Id\":1}", SchemaHash = Sha, OccurredAtUtc = DateTime.UtcNow,
                BeforeJson = actions[index] == "Insert" ? null : "{\"Id\":1,\"Name\":\"before\"}",
                AfterJson = actions[index] == "Delete" ? null : "{\"Id\":1,\"Name\":\"after\"}"
            };
            // The row hash is taken once all its fields are set; any later edit in a test leaves
            // it stale.
            change.PayloadHash = OutletCloudFeedIntegrity.ComputeRowChangeHash(change);
            batch.Changes.Add(change);
        }
        // ChangeCount is filled before the batch hash, so the hash is taken over the finished
        // batch.
        batch.ChangeCount = batch.Changes.Count;
        batch.ContentHash = OutletCloudFeedIntegrity.ComputeBatchHash(batch);
        return batch;
    }

    /// <summary>
    /// Wraps the batches in a delivery from previous to through and hashes it last, so the hash
    /// covers the batch list in the order given.
    /// </summary>
    private static OutletCloudFeedDeliveryDto Delivery(long previous, long through, params OutletCloudSourceTransactionBatchDto[] batches)
    {
        var delivery = new OutletCloudFeedDeliveryDto
        {
            DeliveryId = Guid.NewGuid(), ClientTenantId = 7, OutletId = 3, HubId = Hub,
            PreviousSequence = previous, ThroughSequence = through, Batches = batches.ToList()
        };
        delivery.ContentHash = OutletCloudFeedIntegrity.ComputeDeliveryHash(delivery);
        return delivery;
    }
}
