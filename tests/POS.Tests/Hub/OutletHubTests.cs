using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using POS.Infrastructure;
using POS.OutletHub;
using POS.OutletHub.Services;
using POS.Shared.Dtos;
using POS.Shared.Services;

namespace POS.Tests.Hub;

public class OutletHubPairingTests
{
    [Fact]
    public void A_pairing_pass_works_once_and_binds_the_requesting_app()
    {
        var pairing = new OutletHubPairingService();
        var session = pairing.Create("HUB-1", "Front desk", "Read Replica", "MAIN", "Main street", "http://192.168.1.20:5167/", "windows_pos", TimeSpan.FromMinutes(5));

        Assert.Equal("ReadReplica", session.HubRole);
        Assert.Equal("WINDOWS_POS", session.AppCode);
        Assert.Matches("^[1-9][0-9]{5}$", session.PairingCode);
        Assert.Contains($"session={session.SessionId}&code={session.PairingCode}", session.PairingUri);
        Assert.StartsWith("data:image/png;base64,", session.QrImageDataUrl);

        Assert.True(pairing.Consume(session.SessionId.ToUpperInvariant(), session.PairingCode, out var appCode));
        Assert.Equal("WINDOWS_POS", appCode);
        Assert.False(pairing.Consume(session.SessionId, session.PairingCode, out _));
    }

    [Fact]
    public void A_wrong_code_burns_the_session_and_unknown_apps_fall_back_to_captain()
    {
        var pairing = new OutletHubPairingService();
        var session = pairing.Create("HUB-1", "http://192.168.1.20:5167/", "not-an-app", TimeSpan.FromMinutes(5));
        var wrong = session.PairingCode == "999999" ? "100000" : "999999";

        Assert.Equal("CAPTAIN", session.AppCode);
        Assert.False(pairing.Consume(session.SessionId, wrong, out var appCode));
        Assert.Equal(string.Empty, appCode);
        Assert.False(pairing.Consume(session.SessionId, session.PairingCode, out _));
    }

    [Fact]
    public void A_wrong_code_alone_burns_the_live_passes()
    {
        var pairing = new OutletHubPairingService();
        var session = pairing.Create("HUB-1", "http://192.168.1.20:5167/", "CAPTAIN", TimeSpan.FromMinutes(5));
        var wrong = session.PairingCode == "999999" ? "100000" : "999999";

        Assert.False(pairing.Consume(null, wrong, out _));
        Assert.False(pairing.Consume(null, session.PairingCode, out _));
    }

    [Fact]
    public void An_expired_pass_is_refused_even_by_code_alone()
    {
        var pairing = new OutletHubPairingService();
        var session = pairing.Create("HUB-1", "http://192.168.1.20:5167/", "CAPTAIN", TimeSpan.FromMilliseconds(-1));

        Assert.False(pairing.Consume(null, session.PairingCode, out _));
    }
}

public class OutletHubAddressTests
{
    [Fact]
    public void Devices_get_the_private_address_on_their_own_subnet()
    {
        var mask = IPAddress.Parse("255.255.255.0");
        var candidates = new[]
        {
            (IPAddress.Parse("169.254.10.2"), IPAddress.Parse("255.255.0.0")),
            (IPAddress.Parse("8.8.4.4"), mask),
            (IPAddress.Parse("10.0.0.5"), mask),
            (IPAddress.Parse("192.168.1.20"), mask)
        };

        Assert.Equal(IPAddress.Parse("192.168.1.20"), OutletHubLanAddressResolver.SelectAddress(candidates, IPAddress.Parse("::ffff:192.168.1.77")));
        Assert.Equal(IPAddress.Parse("10.0.0.5"), OutletHubLanAddressResolver.SelectAddress(candidates, IPAddress.Parse("172.20.0.9")));
        Assert.Null(OutletHubLanAddressResolver.SelectAddress(candidates.Take(2), null));
        Assert.Equal(5167, OutletHubLanAddressResolver.ListenPort("http://+;https://0.0.0.0:7001"));
        Assert.Equal(7001, OutletHubLanAddressResolver.ListenPort("https://0.0.0.0:7001;http://127.0.0.1:5167"));
    }

    [Theory]
    [InlineData("http://0.0.0.0:5167", null, "http://localhost:5167/")]
    [InlineData("http://127.0.0.1:5200;http://0.0.0.0:5201", null, "http://localhost:5200/")]
    [InlineData("http://0.0.0.0:5167", "https://127.0.0.1:7443/", "https://127.0.0.1:7443/")]
    public void The_browser_workspace_calls_the_hub_on_loopback(string listenUrl, string? configured, string expected)
    {
        Assert.Equal(new Uri(expected), LocalWorkspaceHosting.ResolveApiBaseAddress(listenUrl, configured));
    }

    [Theory]
    [InlineData("http://192.168.1.20:5167/")]
    [InlineData("http://localhost:5167/api/")]
    [InlineData("http://user:secret@localhost:5167/")]
    [InlineData("ftp://localhost/")]
    public void A_workspace_api_off_loopback_or_with_a_path_stops_startup(string configured)
    {
        Assert.Throws<InvalidOperationException>(() => LocalWorkspaceHosting.ResolveApiBaseAddress("http://0.0.0.0:5167", configured));
    }
}

public class OutletHubBackupTests
{
    private static OutletHubBackupService Service(string directory) => new(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = "Server=localhost;Database=PosOutletHub;Trusted_Connection=True"
        }).Build(),
        Options.Create(new OutletHubBackupOptions { Directory = directory }));

    [Theory]
    [InlineData("../GaldaNo_T1_O1.bak")]
    [InlineData("nested/GaldaNo_T1_O1.bak")]
    [InlineData("GaldaNo_T1_O1.txt")]
    public async Task Validation_refuses_names_outside_the_backup_folder(string fileName)
    {
        var result = await Service(Path.GetTempPath()).ValidateBackupAsync(fileName);

        Assert.False(result.IsSuccess);
        Assert.Contains("name is invalid", result.Message);
    }

    [Fact]
    public async Task A_backup_without_its_scope_metadata_is_never_validated_or_listed()
    {
        var directory = Directory.CreateTempSubdirectory("hub-backup-").FullName;
        await File.WriteAllBytesAsync(Path.Combine(directory, "GaldaNo_T1_O1_MAIN_20260101_020000.bak"), [1, 2, 3]);
        var service = Service(directory);

        var result = await service.ValidateBackupAsync("GaldaNo_T1_O1_MAIN_20260101_020000.bak");
        var status = await service.GetStatusAsync();

        Assert.False(result.IsSuccess);
        Assert.Contains("metadata is missing", result.Message);
        Assert.Equal(0, status.RetainedBackupCount);
        Assert.False(status.IsHealthy);
        Assert.Null(status.NextBackupAtUtc);
    }

    [Theory]
    [InlineData("https://backups.example/outlet")]
    [InlineData(@"\\fileserver\backups")]
    public async Task Cloud_and_network_backup_destinations_are_refused(string directory)
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service(directory).GetBackupsAsync());
    }
}

public class OutletHubRuleTests
{
    [Fact]
    public void Sync_progress_is_clamped_and_completion_reuses_the_total()
    {
        var state = new OutletHubRuntimeState();
        state.BeginSync(200, "Downloading");
        state.ReportSync(3, "Downloading");
        Assert.Equal((true, 2, 3L, 200L, "Downloading"), state.GetSyncProgress());

        state.ReportSync(0, 200, "Starting");
        Assert.Equal(1, state.GetSyncProgress().Percent);

        state.CompleteSync();
        Assert.Equal((false, 100, 200L, 200L, "Cloud sync complete"), state.GetSyncProgress());

        state.BeginSync(0, "Nothing to do");
        Assert.Equal((false, 100), (state.GetSyncProgress().InProgress, state.GetSyncProgress().Percent));
    }

    [Theory]
    [InlineData("/api/categories", "POST", true)]
    [InlineData("/api/categories", "GET", false)]
    [InlineData("/api/products/uoms/4", "DELETE", true)]
    [InlineData("/api/products/12", "PUT", false)]
    [InlineData("/api/OWNER-ADMIN/menus", "POST", false)]
    [InlineData("/api/owner-admin/discount-coupons", "POST", true)]
    public void Shared_configuration_writes_belong_to_cloud(string path, string method, bool cloudManaged)
    {
        Assert.Equal(cloudManaged, OutletEndpointRoutingPolicy.IsCloudManagedWrite(path, method));
    }

    [Fact]
    public void Hub_roles_and_data_modes_normalise_to_their_known_values()
    {
        Assert.Equal("ReadReplica", OutletHubRoles.Normalize(" read-replica "));
        Assert.Equal("Primary", OutletHubRoles.Normalize(null));
        Assert.Equal("LocalOnly", OutletDataModes.Normalize("localonly"));
        Assert.Equal("CloudSynced", OutletDataModes.Normalize("offline"));
    }

    [Fact]
    public void Print_leases_verify_only_with_the_hub_secret_and_before_expiry()
    {
        var now = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
        var token = OutletPrintLease.Issue("SECRET", new OutletPrintIdentity
        {
            HubId = "HUB-1", TenantId = 3, OutletId = 12, UserId = 40, StaffUserId = 40, ExpiresAtUtc = now.AddMinutes(10)
        });

        var identity = OutletPrintLease.Read("SECRET", token, now);
        Assert.NotNull(identity);
        Assert.Equal(("HUB-1", 3, 12, 40, (int?)40), (identity.HubId, identity.TenantId, identity.OutletId, identity.UserId, identity.StaffUserId));
        Assert.Null(OutletPrintLease.Read("OTHER", token, now));
        Assert.Null(OutletPrintLease.Read("SECRET", token, now.AddMinutes(10)));
        Assert.Null(OutletPrintLease.Read("SECRET", token[..^2] + (token[^2] == 'A' ? "BA" : "AA"), now));

        var nonce = new string('a', 64);
        Assert.Equal(OutletPrintLease.Proof(identity.ProofKey, nonce), OutletPrintLease.Proof(identity.ProofKey, nonce.ToUpperInvariant()));
        Assert.NotEqual(OutletPrintLease.Proof(identity.ProofKey, nonce), OutletPrintLease.Proof(identity.ProofKey, new string('b', 64)));
    }

    [Fact]
    public void A_feed_response_must_answer_the_hubs_own_checkpoint()
    {
        var request = new OutletCloudFeedPullRequestDto
        {
            HubId = "HUB-1", ClientTenantId = 3, OutletId = 12, PreviousSequence = 40, MaxBatches = 100, MaxBytes = 1024
        };
        OutletCloudFeedPullResponseDto Response(string hubId, long through, bool hasMore) => new()
        {
            HubId = hubId, ClientTenantId = 3, OutletId = 12, PreviousSequence = 40, ThroughSequence = through,
            HighWatermark = 45, FeedSchemaVersion = 1, ContractHash = new string('A', 64), HasMore = hasMore,
            ServerTimeUtc = DateTime.UtcNow
        };

        OutletCloudFeedValidator.ValidatePullResponse(request, Response("HUB-1", 40, true));
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidatePullResponse(request, Response("HUB-2", 40, true)));
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidatePullResponse(request, Response("HUB-1", 40, false)));
        Assert.Throws<InvalidOperationException>(() => OutletCloudFeedValidator.ValidatePullResponse(request, Response("HUB-1", 43, true)));
    }
}
