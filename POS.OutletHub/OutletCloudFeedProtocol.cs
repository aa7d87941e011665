/*
 * Immutable records for the outlet cloud feed: sequence checkpoint state, a pending
 * acknowledgement of either a delivery or a baseline, and a delivery's apply result.
 */
using System.Security.Cryptography;
using POS.Shared.Dtos;

namespace POS.OutletHub;

/// <summary>
/// Per-tenant/outlet checkpoint state of the cloud feed.
/// </summary>
public sealed record OutletCloudFeedCheckpointState(
    string HubId,
    int ClientTenantId,
    int OutletId,
    int ProtocolVersion,
    int FeedSchemaVersion,
    string ContractHash,
    long LastStagedSequence,
    long LastAppliedSequence,
    long LastAcknowledgedSequence,
    long RetentionFloorObserved,
    bool RequiresBaseline,
    string BaselineReason,
    Guid? PendingBaselineId,
    string BaselineContentHash);

/// <summary>
/// The record does not require exactly one of the two fields to be set.
/// </summary>
public sealed record OutletCloudFeedPendingAcknowledgement(
    OutletCloudFeedAckRequestDto? Delivery,
    OutletCloudFeedBaselineAckRequestDto? Baseline)
{
    /// <summary>
    /// Both flags only test for null, so both can be true or both false.
    /// </summary>
    public bool IsDelivery => Delivery is not null;
    public bool IsBaseline => Baseline is not null;
}

/// <summary>
/// Pairs one delivery's batch and change counts with the acknowledgement to send for it.
/// </summary>
public sealed record OutletCloudFeedApplyResult(Guid DeliveryId, int BatchCount, int ChangeCount, OutletCloudFeedAckRequestDto Acknowledgement);
