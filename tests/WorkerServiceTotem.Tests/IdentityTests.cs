using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;
using Xunit;

namespace WorkerServiceTotem.Tests;

public class IdentityTests
{
    [Fact]
    public void SystemInfo_loads_the_anchored_mac()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "mac.anchor"), "AA-BB-CC-DD-EE-01");
        var opt = Options.Create(new AgentOptions { WorkDir = dir, CentreBaseUrl = "http://127.0.0.1:1", ApiKey = "k" });
        Assert.Equal("AA-BB-CC-DD-EE-01", new SystemInfo(opt, NullLogger<SystemInfo>.Instance).Mac);
    }

    [Fact]
    public void Uninstall_notify_reaches_the_admin_and_removes_the_tunnel_key()
    {
        using var centre = new CentreStandIn();
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "device.id"), "4b9c5a3e-7f0d-4f6a-9a34-2f1d5c8e9b10");
        File.WriteAllText(Path.Combine(dir, "tunnel.key"), "x");
        Environment.SetEnvironmentVariable("Agent__WorkDir", dir);
        Environment.SetEnvironmentVariable("Agent__AdminBaseUrl", centre.BaseUrl);
        try
        {
            Assert.True(UninstallNotifier.IsUninstallNotifyInvocation(["--uninstall-notify"]));
            Assert.Equal(0, UninstallNotifier.Run());
        }
        finally
        {
            Environment.SetEnvironmentVariable("Agent__WorkDir", null);
            Environment.SetEnvironmentVariable("Agent__AdminBaseUrl", null);
        }
        var got = Assert.Single(centre.Reports("uninstall"));
        Assert.Equal("4b9c5a3e-7f0d-4f6a-9a34-2f1d5c8e9b10", got!["data"]!["deviceId"]!.ToString());
        Assert.False(File.Exists(Path.Combine(dir, "tunnel.key")));
    }
}
