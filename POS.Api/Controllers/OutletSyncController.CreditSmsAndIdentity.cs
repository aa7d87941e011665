/*
 * Accepts credit SMS batches from an authenticated primary hub, splits the outlet sync catalog
 * into cloud-only and bootstrapped tables, and rebuilds a claims principal for replaying an
 * offline operation. Replay identity tries the envelope's staff user first and then its auth user,
 * returning null when neither resolves.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;
using System.Text;

namespace POS.Api.Controllers;

public sealed partial class OutletSyncController : ControllerBase
{
    [HttpPost("credit-sms")]
    public async Task<IActionResult> RelayCreditSms(
        List<HubCreditSmsDto>? requests, [FromServices] PosDbContext db,
        [FromServices] IDataProtectionProvider protection, CancellationToken ct)
    {
        var context = await AuthenticateHubAsync(ct);
        // Both the Primary flag and a provisioning site equal to exactly "Primary" are required; a
        // failed authentication also yields 401.
        if (context is null || !context.Value.Primary || context.Value.ProvisioningSite != "Primary") return Unauthorized();
        // Only InvalidOperationException becomes a 400 carrying its message; any other exception
        // propagates out of the action.
        try { await HubCreditSms.AcceptAsync(db, protection, context.Value.ClientId, context.Value.OutletId, requests, ct); }
        catch (InvalidOperationException ex) { return BadRequest(new { message = ex.Message }); }
        return NoContent();
    }

    /// <summary>
    /// Non-bootstrapped table names, looked up case-insensitively, so "orders" and "Orders" match
    /// the same entry.
    /// </summary>
    static readonly HashSet<string> ExplicitlyCloudOnlyTables = OutletSyncCatalog.Tables.Where(table => !table.IsBootstrapped).Select(table => table.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps catalog order and pairs each bootstrapped table with its own bootstrap SQL.
    /// </summary>
    static readonly (string Name, string Sql)[] BootstrapTables = OutletSyncCatalog.Tables.Where(table => table.IsBootstrapped).Select(table => (table.Name, table.BootstrapSql)).ToArray();

    private static async Task<ClaimsPrincipal?> ActualizeReplayIdentityAsync(SqlConnection connection, OutletOfflineOperationEnvelopeDto envelope, int outletId, CancellationToken cancellationToken)
    {
        // A positive StaffUserId takes precedence: if the staff lookup finds no row, null is
        // returned without trying UserId.
        if (envelope.StaffUserId is > 0)
        {
            // The staff user must belong to the tenant, be active, hold an active role and be
            // assigned to this outlet.
            await using var command = new SqlCommand("SELECT TOP (1) staff.Id, staff.FullName, role.Id, role.Code, role.Name\r\nFROM dbo.StaffUsers staff\r\nINNER JOIN dbo.Roles role ON role.Id=staff.RoleId\r\nINNER JOIN dbo.StaffUserOutlets access ON access.StaffUserId=staff.Id AND access.OutletId=@OutletId\r\nWHERE staff.Id=@StaffUserId AND staff.ClientTenantId=@ClientTenantId\r\n  AND staff.IsActive=1 AND role.IsActive=1;"
                , connection);
            command.Parameters.AddWithValue("@StaffUserId", envelope.StaffUserId.Value);
            command.Parameters.AddWithValue("@ClientTenantId", envelope.ClientTenantId);
            command.Parameters.AddWithValue("@OutletId", outletId);
            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            if (!await reader.ReadAsync(cancellationToken)) return null;
            var staffUserId = reader.GetInt32(0);
            var fullName = reader.GetString(1);
            var roleId = reader.GetInt32(2);
            var roleCode = reader.GetString(3);
            var roleName = reader.GetString(4);
            // The reader is closed before the permission query because SqlClient refuses a second
            // command on a connection with an open reader unless MARS is enabled.
            await reader.DisposeAsync();
            var permissions = await ReadRolePermissionsAsync(connection, roleId, cancellationToken);
            return CreateReplayPrincipal(staffUserId, staffUserId, fullName, roleCode, roleName, "Staff", envelope.ClientTenantId, outletId, permissions);
        }
        if (envelope.UserId is > 0)
        {
            // Unlike staff, auth users are matched only by tenant and active flag, with no outlet
            // assignment check.
            await using var command = new SqlCommand("SELECT TOP (1) Id, DisplayName, RoleCode, RoleName, UserType\r\nFROM dbo.AuthUsers\r\nWHERE Id=@UserId AND ClientTenantId=@ClientTenantId AND IsActive=1;"
                , connection);
            command.Parameters.AddWithValue("@UserId", envelope.UserId.Value);
            command.Parameters.AddWithValue("@ClientTenantId", envelope.ClientTenantId);
            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            // Gets the literal permission list ["*"] instead of permissions read from a role; the
            // second argument is null where staff replay passes its id.
            return await reader.ReadAsync(cancellationToken)
? CreateReplayPrincipal(reader.GetInt32(0), null, reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), envelope.ClientTenantId, outletId, ["*"])
: null;
        }
        // Reached when neither id is positive, including both null.
        return null;
    }
}
