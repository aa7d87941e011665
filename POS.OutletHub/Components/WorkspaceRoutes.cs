/*
 * Renders the app's route tree inside a cascading authentication state, but shows a loading
 * indicator instead of a router until the first render has tried to restore the signed-in user
 * through the injected auth service. Once that attempt ends, whether it worked or failed, a ready
 * flag is set and a re-render swaps in a router over the workspace assembly and the shared pages
 * assembly. Each matched route is first rewritten so the landing page shows the login page. Pages
 * marked allow-anonymous render directly with the main layout; all others go through an
 * authorizing route view with a fallback component.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Authorization;
using POS.Shared.Components.Layout;
using POS.Shared.Components.Pages;
using POS.Shared.Components.Shared;
using POS.Shared.Services;
using RouteData = Microsoft.AspNetCore.Components.RouteData;

namespace POS.OutletHub.Components;

/// <summary>
/// The shared workspace route tree, bound to the assembly that defines the concrete
/// <see cref="WorkspaceApp"/> component.
/// </summary>
public class WorkspaceRoutes : ComponentBase
{
    /// <summary>
    /// Starts false and is set to true only in the first-render pass of OnAfterRenderAsync, so the
    /// loader shows once per component instance.
    /// </summary>
    private bool _ready;

    [Inject]
    private IClientAuthService Auth { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.CascadingAuthenticationState>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // Returning early means no router, and so no authorization check on a page, exists
            // before the session restore attempt has run.
            if (!_ready)
            {
                __builder2.OpenComponent<POS.Shared.Components.Shared.GaldaNoLoader>(2);
                __builder2.AddComponentParameter(3, "Message", "Restoring outlet session...");
                __builder2.CloseComponent();
                return;
            }

            __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(4);
            // Routable components are looked up in the assembly holding WorkspaceApp and also in
            // the shared pages assembly.
            __builder2.AddComponentParameter(5, "AppAssembly", typeof(WorkspaceApp).Assembly);
            __builder2.AddComponentParameter(6, "AdditionalAssemblies", new[] { typeof(DashboardPage).Assembly });
            __builder2.AddAttribute(7, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder3) =>
            {
                // The check uses the rewritten route, so a hit on the landing page is judged by
                // LoginPage's attributes; passing true also counts the attribute when it sits on a
                // base class.
                if (Attribute.IsDefined(LocalRoute(routeData).PageType, typeof(AllowAnonymousAttribute), true))
                {
                    __builder3.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(8);
                    __builder3.AddComponentParameter(9, "RouteData", LocalRoute(routeData));
                    __builder3.AddComponentParameter(10, "DefaultLayout", typeof(PosMainLayout));
                    __builder3.CloseComponent();
                }
                else
                {
                    __builder3.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(11);
                    __builder3.AddComponentParameter(12, "RouteData", LocalRoute(routeData));
                    __builder3.AddComponentParameter(13, "DefaultLayout", typeof(PosMainLayout));
                    __builder3.AddAttribute(14, "NotAuthorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder4) =>
                    {
                        __builder4.OpenComponent<POS.Shared.Components.Shared.RouteAuthFallback>(15);
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }

                __builder3.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(16);
                // Focus uses the route as matched, not the rewritten one, and moves to the first
                // h1 after each navigation.
                __builder3.AddComponentParameter(17, "RouteData", routeData);
                __builder3.AddComponentParameter(18, "Selector", "h1");
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// For example, a match on LandingPage becomes a LoginPage route with no route values, and
    /// every other page passes through unchanged. Each call for the landing page builds a new
    /// RouteData.
    /// </summary>
    private static RouteData LocalRoute(RouteData route) =>
        route.PageType == typeof(POS.Shared.Components.Pages.LandingPage)
            ? new RouteData(typeof(POS.Shared.Components.Pages.LoginPage), new Dictionary<string, object>())
            : route;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }
        try
        {
            // The returned user is discarded; the call is made only so the session is restored
            // before the router is shown.
            await Auth.GetCurrentUserAsync();
        }
        catch (Exception)
        {
            // A failed restore leaves the user unauthenticated; the router shows its auth fallback.
        }
        finally
        {
            // Set in finally so the loader is replaced even when the restore throws.
            _ready = true;
            // InvokeAsync runs the re-render on the renderer's context after the await.
            await InvokeAsync(StateHasChanged);
        }
    }
}
