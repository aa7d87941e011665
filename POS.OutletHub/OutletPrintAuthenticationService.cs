/*
 * Decides whether a print lease token is currently valid for this hub, and turns a valid lease
 * into the user it was issued for. ReadAsync does all the checks. It validates the token's shape,
 * then reads the hub's configuration row. It derives the key the lease is read with, and confirms
 * that the lease's hub, tenant and outlet match that row. Finally it checks that the lease's user
 * is still active. AuthenticateAsync calls ReadAsync and then loads the user on a fresh
 * connection.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Services;

namespace POS.OutletHub;

public sealed partial class OutletPrintAuthenticationService : ILocalPrintAuthenticationService
{
    private readonly IConfiguration configuration;
    private readonly IHttpContextAccessor accessor;
    public OutletPrintAuthenticationService(
        IConfiguration configuration, IHttpContextAccessor accessor)
    {
        this.configuration = configuration;
        this.accessor = accessor;
    }

    /// <summary>
    /// The user a valid print lease was issued for, as the session procedure would return it,
    /// limited to the lease's outlet.
    /// </summary>
    public async Task<AuthUserDto?> AuthenticateAsync(string token, CancellationToken ct)
    {
        var lease = await ReadAsync(token, ct);
        if (lease is null) return null;
        await using var connection = new SqlConnection(configuration.GetConnectionString("DefaultConnection"));
        await connection.OpenAsync(ct);
        // When the lease has a staff id, that id takes the place of the user id, and it is also
        // passed on its own.
        var user = await OutletHubDeviceStore.LoadUserAsync(connection, lease.StaffUserId ?? lease.UserId, lease.StaffUserId, lease.TenantId, lease.OutletId, ct);
        // Whatever outlets the store loaded, the returned user is limited to the lease's single
        // outlet.
        if (user is not null) user.OutletIds = [lease.OutletId];
        return user;
    }

    public async Task<OutletPrintIdentity?> ReadAsync(
        string token,
        CancellationToken ct)
    {
        // Cheap rejections happen before any connection is opened: null, empty, longer than 4096
        // characters, or not starting with the case-sensitive "ZPB1." prefix.
        if (string.IsNullOrEmpty(token) || !token.StartsWith("ZPB1.", StringComparison.Ordinal) || token.Length > 4096) return null;
        await using var connection = new SqlConnection(configuration.GetConnectionString("DefaultConnection"));
        await connection.OpenAsync(ct);
        // Returns a row only if this hub is the primary, its operational data is ready and its
        // entitlement has not expired. Otherwise no lease is accepted.
        await using var role = new SqlCommand("SELECT HubToken,HubId,ClientTenantId,OutletId FROM dbo.OutletHubConfiguration WHERE Id=1 AND HubRole=N'Primary' AND OperationalDataReady=1 AND EntitlementExpiresAtUtc>SYSUTCDATETIME()", connection);
        OutletPrintIdentity? lease;
        // The reader is closed at the end of this block, before the later commands reuse the same
        // connection.
        await using (var roleReader = await role.ExecuteReaderAsync(ct))
        {
            if (!await roleReader.ReadAsync(ct)) return null;
            // The lease key is the uppercase hex SHA-256 of the hub token's UTF-8 bytes, checked
            // against the current UTC time.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(roleReader.GetString(0))));
            lease = OutletPrintLease.Read(hash, token, DateTime.UtcNow);
            // A lease that reads correctly but names another hub, tenant or outlet is rejected.
            if (lease is null || lease.HubId != roleReader.GetString(1) ||
                lease.TenantId != roleReader.GetInt32(2) ||
                lease.OutletId != roleReader.GetInt32(3))
                return null;
        }
        // Sets the session context to the lease's tenant, without super-admin, before the user is
        // checked on this connection.
        await using var context = new SqlCommand(
            "EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0",
            connection);
        context.Parameters.AddWithValue("@tenant", lease.TenantId);
        await context.ExecuteNonQueryAsync(ct);
        // A plain user must be active and either belong to the tenant or own it. A staff user must
        // be active in the tenant and assigned to the lease's outlet.
        await using var command = new SqlCommand(lease.StaffUserId is null
            ? "SELECT COUNT(*) FROM dbo.AuthUsers a JOIN dbo.ClientTenants t ON t.Id=@tenant WHERE a.Id=@user AND a.IsActive=1 AND (a.ClientTenantId=@tenant OR t.OwnerAuthUserId=a.Id)"
            : "SELECT COUNT(*) FROM dbo.StaffUsers s JOIN dbo.StaffUserOutlets o ON o.StaffUserId=s.Id WHERE s.Id=@user AND s.ClientTenantId=@tenant AND s.IsActive=1 AND o.OutletId=@outlet",
            connection);
        command.Parameters.AddWithValue("@user", lease.StaffUserId ?? lease.UserId);
        command.Parameters.AddWithValue("@tenant", lease.TenantId);
        command.Parameters.AddWithValue("@outlet", lease.OutletId);
        // Any matching row keeps the lease. A count of zero returns null.
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct)) > 0 ? lease : null;
    }
}
