/*
 * Checks after its first render whether the visitor is signed in, by asking IClientAuthService for
 * the current user. Until that check finishes, and while a redirect is under way, it shows a
 * GaldaNoLoader. A visitor with no user is sent to the LoginUrl built from the current path. A
 * signed-in visitor sees an access-restricted message on the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using POS.Shared.Services;

namespace POS.Shared.Components.Shared
{
    /// <summary>
    /// Shown instead of a protected page. A visitor who is not signed in is sent to the login page,
    /// which returns here afterwards; a signed-in user without access is told so.
    /// </summary>
    public class RouteAuthFallback : ComponentBase
    {
        private bool _signedIn;
        private bool _checked;

        [Inject]
        private IClientAuthService Auth { get; set; } = null!;

        [Inject]
        private NavigationManager Navigation { get; set; } = null!;

        /// <summary>
        /// Example: "/orders?day=1" gives "/login?returnUrl=%2Forders%3Fday%3D1", which LoginPage
        /// reads back through ReturnUrl; "/" or an empty path gives a bare "/login".
        /// </summary>
        public static string LoginUrl(string returnPath) =>
            string.IsNullOrEmpty(returnPath) || returnPath == "/"
                ? "/login"
                : "/login?returnUrl=" + Uri.EscapeDataString(returnPath);

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender)
            {
                return;
            }

            _signedIn = await Auth.GetCurrentUserAsync() is not null;
            _checked = true;
            if (!_signedIn)
            {
                // ToBaseRelativePath drops the base address, including its trailing slash, so a
                // leading slash is added back before the return path is built.
                Navigation.NavigateTo(LoginUrl("/" + Navigation.ToBaseRelativePath(Navigation.Uri)));
                return;
            }

            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (_checked && _signedIn)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "route-auth-denied");
                __builder.OpenElement(2, "h1");
                __builder.AddContent(3, "Access restricted");
                __builder.CloseElement();
                __builder.OpenElement(4, "p");
                __builder.AddContent(5, "Your role does not include this page. Ask the outlet owner for access.");
                __builder.CloseElement();
                __builder.CloseElement();
                return;
            }

            __builder.OpenComponent<GaldaNoLoader>(6);
            __builder.AddComponentParameter(7, "Message", "Checking your sign-in...");
            __builder.CloseComponent();
        }
    }
}
