using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Network;
using Xunit;

namespace WorkerServiceTotem.Tests;

public class NetworkDiagnosticTests
{
    /// <summary>The README runs the tests in a loopback-only network namespace: no adapter has a
    /// gateway there, so nothing (the live monitor's gateway ping included) leaves this machine.</summary>
    [Fact]
    public void No_adapter_is_picked_without_a_default_gateway()
        => Assert.Null(NetworkDiagnosticService.GetActiveAdapter());

    [Fact]
    public async Task Ping_statistics_count_the_replies()
    {
        var s = await NetworkDiagnosticService.PingHostAsync("127.0.0.1", 3, 1000, CancellationToken.None);
        Assert.Equal((3, 3, 0), (s.Sent, s.Received, s.Lost));
        Assert.NotNull(s.AverageMs);
    }

    [Fact]
    public async Task Speed_test_runs_the_configured_number_of_transfers_at_a_time()
    {
        using var centre = new CentreStandIn();
        var svc = new NetworkDiagnosticService(new HttpClient(), Options.Create(new AgentOptions { CentreBaseUrl = centre.BaseUrl, SpeedTestParallel = 3 }),
            NullLogger<NetworkDiagnosticService>.Instance);
        var r = JsonNode.Parse(await svc.SpeedTestAsync(50_000, CancellationToken.None))!;
        Assert.Equal(3, r["parallel"]!.GetValue<int>());
        Assert.Equal(3, r["transfers"]!.AsArray().Count);
        Assert.Equal(150_000, r["totalBytes"]!.GetValue<long>());
    }
}
