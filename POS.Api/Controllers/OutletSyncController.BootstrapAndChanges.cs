/*
 * Serves authenticated Outlet Hubs in four ways: it records that a Hub finished a manual sync
 * request, records GST amendment acknowledgements, hands out a full outlet snapshot on bootstrap,
 * and answers change polls by comparing a Hub-supplied content hash with a freshly built snapshot.
 * Every endpoint starts with AuthenticateHubAsync and then works only with the returned
 * registration's Id, TenantId, OutletId, HubId and role. Every endpoint except the sync-request
 * acknowledgement sets the tenant security context on its connection before touching tenant data.
 * Bootstrap runs its authority claim, its checks and its snapshot build inside one serializable
 * transaction, so a Primary Hub's first activation sees one consistent state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

public sealed partial class OutletSyncController : ControllerBase
{
    [HttpPost("sync-request/acknowledge")]
    public async Task<IActionResult> AcknowledgeSyncRequest(
        OutletSyncRequestAcknowledgementDto request,
        CancellationToken cancellationToken)
    {
        // The Hub must authenticate and the HubId in the body must match its registration exactly;
        // the ordinal comparison means an id that differs only in case is rejected.
        var registration = await AuthenticateHubAsync(cancellationToken);
        if (registration is null || !string.Equals(registration.Value.HubId, request.HubId, StringComparison.Ordinal))
        {
            return Unauthorized(new
            {
                message = "Hub authentication failed",
                details = "Re-pair this Outlet Hub from an authorized outlet setup."
            });
        }

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        // The UPDATE matches only a pending request made at or before the Hub's RequestedAtUtc
        // that has not yet been acknowledged at or after it, so a stale or repeated
        // acknowledgement changes nothing. COALESCE keeps the stored sync and download times when
        // the Hub sends nulls. The SELECT that follows always reports the current state.
        await using var command = new SqlCommand(
            """
            UPDATE dbo.OutletHubRegistrations
            SET SyncRequestAcknowledgedAtUtc=@RequestedAtUtc,
                LastSuccessfulSyncUtc=COALESCE(@LastSuccessfulSyncUtc,LastSuccessfulSyncUtc),
                LastDownloadAtUtc=COALESCE(@LastDownloadAtUtc,LastDownloadAtUtc),
                IsSyncInProgress=0, SyncProgressPercent=100,
                SyncStage=N'Manual synchronization completed', UpdatedAtUtc=SYSUTCDATETIME()
            WHERE Id=@Id AND IsEnabled=1 AND SyncRequestedAtUtc IS NOT NULL
              AND SyncRequestedAtUtc<=@RequestedAtUtc
              AND (SyncRequestAcknowledgedAtUtc IS NULL OR SyncRequestAcknowledgedAtUtc<@RequestedAtUtc);
            SELECT SyncRequestedAtUtc,SyncRequestAcknowledgedAtUtc
            FROM dbo.OutletHubRegistrations WHERE Id=@Id;
            """,
            connection);
        command.Parameters.AddWithValue("@Id", registration.Value.Id);
        command.Parameters.AddWithValue("@RequestedAtUtc", request.RequestedAtUtc);
        // A missing timestamp is sent as DBNull so that COALESCE in the SQL sees NULL and keeps
        // the existing column value.
        command.Parameters.AddWithValue("@LastSuccessfulSyncUtc", (object?)request.LastSuccessfulSyncUtc ?? DBNull.Value);
        command.Parameters.AddWithValue("@LastDownloadAtUtc", (object?)request.LastDownloadAtUtc ?? DBNull.Value);

        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken);
        // No row comes back only when the registration Id no longer exists.
        if (!await reader.ReadAsync(cancellationToken)) return NotFound();

        DateTime? requestedAt = reader.IsDBNull(0) ? null : reader.GetDateTime(0);
        DateTime? acknowledgedAt = reader.IsDBNull(1) ? null : reader.GetDateTime(1);
        // The result is taken from the stored columns, not from whether this call's UPDATE
        // matched. For example, if the request was made at 10:00 and acknowledged at 10:05, the
        // response is true even when this call updated nothing.
        bool acknowledged = requestedAt.HasValue && acknowledgedAt.HasValue && acknowledgedAt >= requestedAt;
        return Ok(new
        {
            acknowledged,
            requestedAtUtc = requestedAt,
            acknowledgedAtUtc = acknowledgedAt
        });
    }
    [HttpPost("gst-amendments/acknowledge")]
    public async Task<IActionResult> AcknowledgeGstAmendments(
        GstAmendmentOutletAcknowledgementDto request,
        CancellationToken cancellationToken)
    {
        var registration = await AuthenticateHubAsync(cancellationToken);
        if (registration is null) return Unauthorized();
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await SetTenantSecurityContextAsync(connection, registration.Value.TenantId, cancellationToken);
        // Duplicate and non-positive ids are dropped. Each id runs its own command with no
        // transaction, so a failure partway through leaves the earlier acknowledgements stored.
        foreach (var amendmentId in request.AmendmentIds.Distinct().Where(x => x > 0))
        {
            // The MERGE runs only when the amendment belongs to this tenant and is Scheduled or
            // Active; any other id is skipped without an error. It upserts on amendment, outlet
            // and Hub, and copies the amendment's ActivatedTaxRuleId into AppliedTaxRuleId.
            await using var command = new SqlCommand(
                "IF EXISTS(SELECT 1 FROM dbo.GstAmendments WHERE Id=@AmendmentId AND ClientTenantId=@TenantId AND Status IN('Scheduled','Active')) MERGE dbo.GstAmendmentOutletAcknowledgements t USING(SELECT @AmendmentId GstAmendmentId,@OutletId OutletId,@HubId HubInstallationId) s ON t.GstAmendmentId=s.GstAmendmentId AND t.OutletId=s.OutletId AND t.HubInstallationId=s.HubInstallationId WHEN MATCHED THEN UPDATE SET AppliedTaxRuleId=(SELECT ActivatedTaxRuleId FROM dbo.GstAmendments WHERE Id=@AmendmentId),AcknowledgedAt=SYSUTCDATETIME(),ManifestVersion=@Manifest WHEN NOT MATCHED THEN INSERT(GstAmendmentId,OutletId,HubInstallationId,AppliedTaxRuleId,AcknowledgedAt,ManifestVersion) VALUES(@AmendmentId,@OutletId,@HubId,(SELECT ActivatedTaxRuleId FROM dbo.GstAmendments WHERE Id=@AmendmentId),SYSUTCDATETIME(),@Manifest);",
                connection);
            command.Parameters.AddWithValue("@AmendmentId", amendmentId);
            command.Parameters.AddWithValue("@TenantId", registration.Value.TenantId);
            command.Parameters.AddWithValue("@OutletId", registration.Value.OutletId);
            command.Parameters.AddWithValue("@HubId", registration.Value.HubId);
            // A null manifest version is stored as an empty string.
            command.Parameters.AddWithValue("@Manifest", request.ManifestVersion ?? string.Empty);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The count is the raw list length, including duplicates and skipped ids; for example [5,
        // 5, 0] reports 3.
        return Ok(new { accepted = request.AmendmentIds.Count });
    }


    [HttpGet("bootstrap")]
    public async Task<ActionResult<OutletBootstrapSnapshotDto>> Bootstrap(CancellationToken cancellationToken)
    {
        var registration = await AuthenticateHubAsync(cancellationToken);
        if (registration is null || !registration.Value.IsEnabled)
        {
            return Unauthorized(new
            {
                message = "Hub authentication failed",
                details = "This Hub is not authorized to download outlet data."
            });
        }

        // Only Hubs that pass MustRejectLegacyDownload for their role and protocol version may
        // download data.
        if (MustRejectLegacyDownload(registration.Value.IsEnabled, registration.Value.HubRole, registration.Value.HubProtocolVersion))
            return Conflict(LegacyDownloadRejected());

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await SetTenantSecurityContextAsync(connection, registration.Value.TenantId, cancellationToken);

        // Serializable isolation keeps the claim, the recovery and cloud-work checks, and the
        // snapshot consistent with one another until commit.
        await using var activation = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        bool alreadyClaimed = false;
        if (registration.Value.HubRole == "Primary")
        {
            // UPDLOCK and HOLDLOCK lock the registration row. OUTPUT deleted returns the
            // AuthorityClaimed value from before it is set to 1, which tells this call whether
            // this is the first claim.
            await using var claim = new SqlCommand(
                """
                UPDATE dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK) SET AuthorityClaimed=1 OUTPUT deleted.AuthorityClaimed WHERE Id=@id AND IsEnabled=1 AND HubRole=N'Primary';
                """,
                connection,
                transaction: (SqlTransaction)activation);
            claim.Parameters.AddWithValue("@id", registration.Value.Id);
            // No row, because the Hub was disabled or is no longer Primary, gives null and fails
            // the pattern. Returning here disposes the uncommitted transaction, which rolls back
            // the claim.
            if (await claim.ExecuteScalarAsync(cancellationToken) is not bool claimedBefore)
                return Conflict(new { message = "Hub authority changed", details = "Refresh the Hub registration before activating this outlet." });
            alreadyClaimed = claimedBefore;
        }

        // Only a Primary Hub is checked for a controlled recovery.
        bool controlled = registration.Value.HubRole == "Primary"
            && await IsControlledHubRecoveryAsync(
                connection,
                registration.Value.HubId,
                registration.Value.TenantId,
                registration.Value.OutletId,
                cancellationToken,
                (SqlTransaction)activation);
        // Only a Primary Hub that had never claimed authority and is not in a controlled recovery
        // counts as a first activation. Secondary Hubs and repeat bootstraps skip the cloud-work
        // check.
        bool firstActivation = registration.Value.HubRole == "Primary" && !alreadyClaimed && !controlled;
        // If the outlet still has open cloud work, the Conflict return rolls back the claim as
        // well, so the next attempt is again treated as a first activation.
        if (firstActivation && await HasActiveCloudWorkAsync(
                connection,
                registration.Value.TenantId,
                registration.Value.OutletId,
                cancellationToken,
                (SqlTransaction)activation))
            return Conflict(new
            {
                message = "Outlet handover required",
                details = "Primary Hub activation was safely blocked. Close every active shift and complete or remove every held invoice in Cloud POS for this outlet, then retry. This prevents Cloud and the Primary Hub from simultaneously owning the same open transaction."
            });

        // The snapshot is read inside the same transaction, so it reflects the state the checks
        // just saw.
        var snapshot = await BuildSnapshotAsync(
            connection,
            registration.Value.TenantId,
            registration.Value.OutletId,
            cancellationToken,
            transaction: (SqlTransaction)activation);
        // The authority claim becomes permanent only here, after the snapshot has been built
        // without error.
        await activation.CommitAsync(cancellationToken);
        return Ok(snapshot);
    }
    [HttpGet("changes")]
    public async Task<ActionResult<OutletSyncPullResultDto>> Changes([FromQuery] string? since, CancellationToken cancellationToken)
    {
        var registration = await AuthenticateHubAsync(cancellationToken);
        if (registration is null || !registration.Value.IsEnabled)
            return Unauthorized(new { message = "Hub authentication failed", details = "This Hub is not authorized to download outlet updates." });
        if (MustRejectLegacyDownload(registration.Value.IsEnabled, registration.Value.HubRole, registration.Value.HubProtocolVersion))
            return Conflict(LegacyDownloadRejected());
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await SetTenantSecurityContextAsync(connection, registration.Value.TenantId, cancellationToken);
        // This path runs without a transaction, unlike bootstrap.
        var current = await BuildSnapshotAsync(connection, registration.Value.TenantId, registration.Value.OutletId, cancellationToken);
        // A since value that differs from the current hash after trimming, with case ignored,
        // marks the pull as changed.
        bool changed=!string.Equals(current.ContentHash,since?.Trim(),StringComparison.OrdinalIgnoreCase);
        // The full snapshot is attached only when it changed. Otherwise the Hub gets just the
        // hash, a sequence computed from it, and the server time.
        return Ok(new OutletSyncPullResultDto{HasChanges=changed,ContentHash=current.ContentHash,CloudSequence=ComputeCloudSequence(current.ContentHash),ServerTimeUtc=DateTime.UtcNow,Snapshot=changed?current:null});
    }

    [HttpPost("changes/delta")]
    public async Task<ActionResult<OutletSyncPullResultDto>> DeltaChanges(
        OutletSyncPullRequestDto request,
        CancellationToken cancellationToken)
    {
        var registration = await AuthenticateHubAsync(cancellationToken);
        if (registration is null || !registration.Value.IsEnabled)
            return Unauthorized(new { message = "Hub authentication failed", details = "This Hub is not authorized to download outlet updates." });
        if (MustRejectLegacyDownload(registration.Value.IsEnabled, registration.Value.HubRole, registration.Value.HubProtocolVersion))
            return Conflict(LegacyDownloadRejected());

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await SetTenantSecurityContextAsync(connection, registration.Value.TenantId, cancellationToken);
        // The Hub's per-table hashes and its force flag are passed on to BuildSnapshotAsync along
        // with the tenant and outlet.
        var current = await BuildSnapshotAsync(
            connection,
            registration.Value.TenantId,
            registration.Value.OutletId,
            cancellationToken,
            request.TableHashes,
            request.ForceFullSnapshot);

        // ForceFullSnapshot makes the pull count as changed even when the hashes match, so the
        // snapshot is always returned.
        bool changed = request.ForceFullSnapshot ||
            !string.Equals(current.ContentHash, request.ContentHash?.Trim(), StringComparison.OrdinalIgnoreCase);
        // CloudSequence is derived from the content hash, so a Hub polling an unchanged outlet
        // gets the same value on every call.
        return Ok(new OutletSyncPullResultDto
        {
            HasChanges = changed,
            ContentHash = current.ContentHash,
            CloudSequence = ComputeCloudSequence(current.ContentHash),
            ServerTimeUtc = DateTime.UtcNow,
            Snapshot = changed ? current : null
        });
    }
}
