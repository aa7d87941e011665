/*
 * Runs a background check for newer outlet-hub releases, once at startup and then every four
 * hours, unless the session is a loopback Development one. Each check needs the database to be
 * ready and the hub not to be permanently local-only. It then reads a release manifest and records
 * any newer release in the shared runtime state, marked required where the manifest demands it.
 * HTTP failures and cancellations are logged at debug level, and the timer loop goes on.
 */
using System.Net.Http.Json;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using POS.Infrastructure.Data;

using POS.Shared.Dtos;

namespace POS.OutletHub;
/// <summary>
/// The bypass needs all three at once: a Development environment, AllowLocalCloudApi, and an
/// absolute loopback CloudApiBaseUrl. Otherwise the first check runs straight away, before the
/// first four-hour tick.
/// </summary>
public sealed class OutletHubUpdateWorker(IHttpClientFactory httpClientFactory,IServiceScopeFactory scopeFactory,OutletHubRuntimeState runtimeState,IHostEnvironment environment,IOptions<OutletHubOptions> options,ILogger<OutletHubUpdateWorker>logger):BackgroundService{private const string ManifestUrl="https://downloads.example/downloads/latest.json";protected override async Task ExecuteAsync(CancellationToken stoppingToken){if(IsLocalDevelopmentSession(environment,options.Value)){logger.LogInformation("Outlet Hub production update enforcement is disabled for this explicitly enabled loopback Development session.");return;}await CheckAsync(stoppingToken);using var timer=new PeriodicTimer(TimeSpan.FromHours(4));while(await timer.WaitForNextTickAsync(stoppingToken))await CheckAsync(stoppingToken);}static bool IsLocalDevelopmentSession(IHostEnvironment hostEnvironment,OutletHubOptions hubOptions)=>hostEnvironment.IsDevelopment()&&hubOptions.AllowLocalCloudApi&&Uri.TryCreate(hubOptions.CloudApiBaseUrl,UriKind.Absolute,out var cloudApiUri)&&cloudApiUri.IsLoopback;
private async Task CheckAsync(CancellationToken cancellationToken){try{if(!runtimeState.DatabaseReady)return;using var scope=scopeFactory.CreateScope();
// A hub that the operator has made permanently local-only skips the update check.
var status=await scope.ServiceProvider.GetRequiredService<OutletHubStateStore>().GetStatusAsync(runtimeState.DatabaseReady,runtimeState.CloudReachable,cancellationToken);if(status.IsPermanentLocalOnly)return;
// The Unix-seconds query value gives each request a distinct URL, so a cached manifest is not
// reused.
var client=httpClientFactory.CreateClient("OutletHub.Cloud");var manifest=await client.GetFromJsonAsync<DeviceReleaseManifestDto>($"{ManifestUrl}?product=outlet-hub&t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",cancellationToken);
var update=manifest?.Products.FirstOrDefault(item=>item.Id=="outlet-hub");
var current=typeof(OutletHubUpdateWorker).Assembly.GetName().Version?.ToString()??"0.0";if(update is not null&&IsNewer(update.Version,current)&&Uri.TryCreate(update.Url,UriKind.Absolute,out var uri)&&uri.Scheme=="https"){var required=update.IsRequired||(!string.IsNullOrWhiteSpace(update.MinimumSupportedVersion)&&IsNewer(update.MinimumSupportedVersion,current));runtimeState.SetUpdate(update.Version,update.Url,update.Sha256,required);logger.LogWarning(required?"Required Outlet Hub update {Version} is available. New local writes are paused until upgrade.":"Outlet Hub update {Version} is available.",update.Version);}}catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException){logger.LogDebug(ex,"Outlet Hub update check is temporarily unavailable.");}}
/// <summary>
/// Text after the first '-' or '+' is dropped, so "2.1.0-beta" compares as 2.1.0. Null or
/// unparseable text becomes 0.0, so an unparseable candidate is never newer.
/// </summary>
private static bool IsNewer(string candidate,string current){Version Parse(string value)=>Version.TryParse((value??"").Split('-','+')[0],out var v)?v:new(0,0);return Parse(candidate)>Parse(current);}}
