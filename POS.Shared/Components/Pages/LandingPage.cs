/*
 * Renders the anonymous start page: the shell profile's product name as both the document title
 * and the heading, its navigation hint, and a link to the login page. The link carries no
 * returnUrl, so after a successful sign-in LoginPage's SafeReturnUrl opens the dashboard.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using POS.Shared.Services;

namespace POS.Shared.Components.Pages
{
    /// <summary>
    /// The public start page: the product name and the way in.
    /// </summary>
    [Route("/")]
    [AllowAnonymous]
    public class LandingPage : ComponentBase
    {
        [Inject]
        private IAppShellProfile Shell { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Shell.ProductName)));
            __builder.CloseComponent();
            __builder.OpenElement(3, "h1");
            __builder.AddContent(4, Shell.ProductName);
            __builder.CloseElement();
            __builder.OpenElement(5, "p");
            __builder.AddContent(6, Shell.NavigationHint);
            __builder.CloseElement();
            // A plain anchor with no handler; the router resolves it to LoginPage.
            __builder.OpenElement(7, "a");
            __builder.AddAttribute(8, "href", "/login");
            __builder.AddContent(9, "Sign in");
            __builder.CloseElement();
        }
    }
}
