/*
 * Configures and starts the outlet hub's web host, then prepares its local database before it
 * serves requests. Startup progress goes to a log file through WriteStartupLog, which reads the
 * startupLogDirectory and startupLogPath variables; those switch to a test folder once
 * configuration reports a Test runtime. Installer maintenance mode is decided once, before
 * services are registered: it withholds the background workers and puts a 503 gate in front of
 * everything except the health probes. After the host is built, pending migrations are listed,
 * initialisation runs, and the schema must match the newest migration in this build. Local state
 * stores are then initialised and the runtime is flagged ready. With --installer-initialize-only,
 * the process exits at that point instead of running as a service.
 */
using POS.Api;
using POS.Api.Auth;
using POS.OutletHub;
using POS.Application;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.OutletHub.Services;
using POS.Api.Filters;
using POS.Api.Health;
using POS.Api.Middleware;
using POS.Shared.Components.Pages;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Net;
using System.Threading.RateLimiting;
using System.Reflection;

// Early, side-effect-light diagnostics. Test runtimes switch to their own
// log folder once host configuration is loaded.
var startupLogDirectory = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "Syrenix Software",
    "GaldaNo Outlet Hub Logs");
var startupLogPath = Path.Combine(startupLogDirectory, "hub-startup.log");

try
{
    var installerInitializeOnly = args.Any(argument =>
        string.Equals(argument, "--installer-initialize-only", StringComparison.OrdinalIgnoreCase));
    var webApplicationArguments = args
        .Where(argument => !string.Equals(
            argument,
            "--installer-initialize-only",
            StringComparison.OrdinalIgnoreCase))
        .ToArray();

    // The content root is the executable's folder rather than the working directory, so
    // configuration and static files are found even when the process is started as a service.
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = webApplicationArguments,
        ContentRootPath = AppContext.BaseDirectory
    });

    // Until this check runs, failures are logged to the normal folder; only the messages written
    // after it reach the test folder.
    if (string.Equals(
            builder.Configuration["RuntimeEnvironment"],
            "Test",
            StringComparison.OrdinalIgnoreCase))
    {
        startupLogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Syrenix Software",
            "GaldaNo Outlet Hub Test Logs");
        startupLogPath = Path.Combine(startupLogDirectory, "hub-startup.log");
    }

    WriteStartupLog("Outlet Hub process started.");
    WriteStartupLog("Host configuration loaded.");

    // An installer-only run stays an ordinary console process, so it can finish and exit rather
    // than registering with the service manager.
    if (!installerInitializeOnly)
        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = builder.Configuration["OutletHub:ServiceDisplayName"]
                                  ?? "GaldaNo Outlet Hub";
        });

    // The fallback binds port 5167 on all IPv4 interfaces, so devices on the LAN can reach the
    // hub.
    builder.WebHost.UseUrls(
        builder.Configuration["OutletHub:ListenUrl"] ?? "http://0.0.0.0:5167");

    // This is read once, so maintenance mode applies for the whole life of the process; leaving it
    // requires a restart.
    var maintenanceActive = OutletHubInstallerMaintenanceState.IsActive(
        builder.Configuration,
        AppContext.BaseDirectory);

builder.Services.Configure<OutletHubOptions>(
    builder.Configuration.GetSection("OutletHub"));
builder.Services.Configure<OutletHubBackupOptions>(
    builder.Configuration.GetSection("OutletHubBackup"));
builder.Services.Configure<TestDatabaseOptions>(
    builder.Configuration.GetSection(TestDatabaseOptions.SectionName));
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddScoped<PlatformMaintenanceService>();
builder.Services.AddScoped<ICurrentUserContext, CurrentUserContext>();
builder.Services.AddAuthentication("PosSession")
    .AddScheme<AuthenticationSchemeOptions, SessionAuthenticationHandler>(
        "PosSession", _ => { });
builder.Services.AddAuthorization();
POS.OutletHub.Services.LocalWorkspaceHosting.AddLocalWorkspace(
    builder.Services,
    builder.Configuration);
// Authorization policies are built by the provider, and requirements are checked by the handler,
// both registered as singletons.
builder.Services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
builder.Services.AddSingleton<IAuthorizationHandler, PermissionAuthorizationHandler>();
builder.Services.AddControllers(options =>
{
    // A global AuthorizeFilter requires an authenticated user for every controller action, except
    // those marked to allow anonymous access.
    options.Filters.Add(new Microsoft.AspNetCore.Mvc.Authorization.AuthorizeFilter());
    options.Filters.Add<ApiExceptionFilter>();
    options.Filters.Add<OutletRecoveryWriteFilter>();
}).AddApplicationPart(typeof(POS.Api.Controllers.AuthController).Assembly);
// The tags separate the probes: /health/live runs only "self", and /health/ready runs only the
// database check.
builder.Services.AddHealthChecks()
    .AddCheck("self", () => HealthCheckResult.Healthy("GaldaNo Outlet Hub is running."), tags: ["live"])
    .AddCheck<DatabaseReadinessHealthCheck>("database", tags: ["ready"]);
builder.Services.AddCors(options => options.AddPolicy("outlet-lan", policy =>
    policy.AllowAnyHeader().AllowAnyMethod().SetIsOriginAllowed(origin =>
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        return uri.Host is "localhost" or "127.0.0.1"
            || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(uri.Host, out var ip) && IsPrivateLanAddress(ip);
    })));

// This policy allows only the three listed origins, and only for GET. Unlike "outlet-lan" it is
// not applied globally, so it takes effect only where it is named.
builder.Services.AddCors(options => options.AddPolicy("portal-discovery", policy =>
    policy.WithOrigins(
              "https://galdano.example",
              "https://www.galdano.example",
              "http://localhost:5203")
          .WithMethods("GET")));

// Cloud synchronisation uses a dedicated client with a longer timeout and
// automatic response decompression.
builder.Services.AddHttpClient("OutletHub.Cloud", client =>
{
    // This general client gives up after 10 seconds. The sync client below allows five minutes and
    // decompresses gzip, deflate and Brotli responses.
    client.Timeout = TimeSpan.FromSeconds(10);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("GaldaNo-OutletHub/1.0");
});
builder.Services.AddHttpClient("OutletHub.Cloud.Sync", client =>
{
    client.Timeout = TimeSpan.FromMinutes(5);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("GaldaNo-OutletHub/1.0");
}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
{
    AutomaticDecompression =
        DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
});
builder.Services.AddSingleton<POS.OutletHub.OutletHubRuntimeState>();
builder.Services.AddSingleton<POS.OutletHub.OutletHubBackupService>();
builder.Services.AddSingleton<POS.OutletHub.OutletHubPairingService>();
builder.Services.AddSingleton<POS.OutletHub.OutletHubLanAddressResolver>();
builder.Services.AddScoped<POS.OutletHub.OutletHubStateStore>();
builder.Services.AddScoped<POS.OutletHub.OutletHubDeviceStore>();
builder.Services.AddScoped<ILocalDeviceAuthenticationService, POS.OutletHub.OutletHubDeviceAuthenticationService>();
builder.Services.AddScoped<POS.OutletHub.OutletPrintAuthenticationService>();
builder.Services.AddScoped<ILocalPrintAuthenticationService>(provider =>
    provider.GetRequiredService<POS.OutletHub.OutletPrintAuthenticationService>());
builder.Services.AddScoped<POS.OutletHub.OutletBootstrapStore>();
builder.Services.AddScoped<POS.OutletHub.OutletBootstrapService>();
builder.Services.AddScoped<IOutletHubTransactionBarrier, OutletMasterSyncTransactionInterceptor>();
builder.Services.AddSingleton<POS.OutletHub.OutletProcessLease>();
// The lease is built by a factory from the singleton, so the hosted service and any consumer share
// one object.
builder.Services.AddHostedService(provider => provider.GetRequiredService<POS.OutletHub.OutletProcessLease>());
// In maintenance mode none of these six workers are registered. The process lease is registered
// above this check, so it still runs.
if (!maintenanceActive)
{
    builder.Services.AddHostedService<POS.OutletHub.OutletHubSyncWorker>();
    builder.Services.AddHostedService<POS.OutletHub.HubCreditSmsWorker>();
    builder.Services.AddHostedService<POS.OutletHub.OutletRecurringWorker>();
    builder.Services.AddHostedService<POS.OutletHub.OutletHubDiscoveryWorker>();
    builder.Services.AddHostedService<POS.OutletHub.OutletHubBackupWorker>();
    builder.Services.AddHostedService<POS.OutletHub.OutletHubUpdateWorker>();
}
builder.Services.AddApplication().AddInfrastructure(builder.Configuration);
// The replay context is one scoped instance: outlet sync replays through it and the services read it.
builder.Services.AddScoped<OutletReplayContext>();
builder.Services.AddScoped<IOutletReplayContext>(provider => provider.GetRequiredService<OutletReplayContext>());
// The policies that the public and SMS endpoints name, each a fixed window per client address.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each policy keys a fixed one-minute window on the client's address. For example, a sixth
    // "sms-auth" request from one address within a minute gets 429. Connections without a remote
    // address share the single empty-string partition.
    foreach (var (policy, permits) in new[] { ("demo-request", 5), ("sms-auth", 5), ("public-document", 60) })
        options.AddPolicy(policy, context => RateLimitPartition.GetFixedWindowLimiter(
            context.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
            _ => new FixedWindowRateLimiterOptions { PermitLimit = permits, Window = TimeSpan.FromMinutes(1) }));
});
builder.Services.AddScoped<IOfflineOperationRecorder, POS.OutletHub.OutletOfflineOperationRecorder>();
builder.Services.AddScoped<IOutletOperationalModeGuard, POS.OutletHub.OutletHubOperationalModeGuard>();

var app = builder.Build();
POS.OutletHub.OutletHubConsoleEndpoints.MapOutletHubConsole(app);

WriteStartupLog("Application services built; preparing the local database.");

if (maintenanceActive)
{
    WriteStartupLog(
        "Installer maintenance mode is active; business requests and synchronization are disabled until installation is committed.");
    // This gate is registered before every other middleware, so it answers first. Only GET
    // requests to the two health paths reach the rest of the pipeline; everything else, static
    // files included, gets a problem+json 503.
    app.Use(async (context, next) =>
    {
        var path = context.Request.Path.Value ?? string.Empty;
        if (HttpMethods.IsGet(context.Request.Method) &&
            (string.Equals(path, "/health/live", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(path, "/health/ready", StringComparison.OrdinalIgnoreCase)))
        {
            await next();
            return;
        }

        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        context.Response.ContentType = "application/problem+json";
        await context.Response.WriteAsJsonAsync(new
        {
            title = "Outlet Hub installation is being verified",
            detail = "Business writes and synchronization remain paused until the installer atomically commits this runtime and database upgrade."
        });
    });
}

// Authentication runs before the tenant entitlement middleware, so that middleware can see the
// resolved user. Antiforgery follows authorization, as the framework requires.
app.UseMiddleware<TestEnvironmentBoundaryMiddleware>();
app.UseDefaultFiles();
app.UseStaticFiles();
app.UseCors("outlet-lan");
app.UseRateLimiter();
app.UseAuthentication();
app.UseMiddleware<TenantEntitlementMiddleware>();
app.UseAuthorization();
app.UseAntiforgery();
app.MapStaticAssets();
// The component host is anonymous at endpoint level. Controllers still carry the global authorize
// filter.
app.MapRazorComponents<POS.OutletHub.Components.WorkspaceApp>()
    .AddAdditionalAssemblies(typeof(DashboardPage).Assembly)
    .AddInteractiveServerRenderMode()
    .AllowAnonymous();
app.MapControllers();
app.MapHealthChecks("/health/live", new HealthCheckOptions { Predicate = registration => registration.Tags.Contains("live") })
    .AllowAnonymous();
app.MapHealthChecks("/health/ready", new HealthCheckOptions { Predicate = registration => registration.Tags.Contains("ready") })
    .AllowAnonymous();

// Apply every pending EF migration before the verified runtime/schema commit
// lets business writes resume. The check runs twice so installer startups
// show whether initialization was actually needed and so startup logs prove
// the database reached the migration embedded in this runtime.
using (var migrationScope = app.Services.CreateScope())
{
    var database = migrationScope.ServiceProvider.GetRequiredService<PosDbContext>();
    // This count is taken before initialisation, so the log shows whether an upgrade was actually
    // needed.
    var pendingBeforeMigration = (await database.Database.GetPendingMigrationsAsync()).ToArray();
    WriteStartupLog(pendingBeforeMigration.Length == 0
        ? "Outlet database schema is current; no migrations are required."
        : $"Applying {pendingBeforeMigration.Length} pending outlet database migration(s): {string.Join(", ", pendingBeforeMigration)}");
}

await app.Services.InitialiseDatabaseAsync();
WriteStartupLog("Entity Framework database initialization completed.");

using (var migrationScope = app.Services.CreateScope())
{
    var database = migrationScope.ServiceProvider.GetRequiredService<PosDbContext>();
    var availableMigrations = database.Database.GetMigrations().ToArray();
    var appliedMigrations = (await database.Database.GetAppliedMigrationsAsync()).ToArray();
    var pendingAfterMigration = (await database.Database.GetPendingMigrationsAsync()).ToArray();

    // If any migration is still pending after initialisation, startup stops. The catch block logs
    // the error and rethrows it.
    if (pendingAfterMigration.Length > 0)
        throw new InvalidOperationException(
            $"Outlet Hub cannot start because {pendingAfterMigration.Length} local database migration(s) " +
            $"remain pending after upgrade: {string.Join(", ", pendingAfterMigration)}");

    // Both lists are in migration order. If the build's last migration is B but the database's
    // last applied migration is A, startup fails. That includes a database that has applied a
    // migration this build does not contain. If neither side has any migrations, both values are
    // null and the check passes.
    var expectedMigration = availableMigrations.LastOrDefault();
    var latestMigration = appliedMigrations.LastOrDefault();
    if (!string.Equals(expectedMigration, latestMigration, StringComparison.Ordinal))
        throw new InvalidOperationException(
            $"Outlet Hub local schema verification failed. Expected migration '{expectedMigration ?? "none"}', " +
            $"but the database reports '{latestMigration ?? "none"}'.");

    WriteStartupLog(latestMigration is null
        ? "Outlet database is ready without a recorded EF migration."
        : $"Outlet database schema is current at migration '{latestMigration}'.");

    if (latestMigration is not null)
    {
        var hubVersion = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(Program).Assembly.GetName().Version?.ToString()
            ?? "unknown";
        hubVersion = BoundedDiagnostic(hubVersion, 256);
        var machineName = BoundedDiagnostic(Environment.MachineName, 128);

        // The insert is skipped when the journal table does not exist. It is also skipped when
        // this migration and version pair is already recorded, so ordinary restarts add no rows.
        // The values are sent as SQL parameters.
        await database.Database.ExecuteSqlInterpolatedAsync($"""
            IF OBJECT_ID(N'dbo.OutletHubSchemaUpgradeJournal', N'U') IS NOT NULL
            AND NOT EXISTS
            (
                SELECT 1
                FROM dbo.OutletHubSchemaUpgradeJournal
                WHERE MigrationId = {latestMigration}
                  AND HubVersion = {hubVersion}
            )
            BEGIN
                INSERT dbo.OutletHubSchemaUpgradeJournal
                    (MigrationId, HubVersion, AppliedAtUtc, MachineName)
                VALUES
                    ({latestMigration}, {hubVersion}, SYSUTCDATETIME(), {machineName});
            END;
            """);

        WriteStartupLog($"Recorded Hub version '{hubVersion}' against database migration '{latestMigration}'.");
    }
}

using (var localStateScope = app.Services.CreateScope())
{
    // The state store and the device store are initialised before the status read that follows.
    await localStateScope.ServiceProvider
        .GetRequiredService<OutletHubStateStore>()
        .InitialiseAsync();
    await localStateScope.ServiceProvider
        .GetRequiredService<OutletHubDeviceStore>()
        .InitialiseAsync();

    var replicationStatus = await localStateScope.ServiceProvider
        .GetRequiredService<OutletHubStateStore>()
        .GetStatusAsync(true, false, CancellationToken.None);
    var connectionString = localStateScope.ServiceProvider
        .GetRequiredService<IConfiguration>()
        .GetConnectionString("DefaultConnection")
        ?? throw new InvalidOperationException("ConnectionStrings:DefaultConnection must be configured.");
    var changeFeedReader = new POS.Infrastructure.OutletCloudChangeFeed(connectionString);
        await changeFeedReader.RefreshCaptureAsync(false, CancellationToken.None);
    await localStateScope.ServiceProvider
        .GetRequiredService<POS.Infrastructure.OutletSchemaReplication>()
        .RefreshAsync(replicationStatus.HubRole == "Primary" && replicationStatus.IsPaired);
    // The flag is set on the singleton only after every database step above succeeds. A failure
    // leaves it false and ends startup through the catch block.
    localStateScope.ServiceProvider
        .GetRequiredService<POS.OutletHub.OutletHubRuntimeState>()
        .DatabaseReady = true;
}

// An installer run exits here, after migrations and state initialisation, without listening on any
// URL.
if (installerInitializeOnly)
{
    WriteStartupLog(
        "Installer initialization completed successfully; exiting before Windows service startup.");
    return;
}

WriteStartupLog("Outlet Hub is ready and listening for LAN and local health requests.");
app.Run();
}
catch (Exception ex)
{
    WriteStartupLog("Outlet Hub startup failed.", ex);
    // Let the Windows Service Control Manager record the failure.
    throw;
}

// Because this is a local function, it reads the log-path variables at call time, so it picks up
// the test folder once that is chosen. Each call creates the folder if needed and appends one line
// stamped with the local time and offset, followed by the exception text when one is given.
void WriteStartupLog(string message, Exception? exception = null)
{
    // This bootstrap log must never become a new reason the service cannot
    // start.
    try
    {
        Directory.CreateDirectory(startupLogDirectory);
        var details = exception is null
            ? string.Empty
            : Environment.NewLine + exception;
        File.AppendAllText(
            startupLogPath,
            $"[{DateTimeOffset.Now:O}] {message}{details}{Environment.NewLine}");
    }
    catch
    {
    }
}

bool IsPrivateLanAddress(IPAddress address)
{
    // IPv4 private (RFC1918) and loopback. Cloud-hosted origins
    // resolve to public ranges and remain unable to target a hub on this LAN.
    var bytes = address.GetAddressBytes();
    if (bytes.Length != 4) return false;
    return bytes[0] is 10 or 127
        || (bytes[0] == 192 && bytes[1] == 168)
        || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
}

// A null, empty or whitespace value becomes "unknown". Other values are trimmed and cut to the
// limit, so a 300-character version keeps its first 256 characters before it is written to the
// journal.
string BoundedDiagnostic(string? value, int maximumLength)
{
    var normalised = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
    return normalised.Length <= maximumLength ? normalised : normalised[..maximumLength];
}
