using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using POS.Shared.Dtos;

namespace POS.OutletHub;

/// <summary>
/// Answers LAN discovery probes on the configured UDP port. A POS device broadcasts the probe text
/// and receives this Hub's identity and its LAN API address, so it can pair without typing an IP.
/// Only a paired Hub answers.
/// </summary>
public sealed class OutletHubDiscoveryWorker(
    IServiceScopeFactory scopeFactory,
    OutletHubRuntimeState runtimeState,
    OutletHubLanAddressResolver lanAddressResolver,
    IOptions<OutletHubOptions> options,
    ILogger<OutletHubDiscoveryWorker> logger) : BackgroundService
{
    public const string ProbeText = "GALDANO_OUTLET_HUB_DISCOVER";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var port = options.Value.DiscoveryPort;
        if (port <= 0)
        {
            return;
        }

        UdpClient listener;
        try
        {
            listener = new UdpClient(new IPEndPoint(IPAddress.Any, port)) { EnableBroadcast = true };
        }
        catch (SocketException exception)
        {
            logger.LogWarning(exception, "Outlet Hub LAN discovery could not listen on UDP port {Port}.", port);
            return;
        }

        using (listener)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var probe = await listener.ReceiveAsync(stoppingToken);
                    if (!IsProbe(probe.Buffer) || !runtimeState.DatabaseReady)
                    {
                        continue;
                    }

                    var reply = await BuildReplyAsync(probe.RemoteEndPoint.Address, stoppingToken);
                    if (reply is not null)
                    {
                        await listener.SendAsync(reply, probe.RemoteEndPoint, stoppingToken);
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception) when (exception is SocketException or InvalidOperationException or Microsoft.Data.SqlClient.SqlException)
                {
                    logger.LogDebug(exception, "An Outlet Hub discovery probe was not answered.");
                }
            }
        }
    }

    public static bool IsProbe(byte[] buffer) =>
        string.Equals(Encoding.UTF8.GetString(buffer).Trim(), ProbeText, StringComparison.Ordinal);

    private async Task<byte[]?> BuildReplyAsync(IPAddress remote, CancellationToken cancellationToken)
    {
        using var scope = scopeFactory.CreateScope();
        var status = await scope.ServiceProvider.GetRequiredService<OutletHubStateStore>()
            .GetStatusAsync(runtimeState.DatabaseReady, runtimeState.CloudReachable, cancellationToken);
        if (!status.IsPaired)
        {
            return null;
        }

        var discovery = new OutletHubDiscoveryDto
        {
            HubId = status.HubId,
            HubName = status.HubName,
            HubRole = status.HubRole,
            OutletCode = status.OutletCode,
            OutletName = status.OutletName,
            IsPaired = status.IsPaired,
            IsOperationalDataReady = status.IsOperationalDataReady,
            LocalApiBaseUrl = lanAddressResolver.GetLocalApiBaseUrl(remote, "http", null),
            AppVersion = typeof(OutletHubDiscoveryWorker).Assembly.GetName().Version?.ToString() ?? "1.0.0",
            RespondedAtUtc = DateTime.UtcNow
        };
        return JsonSerializer.SerializeToUtf8Bytes(discovery);
    }
}
