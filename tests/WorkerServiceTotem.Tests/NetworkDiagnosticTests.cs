using WorkerServiceTotem.Network;
using Xunit;

namespace WorkerServiceTotem.Tests;

public class NetworkDiagnosticTests
{
    [Fact]
    public async Task Ping_statistics_count_the_replies()
    {
        var s = await NetworkDiagnosticService.PingHostAsync("127.0.0.1", 3, 1000, CancellationToken.None);
        Assert.Equal((3, 3, 0), (s.Sent, s.Received, s.Lost));
        Assert.NotNull(s.AverageMs);
    }
}
