/*
 * Frames every page with MudBlazor's theme, popover, dialog and snackbar providers and a header
 * built from the injected shell profile, then renders the routed page as Body inside the main
 * element. The signed-in user is read from IClientAuthService after the first render and again on
 * each SessionChanged event. The header shows that user's display name and a sign-out button only
 * while a user is known. The subscription made in OnInitialized is removed in Dispose, so the two
 * must stay paired.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using POS.Shared.Dtos;
using POS.Shared.Services;

namespace POS.Shared.Components.Layout
{
    /// <summary>
    /// The workspace frame: the shell's product, workspace and platform names, the signed-in user
    /// with a sign-out button, and the page.
    /// </summary>
    public class PosMainLayout : LayoutComponentBase, IDisposable
    {
        /// <summary>
        /// Null until the first lookup finishes and again after sign-out; while it is null the
        /// header has no user name or sign-out button.
        /// </summary>
        private AuthUserDto? _user;

        [Inject]
        private IAppShellProfile Shell { get; set; } = null!;

        [Inject]
        private IClientAuthService Auth { get; set; } = null!;

        [Inject]
        private NavigationManager Navigation { get; set; } = null!;

        protected override void OnInitialized() => Auth.SessionChanged += OnSessionChanged;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Loaded after the first render, so the first paint shows the header without a
                // user; StateHasChanged is needed because OnAfterRenderAsync does not re-render by
                // itself.
                _user = await Auth.GetCurrentUserAsync();
                StateHasChanged();
            }
        }

        /// <summary>
        /// The event may be raised off the renderer's context, so the reload and re-render go
        /// through InvokeAsync; the returned task is discarded.
        /// </summary>
        private void OnSessionChanged() => _ = InvokeAsync(async () =>
        {
            _user = await Auth.GetCurrentUserAsync();
            StateHasChanged();
        });

        private async Task SignOutAsync()
        {
            await Auth.LogoutAsync();
            _user = null;
            Navigation.NavigateTo("/login");
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The providers come ahead of the shell markup, so MudBlazor components anywhere in
            // Body have them in the tree.
            __builder.OpenComponent<MudBlazor.MudThemeProvider>(0);
            __builder.CloseComponent();
            __builder.OpenComponent<MudBlazor.MudPopoverProvider>(1);
            __builder.CloseComponent();
            __builder.OpenComponent<MudBlazor.MudDialogProvider>(2);
            __builder.CloseComponent();
            __builder.OpenComponent<MudBlazor.MudSnackbarProvider>(3);
            __builder.CloseComponent();

            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "pos-shell " + Shell.ShellClass);
            __builder.OpenElement(6, "header");
            __builder.AddAttribute(7, "class", "pos-shell-header");
            __builder.OpenElement(8, "strong");
            __builder.AddContent(9, Shell.ProductName);
            __builder.CloseElement();
            __builder.OpenElement(10, "span");
            __builder.AddContent(11, $" · {Shell.WorkspaceLabel} · {Shell.PlatformLabel} · v{Shell.ProductVersion}");
            __builder.CloseElement();
            if (_user is not null)
            {
                __builder.OpenElement(12, "span");
                __builder.AddAttribute(13, "class", "pos-shell-user");
                __builder.AddContent(14, _user.DisplayName);
                __builder.CloseElement();
                __builder.OpenElement(15, "button");
                __builder.AddAttribute(16, "type", "button");
                __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create(this, SignOutAsync));
                __builder.AddContent(18, "Sign out");
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.OpenElement(19, "main");
            __builder.AddAttribute(20, "class", "pos-shell-main");
            __builder.AddContent(21, Body);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        public void Dispose() => Auth.SessionChanged -= OnSessionChanged;
    }
}
