/*
 * Guards the outlet hub's request pipeline and runs its recurring-posting cycle. The action filter
 * answers cloud-only routes with a 503 and an explanation. It makes every other state-changing
 * request first hold the process lease and then pass the recovery check. The background worker
 * wakes about once a minute and acts only on a configured Primary hub that has both a tenant and
 * an outlet. It then takes the same lease, passes the recovery check and scopes the database
 * session to the tenant. Finally it posts due auto-post recurring rules under the tenant's first
 * active owner.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Services;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace POS.OutletHub;

/// <summary>
/// Route checks run in order, and the first match sets context.Result and returns without calling
/// next, so the action never runs. A null path value is treated as an empty string. Reads (GET,
/// HEAD, OPTIONS) and the /api/auth and /api/outlet-hub prefixes skip the write checks. Every other
/// request confirms the lease before the recovery check, both tied to the request's abort token.
/// For example, POST /api/orders goes through both checks, while even a GET to /api/sms gets the
/// 503, because the messaging check comes before the method test.
/// </summary>
public sealed class OutletRecoveryWriteFilter(OutletRecoveryService recovery, OutletProcessLease lease) : IAsyncActionFilter { public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next){var http=context.HttpContext.Request; if(http.Path.StartsWithSegments("/api/shared-expenses")){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Shared expenses need Cloud",detail="Connect to Cloud to request a correction or view all outlet acknowledgements. Local expense reports remain available."}){StatusCode=503};return;} if(http.Path.StartsWithSegments("/api/sms")||http.Path.StartsWithSegments("/api/account-recovery")||http.Path.StartsWithSegments("/api/outlet-sync/credit-sms")){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Messaging needs Cloud",detail="Connect to Cloud to manage messaging, send customer reminders or recover an account."}){StatusCode=503};return;} if(http.Path.StartsWithSegments("/api/outlet-stock-transfers/configuration")){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Transfer mapping needs Cloud",detail="Connect to Cloud to configure matching source and destination items. Accepted mappings synchronize to the outlets for offline use."}){StatusCode=503};return;} if(http.Path.StartsWithSegments("/api/custom-orders/settings")){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Custom-order configuration needs Cloud",detail="Connect to Cloud to configure the custom-order booking channel. Accepted settings synchronize to this outlet for offline use."}){StatusCode=503};return;} if(http.Path.StartsWithSegments("/api/customer-links/public")||http.Path.StartsWithSegments("/api/customer-links/manage")||http.Path.StartsWithSegments("/api/customer-links/response-review")){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Customer verification needs Cloud",detail="Connect to Cloud to verify customer links or manage sharing."}){StatusCode=503};return;} if(OutletEndpointRoutingPolicy.IsCloudManagedWrite(http.Path.Value??"",http.Method)){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Shared configuration needs Cloud",detail="Connect to the internet to update shared catalog and repair configuration. The outlet receives accepted changes through configuration synchronization."}){StatusCode=503};return;} if(OutletEndpointRoutingPolicy.IsCloudAccountingRoute(http.Path.Value??"")){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Accounting administration needs Cloud",detail="Connect to the internet to manage tenant accounting periods, integrations, approval policies or consolidated audit packages through GaldaNo Cloud."}){StatusCode=503};return;} if(http.Path.StartsWithSegments("/api/payment-providers")){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Payment verification needs Cloud",detail="Connect to the internet to open payment connections or verify a provider payment through GaldaNo Cloud."}){StatusCode=503};return;} if(OutletEndpointRoutingPolicy.IsCloudControlPlaneRoute(http.Path.Value??"")){context.Result=new Microsoft.AspNetCore.Mvc.ObjectResult(new{message="Cloud administration required",detail="This operation belongs to GaldaNo Cloud and is unavailable through the local Outlet Hub. Connect to the internet and retry."}){StatusCode=503};return;} if(!(http.Method is "GET" or "HEAD" or "OPTIONS")&&!http.Path.StartsWithSegments("/api/auth")&&!http.Path.StartsWithSegments("/api/outlet-hub")){await lease.EnsureHeldAsync(context.HttpContext.RequestAborted); await recovery.EnsureWritesAllowedAsync(context.HttpContext.RequestAborted);} await next();}}

/// <summary>
/// Loops until the host stops. A failed cycle is only logged as a warning, and the loop still waits
/// one minute before the next try, so one bad cycle does not end the service. Cancellation during
/// shutdown breaks out of either the cycle or the delay instead of being logged.
/// </summary>
public sealed class OutletRecurringWorker(IServiceScopeFactory scopes,OutletProcessLease lease,OutletHubRuntimeState runtime,IOptions<OutletHubOptions>options,ILogger<OutletRecurringWorker>logger):BackgroundService{protected override async Task ExecuteAsync(CancellationToken stoppingToken){while(!stoppingToken.IsCancellationRequested){try{await Process(stoppingToken);}catch(OperationCanceledException)when(stoppingToken.IsCancellationRequested){break;}catch(Exception ex){logger.LogWarning(ex,"Outlet recurring cycle needs attention; due dates retained for retry.");}try{await Task.Delay(TimeSpan.FromMinutes(1),stoppingToken);}catch(OperationCanceledException)when(stoppingToken.IsCancellationRequested){break;}}}
/// <summary>
/// Each cycle gets a fresh DI scope, so its state store and DbContext are disposed when it ends. It
/// silently does nothing unless the hub is configured, its role is exactly "Primary", and both
/// tenant and outlet ids are set. The connection is opened by hand so the session-context values
/// set next stay on the one connection used by every later query and save in this cycle; the
/// finally block closes it.
/// </summary>
private async Task Process(CancellationToken ct){await using var scope=scopes.CreateAsyncScope(); var state=scope.ServiceProvider.GetRequiredService<OutletHubStateStore>(); var scope0=await state.GetOperationalScopeAsync(ct); if(!scope0.Configured||scope0.ServerRole!="Primary") return; if(scope0.ClientTenantId is not int tenantId||scope0.OutletId is not int outletId) return; await lease.EnsureHeldAsync(ct); await state.EnsureRecoveryWritesAllowedAsync(ct); var db=scope.ServiceProvider.GetRequiredService<PosDbContext>(); await db.Database.OpenConnectionAsync(ct); try{await db.Database.ExecuteSqlInterpolatedAsync($"EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value={tenantId}; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;",ct);
// The owner chosen is the active OWNER with the lowest Id, and without one the cycle stops with a
// warning. The rule query takes at most 100 due rules, earliest NextRunDate first with Id as the
// tiebreak. A rule due yesterday with no EndDate qualifies, while one whose EndDate is before its
// NextRunDate is skipped. The lease is rechecked before each rule. A failing rule is logged and
// its failure recorded, and a failure to record only warns, so the remaining rules still run.
// Cancellation is rethrown.
var owner=await db.Database.SqlQuery<int?>($"SELECT TOP(1) Id AS Value FROM dbo.AuthUsers WHERE ClientTenantId={tenantId} AND IsActive=1 AND RoleCode=N'OWNER' ORDER BY Id").SingleOrDefaultAsync(ct); if(owner is null){logger.LogWarning("Recurring expenses need an active owner identity for authorized synchronization.");return;} var user=new ScheduledUser(owner.Value,tenantId,outletId); var guard=new OutletHubOperationalModeGuard(state,runtime,user,db); await guard.EnsureCloudWriteAllowedAsync(outletId,ct); var repo=new FinancialAccountRepository(db,new OutletOfflineOperationRecorder(state,db,user,options),guard); var scheduledRuleIds=await db.Database.SqlQuery<Guid>($"SELECT TOP(100) SyncId AS Value FROM dbo.RecurringFinancialRules WHERE ClientTenantId={tenantId} AND OutletId={outletId} AND IsActive=1 AND AutoPost=1 AND NextRunDate<=CONVERT(date,SYSUTCDATETIME()) AND (EndDate IS NULL OR EndDate>=NextRunDate) ORDER BY NextRunDate,Id").ToListAsync(ct); foreach(var ruleId in scheduledRuleIds){await lease.EnsureHeldAsync(ct); try{await repo.PostRecurringOccurrenceAsync(tenantId,outletId,ruleId,DateTime.UtcNow.Date,ct);}catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}catch(Exception ex){logger.LogError(ex,"Recurring rule {Rule} failed; due date retained for retry.",ruleId); try{await repo.RecordRecurringFailureAsync(tenantId,outletId,ruleId,ct);}catch(Exception auditEx){logger.LogWarning(auditEx,"Could not save recurring failure status for {Rule}.",ruleId);}}}}finally{await db.Database.CloseConnectionAsync();}}
/// <summary>
/// Identity that scheduled posting acts under: it carries the owner's user id, the tenant and the
/// single outlet. It reports no super-admin rights, no staff id and no permission codes, and
/// HasPermission always returns false.
/// </summary>
private sealed class ScheduledUser(int owner,int tenant,int outlet):POS.Application.Interfaces.Services.ICurrentUserContext{public bool IsSuperAdmin=>false;public int? UserId=>owner;public int? StaffUserId=>null;public string? RoleCode=>"SCHEDULER";public string DisplayName=>"Recurring scheduler";public int? ClientTenantId=>tenant;public System.Collections.Generic.IReadOnlyList<int> OutletIds=>[outlet];public System.Collections.Generic.IReadOnlyList<string> PermissionCodes=>[];public bool HasPermission(string permissionCode)=>false;}}
