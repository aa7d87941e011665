/*
 * Describes the browser shell for the local workspace with fixed labels and a default route. The
 * device class is inferred from the request's User-Agent, and test naming follows the
 * "RuntimeEnvironment" setting.
 */
using POS.Shared.Services;

namespace POS.OutletHub.Services;

public sealed class LocalWorkspaceShellProfile(
    Microsoft.AspNetCore.Http.IHttpContextAccessor context,
    Microsoft.Extensions.Configuration.IConfiguration configuration) : IAppShellProfile
{
    /// <summary>
    /// With no current HttpContext this is empty, so every device check is false and IsDesktopLike
    /// is true.
    /// </summary>
    private string UserAgent => context.HttpContext?.Request.Headers.UserAgent.ToString().ToLowerInvariant() ?? string.Empty;

    public string AppCode => "OUTLET_BROWSER";
    public string ShellClass => "app-outlet-browser";
    public string DefaultAuthenticatedRoute => "/pos";
    /// <summary>
    /// Tablet wins first; for example, an Android agent with "mobile" is a phone, one without it is
    /// a tablet.
    /// </summary>
    public bool IsPhone => !IsTablet && (UserAgent.Contains("mobile") || UserAgent.Contains("iphone"));
    public bool IsTablet => UserAgent.Contains("ipad") || UserAgent.Contains("tablet") || (UserAgent.Contains("android") && !UserAgent.Contains("mobile"));
    public bool IsDesktopLike => !IsPhone && !IsTablet;
    public string WorkspaceLabel => "Offline browser POS";
    public string NavigationHint => "Using the Outlet Hub local database";
    public bool SupportsOutletHub => false;
    public bool IsTest => string.Equals(configuration["RuntimeEnvironment"], "Test", StringComparison.OrdinalIgnoreCase);
    public string ProductName => IsTest ? "GaldaNo Offline Test" : "GaldaNo Offline";
    public string ProductVersion => typeof(LocalWorkspaceShellProfile).Assembly.GetName().Version?.ToString(3) ?? "1.0";
    public string PlatformLabel => IsTest ? "Test Outlet Hub browser · Isolated" : "Outlet Hub browser · Offline";
}
