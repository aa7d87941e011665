/*
 * Decides whether a freshly created login session may occupy a device slot for the tenant's app
 * subscription. It returns null to let the login stand and a user-facing message to refuse it. Two
 * steps run in order. One SQL batch reads the limit, counts live devices, and stamps the device
 * and app code onto the session row only when a slot is free. If the same test fails in C#, a
 * second command deletes that session row, undoing the login.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Shared.Exceptions;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    public async Task<string?> TryRegisterAppSessionAsync(AuthUserDto user, LoginRequestDto request,
        string sessionTokenHash, CancellationToken cancellationToken)
    {
        // Users without a tenant and SuperAdmin accounts skip device limits entirely.
        if (!user.ClientTenantId.HasValue ||
            user.UserType.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
            return null;

        // Upper-cased so it compares equal to the UPPER(s.AppCode) and UPPER(JSON AppCode) values
        // in the SQL.
        var appCode = TruncateSessionValue(request.AppCode, 40, "WEB").ToUpperInvariant();
        // An app code outside the known list is not limited here, so the login is allowed.
        if (!SubscriptionAppCodes.All.Contains(appCode, StringComparer.OrdinalIgnoreCase)) return null;
        var deviceId = TruncateSessionValue(request.DeviceId, 160, "");
        if (string.IsNullOrWhiteSpace(deviceId))
            return $"{SubscriptionAppCodes.DisplayName(appCode)} could not identify this installation. " +
                   "Restart the app and try again.";

        // The command uses the context's own connection, so the later delete runs on that same
        // connection.
        await using var command = context.Database.GetDbConnection().CreateCommand();
        // The session context is set first, then a serializable transaction holds update locks on
        // the subscription and session rows. This stops two concurrent logins from both seeing a
        // free slot. The per-app AllowedCount in the entitlement JSON (PascalCase or camelCase
        // keys) wins, then MaxDevicesPerOutlet, then 0. Registered counts distinct trimmed,
        // non-blank device ids among live sessions.
        command.CommandText = """
            EXEC sys.sp_set_session_context @key=N'ClientTenantId', @value=@TenantId;
            EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=0;
            SET XACT_ABORT ON;
            SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
            BEGIN TRANSACTION;
            DECLARE @Allowed int, @DeviceLimit int, @Entitlements nvarchar(max);
            SELECT TOP(1) @DeviceLimit=s.MaxDevicesPerOutlet, @Entitlements=s.AppEntitlementsJson
            FROM dbo.TenantSubscriptions s WITH(UPDLOCK,HOLDLOCK)
            WHERE s.ClientTenantId=@TenantId
              AND s.Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod')
              AND (s.EndsAt IS NULL OR s.EndsAt>=SYSUTCDATETIME() OR
                  (s.Status IN(N'PastDue',N'GracePeriod') AND (s.GraceEndsAt IS NULL OR s.GraceEndsAt>=SYSUTCDATETIME())))
            ORDER BY CASE s.Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 ELSE 4 END,s.UpdatedAt DESC;

            IF ISJSON(COALESCE(@Entitlements,N''))=1
            BEGIN
                SELECT TOP(1) @Allowed=TRY_CONVERT(int, COALESCE(
                    JSON_VALUE([value],'$.AllowedCount'),JSON_VALUE([value],'$.allowedCount')))
                FROM OPENJSON(@Entitlements)
                WHERE UPPER(COALESCE(
                    JSON_VALUE([value],'$.AppCode'),JSON_VALUE([value],'$.appCode')))=@AppCode;
            END;
            SET @Allowed=COALESCE(@Allowed,@DeviceLimit,0);

            DECLARE @Registered int=(
                SELECT COUNT(DISTINCT NULLIF(LTRIM(RTRIM(s.DeviceId)),N''))
                FROM dbo.AuthSessions s WITH(UPDLOCK,HOLDLOCK)
                LEFT JOIN dbo.AuthUsers au ON au.Id=s.AuthUserId
                LEFT JOIN dbo.StaffUsers su ON su.Id=s.StaffUserId
                WHERE COALESCE(au.ClientTenantId,su.ClientTenantId)=@TenantId AND UPPER(s.AppCode)=@AppCode
                  AND s.RevokedAt IS NULL AND s.ExpiresAt>SYSUTCDATETIME()
            );
            DECLARE @Existing bit=CASE WHEN EXISTS(
                SELECT 1 FROM dbo.AuthSessions s
                LEFT JOIN dbo.AuthUsers au ON au.Id=s.AuthUserId
                LEFT JOIN dbo.StaffUsers su ON su.Id=s.StaffUserId
                WHERE COALESCE(au.ClientTenantId,su.ClientTenantId)=@TenantId AND UPPER(s.AppCode)=@AppCode AND s.DeviceId=@DeviceId
                  AND s.RevokedAt IS NULL AND s.ExpiresAt>SYSUTCDATETIME()
            ) THEN 1 ELSE 0 END;
            IF @Allowed>0 AND (@Existing=1 OR @Registered<@Allowed)
                UPDATE dbo.AuthSessions SET DeviceId=@DeviceId,AppCode=@AppCode WHERE TokenHash=@TokenHash;
            SELECT @Allowed,@Registered,@Existing;
            COMMIT;
            """;
        Add(command, "@TenantId", user.ClientTenantId.Value);
        Add(command, "@AppCode", appCode);
        Add(command, "@DeviceId", deviceId);
        Add(command, "@TokenHash", sessionTokenHash);
        await EnsureOpenAsync(cancellationToken);
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        await reader.ReadAsync(cancellationToken);
        var allowed = reader.GetInt32(0);
        var registered = reader.GetInt32(1);
        var existing = reader.GetBoolean(2);
        // The reader is closed before the delete, because the connection can't run another command
        // while a reader is still open on it.
        await reader.DisposeAsync();
        // Same rule as the SQL UPDATE. With allowed 3, registered 3 and a new device, the login is
        // refused. An already-registered device, or registered 2, is accepted.
        if (allowed > 0 && (existing || registered < allowed)) return null;

        // Removes the session row created for this token, so a refused login leaves no live
        // session behind.
        await using var rollback = context.Database.GetDbConnection().CreateCommand();
        rollback.CommandText = "DELETE FROM dbo.AuthSessions WHERE TokenHash=@TokenHash;";
        Add(rollback, "@TokenHash", sessionTokenHash);
        await rollback.ExecuteNonQueryAsync(cancellationToken);
        var appName = SubscriptionAppCodes.DisplayName(appCode);
        // An allowed count of 0 or less means the app has no entitlement. Otherwise the message
        // shows usage, such as (3/3).
        var status = allowed <= 0
            ? $"{appName} is not included in this subscription. Ask the Owner Admin to enable application access."
            : $"{appName} installation limit reached ({registered}/{allowed}). Revoke an unused device in Device Sessions or upgrade the plan.";
        return status;
    }
}
