/*
 * Renders a status region, announced politely by assistive technology, that holds an indeterminate
 * MudBlazor progress circle above the Message text. Message defaults to "Loading..." when the
 * parent passes none. DashboardPage and RouteAuthFallback show it while a fetch or a sign-in check
 * is pending.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace POS.Shared.Components.Shared
{
    /// <summary>
    /// A busy indicator with its message, shown while the workspace waits for something.
    /// </summary>
    public class GaldaNoLoader : ComponentBase
    {
        [Parameter]
        public string Message { get; set; } = "Loading...";

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "galdano-loader");
            __builder.AddAttribute(2, "role", "status");
            __builder.AddAttribute(3, "aria-live", "polite");
            __builder.OpenComponent<MudBlazor.MudProgressCircular>(4);
            __builder.AddComponentParameter(5, "Indeterminate", true);
            __builder.CloseComponent();
            __builder.OpenElement(6, "p");
            __builder.AddContent(7, Message);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
