/*
 * Signs a user in through the dbo.usp_Auth_Login stored procedure. When the procedure returns a
 * user, the code switches to that user's tenant, enriches the identity and registers an app
 * session. It then records device and app details on the AuthSessions row that matches the token
 * hash. The procedure runs with the authentication lookup context switched on, and a finally block
 * switches it off. A separate helper checks whether a column exists on dbo.OutletHubRegistrations.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Utilities;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories
{
    public partial class OwnerAdminRepository : IOwnerAdminRepository
    {
        public async Task<LoginResultDto> LoginAsync(LoginRequestDto request, string sessionTokenHash, DateTime expiresAt, CancellationToken cancellationToken)
        {
            await EnsureOpenAsync(cancellationToken);
            // Because the finally block below clears this flag, the flag is also reset on an empty
            // read or an exception.
            await SetAuthenticationLookupContextAsync(true, cancellationToken);
            await using var cmd = context.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "dbo.usp_Auth_Login";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            // Only the user name is trimmed; the password is sent exactly as given.
            Add(cmd, "@UserName", request.UserName.Trim());
            Add(cmd, "@Password", request.Password);
            Add(cmd, "@SessionTokenHash", sessionTokenHash);
            Add(cmd, "@ExpiresAt", expiresAt);
            LoginResultDto result;
            try
            {
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                // When the procedure returns no row, a generic failure is returned and no tenant
                // or session work runs.
                if (!await reader.ReadAsync(cancellationToken))
                    return new LoginResultDto { IsSuccess = false, Message = "Login failed." };

                result = ReadLoginResult(reader);
                // The reader is disposed early so the connection is free for the context reset in
                // the finally block.
                await reader.DisposeAsync();
            }
            finally
            {
                await SetAuthenticationLookupContextAsync(false, cancellationToken);
            }

            if (result.User is not null)
            {
                // Setting the tenant first makes the enrichment, registration and update below run
                // under the user's tenant.
                await SetTenantContextAsync(result.User.ClientTenantId, cancellationToken);
                await EnrichAuthIdentityAsync(result.User, cancellationToken);
                var accessError = await TryRegisterAppSessionAsync(result.User, request, sessionTokenHash, cancellationToken);
                // Any non-blank registration message rejects the login even though the procedure
                // succeeded, and the session row is then not stamped.
                if (!string.IsNullOrWhiteSpace(accessError))
                    return new LoginResultDto { IsSuccess = false, Message = accessError };

                await using var stampCmd = context.Database.GetDbConnection().CreateCommand();
                stampCmd.CommandText = """
                    UPDATE dbo.AuthSessions
                    SET DeviceId=@DeviceId, DeviceName=@DeviceName, AppCode=@AppCode, AppVersion=@AppVersion,
                        Platform=@Platform, HubRole=@HubRole, LastSeenAtUtc=SYSUTCDATETIME(),
                        LastValidatedAtUtc=SYSUTCDATETIME()
                    WHERE TokenHash=@TokenHash;
                    """;
                Add(stampCmd, "@DeviceId", TruncateSessionValue(request.DeviceId, 160));
                Add(stampCmd, "@DeviceName", TruncateSessionValue(request.DeviceName, 160));
                Add(stampCmd, "@AppCode", TruncateSessionValue(request.AppCode, 40, "WEB"));
                Add(stampCmd, "@AppVersion", TruncateSessionValue(request.AppVersion, 40));
                Add(stampCmd, "@Platform", TruncateSessionValue(request.Platform, 80));
                Add(stampCmd, "@HubRole", TruncateSessionValue(request.HubRole, 40));
                Add(stampCmd, "@TokenHash", sessionTokenHash);
                // If no session row matches the hash, nothing changes and the result is still
                // returned.
                await stampCmd.ExecuteNonQueryAsync(cancellationToken);
            }
            return result;
        }

        private async Task<bool> ColumnExistsAsync(string columnName, CancellationToken cancellationToken)
        {
            await using var cmd = context.Database.GetDbConnection().CreateCommand();
            // Enlisting the command in the current transaction lets it run on a connection that
            // has a transaction open.
            AttachCurrentTransaction(cmd);
            // COL_LENGTH returns NULL when the column or the table is absent, which becomes bit 0.
            cmd.CommandText = "SELECT CASE WHEN COL_LENGTH('dbo.OutletHubRegistrations', @ColumnName) IS NULL THEN CAST(0 AS bit) ELSE CAST(1 AS bit) END;";
            Add(cmd, "@ColumnName", columnName);
            await EnsureOpenAsync(cancellationToken);
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            // Any result other than a boolean true, including DBNull, gives false.
            return result is bool exists && exists;
        }
    }
}
