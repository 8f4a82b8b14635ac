using System.Security.Cryptography;
using WorkerServiceTotem.Update;
using Xunit;

namespace WorkerServiceTotem.Tests;

public class MsiDownloaderTests
{
    [Fact]
    public void Candidates_are_the_order_url_then_the_same_path_on_each_fallback_base()
    {
        var urls = MsiDownloader.BuildCandidateUrls("http://a.example/api/v1/agent-update/msi/7?x=1",
            ["", "http://b.example/", "http://a.example", " "]);
        Assert.Equal(["http://a.example/api/v1/agent-update/msi/7?x=1", "http://b.example/api/v1/agent-update/msi/7?x=1"], urls);
    }

    [Fact]
    public async Task A_failing_host_falls_back_to_the_next_and_all_failing_throws()
    {
        using var centre = new CentreStandIn();
        var msi = RandomNumberGenerator.GetBytes(600_000);
        var order = centre.Http.PostAsync(centre.BaseUrl + "/control/update?version=9.9.9", new ByteArrayContent(msi)).Result;
        var msiUrl = System.Text.Json.Nodes.JsonNode.Parse(order.Content.ReadAsStringAsync().Result)!["msiUrl"]!.ToString();
        var dead = $"http://127.0.0.1:{CentreStandIn.FreePort()}";
        var dest = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.msi");
        var failed = new List<string>();
        var progress = new List<MsiDownloader.DownloadProgress>();

        using var dl = new MsiDownloader("dev-agent-key");
        var path = new Uri(msiUrl).PathAndQuery;
        var result = await dl.DownloadWithFallbackAsync([dead + path, msiUrl], dest, progress.Add, CancellationToken.None, (u, _) => failed.Add(u));

        Assert.Equal([dead + path], failed);
        Assert.Equal(msiUrl, result.UsedUrl);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(msi)).ToLowerInvariant(), result.Sha256Hex);
        Assert.Equal(msi, File.ReadAllBytes(dest));
        Assert.Equal(100, progress.Last().Percent);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            dl.DownloadWithFallbackAsync([dead + path], dest, _ => { }, CancellationToken.None, (_, _) => { }));
    }
}
