/*
 * Reads and writes outlet print jobs, their retention settings and print-bridge status rows for
 * the current user's tenant. Most job and retention operations build a raw command on the
 * context's own connection, pass the tenant scope, call a named stored procedure and map result
 * rows through ReadPrintJob or ReadPrintRetentionSettings, whose column helpers turn database
 * nulls into defaults. When the create procedure raises a SqlException, job creation instead goes
 * through an Entity Framework insert that does its own outlet check, idempotency lookup and value
 * clamping. Bridge heartbeats run a licence-count query and an upsert inside one serializable
 * transaction, and every bridge status returned passes through ToBridgeStatusDto, which reports a
 * bridge as offline once its last heartbeat is older than a threshold derived from its poll
 * interval.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Repositories;
// Outlet print queue and bridge status stay tenant-filtered at infrastructure boundary.

public class PrintJobRepository : IPrintJobRepository
{
    /// <summary>
    /// Shared context whose connection is reused by every raw command below, so commands and Entity
    /// Framework work run on one connection.
    /// </summary>
    private readonly PosDbContext db;
    private readonly ICurrentUserContext user;
    private readonly ILogger<PrintJobRepository> logger;
    private object TenantScope => user.IsSuperAdmin ? DBNull.Value : user.ClientTenantId is { } tenantId ? tenantId : DBNull.Value;

    public PrintJobRepository(PosDbContext dbContext, ICurrentUserContext currentUser, ILogger<PrintJobRepository> logger) { db = dbContext; user = currentUser; this.logger = logger; }

    /// <summary>
    /// Same rule as TenantScope but typed for LINQ queries: null for a super admin or a user
    /// without a tenant.
    /// </summary>
    private int? TenantId => user.IsSuperAdmin ? null : user.ClientTenantId;

    /// <summary>
    /// Returns the first row the procedure yields, mapped by ReadPrintJob. An empty result throws
    /// InvalidOperationException, which the SqlException handler does not catch, so it reaches the
    /// caller instead of triggering the fallback.
    /// </summary>
    public async Task<PrintJobDto> CreateAsync(PrintJobDto job, CancellationToken cancellationToken = default)
    {
        // Local bridges may authenticate as a restricted API user. Keep their existing direct
        // insert path as a fail-soft fallback instead of turning a stored-procedure permission issue
        // into a visible outlet-print failure.
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "dbo.usp_PrintJobs_Create";
        cmd.CommandType = CommandType.StoredProcedure;
        AddParameter(cmd, "@ClientTenantId", TenantScope);
        AddParameter(cmd, "@OutletId", job.OutletId ?? (object)DBNull.Value);
        AddParameter(cmd, "@PrintRouteId", job.PrintRouteId ?? (object)DBNull.Value);
        AddParameter(cmd, "@PrintType", job.PrintType);
        AddParameter(cmd, "@Title", job.Title);
        AddParameter(cmd, "@HtmlContent", job.HtmlContent);
        AddParameter(cmd, "@TextContent", job.TextContent);
        AddParameter(cmd, "@ReferenceNumber", job.ReferenceNumber);
        AddParameter(cmd, "@TableCode", job.TableCode);
        AddParameter(cmd, "@Token", job.Token);
        AddParameter(cmd, "@IdempotencyKey", job.IdempotencyKey);
        AddParameter(cmd, "@Status", job.Status);
        AddParameter(cmd, "@Message", job.Message);
        AddParameter(cmd, "@DispatchTarget", job.DispatchTarget);
        AddParameter(cmd, "@Copies", job.Copies);
        AddParameter(cmd, "@PaperProfile", job.PaperProfile);
        AddParameter(cmd, "@PrintTemplate", job.PrintTemplate);
        AddParameter(cmd, "@PrintDensity", job.PrintDensity);
        AddParameter(cmd, "@FontScale", job.FontScale);
        AddParameter(cmd, "@LineWidthChars", job.LineWidthChars);
        AddParameter(cmd, "@SafeWidthMm", job.SafeWidthMm);
        // The command was created from the raw connection, which does not open itself; opening
        // through the context keeps the connection under Entity Framework's management.
        await EnsureOpenAsync(cancellationToken);
        try
        {
            // The reader is scoped to the try block, so it is already disposed when the fallback
            // reuses the same connection.
            await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
            if (!await r.ReadAsync(cancellationToken)) { throw new InvalidOperationException("Print job was not created."); }
            return ReadPrintJob(r);
        }
        catch (SqlException exception)
        {
            // Only SqlException leads to the fallback; cancellation and other errors propagate
            // unchanged.
            logger.LogWarning(exception, "Stored-procedure print enqueue failed. Falling back to the mapped PrintJobs table for outlet {OutletId}.", job.OutletId);
            return await CreateUsingMappedTableAsync(job, cancellationToken);
        }
    }

    /// <summary>
    /// Entity Framework version of job creation: resolves the tenant from the outlet, returns an
    /// existing job for a repeated idempotency key, clamps numeric settings and inserts a new row.
    /// </summary>
    private async Task<PrintJobDto> CreateUsingMappedTableAsync(PrintJobDto job, CancellationToken cancellationToken)
    {
        // Starts from the caller's tenant and is replaced by the outlet's tenant once an outlet is
        // found.
        var tenantId = TenantId;
        // A null, zero or negative outlet id skips the outlet check, so the job keeps the caller's
        // tenant, which is null for a super admin.
        if (job.OutletId is > 0)
        {
            // Query filters are bypassed so the outlet is found even across tenants and the
            // explicit comparison below decides access; a missing outlet throws
            // InvalidOperationException.
            var outlet = await db.Outlets.IgnoreQueryFilters().AsNoTracking()
                .Where(item => item.Id == job.OutletId!.Value)
                .Select(item => new { item.Id, item.ClientTenantId })
                .SingleOrDefaultAsync(cancellationToken) ?? throw new InvalidOperationException("Print outlet was not found.");

            // A non-super-admin whose tenant differs from the outlet's is refused; a super admin
            // passes and the job is stored under the outlet's tenant.
            if (!user.IsSuperAdmin && outlet.ClientTenantId != tenantId)
            {
                throw new UnauthorizedAccessException("Print outlet is not available for this client.");
            }

            tenantId = outlet.ClientTenantId;
        }

        // Null becomes empty, surrounding spaces are removed and the key is cut to 120 characters,
        // so a 130-character key is stored and matched by its first 120 characters only.
        var key = (job.IdempotencyKey ?? string.Empty).Trim();
        if (key.Length > 120)
        {
            key = key[..120];
        }

        // A blank key skips deduplication, so each such call inserts a new row.
        if (key.Length > 0)
        {
            // Looks up by tenant and key across query filters; a match is returned as stored, and
            // the fields of the new request are ignored.
            var existing = await db.PrintJobs.IgnoreQueryFilters().AsNoTracking()
                .FirstOrDefaultAsync(item => item.ClientTenantId == tenantId && item.IdempotencyKey == key, cancellationToken);
            if (existing is not null)
            {
                return ToPrintJobDto(existing);
            }
        }

        // One timestamp serves created, updated and any printed or failed stamp, so they are equal
        // on a new row.
        var now = DateTime.UtcNow;
        // Clamps keep settings in range, for example Copies 0 becomes 1 and 25 becomes 10,
        // LineWidthChars 60 becomes 48. PrintedAt or FailedAt is stamped only when the initial
        // status equals Printed or Failed, ignoring case.
        var entity = new PrintJob
        {
            ClientTenantId = tenantId,
            OutletId = job.OutletId,
            PrintRouteId = job.PrintRouteId,
            PrintType = job.PrintType,
            Title = job.Title,
            HtmlContent = job.HtmlContent,
            TextContent = job.TextContent,
            ReferenceNumber = job.ReferenceNumber,
            TableCode = job.TableCode,
            Token = job.Token,
            IdempotencyKey = key,
            Status = job.Status,
            Message = job.Message,
            DispatchTarget = job.DispatchTarget,
            Copies = Math.Clamp(job.Copies, 1, 10),
            PaperProfile = job.PaperProfile,
            PrintTemplate = job.PrintTemplate,
            PrintDensity = Math.Clamp(job.PrintDensity, 1, 5),
            FontScale = Math.Clamp(job.FontScale, 85, 130),
            LineWidthChars = Math.Clamp(job.LineWidthChars, 24, 48),
            SafeWidthMm = Math.Clamp(job.SafeWidthMm, 0, 120),
            Attempts = 0,
            CreatedAt = now,
            UpdatedAt = now,
            PrintedAt = job.Status.Equals("Printed", StringComparison.OrdinalIgnoreCase) ? now : null,
            FailedAt = job.Status.Equals("Failed", StringComparison.OrdinalIgnoreCase) ? now : null
        };

        // SaveChangesAsync runs before mapping so any store-generated Id is on the entity when the
        // DTO is built.
        db.PrintJobs.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        return ToPrintJobDto(entity);
    }

    /// <summary>
    /// A claim that yields no row returns null rather than throwing, unlike UpdateStatusAsync.
    /// </summary>
    public async Task<PrintJobDto?> ClaimAsync(int id, PrintJobClaimRequestDto request, CancellationToken cancellationToken = default)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "dbo.usp_PrintJobs_Claim";
        cmd.CommandType = CommandType.StoredProcedure;
        AddParameter(cmd, "@ClientTenantId", TenantScope);
        AddParameter(cmd, "@Id", id);
        AddParameter(cmd, "@BridgeName", request.BridgeName);
        await EnsureOpenAsync(cancellationToken);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        return await r.ReadAsync(cancellationToken) ? ReadPrintJob(r) : null;
    }

    /// <summary>
    /// The take value is passed through unchanged; rows are returned in the order the procedure
    /// yields them.
    /// </summary>
    public async Task<List<PrintJobDto>> GetPendingAsync(int? outletId = null, int take = 25, CancellationToken cancellationToken = default)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "dbo.usp_PrintJobs_GetPending";
        cmd.CommandType = CommandType.StoredProcedure;
        AddParameter(cmd, "@ClientTenantId", TenantScope);
        AddParameter(cmd, "@OutletId", outletId ?? (object)DBNull.Value);
        AddParameter(cmd, "@Take", take);
        await EnsureOpenAsync(cancellationToken);
        var jobs = new List<PrintJobDto>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken)) { jobs.Add(ReadPrintJob(r)); }
        return jobs;
    }

    /// <summary>
    /// The default empty status is sent as an empty string, not DBNull; only a null status becomes
    /// DBNull through AddParameter.
    /// </summary>
    public async Task<List<PrintJobDto>> GetRecentAsync(int? outletId = null, string status = "", int take = 100, CancellationToken cancellationToken = default)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "dbo.usp_PrintJobs_GetRecent";
        cmd.CommandType = CommandType.StoredProcedure;
        AddParameter(cmd, "@ClientTenantId", TenantScope);
        AddParameter(cmd, "@OutletId", outletId ?? (object)DBNull.Value);
        AddParameter(cmd, "@Status", status);
        AddParameter(cmd, "@Take", take);
        await EnsureOpenAsync(cancellationToken);
        var jobs = new List<PrintJobDto>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken)) { jobs.Add(ReadPrintJob(r)); }
        return jobs;
    }
    /// <summary>
    /// When the procedure yields no row, a new DTO carrying only the requested OutletId is
    /// returned, with every other property at its DTO default.
    /// </summary>
    public async Task<PrintJobRetentionSettingsDto> GetRetentionSettingsAsync(int? outletId = null, CancellationToken cancellationToken = default)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "dbo.usp_PrintRetentionSettings_Get";
        cmd.CommandType = CommandType.StoredProcedure;
        AddParameter(cmd, "@ClientTenantId", TenantScope);
        AddParameter(cmd, "@OutletId", outletId ?? (object)DBNull.Value);
        await EnsureOpenAsync(cancellationToken);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        return await r.ReadAsync(cancellationToken) ? ReadPrintRetentionSettings(r) : new PrintJobRetentionSettingsDto { OutletId = outletId };
    }

    /// <summary>
    /// Queries status rows through Entity Framework rather than a procedure; non-super-admins see
    /// only their tenant's rows.
    /// </summary>
    public async Task<List<PrintBridgeStatusDto>> GetBridgeStatusesAsync(int? outletId = null, CancellationToken cancellationToken = default)
    {
        var query = db.PrintBridgeStatuses.AsNoTracking();

        if (!user.IsSuperAdmin)
        {
            query = query.Where(status => status.ClientTenantId == user.ClientTenantId);
        }

        if (outletId.HasValue)
        {
            // Rows without an outlet are kept under any outlet filter, so asking for outlet 4
            // returns outlet 4's bridges plus tenant-wide ones.
            query = query.Where(status => status.OutletId == outletId.Value || status.OutletId == null);
        }

        // Loads the names of all outlets the context exposes into memory so each row's name is a
        // dictionary lookup.
        var outlets = await db.Outlets.AsNoTracking()
            .ToDictionaryAsync(outlet => outlet.Id, outlet => outlet.Name, cancellationToken);
        // One capture time gives every row the same base for its age calculation.
        var now = DateTime.UtcNow;

        var rows = await query
            .OrderByDescending(status => status.LastSeenAt)
            .ThenBy(status => status.BridgeName)
            .ToListAsync(cancellationToken);

        // Freshness is worked out in memory per row; the stored IsOnline flag is not changed by
        // this read.
        return rows.Select(status => ToBridgeStatusDto(status, outlets, now)).ToList();
    }

    /// <summary>
    /// Upserts the calling bridge's status row. A super admin or a user without a tenant is
    /// refused, because the row and the licence check are keyed by tenant.
    /// </summary>
    public async Task<PrintBridgeStatusDto> SaveBridgeHeartbeatAsync(PrintBridgeHeartbeatDto request, CancellationToken cancellationToken = default)
    {
        // A blank name falls back to this server's machine name; otherwise the trimmed name is cut
        // to 120 characters.
        var bridgeName = NormalizeBridgeName(request.BridgeName);
        var tenantId = TenantId;
        var now = DateTime.UtcNow;
        if (tenantId is null)
        {
            throw new BusinessRuleException("Print Bridge requires a tenant-scoped service account.");
        }

        // Serializable isolation together with the UPDLOCK and HOLDLOCK hints keeps the counted
        // rows locked until commit, so two concurrent heartbeats for one tenant cannot both read
        // the same free slot.
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        await using (var licenseCommand = db.Database.GetDbConnection().CreateCommand())
        {
            // A raw command on a connection with an open transaction must be enlisted in it
            // explicitly, or SqlClient rejects the command.
            licenseCommand.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            // Picks the PRINT_BRIDGE AllowedCount from the tenant's best eligible subscription,
            // ranked Active, GracePeriod, PastDue, then others, newest first, accepting either
            // property casing and treating invalid JSON as an empty array. It then returns that
            // count (0 when none), the number of distinct online bridge names and whether this
            // bridge is already online.
            licenseCommand.CommandText = """
DECLARE @Allowed int;
SELECT TOP(1) @Allowed=TRY_CONVERT(int,COALESCE(JSON_VALUE(j.[value],'$.AllowedCount'),JSON_VALUE(j.[value],'$.allowedCount')))
FROM dbo.TenantSubscriptions s WITH(UPDLOCK,HOLDLOCK)
CROSS APPLY OPENJSON(CASE WHEN ISJSON(s.AppEntitlementsJson)=1 THEN s.AppEntitlementsJson ELSE N'[]' END) j
WHERE s.ClientTenantId=@TenantId
 AND s.Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod')
 AND (s.EndsAt IS NULL OR s.EndsAt>=SYSUTCDATETIME() OR (s.Status IN(N'PastDue',N'GracePeriod') AND (s.GraceEndsAt IS NULL OR s.GraceEndsAt>=SYSUTCDATETIME())))
 AND UPPER(COALESCE(JSON_VALUE(j.[value],'$.AppCode'),JSON_VALUE(j.[value],'$.appCode')))=N'PRINT_BRIDGE'
ORDER BY CASE s.Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 ELSE 4 END,s.UpdatedAt DESC;
SELECT COALESCE(@Allowed,0),
 (SELECT COUNT(DISTINCT BridgeName) FROM dbo.PrintBridgeStatuses WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@TenantId AND IsOnline=1),
 CASE WHEN EXISTS(SELECT 1 FROM dbo.PrintBridgeStatuses WHERE ClientTenantId=@TenantId AND BridgeName=@BridgeName AND IsOnline=1) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END;
""";
            licenseCommand.Parameters.Add(new SqlParameter("@TenantId", tenantId.Value));
            licenseCommand.Parameters.Add(new SqlParameter("@BridgeName", bridgeName));
            // The first SELECT only assigns a variable and returns no result set, so the reader
            // sees the single three-column row.
            await using var reader = await licenseCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            await reader.ReadAsync(cancellationToken);
            var allowed = reader.GetInt32(0);
            var active = reader.GetInt32(1);
            var currentRegistered = reader.GetBoolean(2);
            // With no entitlement every heartbeat is rejected; otherwise a bridge already online
            // always passes, and a new one is rejected once the online count reaches the limit.
            // With 2 allowed and 2 online, a third bridge gets the message with (2/2). The throw
            // leaves the transaction uncommitted, so its disposal rolls it back.
            if (allowed <= 0 || (!currentRegistered && active >= allowed))
            {
                throw new BusinessRuleException(allowed <= 0
                    ? "Print Bridge is not included in this subscription. Ask the Owner Admin to enable application access."
                    : $"Print Bridge installation limit reached ({active}/{allowed}). Remove an unused Bridge or upgrade the plan.");
            }
        }

        // Tracked query, so the property changes below are written by SaveChangesAsync.
        var status = await db.PrintBridgeStatuses
            .FirstOrDefaultAsync(item => item.ClientTenantId == tenantId && item.BridgeName == bridgeName, cancellationToken);

        if (status is null)
        {
            // StartedAt is set only when the row is first created; later heartbeats keep it.
            status = new PrintBridgeStatus
            {
                ClientTenantId = tenantId,
                BridgeName = bridgeName,
                StartedAt = now
            };

            db.PrintBridgeStatuses.Add(status);
        }

        // Each heartbeat overwrites every reported field, trimmed and cut to the lengths used
        // here; a blank machine name falls back to this server's machine name.
        status.OutletId = request.OutletId;
        status.MachineName = Truncate((string.IsNullOrWhiteSpace(request.MachineName) ? Environment.MachineName : request.MachineName).Trim(), 120);
        status.ApiBaseUrl = Truncate(request.ApiBaseUrl.Trim(), 250);
        status.Mode = request.DryRun ? "Dry run" : "Live";
        // Targets are stored newline-joined, trimmed, de-duplicated ignoring case and sorted, then
        // cut to 2000 characters, which can split the last name.
        status.LocalPrintersCsv = Truncate(JoinTargets(request.LocalPrinters), 2000);
        status.AllowedTargetsCsv = Truncate(JoinTargets(request.AllowedTargets), 2000);
        status.DefaultPrinterName = Truncate(request.DefaultPrinterName.Trim(), 160);
        // A bridge reporting 1 second is stored as 2, one reporting 600 as 300.
        status.PollSeconds = Math.Clamp(request.PollSeconds, 2, 300);
        // A stopped bridge that heartbeats again is marked online and counted against the licence
        // on the next check.
        status.IsOnline = true;
        status.Status = Truncate(string.IsNullOrWhiteSpace(request.Status) ? "Online" : request.Status.Trim(), 40);
        status.AppVersion = Truncate(request.AppVersion.Trim(), 40);
        status.LastError = Truncate(request.LastError.Trim(), 500);
        status.CurrentJobId = request.CurrentJobId;
        status.CurrentTarget = Truncate(request.CurrentTarget.Trim(), 160);
        status.LoggedInUserName = Truncate(request.LoggedInUserName.Trim(), 120);
        status.Message = Truncate(string.IsNullOrWhiteSpace(request.Message) ? "Heartbeat received." : request.Message.Trim(), 500);
        status.LastSeenAt = now;
        status.StoppedAt = null;

        // Saving before the commit keeps the upsert inside the locked transaction; the commit
        // releases the locks.
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // The name is read after the commit, outside the transaction; a missing outlet yields an
        // empty name.
        var outletName = status.OutletId is null
            ? string.Empty
            : await db.Outlets.AsNoTracking()
                .Where(outlet => outlet.Id == status.OutletId.Value)
                .Select(outlet => outlet.Name)
                .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;

        // A null outlet is keyed as 0, but ToBridgeStatusDto looks names up only when OutletId has
        // a value, so that entry is never read.
        return ToBridgeStatusDto(status, new Dictionary<int, string> { [status.OutletId ?? 0] = outletName }, now);
    }

    /// <summary>
    /// Marks a bridge row stopped without a transaction or licence check; an unknown name for the
    /// tenant throws InvalidOperationException.
    /// </summary>
    public async Task<PrintBridgeStatusDto> StopBridgeAsync(string bridgeName, CancellationToken cancellationToken = default)
    {
        var normalizedName = NormalizeBridgeName(bridgeName);
        var tenantId = TenantId;

        var status = await db.PrintBridgeStatuses
            .FirstOrDefaultAsync(item => item.ClientTenantId == tenantId && item.BridgeName == normalizedName, cancellationToken)
            ?? throw new InvalidOperationException("Print bridge status was not found.");

        var now = DateTime.UtcNow;
        // Clearing IsOnline frees the bridge's licence slot, since the count covers online rows
        // only.
        status.IsOnline = false;
        status.Status = "Stopped";
        status.CurrentJobId = null;
        status.CurrentTarget = string.Empty;
        status.StoppedAt = now;
        status.LastSeenAt = now;
        status.Message = "Bridge stopped.";

        await db.SaveChangesAsync(cancellationToken);

        var outlets = await db.Outlets.AsNoTracking().ToDictionaryAsync(outlet => outlet.Id, outlet => outlet.Name, cancellationToken);

        // Because IsOnline is now false, the returned DTO shows Offline rather than Stopped, with
        // the message Offline. Last heartbeat 0s ago.
        return ToBridgeStatusDto(status, outlets, now);
    }

    /// <summary>
    /// Status and message are trimmed before sending; no returned row throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<PrintJobDto> UpdateStatusAsync(int id, PrintJobStatusUpdateDto request, CancellationToken cancellationToken = default)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "dbo.usp_PrintJobs_UpdateStatus";
        cmd.CommandType = CommandType.StoredProcedure;
        AddParameter(cmd, "@ClientTenantId", TenantScope);
        AddParameter(cmd, "@Id", id);
        AddParameter(cmd, "@Status", request.Status.Trim());
        AddParameter(cmd, "@Message", request.Message.Trim());
        await EnsureOpenAsync(cancellationToken);

        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await r.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("Print job was not found.");
        }

        return ReadPrintJob(r);
    }

    /// <summary>
    /// Returns the procedure's scalar as a count, reading null or DBNull as 0; the retention and
    /// row-limit arguments are sent unchanged.
    /// </summary>
    public async Task<int> PurgeAsync(int? outletId = null, int printedRetentionHours = 24, int failedRetentionDays = 7, int maxRows = 5000, CancellationToken cancellationToken = default)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "dbo.usp_PrintJobs_Purge";
        cmd.CommandType = CommandType.StoredProcedure;
        AddParameter(cmd, "@ClientTenantId", TenantScope);
        AddParameter(cmd, "@OutletId", outletId ?? (object)DBNull.Value);
        AddParameter(cmd, "@PrintedRetentionHours", printedRetentionHours);
        AddParameter(cmd, "@FailedRetentionDays", failedRetentionDays);
        AddParameter(cmd, "@MaxRows", maxRows);
        await EnsureOpenAsync(cancellationToken);
        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
    }


    /// <summary>
    /// Settings are sent unvalidated and the saved row is read back; no row throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<PrintJobRetentionSettingsDto> SaveRetentionSettingsAsync(PrintJobRetentionSettingsDto settings, CancellationToken cancellationToken = default)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "dbo.usp_PrintRetentionSettings_Save";
        cmd.CommandType = CommandType.StoredProcedure;
        AddParameter(cmd, "@ClientTenantId", TenantScope);
        AddParameter(cmd, "@OutletId", settings.OutletId ?? (object)DBNull.Value);
        AddParameter(cmd, "@PrintedRetentionHours", settings.PrintedRetentionHours);
        AddParameter(cmd, "@FailedRetentionDays", settings.FailedRetentionDays);
        AddParameter(cmd, "@MaxRows", settings.MaxRows);
        AddParameter(cmd, "@AutoCleanupEnabled", settings.AutoCleanupEnabled);
        await EnsureOpenAsync(cancellationToken);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await r.ReadAsync(cancellationToken)) { throw new InvalidOperationException("Print retention settings were not saved."); }
        return ReadPrintRetentionSettings(r);
    }
    /// <summary>
    /// Opens only when the connection is not already open, so repeated calls on one request reuse
    /// it.
    /// </summary>
    private async Task EnsureOpenAsync(CancellationToken cancellationToken)
    {
        if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Open) await db.Database.OpenConnectionAsync(cancellationToken);
    }

    /// <summary>
    /// Uses the provider-neutral CreateParameter so the type is inferred from the value, and
    /// converts a C# null into DBNull.
    /// </summary>
    private static void AddParameter(IDbCommand command, string name, object value)
    {
        var p = command.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        command.Parameters.Add(p);
    }

    /// <summary>
    /// Maps by column name. Optional columns fall back when the result set lacks them: empty key,
    /// Thermal80 paper, Standard template, density 3, font scale 100, 32 characters and 0 mm. Any
    /// other missing column makes the name lookup throw.
    /// </summary>
    private static PrintJobDto ReadPrintJob(IDataRecord r) => new()
    {
        Id = GetInt32(r, "Id"),
        OutletId = GetNullableInt32(r, "OutletId"),
        PrintRouteId = GetNullableInt32(r, "PrintRouteId"),
        PrintType = GetString(r, "PrintType"),
        Title = GetString(r, "Title"),
        HtmlContent = GetString(r, "HtmlContent"),
        TextContent = GetString(r, "TextContent"),
        ReferenceNumber = GetString(r, "ReferenceNumber"),
        TableCode = GetString(r, "TableCode"),
        Token = GetString(r, "Token"),
        IdempotencyKey = HasColumn(r, "IdempotencyKey") ? GetString(r, "IdempotencyKey") : string.Empty,
        Status = GetString(r, "Status"),
        Message = GetString(r, "Message"),
        DispatchTarget = GetString(r, "DispatchTarget"),
        Copies = GetInt32(r, "Copies"),
        PaperProfile = HasColumn(r, "PaperProfile") ? GetString(r, "PaperProfile") : "Thermal80",
        PrintTemplate = HasColumn(r, "PrintTemplate") ? GetString(r, "PrintTemplate") : "Standard",
        PrintDensity = HasColumn(r, "PrintDensity") ? GetInt32(r, "PrintDensity") : 3,
        FontScale = HasColumn(r, "FontScale") ? GetInt32(r, "FontScale") : 100,
        LineWidthChars = HasColumn(r, "LineWidthChars") ? GetInt32(r, "LineWidthChars") : 32,
        SafeWidthMm = HasColumn(r, "SafeWidthMm") ? GetInt32(r, "SafeWidthMm") : 0,
        Attempts = GetInt32(r, "Attempts"),
        CreatedAt = GetDateTime(r, "CreatedAt"),
        UpdatedAt = GetDateTime(r, "UpdatedAt"),
        PrintedAt = GetNullableDateTime(r, "PrintedAt"),
        FailedAt = GetNullableDateTime(r, "FailedAt")
    };

    /// <summary>
    /// Copies the entity field for field without defaults, giving the fallback path the same DTO
    /// shape as the procedure path.
    /// </summary>
    private static PrintJobDto ToPrintJobDto(PrintJob entity) => new()
    {
        Id = entity.Id,
        OutletId = entity.OutletId,
        PrintRouteId = entity.PrintRouteId,
        PrintType = entity.PrintType,
        Title = entity.Title,
        HtmlContent = entity.HtmlContent,
        TextContent = entity.TextContent,
        ReferenceNumber = entity.ReferenceNumber,
        TableCode = entity.TableCode,
        Token = entity.Token,
        IdempotencyKey = entity.IdempotencyKey,
        Status = entity.Status,
        Message = entity.Message,
        DispatchTarget = entity.DispatchTarget,
        Copies = entity.Copies,
        PaperProfile = entity.PaperProfile,
        PrintTemplate = entity.PrintTemplate,
        PrintDensity = entity.PrintDensity,
        FontScale = entity.FontScale,
        LineWidthChars = entity.LineWidthChars,
        SafeWidthMm = entity.SafeWidthMm,
        Attempts = entity.Attempts,
        CreatedAt = entity.CreatedAt,
        UpdatedAt = entity.UpdatedAt,
        PrintedAt = entity.PrintedAt,
        FailedAt = entity.FailedAt
    };

    /// <summary>
    /// Every column, including OutletName, is read by name and must be present in the result set.
    /// </summary>
    private static PrintJobRetentionSettingsDto ReadPrintRetentionSettings(IDataRecord reader) => new()
    {
        Id = GetInt32(reader, "Id"),
        OutletId = GetNullableInt32(reader, "OutletId"),
        OutletName = GetString(reader, "OutletName"),
        PrintedRetentionHours = GetInt32(reader, "PrintedRetentionHours"),
        FailedRetentionDays = GetInt32(reader, "FailedRetentionDays"),
        MaxRows = GetInt32(reader, "MaxRows"),
        AutoCleanupEnabled = GetBoolean(reader, "AutoCleanupEnabled"),
        UpdatedAt = GetDateTime(reader, "UpdatedAt")
    };
    /// <summary>
    /// Database null maps to 0, empty string, DateTime.MinValue or false; Convert accepts wider
    /// numeric types, so a bigint 7 reads as 7.
    /// </summary>
    private static int GetInt32(IDataRecord r, string name) => r[name] == DBNull.Value ? 0 : Convert.ToInt32(r[name]);
    private static int? GetNullableInt32(IDataRecord r, string name) => r[name] == DBNull.Value ? null : Convert.ToInt32(r[name]!);
    private static string GetString(IDataRecord r, string name) => r[name] == DBNull.Value ? string.Empty : Convert.ToString(r[name]) ?? string.Empty;
    private static DateTime GetDateTime(IDataRecord r, string name) => r[name] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r[name]);
    private static DateTime? GetNullableDateTime(IDataRecord r, string name) => r[name] == DBNull.Value ? null : Convert.ToDateTime(r[name]);
    private static bool GetBoolean(IDataRecord r, string name) => r[name] != DBNull.Value && Convert.ToBoolean(r[name]);
    /// <summary>
    /// Case-insensitive linear scan over the row's column names, run once per optional column for
    /// each row read.
    /// </summary>
    private static bool HasColumn(IDataRecord r, string columnName)
    {
        for (var i = 0; i < r.FieldCount; i++)
        {
            if (r.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Derives freshness: a PollSeconds of 0 or below counts as 5, and the offline threshold is
    /// three poll intervals but at least 30 seconds. With a poll of 5 the threshold is 30, so a
    /// heartbeat 45 seconds old shows Offline. Last heartbeat 45s ago; with a poll of 20 the
    /// threshold is 60 and the same row stays online.
    /// </summary>
    private static PrintBridgeStatusDto ToBridgeStatusDto(
        PrintBridgeStatus status,
        IReadOnlyDictionary<int, string> outletNames,
        DateTime now)
    {
        var pollSeconds = status.PollSeconds <= 0 ? 5 : Math.Clamp(status.PollSeconds, 2, 300);
        var offlineThresholdSeconds = Math.Max(30, pollSeconds * 3);
        // Fractional seconds are truncated, 45.9 becomes 45, and a LastSeenAt in the future gives
        // 0 instead of a negative age.
        var ageSeconds = Math.Max(0, (int)(now - status.LastSeenAt).TotalSeconds);
        var isFresh = status.IsOnline && ageSeconds <= offlineThresholdSeconds;

        return new PrintBridgeStatusDto
        {
            Id = status.Id,
            OutletId = status.OutletId,
            OutletName = status.OutletId is { } outletId && outletNames.TryGetValue(outletId, out var name)
                ? name
                : string.Empty,
            BridgeName = status.BridgeName,
            MachineName = status.MachineName,
            ApiBaseUrl = status.ApiBaseUrl,
            Mode = status.Mode,
            LocalPrinters = SplitTargets(status.LocalPrintersCsv),
            AllowedTargets = SplitTargets(status.AllowedTargetsCsv),
            DefaultPrinterName = status.DefaultPrinterName,
            PollSeconds = status.PollSeconds,
            IsOnline = isFresh,
            Status = isFresh ? status.Status : "Offline",
            AppVersion = status.AppVersion,
            LastError = status.LastError,
            CurrentJobId = isFresh ? status.CurrentJobId : null,
            CurrentTarget = isFresh ? status.CurrentTarget : string.Empty,
            LoggedInUserName = status.LoggedInUserName,
            Message = isFresh ? status.Message : $"Offline. Last heartbeat {LastSeenLabel(ageSeconds)} ago.",
            StartedAt = status.StartedAt,
            LastSeenAt = status.LastSeenAt,
            StoppedAt = status.StoppedAt,
            LastSeenAgeSeconds = ageSeconds
        };
    }

    /// <summary>
    /// The machine-name fallback is not truncated; only a supplied name is trimmed and cut to 120
    /// characters.
    /// </summary>
    private static string NormalizeBridgeName(string bridgeName)
        => string.IsNullOrWhiteSpace(bridgeName)
            ? Environment.MachineName
            : Truncate(bridgeName.Trim(), 120);
    private static string JoinTargets(IEnumerable<string> values) => string.Join('\n', values
        .Select(value => value.Trim())
        .Where(value => value.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(value => value));

    /// <summary>
    /// Splits on commas as well as line breaks, though JoinTargets writes only newlines, then
    /// trims, drops empties, de-duplicates ignoring case and sorts.
    /// </summary>
    private static List<string> SplitTargets(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        return value.Split(['\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item)
            .ToList();
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so the result has at most maxLength characters.
    /// </summary>
    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];

    /// <summary>
    /// Integer division rounds down to one unit: 59 gives 59s, 125 gives 2m and 7300 gives 2h.
    /// </summary>
    private static string LastSeenLabel(int seconds)
    {
        if (seconds < 60) return $"{seconds}s";
        if (seconds < 3600) return $"{seconds / 60}m";
        return $"{seconds / 3600}h";
    }
}
