/*
 * Issues and confirms Cloud operation-feed baselines for outlet Hubs, and records Hub heartbeats.
 * The baseline helpers run on a caller's SqlConnection and SqlTransaction. They read the feed
 * state, the Hub's acknowledged checkpoint and the authority epoch under UPDLOCK/HOLDLOCK, so
 * those values cannot change before the caller commits. RecordBaselineIssueAsync then stores the
 * issue and marks the registration as needing a baseline. CreateDeterministicBaselineId turns the
 * same inputs into a repeatable GUID, so a retried request maps to the same BaselineIssues row.
 * Once a baseline is acknowledged, CompleteHubRecoveryAfterBaselineAsync can promote a recovering
 * Hub to primary authority.
 */
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Services;

namespace POS.Api.Controllers;

public sealed partial class OutletSyncController : ControllerBase
{
    private async Task CompleteHubRecoveryAfterBaselineAsync(string hubId,int tenantId,int outletId,OutletCloudFeedBaselineAckRequestDto request,OutletCloudFeedBaselineAckResponseDto acknowledgement,CancellationToken cancellationToken){
        await using var conn = new SqlConnection(_connectionString);
        // The tenant security context is applied to this connection before the transaction starts,
        // so every statement below runs after it.
        await conn.OpenAsync(cancellationToken); await SetTenantSecurityContextAsync(conn,tenantId,cancellationToken);
        // Serializable isolation plus UPDLOCK/HOLDLOCK on the authority and registration rows
        // means a concurrent completion waits here. The epoch-guarded UPDATE then catches any
        // change that slipped in, raising 51273.
        await using var tx=(SqlTransaction)await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,cancellationToken);
        await using var cmd=new SqlCommand("""
DECLARE @Mode nvarchar(24),@Epoch bigint,@RecoveryHubId nvarchar(120),@Now datetime2=SYSUTCDATETIME();
SELECT @Mode=AuthorityMode,@Epoch=AuthorityEpoch,@RecoveryHubId=RecoveryHubId
FROM dbo.OutletAuthorityStates WITH(UPDLOCK,HOLDLOCK)
WHERE ClientTenantId=@Tenant AND OutletId=@Outlet;

IF @Mode=N'HubRecovery'
BEGIN
    IF @RecoveryHubId<>@HubId
        THROW 51271,'The acknowledged baseline belongs to a different recovery Hub.',1;
    IF NOT EXISTS(
        SELECT 1 FROM dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK)
        WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND HubId=@HubId
          AND IsEnabled=1 AND HubRole=N'Primary' AND AuthorityClaimed=1
          AND CloudFeedRequiresBaseline=0 AND CloudFeedAcknowledgedSequence>=@ThroughSequence)
        THROW 51272,'The recovery Hub registration is not ready to receive authority.',1;

    UPDATE dbo.OutletAuthorityStates
    SET AuthorityMode=N'HubPrimary',ActiveHubId=@HubId,RecoveryHubId=NULL,
        OriginalWriterIsolationConfirmed=0,UpdatedAtUtc=@Now
    WHERE ClientTenantId=@Tenant AND OutletId=@Outlet
      AND AuthorityMode=N'HubRecovery' AND AuthorityEpoch=@Epoch;
    IF @@ROWCOUNT<>1 THROW 51273,'Outlet authority changed while recovery was being completed.',1;

    INSERT dbo.OutletAuthorityEvents(
        ClientTenantId,OutletId,AuthorityEpoch,EventType,FromMode,ToMode,HubId,
        ActorUserId,ActorDisplayName,Reason,EvidenceJson,OccurredAtUtc)
    VALUES(
        @Tenant,@Outlet,@Epoch,N'HubAuthorityRestored',N'HubRecovery',N'HubPrimary',@HubId,
        NULL,N'Automatic recovery coordinator',N'Final recovery baseline applied and acknowledged',
        (SELECT @HubId hubId,@BaselineId baselineId,@ThroughSequence throughSequence,
                @ContentHash contentHash,@ContractHash contractHash,
                (SELECT COUNT_BIG(1) FROM dbo.ShiftSessions WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND ClosedAt IS NULL) openShiftsPreserved,
                (SELECT COUNT_BIG(1) FROM dbo.ParkedBills WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Status IN(N'Open',N'Held',N'Active') AND RemovedAt IS NULL) heldBillsPreserved,
                CAST(1 AS bit) cloudWriteFenceRetainedUntilLocalReadiness
         FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),@Now);
END;
""",conn,tx);
        // ThroughSequence comes from the acknowledgement, while the baseline id and hashes come
        // from the request. Both sets of values feed the readiness check and the evidence JSON.
        cmd.Parameters.AddWithValue("@Tenant",tenantId);cmd.Parameters.AddWithValue("@Outlet",outletId);cmd.Parameters.AddWithValue("@HubId",hubId);
        cmd.Parameters.AddWithValue("@BaselineId",request.BaselineId);cmd.Parameters.AddWithValue("@ThroughSequence",acknowledgement.ThroughSequence);
        cmd.Parameters.AddWithValue("@ContentHash",request.ContentHash);cmd.Parameters.AddWithValue("@ContractHash",request.ContractHash);
        // A THROW in the script surfaces as a SqlException before CommitAsync runs, and disposing
        // the uncommitted transaction rolls it back.
        await cmd.ExecuteNonQueryAsync(cancellationToken);await tx.CommitAsync(cancellationToken);
    }

    // A registered Hub must match the requested tenant, outlet and Hub identity.
    private static bool MatchesAuthenticatedScope(
        string registeredHubId,int registeredTenantId,int registeredOutletId,
        string requestedHubId,int requestedTenantId,int requestedOutletId)
        => registeredTenantId==requestedTenantId && registeredOutletId==requestedOutletId &&
           string.Equals(registeredHubId,requestedHubId,StringComparison.Ordinal);

    /// <summary>
    /// Reads the singleton feed-state row (Id=1) under an update lock held for the caller's
    /// transaction. It rejects unusable states and returns LastDispatchedSequence as the baseline's
    /// through sequence. For example, floor 40 and last 120 give (120, 40, hash), while floor 130
    /// and last 120 throws.
    /// </summary>
    private static async Task<(long ThroughSequence,long RetentionFloorSequence,string ContractHash)> ReadFeedBaselineStateAsync(
        SqlConnection connection,SqlTransaction transaction,CancellationToken cancellationToken)
    {
        await using var command=new SqlCommand("""
SELECT CaptureEnabled,MaintenanceMode,FeedSchemaVersion,ISNULL(ContractHash,N''),
       RetentionFloorSequence,LastDispatchedSequence
FROM cloud_sync.State WITH(UPDLOCK,HOLDLOCK)
WHERE Id=1;
""",connection,transaction);
        await using var reader=await command.ExecuteReaderAsync(
            System.Data.CommandBehavior.SingleRow,cancellationToken);
        // With SingleRow behaviour, a missing Id=1 row leaves nothing to read, and no baseline can
        // be issued.
        if(!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException(
                "The Cloud operation-feed state is missing. Apply the protocol-v3 migration before issuing a baseline.");

        var captureEnabled=reader.GetBoolean(0);
        var maintenanceMode=reader.GetBoolean(1);
        var schemaVersion=reader.GetInt32(2);
        // ISNULL turns a NULL hash into an empty string, so GetString does not throw. The value
        // then goes through the same contract check as any other.
        var contractHash=reader.GetString(3);
        var retentionFloor=reader.GetInt64(4);
        var lastSequence=reader.GetInt64(5);
        // Maintenance is checked before capture, so when both apply the caller sees the
        // maintenance message.
        if(maintenanceMode)
            throw new InvalidOperationException(
                "Cloud operation-feed maintenance is active. Retry the baseline after startup validation completes.");
        if(!captureEnabled)
            throw new InvalidOperationException(
                "Cloud operation-feed capture is disabled. Complete Cloud startup validation before issuing a baseline.");
        // Only feed schema version 1 is accepted. This matches the literal 1 hashed into
        // CreateDeterministicBaselineId.
        if(schemaVersion!=1 ||
           !OutletCloudFeedValidator.IsSha256Hex(contractHash))
            throw new InvalidOperationException(
                "The active Cloud operation-feed contract does not match this API release. Refresh capture before issuing a baseline.");
        // Requires 0 <= retention floor <= last dispatched sequence. A floor equal to the last
        // sequence is allowed and describes an empty retained range.
        if(retentionFloor<0 || lastSequence<retentionFloor)
            throw new InvalidOperationException(
                "The Cloud operation-feed retention boundary is invalid. Repair feed state before issuing a baseline.");
        return (lastSequence,retentionFloor,contractHash);
    }

    /// <summary>
    /// Makes issuing idempotent per (HubId, BaselineId). A row with identical fields is left as is,
    /// a missing row is inserted, and a row with any differing field throws 51000. The registration
    /// is then flagged as requiring a baseline only while its acknowledged sequence still equals
    /// previousSequence. That value is expected to come from ReadRegisteredFeedCheckpointAsync in
    /// the same transaction.
    /// </summary>
    private static async Task RecordBaselineIssueAsync(
        SqlConnection connection,SqlTransaction transaction,OutletCloudFeedBaselineResponseDto baseline,
        long previousSequence,CancellationToken cancellationToken)
    {
        await using var command=new SqlCommand("""
IF EXISTS
(
    SELECT 1
    FROM cloud_sync.BaselineIssues WITH (UPDLOCK,HOLDLOCK)
    WHERE HubId=@hub AND BaselineId=@baseline
      AND (ClientTenantId<>@tenant OR OutletId<>@outlet
           OR FeedSchemaVersion<>@schema OR ContractHash<>@contract
           OR PreviousSequence<>@previous OR ThroughSequence<>@through
           OR HighWatermark<>@through OR RetentionFloorSequence<>@floor
           OR ContentHash<>@content)
)
    THROW 51000, 'The deterministic baseline identifier is already bound to different content.', 1;

IF NOT EXISTS
(
    SELECT 1
    FROM cloud_sync.BaselineIssues WITH (UPDLOCK,HOLDLOCK)
    WHERE HubId=@hub AND BaselineId=@baseline
)
BEGIN
    INSERT cloud_sync.BaselineIssues
    (
        HubId,BaselineId,ClientTenantId,OutletId,FeedSchemaVersion,ContractHash,
        PreviousSequence,ThroughSequence,HighWatermark,RetentionFloorSequence,
        ContentHash,IssuedAtUtc
    )
    VALUES
    (
        @hub,@baseline,@tenant,@outlet,@schema,@contract,
        @previous,@through,@through,@floor,@content,@issued
    );
END;

-- Issuing a baseline freezes operation-delivery acknowledgements at the
-- predecessor recorded above. A lost HTTP response is safe: requesting the
-- same immutable proof again leaves the checkpoint and requirement unchanged.
UPDATE dbo.OutletHubRegistrations WITH (UPDLOCK,HOLDLOCK)
SET CloudFeedRequiresBaseline=1,UpdatedAtUtc=SYSUTCDATETIME()
WHERE HubId=@hub AND ClientTenantId=@tenant AND OutletId=@outlet AND IsEnabled=1
  AND CloudFeedAcknowledgedSequence=@previous;
IF @@ROWCOUNT<>1
    THROW 51000, 'The Hub feed checkpoint changed while its baseline was being issued.', 1;
""",connection,transaction);
        command.Parameters.AddWithValue("@hub",baseline.HubId);
        command.Parameters.AddWithValue("@baseline",baseline.BaselineId);
        command.Parameters.AddWithValue("@tenant",baseline.ClientTenantId);
        command.Parameters.AddWithValue("@outlet",baseline.OutletId);
        command.Parameters.AddWithValue("@schema",baseline.FeedSchemaVersion);
        command.Parameters.AddWithValue("@contract",baseline.ContractHash);
        command.Parameters.AddWithValue("@previous",previousSequence);
        // ThroughSequence is bound to both ThroughSequence and HighWatermark, so the stored issue
        // always has the two equal.
        command.Parameters.AddWithValue("@through",baseline.Watermark.ThroughSequence);
        command.Parameters.AddWithValue("@floor",baseline.Watermark.RetentionFloorSequence);
        command.Parameters.AddWithValue("@content",baseline.ContentHash);
        // IssuedAtUtc is stored on first insert but is not part of the conflict test. A replay
        // carrying a newer server time therefore still matches the existing row.
        command.Parameters.AddWithValue("@issued",baseline.ServerTimeUtc);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the enabled registration's CloudFeedAcknowledgedSequence and keeps the row
    /// update-locked until the transaction ends. A concurrent acknowledgement cannot move it before
    /// RecordBaselineIssueAsync checks it again.
    /// </summary>
    private static async Task<long> ReadRegisteredFeedCheckpointAsync(
        SqlConnection connection,SqlTransaction transaction,string hubId,int clientTenantId,
        int outletId,CancellationToken cancellationToken)
    {
        await using var command=new SqlCommand("""
SELECT CloudFeedAcknowledgedSequence
FROM dbo.OutletHubRegistrations WITH (UPDLOCK,HOLDLOCK)
WHERE HubId=@hub AND ClientTenantId=@tenant AND OutletId=@outlet AND IsEnabled=1;
""",connection,transaction);
        command.Parameters.AddWithValue("@hub",hubId);
        command.Parameters.AddWithValue("@tenant",clientTenantId);
        command.Parameters.AddWithValue("@outlet",outletId);
        var value=await command.ExecuteScalarAsync(cancellationToken);
        // A null result means no enabled registration matched, for example because the Hub was
        // disabled mid-request. A DBNull value means the column itself was NULL. Both are treated
        // as a changed registration.
        if(value is null or DBNull)
            throw new InvalidOperationException(
                "The authenticated Hub registration changed while its baseline was being issued.");
        return Convert.ToInt64(value,System.Globalization.CultureInfo.InvariantCulture);
    }

    // Recovery epochs are mandatory in the signed proof even for a fresh
    // outlet, which legally has no OutletAuthorityStates row. Use an absent
    // value as epoch zero rather than manufacturing operational authority.
    private static async Task<long> ReadAuthorityEpochAsync(
        SqlConnection connection,SqlTransaction transaction,int clientTenantId,int outletId,
        CancellationToken cancellationToken)
    {
        // Wrapping the scalar subquery in COALESCE always yields one row, so ExecuteScalar returns
        // 0 rather than null when no authority row exists. HOLDLOCK also keeps the key range
        // locked, so a row inserted concurrently has to wait for this transaction.
        await using var command=new SqlCommand("""
SELECT COALESCE((
    SELECT AuthorityEpoch
    FROM dbo.OutletAuthorityStates WITH(UPDLOCK,HOLDLOCK)
    WHERE ClientTenantId=@tenant AND OutletId=@outlet
),0);
""",connection,transaction);
        command.Parameters.AddWithValue("@tenant",clientTenantId);
        command.Parameters.AddWithValue("@outlet",outletId);
        var value=await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(value,System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Declares the parameter explicitly as DateTime2 with scale 7. AddWithValue would infer the
    /// older datetime type for a DateTime, which rounds to about 3 ms. Scale 7 keeps full 100 ns
    /// tick precision.
    /// </summary>
    internal static void AddOperationTimestamp(SqlCommand command, DateTime occurredAtUtc)
    {
        var value = command.Parameters.Add("@OccurredAtUtc", System.Data.SqlDbType.DateTime2);
        value.Scale = 7;
        value.Value = occurredAtUtc;
    }

    /// <summary>
    /// Builds the baseline GUID from a newline-joined string of a fixed prefix, the scope and
    /// sequence numbers, the epoch, schema version 1 and both hashes. The result is a SHA-256 hash
    /// shaped as a version-5 UUID. Numbers use invariant culture and hashes are upper-cased, so the
    /// same inputs give the same id on any machine. Hex hashes that differ only in letter case also
    /// map to one id.
    /// </summary>
    internal static Guid CreateDeterministicBaselineId(
        string hubId,int clientTenantId,int outletId,long previousSequence,long highWatermark,
        long retentionFloorSequence,string snapshotContentHash,
        string contractHash,long authorityEpoch=0)
    {
        const char Separator = '\n';
        var material = string.Join(Separator,
            "galdano-cloud-feed-v3",
            clientTenantId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            outletId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            hubId,
            previousSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            highWatermark.ToString(System.Globalization.CultureInfo.InvariantCulture),
            retentionFloorSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            authorityEpoch.ToString(System.Globalization.CultureInfo.InvariantCulture),
            1.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            contractHash.ToUpperInvariant(),
            // The proof's content hash, not the compact desktop payload, is the
            // semantic snapshot fingerprint verified by the Cloud.
            snapshotContentHash.ToUpperInvariant());
        // The whole 32-byte digest is computed, but only its first 16 bytes become the GUID.
        var bytes=SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Deterministic but standards-shaped UUIDv5.
        bytes[6]=(byte)((bytes[6] & 0x0F) | 0x50);
        // Sets the RFC 4122 variant bits to 10. For example, 0xF3 keeps 0x33 and becomes 0xB3.
        bytes[8]=(byte)((bytes[8] & 0x3F) | 0x80);
        // With bigEndian true, the GUID's text form lists the bytes in array order. The version
        // digit 5 therefore appears as the 13th hex character.
        return new Guid(bytes[..16],bigEndian: true);
    }

    /// <summary>
    /// Per-outlet Hub heartbeat.  Cloud never connects back to a Hub; Hub
    /// liveness is driven entirely by these incoming pings, which record the
    /// Hub's sync status in the metadata and return whether syncing is enabled.
    /// </summary>
    [HttpPost("heartbeat")]
    public async Task<ActionResult<OutletSyncHeartbeatResultDto>> Heartbeat(
        OutletSyncHeartbeatDto request, CancellationToken cancellationToken)
    {
        // The authenticated registration must carry exactly the HubId in the body (ordinal
        // comparison), otherwise the request gets 401. The update below runs even for a disabled
        // registration, whose response only changes its message.
        var registration=await AuthenticateHubAsync(cancellationToken);
        if (registration==null || !string.Equals(
                registration.Value.HubId,request.HubId,StringComparison.Ordinal))
            return (ActionResult<OutletSyncHeartbeatResultDto>)Unauthorized(
                new { title = "Hub authentication failed", detail = "Re-pair this Outlet Hub from an authorized outlet setup." });

        // Each heartbeat pushes the entitlement expiry to seven days from now. The same value is
        // stored and returned to the Hub.
        var entitlementExpiresAtUtc=DateTime.UtcNow.AddDays(7);
        await using var conn=new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);
        // AuthorityClaimed is raised to 1 when a Primary Hub reports ready data, and heartbeats
        // never lower it. A null LastError keeps the stored error. SyncRequestAcknowledgedAtUtc
        // only moves forward, so an older handled-request time is ignored. The trailing SELECT
        // returns the owner-controlled flags after the update.
        const string heartbeatStatement=@"UPDATE dbo.OutletHubRegistrations
SET HubName=@HubName, AppVersion=@AppVersion, PendingUploadCount=@PendingUploadCount,
    BrowserBaseUrl=@BrowserBaseUrl,
    FailedOperationCount=@FailedOperationCount, LastSeenAtUtc=SYSUTCDATETIME(),
    OperationalDataReady=@OperationalDataReady,
    AuthorityClaimed=CASE WHEN HubRole=N'Primary' AND @OperationalDataReady=1 THEN 1 ELSE AuthorityClaimed END,
    LastLocalTimeUtc=@LastLocalTimeUtc, EntitlementExpiresAtUtc=@EntitlementExpiresAtUtc,
    LastCloudContactUtc=@LastCloudContactUtc, LastSuccessfulSyncUtc=@LastSuccessfulSyncUtc,
    LastDownloadAtUtc=@LastDownloadAtUtc, IsSyncInProgress=@IsSyncInProgress,
    SyncProgressPercent=@SyncProgressPercent, SyncItemsCompleted=@SyncItemsCompleted,
    SyncItemsTotal=@SyncItemsTotal, SyncStage=@SyncStage,
    LastError=CASE WHEN @LastError IS NULL THEN LastError ELSE @LastError END,
    SyncRequestAcknowledgedAtUtc=CASE
        WHEN @LastHandledSyncRequestUtc IS NOT NULL
         AND (SyncRequestAcknowledgedAtUtc IS NULL OR SyncRequestAcknowledgedAtUtc<@LastHandledSyncRequestUtc)
        THEN @LastHandledSyncRequestUtc ELSE SyncRequestAcknowledgedAtUtc END,
    UpdatedAtUtc=SYSUTCDATETIME()
WHERE Id=@Id;
SELECT AutoSyncEnabled,SyncRequestedAtUtc FROM dbo.OutletHubRegistrations WHERE Id=@Id;";
        await using var command=new SqlCommand(heartbeatStatement,conn);
        command.Parameters.AddWithValue("@Id",registration.Value.Id);
        // Only a null name falls back to the HubId. A blank name trims to an empty string and is
        // stored as empty.
        command.Parameters.AddWithValue("@HubName",request.HubName?.Trim()??registration.Value.HubId);
        command.Parameters.AddWithValue("@AppVersion",request.AppVersion?.Trim()??string.Empty);
        // Negative counts are stored as 0. The progress percent below is clamped to 0–100, so a
        // reported 130 is stored as 100.
        command.Parameters.AddWithValue("@PendingUploadCount",Math.Max(0,request.PendingUploadCount));
        command.Parameters.AddWithValue("@BrowserBaseUrl",
            POS.Shared.Services.OutletBrowserAddress.Normalize(request.BrowserBaseUrl) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@FailedOperationCount",Math.Max(0,request.FailedOperationCount));
        command.Parameters.AddWithValue("@OperationalDataReady",request.OperationalDataReady);
        command.Parameters.AddWithValue("@LastLocalTimeUtc",request.LocalTimeUtc);
        command.Parameters.AddWithValue("@LastCloudContactUtc",request.LastCloudContactUtc??(object)DBNull.Value);
        command.Parameters.AddWithValue("@LastSuccessfulSyncUtc",request.LastSuccessfulSyncUtc??(object)DBNull.Value);
        command.Parameters.AddWithValue("@LastDownloadAtUtc",request.LastDownloadAtUtc??(object)DBNull.Value);
        command.Parameters.AddWithValue("@IsSyncInProgress",request.IsSyncInProgress);
        command.Parameters.AddWithValue("@SyncProgressPercent",Math.Clamp(request.SyncProgressPercent,0,100));
        command.Parameters.AddWithValue("@SyncItemsCompleted",Math.Max(0,request.SyncItemsCompleted));
        command.Parameters.AddWithValue("@SyncItemsTotal",Math.Max(0,request.SyncItemsTotal));
        command.Parameters.AddWithValue("@SyncStage",request.SyncStage?.Trim()??string.Empty);
        var lastError=request.LastError?.Trim();
        // Errors are cut to 1000 characters. An all-whitespace error trims to an empty string,
        // which is not null, so it replaces the stored error.
        command.Parameters.AddWithValue("@LastError",lastError==null?DBNull.Value:lastError[..Math.Min(lastError.Length,1000)]);
        command.Parameters.AddWithValue("@EntitlementExpiresAtUtc",entitlementExpiresAtUtc);
        command.Parameters.AddWithValue("@LastHandledSyncRequestUtc",
            request.LastHandledSyncRequestUtc??(object)DBNull.Value);
        // The UPDATE produces no result set, so the reader's first row comes from the SELECT.
        await using var reader=await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,cancellationToken);
        await reader.ReadAsync(cancellationToken);
        var autoSyncEnabled=reader.GetBoolean(0);
        // A NULL SyncRequestedAtUtc is returned as null. This is the case when no manual sync
        // request is recorded.
        DateTime? syncRequestedAtUtc=reader.IsDBNull(1)?null:reader.GetDateTime(1);
        return Ok(new OutletSyncHeartbeatResultDto
        {
            HubRole=registration.Value.HubRole,ServerTimeUtc=DateTime.UtcNow,
            EntitlementExpiresAtUtc=entitlementExpiresAtUtc,
            IsEnabled=registration.Value.IsEnabled,AutoSyncEnabled=autoSyncEnabled,
            SyncRequestedAtUtc=syncRequestedAtUtc,
            Message=registration.Value.IsEnabled?"Outlet Hub online.":"This Outlet Hub has been disabled by the Owner Admin."
        });
    }
}
