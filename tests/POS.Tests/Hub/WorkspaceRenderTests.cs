using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging.Abstractions;
using POS.OutletHub.Components;
using POS.Shared.Services;
using POS.Tests.Admin;

namespace POS.Tests.Hub;

/// <summary>
/// Renders the workspace's route tree on the server, as the first request sees it before the
/// browser connects.
/// </summary>
[Collection("Hub host")]
public class WorkspaceRenderTests
{
    private sealed class SignedOut : AuthenticationStateProvider
    {
        public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
            Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity())));
    }

    [Fact]
    public async Task The_first_render_shows_the_loader_until_the_session_is_restored()
    {
        var auth = Fake<IClientAuthService>.Create();
        var services = new ServiceCollection()
            .AddSingleton(auth.Object)
            .AddSingleton<AuthenticationStateProvider, SignedOut>()
            .AddLogging()
            .BuildServiceProvider();
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);

        var html = await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<WorkspaceRoutes>()).ToHtmlString());

        Assert.Contains("Restoring outlet session...", html);
        // Restoring waits for the browser: nothing asks for the user while prerendering.
        Assert.Empty(auth.CallsTo(nameof(IClientAuthService.GetCurrentUserAsync)));
    }

    [Fact]
    public async Task The_hub_serves_the_scripts_that_the_workspace_page_loads()
    {
        // The static assets as the Hub's start maps them, from the manifest its build writes.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(WorkspaceApp).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        await using var app = builder.Build();
        app.MapStaticAssets();
        var served = ((IEndpointRouteBuilder)app).DataSources.SelectMany(source => source.Endpoints)
            .OfType<RouteEndpoint>().Select(endpoint => endpoint.RoutePattern.RawText).ToList();

        Assert.Contains("_framework/blazor.web.js", served);
        Assert.Contains("_content/MudBlazor/MudBlazor.min.js", served);
    }
}
