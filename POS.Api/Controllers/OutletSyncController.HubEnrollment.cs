/*
 * Pairs a Hub device with the outlet named by a sync code and returns a new Hub token. After the
 * outlet is resolved, one serializable transaction runs the checks in order: the device ID must
 * not be bound to another outlet scope, the tenant's subscription must be in a usable lifecycle
 * state with room under its Outlet Hub limit, and the Primary role rules must hold. Only then is
 * the registration row upserted with the token's hash and committed. The plaintext token appears
 * only in the success response. Each failed check returns its own 400, 404, 409 or 403 body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;
using System.Security.Cryptography;

namespace POS.Api.Controllers;

public sealed partial class OutletSyncController : ControllerBase
{
    [HttpPost("{syncCode}/hub/enroll")]
    public async Task<ActionResult<OutletHubEnrollResultDto>> EnrollHub(string syncCode, OutletHubEnrollRequestDto request, CancellationToken cancellationToken)
    {
        // Trimming and uppercasing makes sync codes case-insensitive, so " ab12 " becomes "AB12"
        // and passes the four-character minimum.
        var normalized = syncCode.Trim().ToUpperInvariant();
        if (normalized.Length < 4 || string.IsNullOrWhiteSpace(request.DeviceId))
            return BadRequest(new { Error="Invalid enrollment", Message="A valid outlet sync code and Hub device ID are required." });

        // The outlet lookup, the tenant context call and the transaction all use this one
        // connection, so the tenant context is already applied when the later commands run.
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        var outlet = await FindOutletAsync(connection, normalized, cancellationToken);
        if (outlet is null)
            return NotFound(new { Error="Outlet not found", Message="No active outlet matches this sync code." });
        await SetTenantSecurityContextAsync(connection, outlet.Value.ClientTenantId, cancellationToken);

        // 32 random bytes become a 64-character hex token, and only the value returned by Hash is
        // written to the database.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var hash = Hash(token);
        var now = DateTime.UtcNow;
        // The seven-day entitlement expiry is stored on the registration and also returned to the
        // Hub.
        var expiresAt = now.AddDays(7);
        // Later branches treat the role as Primary only when it equals "Primary" exactly, and any
        // other value takes the non-Primary path.
        var role = OutletHubRoles.Normalize(request.HubRole);
        var hubId = request.DeviceId.Trim();
        // Serializable isolation plus the UPDLOCK/HOLDLOCK hints keep the rows and key ranges read
        // below locked until commit or rollback, so two concurrent enrollments cannot both pass
        // the limit check or both insert the same HubId.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        // The lookup is by HubId alone, across all tenants, and its range lock holds even when no
        // row exists, so a concurrent enrollment of the same device waits here.
        await using (var command = new SqlCommand("""
SELECT TOP (1) ClientTenantId,OutletId,HubId
FROM dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK)
WHERE HubId=@HubId;
""", connection, transaction))
        {
            command.Parameters.AddWithValue("@HubId", hubId);
            await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                var existingTenantId = reader.GetInt32(0);
                var existingOutletId = reader.GetInt32(1);
                var existingHubId = reader.GetString(2);
                // An existing row must match tenant, outlet and HubId exactly. The HubId
                // comparison is ordinal, so a stored ID that differs only in case still counts as
                // a different identity.
                if (existingTenantId != outlet.Value.ClientTenantId || existingOutletId != outlet.Value.OutletId || !string.Equals(existingHubId, hubId, StringComparison.Ordinal))
                {
                    // A Hub may remember a read checkpoint/key for one scope. Binding that same
                    // durable identity to a different outlet would let the replacement skip data
                    // it never received. Require an explicit authority handover for a new scope.
                    await reader.DisposeAsync();
                    // The reader is closed first because the connection cannot roll back while a
                    // data reader is still open on it.
                    await transaction.RollbackAsync(cancellationToken);
                    return Conflict(new { Error="Hub identity is already bound to another outlet scope",
                        Message=$"Hub '{existingHubId}' retains upload history for client #{existingTenantId}, outlet #{existingOutletId}. " +
                                "Do not reset its checkpoint or reuse this identity after losing/replacing the local database. " +
                                "Restore the matching Hub database, or complete an explicit Primary replacement/handover and enroll the replacement with a new Hub identity." });
                }
            }
        }

        // The batch picks one subscription, preferring Active, then GracePeriod, PastDue and
        // Trial, then the newest. Malformed entitlement JSON is read as an empty array. The limit
        // comes from the OUTLET_HUB entitlement entry, matching AppCode or appCode after trimming
        // and uppercasing, but only when exactly one such entry exists. Otherwise MaxOutlets is
        // used. A non-numeric AllowedCount gives NULL, which becomes 0.
        await using (var command = new SqlCommand("""
DECLARE @SubscriptionId int,@Allowed int,@Status nvarchar(30),@StartsAt datetime2,@EndsAt datetime2,@GraceEndsAt datetime2;
SELECT TOP(1)
 @SubscriptionId=s.Id,@Status=s.Status,@StartsAt=s.StartsAt,@EndsAt=s.EndsAt,@GraceEndsAt=s.GraceEndsAt,
 @Allowed=CASE
   WHEN entitlement.HasOutletHubEntry=1 THEN entitlement.AllowedCount
   ELSE s.MaxOutlets
 END
FROM dbo.TenantSubscriptions s WITH(UPDLOCK,HOLDLOCK)
OUTER APPLY
(
 SELECT
  COUNT_BIG(1) HasOutletHubEntry,
  MAX(TRY_CONVERT(int,COALESCE(JSON_VALUE(j.[value],'$.AllowedCount'),JSON_VALUE(j.[value],'$.allowedCount')))) AllowedCount
 FROM OPENJSON(CASE WHEN ISJSON(s.AppEntitlementsJson)=1 THEN s.AppEntitlementsJson ELSE N'[]' END) j
 WHERE UPPER(LTRIM(RTRIM(COALESCE(JSON_VALUE(j.[value],'$.AppCode'),JSON_VALUE(j.[value],'$.appCode'),N''))))=N'OUTLET_HUB'
) entitlement
WHERE s.ClientTenantId=@TenantId
ORDER BY CASE s.Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 WHEN N'Trial' THEN 4 ELSE 9 END,
 s.UpdatedAt DESC,s.Id DESC;

DECLARE @LifecycleValid bit=CASE WHEN @SubscriptionId IS NOT NULL
 AND @Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod')
 AND (@StartsAt IS NULL OR @StartsAt<=SYSUTCDATETIME())
 AND (@EndsAt IS NULL OR @EndsAt>=SYSUTCDATETIME()
      OR (@Status IN(N'PastDue',N'GracePeriod') AND (@GraceEndsAt IS NULL OR @GraceEndsAt>=SYSUTCDATETIME())))
 THEN 1 ELSE 0 END;

SELECT COALESCE(@Allowed,0),
 (SELECT COUNT(DISTINCT HubId) FROM dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@TenantId AND IsEnabled=1),
 CASE WHEN EXISTS(SELECT 1 FROM dbo.OutletHubRegistrations WHERE ClientTenantId=@TenantId AND HubId=@HubId AND IsEnabled=1) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END,
 @LifecycleValid,COALESCE(@Status,N''),@StartsAt,@EndsAt,@GraceEndsAt;
""", connection, transaction))
        {
            command.Parameters.AddWithValue("@TenantId", outlet.Value.ClientTenantId);
            command.Parameters.AddWithValue("@HubId", hubId);
            await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken);
            // The final SELECT reads variables, so it yields one row even when no subscription
            // matched; the allowed count is then 0 and the status empty.
            await reader.ReadAsync(cancellationToken);
            var allowed = reader.GetInt32(0);
            // This counts distinct enabled HubIds across all of the tenant's outlets, not just
            // this outlet.
            var active = reader.GetInt32(1);
            var alreadyRegistered = reader.GetBoolean(2);
            // Lifecycle is valid when the status is one of four, the start has passed, and the end
            // has not. PastDue and GracePeriod may also run past the end until GraceEndsAt, and a
            // null grace end counts as still open. For example, PastDue ending yesterday with
            // grace ending tomorrow is valid, while Active ending yesterday is not.
            var lifecycleValid = reader.GetBoolean(3);
            var status = reader.GetString(4);
            DateTime? startsAt = reader.IsDBNull(5) ? null : reader.GetDateTime(5);
            DateTime? endsAt = reader.IsDBNull(6) ? null : reader.GetDateTime(6);
            DateTime? graceEndsAt = reader.IsDBNull(7) ? null : reader.GetDateTime(7);
            // The && binds tighter than ||, so only a new Hub is stopped by a full quota. With
            // allowed 3 and active 3, a Hub already enabled re-enrolls, while a new device gets
            // 403.
            if (!lifecycleValid || allowed <= 0 || !alreadyRegistered && active >= allowed)
            {
                await reader.DisposeAsync();
                await transaction.RollbackAsync(cancellationToken);
                // An empty status is how the batch reports that no subscription was selected.
                var detail = string.IsNullOrWhiteSpace(status)
                    ? $"No subscription exists for client #{outlet.Value.ClientTenantId}, resolved from outlet {outlet.Value.OutletCode}."
                    : $"The subscription resolved for client #{outlet.Value.ClientTenantId} is {status} " +
                      $"(starts {FormatUtc(startsAt)}, ends {FormatUtc(endsAt)}, grace ends {FormatUtc(graceEndsAt)}).";
                // The error is chosen in a fixed order: lifecycle first, then a zero limit, then a
                // full quota.
                return StatusCode(403, new { Error = !lifecycleValid ? "Subscription is not active for Outlet Hub enrollment"
                    : allowed <= 0 ? "Outlet Hub not licensed" : "Outlet Hub installation limit reached",
                    Message = !lifecycleValid ? detail
                    : allowed <= 0 ? $"Outlet Hub access is set to 0 for client #{outlet.Value.ClientTenantId}, resolved from outlet {outlet.Value.OutletCode}. Save a positive Outlet Hub installation limit on this client's subscription."
                    : $"This subscription already uses {active} of {allowed} Outlet Hub installations. Disable an unused Hub or increase the plan limit." });
            }
        }

        // Another Primary blocks this one while it is enabled, has claimed authority or holds
        // operational data, so a disabled Primary that still has authority also blocks a new
        // Primary.
        if (role == "Primary")
        {
            // The database check protects against two concurrent first-time Primary enrollments.
            await using var command = new SqlCommand("""
SELECT COUNT_BIG(1) FROM dbo.OutletHubRegistrations WHERE ClientTenantId=@TenantId AND OutletId=@OutletId AND (IsEnabled=1 OR AuthorityClaimed=1 OR OperationalDataReady=1) AND HubRole=N'Primary' AND HubId<>@HubId;
""", connection, transaction);
            command.Parameters.AddWithValue("@TenantId", outlet.Value.ClientTenantId);
            command.Parameters.AddWithValue("@OutletId", outlet.Value.OutletId);
            command.Parameters.AddWithValue("@HubId", hubId);
            if ((long?)(await command.ExecuteScalarAsync(cancellationToken)) > 0)
                return Conflict(new { Error = "Primary Hub already assigned", Message = "This outlet already has a Primary Hub. Pair this computer as a Read Replica; use the replacement handover after isolating and synchronizing the original writer." });
        }
        else
        {
            // This checks the device's own row, in any tenant. The MERGE below would overwrite
            // HubRole, so re-pairing a Primary that holds authority or data as a replica is
            // refused.
            await using var command = new SqlCommand("SELECT COUNT(*) FROM dbo.OutletHubRegistrations WHERE HubId=@hub AND HubRole=N'Primary' AND (AuthorityClaimed=1 OR OperationalDataReady=1);", connection, transaction);
            command.Parameters.AddWithValue("@hub", hubId);
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) > 0)
                return Conflict(new { Error = "Primary handover required", Message = "Re-pairing cannot remove the outlet's write authority. Use the replacement handover after isolating and synchronizing this Primary." });
        }
        // The MERGE matches on HubId only. On a match it keeps the tenant and outlet, which the
        // first check already required to be equal. It re-enables the row, replaces the stored
        // token hash and sets the new expiry. Otherwise it inserts a fresh enabled row.
        await using (var command = new SqlCommand("""
MERGE dbo.OutletHubRegistrations AS target
USING (SELECT @HubId AS HubId) AS source
ON target.HubId = source.HubId
WHEN MATCHED THEN UPDATE SET
    HubName=@HubName, HubRole=@HubRole, TokenHash=@TokenHash,
    AppVersion=@AppVersion, IsEnabled=1, EntitlementExpiresAtUtc=@EntitlementExpiresAtUtc,
    LastSeenAtUtc=SYSUTCDATETIME(), UpdatedAtUtc=SYSUTCDATETIME(), LastError=N''
WHEN NOT MATCHED THEN INSERT
    (ClientTenantId, OutletId, HubId, HubName, HubRole, TokenHash, AppVersion, IsEnabled, EntitlementExpiresAtUtc, LastSeenAtUtc)
    VALUES
    (@ClientTenantId, @OutletId, @HubId, @HubName, @HubRole, @TokenHash, @AppVersion, 1, @EntitlementExpiresAtUtc, SYSUTCDATETIME());
""", connection, transaction))
        {
            command.Parameters.AddWithValue("@ClientTenantId",outlet.Value.ClientTenantId);
            command.Parameters.AddWithValue("@OutletId",outlet.Value.OutletId);
            command.Parameters.AddWithValue("@HubId",hubId);
            // A blank device name falls back to the device ID.
            command.Parameters.AddWithValue("@HubName",string.IsNullOrWhiteSpace(request.DeviceName)?hubId:request.DeviceName.Trim());
            command.Parameters.AddWithValue("@HubRole",role);
            command.Parameters.AddWithValue("@TokenHash",hash);
            // A missing app version is stored as an empty string.
            command.Parameters.AddWithValue("@AppVersion",request.AppVersion?.Trim() ?? string.Empty);
            command.Parameters.AddWithValue("@EntitlementExpiresAtUtc",expiresAt);
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            catch (SqlException exception) when (exception.Number is 2601 or 2627 && role == "Primary")
            {
                // Error numbers 2601 and 2627 are duplicate-key violations. For a Primary they
                // mean a concurrent Primary write won the race, so the client gets a conflict. For
                // other roles the exception propagates.
                return Conflict(new { Error = "Primary Hub already assigned", Message = "Another Primary Hub was assigned at the same time. Pair this computer as a Read Replica, or disable the current Primary Hub first." });
            }
        }
        // This response is the only place the plaintext token is returned.
        return Ok(new OutletHubEnrollResultDto { IsSuccess=true,Message="Outlet Hub paired successfully.",HubRole=role,HubToken=token,ClientTenantId=outlet.Value.ClientTenantId,OutletId=outlet.Value.OutletId,OutletCode=outlet.Value.OutletCode,OutletName=outlet.Value.OutletName,EntitlementExpiresAtUtc=expiresAt });
    }
}
