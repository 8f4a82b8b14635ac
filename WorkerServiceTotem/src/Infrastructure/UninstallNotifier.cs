using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Tunnel;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Modo "--uninstall-notify" (lo lanza el desinstalador): avisa al Admin que el agente de este
/// tótem se desinstala (MAC, DeviceId) y borra la clave propia del túnel. No levanta el host.
/// </summary>
public static class UninstallNotifier
{
    public const string Flag = "--uninstall-notify";

    public static bool IsUninstallNotifyInvocation(string[] args)
        => args.Any(a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));

    public static int Run()
    {
        var cfg = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        // Mismo orden que Program: Agent primero, Ecosystem encima.
        var opt = new AgentOptions();
        cfg.GetSection("Agent").Bind(opt);
        cfg.GetSection("Ecosystem").Bind(opt);

        var workDir = opt.ResolvedWorkDir;
        MacHelper.Initialize(workDir);
        var mac = MacHelper.GetPrimaryMac();
        var deviceId = DeviceIdStore.TryRead(workDir) ?? "";
        var baseUrl = opt.ResolvedAdminBaseUrl;

        int code = 0;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/agent/uninstall")
            {
                Content = JsonContent.Create(new { mac, deviceId, version = AgentInfo.GetAgentVersion() })
            };
            req.AddApiKey(opt.ApiKey);
            using var resp = http.Send(req);
            Console.WriteLine($"uninstall-notify: {baseUrl} respondió {(int)resp.StatusCode}.");
            if (!resp.IsSuccessStatusCode) code = 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"uninstall-notify: no se pudo avisar al Admin: {ex.Message}");
            code = 1;
        }
        // La clave propia ya no sirve a nadie: se borra aunque el aviso haya fallado.
        TunnelKeyStore.Delete(workDir);
        return code;
    }
}
