/*
 * Builds the workspace's root HTML page by hand with a render tree builder: a head with meta tags,
 * the MudBlazor stylesheet and a HeadOutlet, then a body holding WorkspaceRoutes followed by the
 * Blazor and MudBlazor scripts, with both components in interactive server mode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace POS.OutletHub.Components;

/// <summary>
/// The root document of the Hub's browser workspace: MudBlazor's and Blazor's styles and scripts,
/// and the route tree rendered with interactive server rendering.
/// </summary>
public class WorkspaceApp : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers 0 to 8 identify each call site to Blazor's diffing, so they must
        // stay fixed literals rather than computed values.
        __builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        __builder.OpenElement(1, "html");
        __builder.AddAttribute(2, "lang", "en");
        __builder.OpenElement(3, "head");
        __builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n<base href=\"/\">\n<link href=\"_content/MudBlazor/MudBlazor.min.css\" rel=\"stylesheet\">\n");
        __builder.OpenComponent<HeadOutlet>(5);
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.OpenElement(6, "body");
        __builder.OpenComponent<WorkspaceRoutes>(7);
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
        __builder.AddMarkupContent(8, "<script src=\"_framework/blazor.web.js\"></script>\n<script src=\"_content/MudBlazor/MudBlazor.min.js\"></script>\n");
        // Elements close in reverse order of opening, so these two calls end body and then html.
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
