/*
 * Configures SMS notifications for client tenants and queues individual messages into
 * dbo.SmsOutbox; nothing here calls the transport to send. Platform-level calls (GetAsync,
 * SaveServiceAsync, SaveAccessAsync, SaveAsync, SaveOperationsAsync, SavePlanLimitsAsync,
 * TestAsync, RetryAsync) pass only for a superadmin, while owner calls cover invoice reminders,
 * the usage page and the automatic reminder policy. Most writes follow one order: authorise,
 * resolve the tenant, validate input against the catalogs and live rows, open a transaction,
 * upsert with MERGE ... WITH(HOLDLOCK), append dbo.SmsAudit rows through AuditAsync, then commit.
 * Every method shares the injected context, current user, options and transport, and GetAsync,
 * TestAsync and GetOwnerUsageAsync reuse GetOperationsAsync for plan and budget figures.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Utilities;

namespace POS.Infrastructure.Messaging;

/// <summary>
/// Primary-constructor parameters are captured for the whole instance. The audits, transactions and
/// raw SQL all run through the same db context, so AuditAsync joins whichever transaction a caller
/// has opened on it.
/// </summary>
public sealed class SmsSetupService(
    PosDbContext db,
    ICurrentUserContext user,
    IOptions<SmsOptions> options,
    ISmsTransport transport)
{
    /// <summary>
    /// Passes only for a superadmin, so every method that starts with this call is closed to tenant
    /// users, owners included.
    /// </summary>
    private void RequireManager()
    {
        if (!user.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only the superadmin can manage SMS service.");
    }

    /// <summary>
    /// A superadmin always passes. Anyone else needs a client tenant and a role code equal to
    /// OWNER, compared without regard to case, so "owner" also qualifies.
    /// </summary>
    private void RequireOwner()
    {
        if (!user.IsSuperAdmin &&
            (user.ClientTenantId is null || !user.RoleCode.Equals("OWNER", StringComparison.OrdinalIgnoreCase)))
            throw new UnauthorizedAccessException("Only an owner can manage SMS notifications.");
    }

    /// <summary>
    /// Passing no tenant (or 0) means no client is selected. In that case Service and Operations
    /// stay null, and a superadmin sees recent messages across every tenant.
    /// </summary>
    public async Task<SmsSetupDto> GetAsync(CancellationToken ct, int? clientTenantId = null)
    {
        RequireManager();
        var tenant = ResolveTenant(clientTenantId);

        SmsServiceSettingsDto? service = null;
        // Each flag below is its own scalar query. COUNT(*) > 0 turns presence of a matching
        // enabled row into a bool, and the SQL functions are converted to int and compared with 1.
        // The interpolated {tenant} values become SQL parameters, not literal text.
        if (tenant > 0)
        {
            service = new SmsServiceSettingsDto
            {
                ClientTenantId = tenant,
                ScheduledGranted = await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.TenantFeatures WHERE ClientTenantId={tenant} AND FeatureCode='SMS_SCHEDULED' AND IsEnabled=1").SingleAsync(ct) > 0,
                ScheduledSubscriptionAllowed = await db.Database.SqlQuery<int>($"SELECT CONVERT(int,dbo.fn_SmsPlanFeatureAllowed({tenant},'SMS_SCHEDULED')) Value").SingleAsync(ct) == 1,
                AutomaticRemindersEnabled = await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SmsReminderPolicies WHERE ClientTenantId={tenant} AND Enabled=1").SingleAsync(ct) > 0,
                Granted = await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.TenantFeatures WHERE ClientTenantId={tenant} AND FeatureCode='SMS_NOTIFICATIONS' AND IsEnabled=1").SingleAsync(ct) > 0,
                Enabled = await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.ClientSmsSettings WHERE ClientTenantId={tenant} AND Enabled=1").SingleAsync(ct) > 0,
                Modules = await db.Database.SqlQuery<SmsModuleGrantDto>($"SELECT ModuleCode,Granted FROM dbo.SmsModuleGrants WHERE ClientTenantId={tenant}").ToListAsync(ct),
                SubscriptionAllowed = await db.Database.SqlQuery<int>($"SELECT CONVERT(int,dbo.fn_SmsSubscriptionAllowed({tenant})) Value").SingleAsync(ct) == 1,
                Outlets = await db.Database.SqlQuery<SmsOutletSettingDto>($"SELECT o.Id OutletId,o.Name,COALESCE(s.Enabled,CAST(0 AS bit)) Enabled,COALESCE(s.ScheduledEnabled,CAST(0 AS bit)) ScheduledEnabled FROM dbo.Outlets o LEFT JOIN dbo.OutletSmsSettings s ON s.OutletId=o.Id AND s.ClientTenantId=o.ClientTenantId WHERE o.ClientTenantId={tenant} AND o.IsActive=1 AND o.IsDeleted=0 ORDER BY o.Name").ToListAsync(ct)
            };
        }

        // Template registrations are platform-wide rows with no tenant column, so the same list is
        // read whatever client is selected.
        var saved = await db.Database.SqlQueryRaw<SmsTemplateSettingDto>(
            "SELECT Code,DltTemplateId,Enabled FROM dbo.SmsTemplateRegistrations").ToListAsync(ct);
        // Returns the 100 newest unarchived rows. CanRetry mirrors part of RetryAsync's filter
        // (rejected, unexpired, RetryNumber below 2, non-OTP, no child row). RetryAsync also
        // checks SecretPayload and fn_SmsQueueAllowed, so a true flag does not guarantee the retry
        // is accepted. A recipient such as 9876543210 is shown as ******3210. Pending or awaiting
        // rows past ExpiresAt are reported as Expired. @Admin is 1 only for a superadmin with no
        // client chosen, which widens the filter to all tenants.
        var recent = await db.Database.SqlQueryRaw<SmsQueueItemDto>(
            "SELECT TOP(100) Id,ClientTenantId,TemplateCode,IsTest,\r\n" +
            " CAST(CASE WHEN Status='Rejected' AND ExpiresAt>SYSUTCDATETIME() AND RetryNumber<2 AND TemplateCode NOT LIKE '%OTP%'\r\n" +
            " AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox child WHERE child.ParentId=SmsOutbox.Id) THEN 1 ELSE 0 END AS bit) CanRetry,\r\n" +
            " CASE WHEN LEN(Recipient)>4 THEN CONCAT('******',RIGHT(Recipient,4)) ELSE 'Unavailable' END Recipient,\r\n" +
            " CASE WHEN ExpiresAt<SYSUTCDATETIME() AND Status IN('Awaiting configuration','Pending') THEN 'Expired' ELSE Status END Status,\r\n" +
            " Detail,CreatedAt,ExpiresAt FROM dbo.SmsOutbox\r\n" +
            " WHERE ArchivedAt IS NULL AND (@Admin=1 OR ClientTenantId=@Tenant) ORDER BY Id DESC",
            new Microsoft.Data.SqlClient.SqlParameter("@Admin", user.IsSuperAdmin && tenant == 0),
            new Microsoft.Data.SqlClient.SqlParameter("@Tenant", tenant)).ToListAsync(ct);
        // Templates joins the full catalog to the saved rows, so every catalog code appears once
        // and falls back to a blank setting when nothing is stored. Clients and Templates are
        // filled only for a superadmin.
        return new SmsSetupDto
        {
            Clients = user.IsSuperAdmin
                ? await db.Database.SqlQueryRaw<SmsClientOptionDto>("SELECT Id,Name FROM dbo.ClientTenants WHERE IsActive=1 ORDER BY Name").ToListAsync(ct)
                : [],
            Service = service,
            Operations = tenant > 0 ? await GetOperationsAsync(tenant, ct) : null,
            PublicBaseUrl = options.Value.PublicBaseUrl,
            Header = options.Value.Header,
            EntityId = options.Value.EntityId,
            DeliveryAvailable = transport.IsAvailable,
            LocalTesting = transport is LocalSmsTransport,
            CanManageRegistration = user.IsSuperAdmin,
            Templates = user.IsSuperAdmin
                ? SmsTemplateCatalog.All.Select(t => saved.FirstOrDefault(s => s.Code == t.Code) ?? new SmsTemplateSettingDto { Code = t.Code }).ToList()
                : [],
            RecentMessages = recent
        };
    }
    /// <summary>
    /// For a superadmin, returns the requested tenant, or 0 when none is given. Anyone else always
    /// gets their own tenant (0 if they have none) and may only name that tenant. For example, a
    /// user of tenant 5 asking for 7 throws, while asking for null returns 5.
    /// </summary>
    private int ResolveTenant(int? requested)
    {
        if (!user.IsSuperAdmin && requested.HasValue && requested != user.ClientTenantId)
            throw new UnauthorizedAccessException("You can only manage your own client's SMS service.");
        return user.IsSuperAdmin ? requested ?? 0 : user.ClientTenantId ?? 0;
    }

    public async Task SaveServiceAsync(SmsServiceSettingsDto settings, CancellationToken ct)
    {
        RequireManager();
        var tenant = ResolveTenant(settings.ClientTenantId);
        // The client must exist and be positive. This check runs before the transaction opens.
        if (tenant <= 0 || await db.Database.SqlQuery<int>(
            $"SELECT COUNT(*) Value FROM dbo.ClientTenants WHERE Id={tenant}").SingleAsync(ct) != 1)
            throw new InvalidOperationException("Select a valid client.");
        // Serializable isolation keeps the grant and subscription reads below consistent with the
        // writes that follow until commit.
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Both gates apply only when switching on, so a client can always be switched off even
        // after losing its grant or subscription.
        if (settings.Enabled && await db.Database.SqlQuery<int>(
            $"SELECT COUNT(*) Value FROM dbo.TenantFeatures WHERE ClientTenantId={tenant} AND FeatureCode='SMS_NOTIFICATIONS' AND IsEnabled=1")
            .SingleAsync(ct) == 0)
            throw new InvalidOperationException("The superadmin must grant SMS service to this client first.");
        if (settings.Enabled && await db.Database.SqlQuery<int>(
            $"SELECT CONVERT(int,dbo.fn_SmsSubscriptionAllowed({tenant})) Value").SingleAsync(ct) == 0)
            throw new InvalidOperationException("An active subscription that includes SMS notifications is required.");
        var valid = await db.Database.SqlQuery<int>(
            $"SELECT Id Value FROM dbo.Outlets WHERE ClientTenantId={tenant} AND IsActive=1 AND IsDeleted=0").ToListAsync(ct);
        // Duplicate outlet ids are caught by comparing the count with the distinct count. Every
        // listed outlet must be an active, undeleted outlet of this client. Outlets absent from
        // the list keep their stored settings.
        if (settings.Outlets.Count != settings.Outlets.Select(x => x.OutletId).Distinct().Count() ||
            settings.Outlets.Any(x => !valid.Contains(x.OutletId)))
            throw new InvalidOperationException("An outlet does not belong to this client or is inactive.");

        // Upsert of the single client switch row. HOLDLOCK holds the key range so two concurrent
        // saves cannot both take the insert branch.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $@"MERGE dbo.ClientSmsSettings WITH(HOLDLOCK) target USING(SELECT {tenant} ClientTenantId) source
ON target.ClientTenantId=source.ClientTenantId
WHEN MATCHED THEN UPDATE SET Enabled={settings.Enabled}
WHEN NOT MATCHED THEN INSERT(ClientTenantId,Enabled) VALUES(source.ClientTenantId,{settings.Enabled});", ct);
        // The MERGE matches on OutletId alone. The tenant is written only when a new row is
        // inserted, and the validation above has already tied each id to this tenant.
        foreach (var outlet in settings.Outlets)
            await db.Database.ExecuteSqlInterpolatedAsync(
                $@"MERGE dbo.OutletSmsSettings WITH(HOLDLOCK) target USING(SELECT {outlet.OutletId} OutletId) source ON target.OutletId=source.OutletId
WHEN MATCHED THEN UPDATE SET Enabled={outlet.Enabled},ScheduledEnabled={outlet.ScheduledEnabled}
WHEN NOT MATCHED THEN INSERT(ClientTenantId,OutletId,Enabled,ScheduledEnabled) VALUES({tenant},{outlet.OutletId},{outlet.Enabled},{outlet.ScheduledEnabled});", ct);
        // Writes the automatic reminder flag and its own audit row inside this same transaction.
        await SaveReminderSettingAsync(tenant, settings.AutomaticRemindersEnabled, ct);
        await AuditAsync(tenant, "Outlet SMS assignments",
            string.Join("; ", settings.Outlets.Select(o => $"Outlet {o.OutletId}: SMS {o.Enabled}, scheduled {o.ScheduledEnabled}")), ct);
        await AuditAsync(tenant, "Client SMS switch", settings.Enabled ? "Enabled" : "Disabled", ct);
        // If any step above throws, the transaction is disposed without commit and every write
        // rolls back.
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Superadmin-only grant of the SMS service, scheduled messaging and individual modules to one
    /// client.
    /// </summary>
    public async Task SaveAccessAsync(SmsAccessSaveDto request, CancellationToken ct)
    {
        if (!user.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only the superadmin can grant SMS service and modules.");
        var tenant = request.ClientTenantId;
        if (tenant <= 0 || await db.Database.SqlQuery<int>(
            $"SELECT COUNT(*) Value FROM dbo.ClientTenants WHERE Id={tenant}").SingleAsync(ct) != 1)
            throw new InvalidOperationException("Select a valid client.");
        // Module codes must be unique and present in SmsModuleCatalog.
        if (request.Modules.Count != request.Modules.Select(x => x.ModuleCode).Distinct().Count() ||
            request.Modules.Any(x => !SmsModuleCatalog.All.Any(m => m.Code == x.ModuleCode)))
            throw new InvalidOperationException("Invalid SMS modules.");
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Both feature rows are upserted on every call, so sending false revokes a grant.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $@"MERGE dbo.TenantFeatures WITH(HOLDLOCK) t USING(SELECT {tenant} ClientTenantId,'SMS_SCHEDULED' FeatureCode) s
ON t.ClientTenantId=s.ClientTenantId AND t.FeatureCode=s.FeatureCode
WHEN MATCHED THEN UPDATE SET IsEnabled={request.ScheduledGranted},UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(ClientTenantId,FeatureCode,IsEnabled) VALUES(s.ClientTenantId,s.FeatureCode,{request.ScheduledGranted});", ct);
        await db.Database.ExecuteSqlInterpolatedAsync(
            $@"MERGE dbo.TenantFeatures WITH(HOLDLOCK) t USING(SELECT {tenant} ClientTenantId,'SMS_NOTIFICATIONS' FeatureCode) s
ON t.ClientTenantId=s.ClientTenantId AND t.FeatureCode=s.FeatureCode
WHEN MATCHED THEN UPDATE SET IsEnabled={request.Granted},UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(ClientTenantId,FeatureCode,IsEnabled) VALUES(s.ClientTenantId,s.FeatureCode,{request.Granted});", ct);
        // Loops over the full catalog, not the request, so any module the request omits is stored
        // as not granted.
        foreach (var module in SmsModuleCatalog.All)
        {
            var granted = request.Modules.Any(x => x.ModuleCode == module.Code && x.Granted);
            await db.Database.ExecuteSqlInterpolatedAsync(
                $@"MERGE dbo.SmsModuleGrants WITH(HOLDLOCK) t USING(SELECT {tenant} ClientTenantId,{module.Code} ModuleCode) s
ON t.ClientTenantId=s.ClientTenantId AND t.ModuleCode=s.ModuleCode
WHEN MATCHED THEN UPDATE SET Granted={granted}
WHEN NOT MATCHED THEN INSERT(ClientTenantId,ModuleCode,Granted) VALUES(s.ClientTenantId,s.ModuleCode,{granted});", ct);
        }
        // Only modules granted in the request are listed in the audit detail.
        await AuditAsync(tenant, "SMS module access", $"Service granted: {request.Granted}. Scheduled granted: {request.ScheduledGranted}. Modules: {string.Join(", ", request.Modules.Where(x=>x.Granted).Select(x=>x.ModuleCode))}", ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Saves platform-wide DLT template registrations, one row per template code.
    /// </summary>
    public async Task SaveAsync(List<SmsTemplateSettingDto> settings, CancellationToken ct)
    {
        if (!user.IsSuperAdmin)
            throw new UnauthorizedAccessException("DLT registrations are managed by the platform administrator.");
        // Rejects duplicate codes or more entries than the catalog holds. Unknown codes are caught
        // individually in the loop below.
        if (settings.Count != settings.Select(x => x.Code).Distinct().Count() || settings.Count > SmsTemplateCatalog.All.Count)
            throw new InvalidOperationException("Duplicate or invalid template settings.");
        foreach (var setting in settings)
        {
            if (!SmsTemplateCatalog.All.Any(t => t.Code == setting.Code))
                throw new InvalidOperationException("Unknown template.");
            // Trims the DTO in place, so the stored and audited value is the trimmed one.
            setting.DltTemplateId = setting.DltTemplateId.Trim();
            // The id may be up to 40 ASCII digits, and may be empty only when the template is
            // disabled. For example, " 1207 " becomes "1207" and passes, "12A" fails, and "" with
            // Enabled true fails.
            if (setting.DltTemplateId.Length > 40 ||
                !setting.DltTemplateId.All(char.IsAsciiDigit) ||
                (setting.Enabled && setting.DltTemplateId.Length == 0))
                throw new InvalidOperationException("Enter the approved numeric DLT template ID before enabling a template.");
        }

        // Every setting is validated before this transaction opens, so a bad entry writes nothing.
        // Templates missing from the list stay as they are.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        foreach (var setting in settings)
        {
            await db.Database.ExecuteSqlInterpolatedAsync(
                $@"MERGE dbo.SmsTemplateRegistrations WITH(HOLDLOCK) AS target USING(SELECT {setting.Code} Code) source ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET DltTemplateId={setting.DltTemplateId},Enabled={setting.Enabled}
WHEN NOT MATCHED THEN INSERT(Code,DltTemplateId,Enabled) VALUES({setting.Code},{setting.DltTemplateId},{setting.Enabled});", ct);
        }
        // Tenant 0 marks a platform-level audit row. GetOperationsAsync includes those rows in
        // every client's audit list.
        await AuditAsync(0, "DLT templates", string.Join("; ", settings.Select(x => $"{x.Code}: {(x.Enabled ? "enabled" : "disabled")}, ID {x.DltTemplateId}")), ct);
        await transaction.CommitAsync(ct);
    }
    /// <summary>
    /// Finds the cloud invoice for a public token and delegates to RemindInvoiceAsync, which
    /// repeats the owner check.
    /// </summary>
    public async Task RemindInvoiceByTokenAsync(Guid token, CancellationToken ct)
    {
        RequireOwner();
        if (token == Guid.Empty)
            throw new InvalidOperationException("Invalid invoice identity.");
        var id = await db.Invoices.Where(x => x.PublicToken == token).Select(x => (int?)x.Id).SingleOrDefaultAsync(ct);
        // A null id means no invoice with this token exists in this database yet.
        if (id is null)
            throw new InvalidOperationException("This invoice has not reached Cloud yet. Wait for outlet synchronization, then send its reminder.");
        await RemindInvoiceAsync(id.Value, ct);
    }

    /// <summary>
    /// Queues at most one payment reminder per invoice per rolling 24 hours. When a duplicate is
    /// detected, the call returns quietly instead of failing.
    /// </summary>
    public async Task RemindInvoiceAsync(int id, CancellationToken ct)
    {
        RequireOwner();
        // Payments and receivable allocations are loaded because the due amount is computed from
        // them in memory.
        var invoice = await db.Invoices.Include(x => x.Customer).Include(x => x.Outlet)
            .Include(x => x.Payments).Include(x => x.ReceivableAllocations).FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new InvalidOperationException("Invoice was not found.");
        // A non-superadmin must belong to the invoice's tenant. If they are limited to certain
        // outlets, the invoice's outlet must be among them; a null outlet is treated as 0 and
        // fails that test.
        if (!user.IsSuperAdmin && (invoice.ClientTenantId != user.ClientTenantId ||
            (user.OutletIds.Count > 0 && !user.OutletIds.Contains(invoice.OutletId ?? 0))))
            throw new UnauthorizedAccessException();
        if (!await SmsAccess.AllowedAsync(db, invoice.ClientTenantId ?? 0, invoice.OutletId, ct))
            throw new InvalidOperationException("SMS is disabled for this client, outlet or subscription.");
        // No reminder goes out for a sales return, an invoice marked paid, or one whose payments
        // plus allocations cover the total. For example, a total of 1000 with 600 paid and 400
        // allocated gives 1000 <= 1000, so it is rejected.
        if (invoice.IsSalesReturn || invoice.PaymentStatus == PaymentStatus.Paid ||
            invoice.GrandTotal <= invoice.Payments.Sum(x => x.Amount) + invoice.ReceivableAllocations.Sum(x => x.Amount))
            throw new InvalidOperationException("This invoice has no payment due.");
        // SmsValues.Phone returning an empty string is the signal that the stored number is not
        // usable.
        if (invoice.Customer is null || SmsValues.Phone(invoice.Customer.PhoneNumber).Length == 0)
            throw new InvalidOperationException("The customer needs a valid Indian mobile number.");
        // Event key per invoice and UTC day, for example reminder:invoice:42:yyyyMMdd, with the
        // date filled in.
        var key = $"reminder:invoice:{id}:{DateTime.UtcNow:yyyyMMdd}";
        await using var reminderTransaction = await db.Database.BeginTransactionAsync(ct);
        // SmsPaymentReminders.LockAsync runs inside the transaction before the duplicate check;
        // SaveReminderPolicyAsync takes it the same way.
        await SmsPaymentReminders.LockAsync(db, ct);
        // The INSERT ... SELECT ... WHERE NOT EXISTS skips the insert when the same event key
        // exists, or when any reminder for this invoice token was created in the last 24 hours.
        // UPDLOCK and HOLDLOCK keep two concurrent callers from both passing the check. The queued
        // row expires 24 hours after creation.
        await db.Database.ExecuteSqlInterpolatedAsync($@"INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
SELECT {invoice.ClientTenantId},{invoice.OutletId},'ZB_PAYMENT_REMINDER',{invoice.Customer.PhoneNumber},{invoice.Outlet?.Name ?? ""},'Invoice',{invoice.PublicToken},{key},DATEADD(hour,24,SYSUTCDATETIME())
WHERE NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={invoice.ClientTenantId}
 AND (EventKey={key} OR (DocumentToken={invoice.PublicToken} AND TemplateCode='ZB_PAYMENT_REMINDER' AND CreatedAt>DATEADD(hour,-24,SYSUTCDATETIME()))));", ct);
        await reminderTransaction.CommitAsync(ct);
    }

    /// <summary>
    /// The actor text combines role, user id and staff id. Detail is cut to its first 2000
    /// characters. Because it runs on the shared context, it commits or rolls back with the
    /// caller's transaction.
    /// </summary>
    private Task<int> AuditAsync(int tenant, string action, string detail, CancellationToken ct) =>
        db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.SmsAudit(ClientTenantId,Actor,Action,Detail) VALUES({tenant},{$"{user.RoleCode} · user {user.UserId} · staff {user.StaffUserId}"},{action},{(detail.Length <= 2000 ? detail : detail[..2000])})", ct);

    /// <summary>
    /// Gathers plan, allowance, budget, usage, preferences and audit figures for one tenant. It is
    /// read-only.
    /// </summary>
    private async Task<SmsOperationsDto> GetOperationsAsync(int tenant, CancellationToken ct)
    {
        var result = new SmsOperationsDto { ClientTenantId = tenant };
        // Picks one subscription by status priority (Active, then GracePeriod, PastDue, Trial,
        // then anything else), taking the highest Id within a status. A tenant with no
        // subscription gets an empty plan code.
        result.PlanCode = (await db.Database.SqlQuery<string>(
            $@"SELECT TOP(1) PlanCode Value FROM dbo.TenantSubscriptions WHERE ClientTenantId={tenant}
ORDER BY CASE Status WHEN 'Active' THEN 0 WHEN 'GracePeriod' THEN 1 WHEN 'PastDue' THEN 2 WHEN 'Trial' THEN 3 ELSE 4 END,Id DESC")
            .ToListAsync(ct)).FirstOrDefault() ?? "";
        // With no limits row for the plan, the allowance becomes 0 and SegmentPrice stays null.
        // TestAsync treats that combination as unconfigured.
        var limits = (await db.Database.SqlQuery<SmsPlanLimitDto>(
            $"SELECT PlanCode,MonthlySegments,SegmentPrice FROM dbo.SmsPlanLimits WHERE PlanCode={result.PlanCode}").ToListAsync(ct)).FirstOrDefault();
        result.MonthlySegments = limits?.MonthlySegments ?? 0;
        // Lists every module found in SmsEventModules, with Granted taken from the plan feature
        // SMS_MODULE_<code>. A missing plan feature row counts as not included.
        result.PlanModules = await db.Database.SqlQuery<SmsModuleGrantDto>(
            $@"SELECT DISTINCT e.ModuleCode,COALESCE(p.IsIncluded,CAST(0 AS bit)) Granted FROM dbo.SmsEventModules e LEFT JOIN dbo.SubscriptionPlanFeatures p ON p.PlanCode={result.PlanCode} AND p.FeatureCode=CONCAT('SMS_MODULE_',e.ModuleCode)").ToListAsync(ct);
        result.ScheduledIncluded = await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SubscriptionPlanFeatures WHERE PlanCode={result.PlanCode} AND FeatureCode='SMS_SCHEDULED' AND IsIncluded=1").SingleAsync(ct) > 0;
        result.SegmentPrice = limits?.SegmentPrice;
        // Without a budget row the cap reads as decimal 0.
        result.MonthlySpendLimit = (await db.Database.SqlQuery<decimal>(
            $"SELECT MonthlySpendLimit Value FROM dbo.SmsClientBudgets WHERE ClientTenantId={tenant}").ToListAsync(ct)).FirstOrDefault();
        // Usage and reserved cost are summed only over rows for the current UTC calendar month,
        // whose MonthStart is that month's first day.
        result.UsedSegments = await db.Database.SqlQuery<int>(
            $"SELECT COALESCE(SUM(Segments),0) Value FROM dbo.SmsUsageReservations WHERE ClientTenantId={tenant} AND MonthStart=DATEFROMPARTS(YEAR(SYSUTCDATETIME()),MONTH(SYSUTCDATETIME()),1)").SingleAsync(ct);
        result.ReservedCost = await db.Database.SqlQuery<decimal>(
            $"SELECT COALESCE(SUM(ReservedCost),0) Value FROM dbo.SmsUsageReservations WHERE ClientTenantId={tenant} AND MonthStart=DATEFROMPARTS(YEAR(SYSUTCDATETIME()),MONTH(SYSUTCDATETIME()),1)").SingleAsync(ct);
        result.Preferences = await db.Database.SqlQuery<SmsPreferenceDto>(
            $"SELECT TemplateCode,OutletId,Enabled FROM dbo.SmsPreferences WHERE ClientTenantId={tenant}").ToListAsync(ct);
        // Includes tenant-0 rows, so platform template and plan changes appear beside the client's
        // own entries.
        result.Audit = await db.Database.SqlQuery<SmsAuditDto>(
            $"SELECT TOP(100) Actor,Action,Detail,CreatedAt FROM dbo.SmsAudit WHERE ClientTenantId={tenant} OR ClientTenantId=0 ORDER BY Id DESC").ToListAsync(ct);
        return result;
    }

    /// <summary>
    /// Saves a client's monthly spending cap and per-template message preferences.
    /// </summary>
    public async Task SaveOperationsAsync(SmsOperationsSaveDto request, CancellationToken ct)
    {
        RequireManager();
        var tenant = ResolveTenant(request.ClientTenantId);
        // The cap must be between 0 and 10,000,000 with at most four decimals. For example,
        // 12.34567 rounds to 12.3457, differs from the input, and is rejected.
        if (tenant <= 0 || request.MonthlySpendLimit < 0 || request.MonthlySpendLimit > 10000000 || decimal.Round(request.MonthlySpendLimit,4) != request.MonthlySpendLimit)
            throw new InvalidOperationException("Choose a client and enter a valid monthly spending cap.");
        var outlets = await db.Database.SqlQuery<int>(
            $"SELECT Id Value FROM dbo.Outlets WHERE ClientTenantId={tenant} AND IsActive=1 AND IsDeleted=0").ToListAsync(ct);
        // Up to 5000 preferences, each (outlet, template) pair once, with known template codes.
        // OutletId 0 means the whole client; any other id must be an active outlet of this tenant.
        if (request.Preferences.Count > 5000 || request.Preferences.Select(x => new { x.OutletId, x.TemplateCode }).Distinct().Count() != request.Preferences.Count ||
            request.Preferences.Any(x => !SmsTemplateCatalog.All.Any(t => t.Code == x.TemplateCode) || (x.OutletId != 0 && !outlets.Contains(x.OutletId))))
            throw new InvalidOperationException("Invalid or duplicate message preferences.");
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await db.Database.ExecuteSqlInterpolatedAsync(
            $@"MERGE dbo.SmsClientBudgets WITH(HOLDLOCK) t USING(SELECT {tenant} ClientTenantId) s ON t.ClientTenantId=s.ClientTenantId
WHEN MATCHED THEN UPDATE SET MonthlySpendLimit={request.MonthlySpendLimit}
WHEN NOT MATCHED THEN INSERT(ClientTenantId,MonthlySpendLimit) VALUES({tenant},{request.MonthlySpendLimit});", ct);
        foreach (var p in request.Preferences)
        {
            // When no row exists, the previous value defaults to true, so a missing preference
            // counts as enabled. A new row saved as enabled adds no audit entry, while one saved
            // as disabled logs "True → False".
            var before = (await db.Database.SqlQuery<bool>($"SELECT Enabled Value FROM dbo.SmsPreferences WHERE ClientTenantId={tenant} AND OutletId={p.OutletId} AND TemplateCode={p.TemplateCode}").ToListAsync(ct)).DefaultIfEmpty(true).First();
            await db.Database.ExecuteSqlInterpolatedAsync(
                $@"MERGE dbo.SmsPreferences WITH(HOLDLOCK) t USING(SELECT {tenant} ClientTenantId,{p.OutletId} OutletId,{p.TemplateCode} TemplateCode) s
ON t.ClientTenantId=s.ClientTenantId AND t.OutletId=s.OutletId AND t.TemplateCode=s.TemplateCode
WHEN MATCHED THEN UPDATE SET Enabled={p.Enabled}
WHEN NOT MATCHED THEN INSERT(ClientTenantId,OutletId,TemplateCode,Enabled) VALUES(s.ClientTenantId,s.OutletId,s.TemplateCode,{p.Enabled});", ct);
            if (before != p.Enabled) await AuditAsync(tenant,"Message preference",$"{p.TemplateCode}, {(p.OutletId==0?"client":$"outlet {p.OutletId}")}: {before} → {p.Enabled}",ct);
        }
        // The budget audit is written on every save, even when the cap is unchanged.
        await AuditAsync(tenant,"Monthly budget",$"Spending cap set to INR {request.MonthlySpendLimit:0.0000} per UTC calendar month.",ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Sets a plan's monthly segment allowance, per-segment price and optionally its SMS feature
    /// inclusions.
    /// </summary>
    public async Task SavePlanLimitsAsync(SmsPlanLimitDto request, CancellationToken ct)
    {
        if (!user.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only a platform administrator can set subscription SMS allowances and rates.");
        // A null PlanModules leaves the module features untouched. A non-null list must name
        // unique catalog modules.
        if (request.PlanModules is not null && (request.PlanModules.Count != request.PlanModules.Select(x=>x.ModuleCode).Distinct().Count() || request.PlanModules.Any(x=>!SmsModuleCatalog.All.Any(m=>m.Code==x.ModuleCode))))
            throw new InvalidOperationException("Invalid plan SMS modules.");
        // SegmentPrice may be null, which stores the plan as unpriced. Otherwise it must be
        // between 0 and 1000 with at most four decimals; the pattern test on a null price matches
        // neither bound.
        if (request.MonthlySegments < 0 || request.MonthlySegments > 10000000 ||
            request.SegmentPrice is < 0 or > 1000 || (request.SegmentPrice is { } price && price != decimal.Round(price, 4)))
            throw new InvalidOperationException("Enter a valid allowance and per-segment rate (up to four decimal places).");
        if (await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SubscriptionPlans WHERE Code={request.PlanCode}").SingleAsync(ct) != 1)
            throw new InvalidOperationException("The subscription plan does not exist.");
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        if (request.PlanModules is not null)
        {
            // Every catalog module is rewritten, so any module the list omits becomes not included
            // in the plan.
            foreach (var module in SmsModuleCatalog.All)
                await SavePlanSmsFeatureAsync(request.PlanCode, "SMS_MODULE_" + module.Code, request.PlanModules.Any(x => x.ModuleCode == module.Code && x.Granted), ct);
        }
        // A null ScheduledIncluded leaves the SMS_SCHEDULED plan feature unchanged.
        if (request.ScheduledIncluded is not null)
            await SavePlanSmsFeatureAsync(request.PlanCode, "SMS_SCHEDULED", request.ScheduledIncluded.Value, ct);
        await db.Database.ExecuteSqlInterpolatedAsync(
            $@"MERGE dbo.SmsPlanLimits WITH(HOLDLOCK) t USING(SELECT {request.PlanCode} PlanCode) s ON t.PlanCode=s.PlanCode
WHEN MATCHED THEN UPDATE SET MonthlySegments={request.MonthlySegments},SegmentPrice={request.SegmentPrice}
WHEN NOT MATCHED THEN INSERT(PlanCode,MonthlySegments,SegmentPrice) VALUES(s.PlanCode,{request.MonthlySegments},{request.SegmentPrice});", ct);
        await AuditAsync(0, "Plan SMS limits", $"{request.PlanCode}: {request.MonthlySegments} segments/month; INR {(request.SegmentPrice is null? "unconfigured" : ((decimal)request.SegmentPrice).ToString("0.0000"))} maximum per segment.", ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// One batch upserts the plan feature and inserts a platform audit row. A full module save
    /// therefore logs one row per catalog module plus the summary row from SavePlanLimitsAsync.
    /// </summary>
    private Task SavePlanSmsFeatureAsync(string plan, string feature, bool included, CancellationToken ct) =>
        db.Database.ExecuteSqlInterpolatedAsync(
            $@"MERGE dbo.SubscriptionPlanFeatures WITH(HOLDLOCK) t USING(SELECT {plan} PlanCode,{feature} FeatureCode) s
ON t.PlanCode=s.PlanCode AND t.FeatureCode=s.FeatureCode
WHEN MATCHED THEN UPDATE SET IsIncluded={included}
WHEN NOT MATCHED THEN INSERT(PlanCode,FeatureCode,IsIncluded) VALUES(s.PlanCode,s.FeatureCode,{included});
INSERT dbo.SmsAudit(ClientTenantId,Actor,Action,Detail) VALUES(0,{$"{user.RoleCode} · user {user.UserId}"},'Plan SMS assignment',{$"{plan}: {feature} included {included}"});", ct);

    /// <summary>
    /// Queues a test message to the client's ContactPhone. Each precondition is checked in order
    /// before anything is written.
    /// </summary>
    public async Task TestAsync(SmsTestRequestDto request, CancellationToken ct)
    {
        RequireManager();
        var tenant = ResolveTenant(request.ClientTenantId);
        // A provider whose code is DLT also needs a configured EntityId.
        if (!transport.IsAvailable || transport.ProviderCode == "DLT" && string.IsNullOrWhiteSpace(options.Value.EntityId))
            throw new InvalidOperationException("Connect the SMS provider first.");
        if (!await SmsAccess.MessageAllowedAsync(db, tenant, request.OutletId, "ZB_SMS_TEST", ct))
            throw new InvalidOperationException("Enable this client, outlet and test-message preference first.");
        if (!await SmsRouting.ReadyAsync(db, transport, "ZB_SMS_TEST", ct))
            throw new InvalidOperationException("Map and enable the test notification in provider settings first.");
        var phone = SmsValues.Phone((await db.Database.SqlQuery<string>($"SELECT ContactPhone Value FROM dbo.ClientTenants WHERE Id={tenant}").ToListAsync(ct)).SingleOrDefault());
        if (phone.Length == 0)
            throw new InvalidOperationException("Add a valid mobile number to the client owner's contact details.");
        // SingleAsync throws when the outlet does not exist or belongs to another tenant.
        var shop = request.OutletId is null
            ? await db.Database.SqlQuery<string>($"SELECT Name Value FROM dbo.ClientTenants WHERE Id={tenant}").SingleAsync(ct)
            : await db.Database.SqlQuery<string>($"SELECT Name Value FROM dbo.Outlets WHERE Id={request.OutletId} AND ClientTenantId={tenant}").SingleAsync(ct);
        // Renders the test template with the shop name only to count its segments for the budget
        // check.
        var sample = SmsDispatcher.Render(SmsTemplateCatalog.Get("ZB_SMS_TEST").Content, new SmsField<string>(shop), false);
        var limits = await GetOperationsAsync(tenant, ct);
        var segments = SmsBudget.Segments(sample);
        // Requires a price, a positive cap, segments within the allowance and cost within the cap.
        // For example, 98 used plus 2 segments against 100 passes, but a reserved 9.60 plus 2 ×
        // 0.25 = 10.10 against a cap of 10 fails. These figures are read before the transaction
        // opens.
        if (limits.SegmentPrice is null || limits.MonthlySpendLimit <= 0 || limits.UsedSegments + segments > limits.MonthlySegments ||
            limits.ReservedCost + (segments * limits.SegmentPrice) > limits.MonthlySpendLimit)
            throw new InvalidOperationException("Configure sufficient SMS allowance, pricing and spending budget before sending a test.");
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Allows one test per tenant every five minutes. The UPDLOCK/HOLDLOCK range read under
        // serializable isolation makes concurrent requests wait instead of both inserting.
        if (await db.Database.SqlQuery<int>($@"SELECT COUNT(*) Value FROM dbo.SmsOutbox WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={tenant} AND IsTest=1 AND CreatedAt>DATEADD(minute,-5,SYSUTCDATETIME())").SingleAsync(ct) > 0)
            throw new InvalidOperationException("Wait five minutes before sending another test SMS.");
        // The event key is "test:" plus a new GUID with no dashes, so it never collides. The test
        // row expires five minutes after creation.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $@"INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,EventKey,ExpiresAt,IsTest)
VALUES({tenant},{request.OutletId},'ZB_SMS_TEST',{phone},{shop},'Test',{"test:" + Guid.NewGuid().ToString("N")},DATEADD(minute,5,SYSUTCDATETIME()),1);", ct);
        await AuditAsync(tenant, "Test SMS", "Queued a test to the registered owner's number. Normal limits apply.", ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Queues a copy of a rejected message as a child attempt. The original row is never modified.
    /// </summary>
    public async Task RetryAsync(long id, CancellationToken ct)
    {
        RequireManager();
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Locks the source row for the rest of the transaction. A missing id yields an empty list,
        // whose SingleOrDefault of 0 is then reported as unavailable.
        var rows = await db.Database.SqlQuery<int>($"SELECT ClientTenantId Value FROM dbo.SmsOutbox WITH(UPDLOCK,HOLDLOCK) WHERE Id={id}").ToListAsync(ct);
        var tenant = rows.SingleOrDefault();
        if (tenant <= 0 || ResolveTenant(tenant) != tenant)
            throw new InvalidOperationException("The message is unavailable.");
        // The copy records ParentId and RetryNumber + 1, and keeps the original ExpiresAt. Its new
        // event key is retry:<id>, or auto-reminder:retry:<id> for automatic reminders. NOT EXISTS
        // on ParentId allows one child per message, and RetryNumber < 2 limits a chain to
        // original, retry 1, retry 2.
        var count = await db.Database.ExecuteSqlInterpolatedAsync(
            $@"INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt,ParentId,RetryNumber,IsTest)
SELECT ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,CONCAT(CASE WHEN EventKey LIKE 'auto-reminder:%' THEN 'auto-reminder:retry:' ELSE 'retry:' END,Id),ExpiresAt,Id,RetryNumber+1,IsTest
FROM dbo.SmsOutbox WHERE Id={id} AND ClientTenantId={tenant} AND Status='Rejected' AND TemplateCode NOT LIKE '%OTP%'
AND SecretPayload IS NULL AND RetryNumber<2 AND ExpiresAt>SYSUTCDATETIME() AND dbo.fn_SmsQueueAllowed(ClientTenantId,OutletId,TemplateCode,EventKey)=1
AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox WHERE ParentId={id});", ct);
        // Zero inserted rows means at least one condition in the filter failed; the message does
        // not say which.
        if (count == 0) throw new InvalidOperationException("Only unexpired, explicitly rejected non-OTP messages can be retried, at most twice.");
        await AuditAsync(tenant, "Retry requested", $"Message {id}; a new attempt will count against the allowance and budget.", ct);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Shapes for the raw scope and event queries in GetOwnerUsageAsync; they are mapped by column
    /// name.
    /// </summary>
    private sealed class SmsOwnerScopeRow { public int OutletId { get; set; } public string Name { get; set; } = ""; public bool Enabled { get; set; } }
    private sealed class SmsOwnerEventRow { public int OutletId { get; set; } public string TemplateCode { get; set; } = ""; public bool Enabled { get; set; } }

    /// <summary>
    /// Builds the owner's view of SMS usage. A superadmin is turned away here even though
    /// RequireOwner would admit one.
    /// </summary>
    public async Task<SmsOwnerUsageDto> GetOwnerUsageAsync(CancellationToken ct)
    {
        if (!user.RoleCode.Equals("OWNER", StringComparison.OrdinalIgnoreCase) || user.ClientTenantId is not > 0 || user.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only a client owner can view this SMS usage page.");
        var tenant = user.ClientTenantId.Value;
        var limits = await GetOperationsAsync(tenant, ct);
        // Plan and budget figures come from GetOperationsAsync. The outlet scopes are sorted by
        // name before mapping.
        var result = new SmsOwnerUsageDto
        {
            Enabled = await SmsAccess.AllowedAsync(db, tenant, null, ct),
            SubscriptionAllowed = await db.Database.SqlQuery<int>($"SELECT CONVERT(int,dbo.fn_SmsSubscriptionAllowed({tenant})) Value").SingleAsync(ct) == 1,
            ProviderAvailable = transport.IsAvailable,
            PlanCode = limits.PlanCode,
            MonthlySegments = limits.MonthlySegments,
            UsedSegments = limits.UsedSegments,
            MonthlySpendLimit = limits.MonthlySpendLimit,
            ReservedCost = limits.ReservedCost,
            Scopes = await db.Database.SqlQuery<SmsOwnerScopeRow>($@"SELECT o.Id OutletId,o.Name,CONVERT(bit,dbo.fn_SmsAllowed({tenant},o.Id)) Enabled
FROM dbo.Outlets o WHERE o.ClientTenantId={tenant} AND o.IsActive=1 AND o.IsDeleted=0").OrderBy(x => x.Name)
                .Select(x => new SmsOwnerScopeDto { OutletId = x.OutletId, Name = x.Name, Enabled = x.Enabled }).ToListAsync(ct)
        };
        // The client-wide scope is placed first with OutletId 0, ahead of the name-sorted outlets.
        result.Scopes.Insert(0, new SmsOwnerScopeDto { OutletId = 0, Name = "Client account", Enabled = result.Enabled });
        // Crosses scope 0 plus each active outlet with every event-module row. NULLIF turns scope
        // 0 back into a NULL outlet for the function, and an empty event key is passed.
        var events = await db.Database.SqlQuery<SmsOwnerEventRow>($@"SELECT s.OutletId,e.TemplateCode,CONVERT(bit,dbo.fn_SmsQueueAllowed({tenant},NULLIF(s.OutletId,0),e.TemplateCode,'')) Enabled
FROM (SELECT 0 OutletId UNION ALL SELECT Id FROM dbo.Outlets WHERE ClientTenantId={tenant} AND IsActive=1 AND IsDeleted=0) s
CROSS JOIN dbo.SmsEventModules e").ToListAsync(ct);
        // Outlet scopes hide the OTP, password-changed and subscription templates, which only the
        // client scope shows. A notification counts as enabled if any matching event row is
        // enabled. Modules left with no notifications are dropped.
        foreach (var scope in result.Scopes)
            scope.Modules = SmsModuleCatalog.All.Select(m => new SmsOwnerModuleDto { Name = m.Name, Notifications = m.Events.Where(code => scope.OutletId == 0 || (code != "ZB_LOGIN_OTP" && code != "ZB_PASSWORD_RESET_OTP" && code != "ZB_PASSWORD_CHANGED" && code != "ZB_SUBSCRIPTION_EXPIRY" && code != "ZB_SUBSCRIPTION_RENEWED")).Select(code => new SmsOwnerNotificationDto { Name = SmsTemplateCatalog.Get(code).Name, Enabled = events.Any(e => e.OutletId == scope.OutletId && e.TemplateCode == code && e.Enabled) }).ToList() }).Where(m => m.Notifications.Count > 0).ToList();
        // The 50 newest messages, with recipients masked and expired statuses computed the same
        // way as in GetAsync.
        result.Messages = await db.Database.SqlQuery<SmsOwnerMessageDto>($@"SELECT TOP(50) TemplateCode Notification,CASE WHEN LEN(Recipient)>4 THEN CONCAT('******',RIGHT(Recipient,4)) ELSE 'Unavailable' END Recipient,
CASE WHEN ExpiresAt<SYSUTCDATETIME() AND Status IN('Awaiting configuration','Pending') THEN 'Expired' ELSE Status END Status,CreatedAt
FROM dbo.SmsOutbox WHERE ClientTenantId={tenant} AND ArchivedAt IS NULL ORDER BY Id DESC").ToListAsync(ct);
        // Replaces each template code with its catalog name, falling back to a generic label for
        // unknown codes.
        foreach (var message in result.Messages)
            message.Notification = SmsTemplateCatalog.All.FirstOrDefault(t => t.Code == message.Notification)?.Name ?? "SMS notification";
        return result;
    }

    public async Task<SmsReminderPolicyDto> GetReminderPolicyAsync(CancellationToken ct)
    {
        RequireOwner();
        // A superadmin passes RequireOwner but has no tenant here and is rejected.
        if (user.ClientTenantId is not { } tenant) throw new UnauthorizedAccessException("Select the owner's account.");
        // Allowed reports whether enabling would currently be accepted. AssignedOutlets lists the
        // outlets that pass both the scheduled and payment-reminder functions.
        return new SmsReminderPolicyDto { Enabled = await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SmsReminderPolicies WHERE ClientTenantId={tenant} AND Enabled=1").SingleAsync(ct) > 0,
            Allowed = await ReminderAssignmentAllowedAsync(tenant, ct),
            AssignedOutlets = await db.Database.SqlQuery<string>($"SELECT Name Value FROM dbo.Outlets WHERE ClientTenantId={tenant} AND dbo.fn_SmsScheduledAllowed({tenant},Id)=1 AND dbo.fn_SmsMessageAllowed({tenant},Id,'ZB_PAYMENT_REMINDER')=1").ToListAsync(ct) };
    }

    /// <summary>
    /// Takes the reminder lock before the assignment check, so the check and the save happen under
    /// the same transaction. Disabling skips the check and always succeeds.
    /// </summary>
    public async Task SaveReminderPolicyAsync(SmsReminderPolicyDto request, CancellationToken ct)
    {
        RequireOwner();
        if (user.ClientTenantId is not { } tenant) throw new UnauthorizedAccessException("Select the owner's account.");
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await SmsPaymentReminders.LockAsync(db, ct);
        if (request.Enabled && !await ReminderAssignmentAllowedAsync(tenant, ct))
            throw new InvalidOperationException("The superadmin must assign scheduled payment reminders to this client and at least one outlet, and include them in the subscription.");
        await SaveReminderSettingAsync(tenant, request.Enabled, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// True when at least one of the tenant's outlet settings rows passes both the scheduled and
    /// payment-reminder functions. The COUNT comes back as a single row, tested with AnyAsync.
    /// </summary>
    private Task<bool> ReminderAssignmentAllowedAsync(int tenant, CancellationToken ct) => db.Database.SqlQuery<int>(
        $@"SELECT COUNT(*) Value FROM dbo.OutletSmsSettings WHERE ClientTenantId={tenant}
 AND dbo.fn_SmsScheduledAllowed({tenant},OutletId)=1 AND dbo.fn_SmsMessageAllowed({tenant},OutletId,'ZB_PAYMENT_REMINDER')=1").AnyAsync(x => x > 0, ct);

    /// <summary>
    /// Upserts the tenant's reminder flag and writes a fixed audit text. It runs in the caller's
    /// transaction, and both SaveServiceAsync and SaveReminderPolicyAsync call it.
    /// </summary>
    private async Task SaveReminderSettingAsync(int tenant, bool enabled, CancellationToken ct)
    {
        await db.Database.ExecuteSqlInterpolatedAsync(
            $@"MERGE dbo.SmsReminderPolicies WITH(HOLDLOCK) t USING(SELECT {tenant} ClientTenantId) s ON t.ClientTenantId=s.ClientTenantId
WHEN MATCHED THEN UPDATE SET Enabled={enabled},UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(ClientTenantId,Enabled) VALUES({tenant},{enabled});", ct);
        await AuditAsync(tenant,"Automatic payment reminders",enabled?"Enabled: days 7, 14 and 21; up to three weekly windows.":"Disabled",ct);
    }
}
