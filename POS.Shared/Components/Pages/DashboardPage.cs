/*
 * Fetches the dashboard summary with the current session token after the first render and shows it
 * as a two-column table of field name and display value. Until the request ends the page shows a
 * GaldaNoLoader. A failed request replaces the table with an alert holding the server's message or
 * a fixed fallback. Describe turns the JSON object into rows and is static, so it can be exercised
 * without rendering.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using POS.Shared.Components.Shared;
using POS.Shared.Services;

namespace POS.Shared.Components.Pages
{
    /// <summary>
    /// Shows the summary that GET api/dashboard returns, one row per field.
    /// </summary>
    [Route("/dashboard")]
    [Authorize]
    public class DashboardPage : ComponentBase
    {
        /// <summary>
        /// Null means the summary is still loading. Describe returns an empty list for a reply that
        /// is not an object, and that renders an empty table rather than the loader.
        /// </summary>
        private IReadOnlyList<(string Name, string Value)>? _rows;
        private string? _error;

        [Inject]
        private IClientAuthService Auth { get; set; } = null!;

        [Inject]
        private AuthApiClient Api { get; set; } = null!;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender)
            {
                return;
            }

            // The token is read at first render and sent with the single request, so the page
            // reflects the session current at that moment.
            var token = await Auth.GetSessionTokenAsync();
            var result = await Api.SendAsync<JsonElement>(HttpMethod.Get, "api/dashboard", token);
            if (result.IsSuccess)
            {
                _rows = Describe(result.Data);
            }
            else
            {
                // A null ErrorMessage would leave _error null, and with _rows also null the loader
                // would stay on screen, so the fixed text is used instead.
                _error = result.ErrorMessage ?? "The dashboard could not be loaded.";
            }

            StateHasChanged();
        }

        /// <summary>
        /// Top-level fields in the order the server sent them. Text, numbers and flags are shown as
        /// they are; a list shows its item count.
        /// </summary>
        public static IReadOnlyList<(string Name, string Value)> Describe(JsonElement summary)
        {
            if (summary.ValueKind != JsonValueKind.Object)
            {
                return [];
            }

            // Example: {"orders":12,"open":true,"items":[1,2,3],"note":null,"outlet":"Main"} gives
            // orders → 12, open → true, items → 3 item(s), note → — and outlet → Main. A nested
            // object falls to the default arm and shows its raw JSON text.
            return summary.EnumerateObject()
                .Select(property => (property.Name, property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                    JsonValueKind.Array => $"{property.Value.GetArrayLength()} item(s)",
                    JsonValueKind.Null => "—",
                    _ => property.Value.GetRawText()
                }))
                .ToList();
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Dashboard")));
            __builder.CloseComponent();
            __builder.OpenElement(3, "h1");
            __builder.AddContent(4, "Dashboard");
            __builder.CloseElement();
            // The error is checked first, so a failure never shows the loader or a partial table.
            if (_error is not null)
            {
                __builder.OpenElement(5, "p");
                __builder.AddAttribute(6, "role", "alert");
                __builder.AddContent(7, _error);
                __builder.CloseElement();
                return;
            }

            if (_rows is null)
            {
                __builder.OpenComponent<GaldaNoLoader>(8);
                __builder.AddComponentParameter(9, "Message", "Loading today's summary...");
                __builder.CloseComponent();
                return;
            }

            __builder.OpenElement(10, "table");
            __builder.AddAttribute(11, "class", "dashboard-summary");
            foreach (var row in _rows)
            {
                __builder.OpenElement(12, "tr");
                // Every row's frames reuse the same sequence numbers, so this key is what lets the
                // diff match rows by field name across renders.
                __builder.SetKey(row.Name);
                __builder.OpenElement(13, "th");
                __builder.AddContent(14, row.Name);
                __builder.CloseElement();
                __builder.OpenElement(15, "td");
                __builder.AddContent(16, row.Value);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
    }
}
