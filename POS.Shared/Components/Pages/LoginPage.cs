/*
 * Collects a user name and password in a form whose submit is handled by SubmitAsync rather than a
 * browser post. It checks the fields locally and then passes them to
 * IClientAuthService.LoginAsync. On failure the server's message, or a fixed one, appears in an
 * alert under the fields. On success the password is cleared and the page navigates to the
 * ReturnUrl query value once SafeReturnUrl has checked it. While a sign-in is in flight, _busy
 * disables the button, changes its label and makes a second submit return at once.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using POS.Shared.Dtos;
using POS.Shared.Services;

namespace POS.Shared.Components.Pages
{
    /// <summary>
    /// Signs in through IClientAuthService and shows the server's reason when sign-in fails. On
    /// success it returns to the page that sent the visitor here, or opens the dashboard.
    /// </summary>
    [Route("/login")]
    [AllowAnonymous]
    public class LoginPage : ComponentBase
    {
        private string _userName = string.Empty;
        private string _password = string.Empty;
        private string? _error;
        private bool _busy;

        [Inject]
        private IClientAuthService Auth { get; set; } = null!;

        [Inject]
        private IAppShellProfile Shell { get; set; } = null!;

        [Inject]
        private NavigationManager Navigation { get; set; } = null!;

        [SupplyParameterFromQuery]
        public string? ReturnUrl { get; set; }

        /// <summary>
        /// Only a path on this site is followed ("/x", not "//host" or "http://..."); anything else
        /// opens the dashboard.
        /// </summary>
        public static string SafeReturnUrl(string? returnUrl) =>
            !string.IsNullOrWhiteSpace(returnUrl)
            && returnUrl.StartsWith('/')
            && !returnUrl.StartsWith("//", StringComparison.Ordinal)
            && !returnUrl.StartsWith("/\\", StringComparison.Ordinal)
            && !returnUrl.StartsWith("/login", StringComparison.OrdinalIgnoreCase)
                ? returnUrl
                : "/dashboard";

        private async Task SubmitAsync()
        {
            // Guards against a second submit, such as an Enter press, arriving while LoginAsync is
            // still being awaited.
            if (_busy)
            {
                return;
            }

            _error = null;
            // The password is only checked for emptiness, so a password of spaces is sent as
            // typed. The user name must contain a non-space character and is trimmed before
            // sending.
            if (string.IsNullOrWhiteSpace(_userName) || string.IsNullOrEmpty(_password))
            {
                _error = "Enter your user name and password.";
                return;
            }

            _busy = true;
            try
            {
                var result = await Auth.LoginAsync(new LoginRequestDto { UserName = _userName.Trim(), Password = _password });
                if (!result.IsSuccess || result.User is null)
                {
                    // A success flag without a User is treated as a failure, and a blank server
                    // message falls back to the fixed text.
                    _error = string.IsNullOrWhiteSpace(result.Message) ? "Sign-in failed." : result.Message;
                    return;
                }

                // The password is cleared before leaving the page. The finally block resets _busy
                // on this path and on the early return above.
                _password = string.Empty;
                Navigation.NavigateTo(SafeReturnUrl(ReturnUrl));
            }
            finally
            {
                _busy = false;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sign in · " + Shell.ProductName)));
            __builder.CloseComponent();
            __builder.OpenElement(3, "h1");
            __builder.AddContent(4, "Sign in");
            __builder.CloseElement();
            __builder.OpenElement(5, "form");
            __builder.AddAttribute(6, "class", "login-form");
            __builder.AddAttribute(7, "onsubmit", EventCallback.Factory.Create(this, SubmitAsync));
            // Stops the browser's own form post, so only SubmitAsync handles the submit.
            __builder.AddEventPreventDefaultAttribute(8, "onsubmit", true);

            __builder.OpenElement(9, "label");
            __builder.AddContent(10, "User name");
            __builder.OpenElement(11, "input");
            __builder.AddAttribute(12, "type", "text");
            __builder.AddAttribute(13, "autocomplete", "username");
            __builder.AddAttribute(14, "value", BindConverter.FormatValue(_userName));
            // The binder writes _userName on the change event, when the field is committed, not on
            // each keystroke; SetUpdatesAttributeName tells the renderer that this event updates
            // value.
            __builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, value => _userName = value, _userName));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(16, "label");
            __builder.AddContent(17, "Password");
            __builder.OpenElement(18, "input");
            __builder.AddAttribute(19, "type", "password");
            __builder.AddAttribute(20, "autocomplete", "current-password");
            __builder.AddAttribute(21, "value", BindConverter.FormatValue(_password));
            __builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();

            if (!string.IsNullOrEmpty(_error))
            {
                __builder.OpenElement(23, "p");
                __builder.AddAttribute(24, "class", "login-error");
                __builder.AddAttribute(25, "role", "alert");
                __builder.AddContent(26, _error);
                __builder.CloseElement();
            }

            __builder.OpenElement(27, "button");
            __builder.AddAttribute(28, "type", "submit");
            // Blazor drops a false boolean attribute, so the button is disabled only while _busy
            // is true.
            __builder.AddAttribute(29, "disabled", _busy);
            __builder.AddContent(30, _busy ? "Signing in..." : "Sign in");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
