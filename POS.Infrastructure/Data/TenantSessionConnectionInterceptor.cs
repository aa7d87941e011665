/*
 * Copies the current user's context onto each database connection EF Core opens by running
 * sys.sp_set_session_context right after the open. SQL that reads SESSION_CONTEXT on that session
 * can then see the tenant, a super-admin flag, an actor label and a financial replay flag. The
 * values are read from the injected services at each open, so they reflect whoever is current when
 * the connection opens.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using POS.Application.Interfaces.Services;

namespace POS.Infrastructure.Data;

public sealed class TenantSessionConnectionInterceptor(ICurrentUserContext currentUser, IOutletReplayContext? replay = null) : DbConnectionInterceptor
{
    private readonly ICurrentUserContext _currentUser = currentUser;
    private readonly IOutletReplayContext? _replay = replay;

    /// <summary>
    /// The sync and async overrides both set the context before the base call, so no path skips it.
    /// </summary>
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        ApplyContext(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await ApplyContextAsync(connection, cancellationToken);
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }

    private void ApplyContext(DbConnection connection)
    {
        using var command = CreateCommand(connection);
        command.ExecuteNonQuery();
    }

    private async Task ApplyContextAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private DbCommand CreateCommand(DbConnection connection)
    {
        var command = connection.CreateCommand();
        command.CommandText =
            "EXEC sys.sp_set_session_context @key=N'ClientTenantId', @value=@TenantId; " +
            "EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=@IsSuperAdmin; " +
            "EXEC sys.sp_set_session_context @key=N'SmsActor', @value=@SmsActor;" +
            "EXEC sys.sp_set_session_context @key=N'OutletFinancialReplay', @value=@FinancialReplay;";
        var replay = command.CreateParameter();
        replay.ParameterName = "@FinancialReplay";
        // When no replay service is injected, the flag is false.
        replay.Value = _replay?.IsReplay == true;
        command.Parameters.Add(replay);
        var tenant = command.CreateParameter();
        tenant.ParameterName = "@TenantId";
        // A null, zero or negative tenant id is sent as SQL NULL. For example, tenant 7 is sent as
        // 7, and tenant 0 is sent as NULL.
        tenant.Value = _currentUser.ClientTenantId is > 0 ? _currentUser.ClientTenantId.Value : DBNull.Value;
        command.Parameters.Add(tenant);
        var isSuperAdmin = command.CreateParameter();
        isSuperAdmin.ParameterName = "@IsSuperAdmin";
        // A connection with no signed-in user, such as background work, is flagged as super admin.
        isSuperAdmin.Value = _currentUser.IsSuperAdmin || _currentUser.UserId is null;
        command.Parameters.Add(isSuperAdmin);
        var actor = command.CreateParameter();
        actor.ParameterName = "@SmsActor";
        // Users get a label built from their role, user id and staff id, and a null staff id
        // leaves the last part empty. Connections with no user are labelled System.
        actor.Value = _currentUser.UserId is null
            ? "System"
            : $"{_currentUser.RoleCode} · user {_currentUser.UserId} · staff {_currentUser.StaffUserId}";
        command.Parameters.Add(actor);
        return command;
    }
}
