using System.Net;
using System.Text.Encodings.Web;

namespace POS.OutletHub;

/// <summary>
/// A small status page for the Windows computer running the Hub, at /hub-console. Other LAN
/// computers get 403; the full workspace is served at the site root.
/// </summary>
public static class OutletHubConsoleEndpoints
{
    public static void MapOutletHubConsole(WebApplication app)
    {
        app.MapGet("/hub-console", async (HttpContext context, OutletHubStateStore stateStore, OutletHubRuntimeState runtimeState, CancellationToken cancellationToken) =>
        {
            var remote = context.Connection.RemoteIpAddress;
            if (remote is not null && !IPAddress.IsLoopback(remote))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            if (!runtimeState.DatabaseReady)
            {
                return Results.Content(Page("<p>The local database is still being prepared.</p>"), "text/html");
            }

            var status = await stateStore.GetStatusAsync(runtimeState.DatabaseReady, runtimeState.CloudReachable, cancellationToken);
            var progress = runtimeState.GetSyncProgress();
            var rows = new (string Label, string Value)[]
            {
                ("Hub", $"{status.HubName} ({status.HubId})"),
                ("Role", status.HubRole),
                ("Paired", status.IsPaired ? $"Yes — {status.OutletName} ({status.OutletCode})" : "No"),
                ("Outlet data", status.IsOperationalDataReady ? "Ready" : "Not ready"),
                ("Data mode", status.DataMode),
                ("Cloud", status.IsCloudReachable ? "Reachable" : "Not reachable"),
                ("Pending uploads", status.PendingUploadCount.ToString()),
                ("Failed operations", status.FailedOperationCount.ToString()),
                ("Sync", $"{progress.Stage} ({progress.Percent}%)"),
                ("Last error", status.LastError)
            };
            var table = string.Concat(rows.Select(row =>
                $"<tr><th>{HtmlEncoder.Default.Encode(row.Label)}</th><td>{HtmlEncoder.Default.Encode(row.Value)}</td></tr>"));
            return Results.Content(Page($"<table>{table}</table><p><a href=\"/\">Open the outlet workspace</a></p>"), "text/html");
        }).AllowAnonymous();
    }

    private static string Page(string body) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Outlet Hub</title></head>"
        + $"<body><h1>Outlet Hub</h1>{body}</body></html>";
}
