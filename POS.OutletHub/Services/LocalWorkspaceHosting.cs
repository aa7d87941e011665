/*
 * Registers what the local workspace needs. It reads the listen URL and an optional API base from
 * configuration and resolves them into one validated API address. It then wires Razor components,
 * per-circuit auth and storage services, one shared connectivity service and a named API
 * HttpClient, all pointing at that address.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using POS.Shared.Services;
using POS.Web.Services;

namespace POS.OutletHub.Services;

public static class LocalWorkspaceHosting
{
    /// <summary>
    /// Applies to the named "POS.Api" client; hub status calls use their own five-second client
    /// instead.
    /// </summary>
    public static readonly TimeSpan LocalApiRequestTimeout = TimeSpan.FromMinutes(2);

    public static void AddLocalWorkspace(this IServiceCollection services, IConfiguration configuration)
    {
        var listenUrl = configuration["OutletHub:ListenUrl"] ?? "http://0.0.0.0:5167";
        var configuredApiBase = configuration["OutletHub:WorkspaceApiBaseUrl"];
        var api = ResolveApiBaseAddress(listenUrl, configuredApiBase);

        services.AddHttpContextAccessor();
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddMudServices(options => options.SnackbarConfiguration.PositionClass = "mud-snackbar-location-bottom-center");
        services.AddScoped<ProtectedLocalStorage>();
        services.AddScoped<ProtectedSessionStorage>();
        services.AddScoped<AuthSessionState>();
        services.AddScoped<AuthenticationStateProvider, PosAuthenticationStateProvider>();
        services.AddScoped<IClientAuthService, ClientAuthService>();
        services.AddScoped<IAppShellProfile, LocalWorkspaceShellProfile>();
        // A singleton, so every circuit shares one connectivity instance and its profile, while
        // auth services are scoped per circuit.
        services.AddSingleton<IOutletConnectivityService>(_ => new LocalWorkspaceConnectivityService(api));
        services.AddSingleton<IDeviceUpdateService, NoDeviceUpdateService>();

        services.AddHttpClient("POS.Api", client =>
        {
            client.BaseAddress = api;
            client.Timeout = LocalApiRequestTimeout;
        });
        services.AddPosSharedServices();
    }

    public static Uri ResolveApiBaseAddress(string listenUrl, string? configured)
    {
        var listenAddress = new Uri(listenUrl.Split(';')[0], UriKind.Absolute);
        var apiBase = string.IsNullOrWhiteSpace(configured)
            ? new UriBuilder(listenAddress) { Host = "localhost", Path = "/" }.Uri
            : new Uri(configured, UriKind.Absolute);

        if (!apiBase.IsLoopback
            || apiBase.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(apiBase.UserInfo)
            || !string.IsNullOrEmpty(apiBase.Query)
            || !string.IsNullOrEmpty(apiBase.Fragment)
            || apiBase.AbsolutePath != "/")
        {
            throw new InvalidOperationException("The outlet browser API must be the local Hub's loopback HTTP(S) root address.");
        }
        return apiBase;
    }
}
