/*
 * Starts the agent in one of three ways: a one-off update-apply mode or an uninstall-notify mode,
 * each of which returns its own exit code, or otherwise a full ASP.NET Core host running as the
 * Windows service "TotemAgent". For the host path, the Agent and Ecosystem sections are bound
 * twice: once lazily into the DI options, and once eagerly into a local instance. That local copy
 * is needed because the log context, log folder, Serilog sinks and Kestrel port must all be set
 * before the container exists. Registrations follow, then endpoints are mapped after Build, and
 * Run blocks until shutdown.
 */
using System.Net;
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;
using System.ServiceProcess;
using Microsoft.AspNetCore.SignalR.Client;
using QRCoder;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Collections.Concurrent;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Network;
using WorkerServiceTotem.Pos;
using WorkerServiceTotem.Printer;
using WorkerServiceTotem.Logging;
using WorkerServiceTotem.Centre;
using WorkerServiceTotem.Tunnel;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using Microsoft.Extensions.FileProviders;
using WorkerServiceTotem.Api;
using WorkerServiceTotem.Admin;


public class Program
{
    /// <summary>
    /// Both one-off modes are checked before any host configuration, so neither one touches
    /// logging, Kestrel or DI.
    /// </summary>
    private static int Main(string[] args)
    {
        // La aplicación de una actualización corre antes de Serilog/Kestrel/SignalR.
        if (WorkerServiceTotem.Update.UpdateApplier.IsApplyUpdateInvocation(args))
            return WorkerServiceTotem.Update.UpdateApplier.Run(args);

        // Modo notificación de desinstalación: tampoco levanta el host.
        if (WorkerServiceTotem.Infrastructure.UninstallNotifier.IsUninstallNotifyInvocation(args))
            return WorkerServiceTotem.Infrastructure.UninstallNotifier.Run();

        // Code pages legados (p. ej. Windows-1252) no vienen por defecto en .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = "TotemAgent");

        // Ecosystem is bound after Agent, so any key present in both sections takes its value from
        // Ecosystem.
        builder.Services.Configure<AgentOptions>(o =>
            {
                builder.Configuration.GetSection("Agent").Bind(o);
                builder.Configuration.GetSection("Ecosystem").Bind(o);
            });

        // Binds in the same order as the options delegate above, so both copies end up with the
        // same values.
        var agentOpt = new AgentOptions();
        builder.Configuration.GetSection("Agent").Bind(agentOpt);
        // El bloque Ecosystem puede traer el ApiKey sin repetir Agent:ApiKey.
        builder.Configuration.GetSection("Ecosystem").Bind(agentOpt);
        agentOpt.Validate();

        WorkerLogContext.AgentId = agentOpt.AgentId;
        // A TotemId of zero or less leaves the totem id in the log context unset.
        if (agentOpt.TotemId > 0) WorkerLogContext.SetTotemId(agentOpt.TotemId);

        // The folder must exist before the file sink opens its first file. CreateDirectory does
        // nothing if the folder is already there.
        var logDir = Path.Combine(agentOpt.ResolvedWorkDir, "logs");
        Directory.CreateDirectory(logDir);

        builder.Host.UseSerilog((ctx, lc) =>
        {
            var adminBase = agentOpt.ResolvedAdminBaseUrl;
            // A null ApiKey becomes empty and whitespace is trimmed, so a blank key fails the
            // Length check below.
            var k = (agentOpt.ApiKey?.Trim() ?? "");
            // Information is the default minimum, with framework categories raised to Warning or
            // Error. Files roll daily and also at 10 * 1024 * 1024 = 10485760 bytes. Serilog
            // inserts the period into the "agent-.log" name and keeps 14 files.
            lc.MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
                .MinimumLevel.Override("Microsoft.AspNetCore.DataProtection", LogEventLevel.Error)
                .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
                .MinimumLevel.Override("Microsoft.Extensions.Http", LogEventLevel.Warning)
                .Enrich.With(new WorkerIdentityEnricher())
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(Path.Combine(logDir, "agent-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 10 * 1024 * 1024, rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true, retainedFileCountLimit: 14);
            // The admin sink only receives Warning and above. Events are sent in batches of up to
            // 100, or after 5 seconds of buffering, with at most 10000 events queued.
            if (!string.IsNullOrWhiteSpace(adminBase) && k.Length > 0)
                lc.WriteTo.Sink(
                    new AdminHttpLogSink(adminBase, k),
                    new Serilog.Configuration.BatchingOptions
                    {
                        BatchSizeLimit = 100,
                        BufferingTimeLimit = TimeSpan.FromSeconds(5),
                        QueueLimit = 10000,
                        EagerlyEmitFirstEvent = false
                    },
                    LogEventLevel.Warning);
        });

        builder.Services.AddSingleton<DeviceKeyProvider>();
        builder.Services.AddSingleton<SystemInfo>();
        builder.Services.AddHttpClient<CentreIdentityClient>();
        builder.Services.AddSingleton<CommandDispatcher>();
        builder.Services.AddSingleton<CommandDedupStore>();
        builder.Services.AddSingleton<ScreenShareController>();
        builder.Services.AddHostedService<TotemTunnelClient>();
        // Actualización push: una sola a la vez.
        builder.Services.AddSingleton<WorkerServiceTotem.Update.AgentUpdateGate>();
        builder.Services.AddHostedService<AdminUpdateClient>();
        builder.Services.AddHostedService<UpdatePollService>();
        builder.Services.AddSingleton<DeviceActivityTracker>();
        builder.Services.AddSingleton<PosCooldownState>();
        builder.Services.AddSingleton<PinPadService>();
        builder.Services.AddSingleton<PrinterService>();
        // Venta local offline.
        builder.Services.AddSingleton<WorkerServiceTotem.Local.LocalCopyStore>();
        builder.Services.AddSingleton<WorkerServiceTotem.Local.LocalSaleQueue>();
        builder.Services.AddSingleton<WorkerServiceTotem.Local.LocalCopyService>();
        // The factory resolves the singleton registered on the line above, so the hosted run and
        // every injected consumer share one instance. A plain AddHostedService<T> would create a
        // second one.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkerServiceTotem.Local.LocalCopyService>());
        builder.Services.AddSingleton<WorkerServiceTotem.Local.LocalSaleSyncService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkerServiceTotem.Local.LocalSaleSyncService>());
        builder.Services.AddSingleton<WorkerServiceTotem.Local.LocalSaleService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkerServiceTotem.Local.LocalSaleService>());
        builder.Services.AddHttpClient<AdminAutostartModeClient>();
        builder.Services.AddHostedService<KioskAutostartService>();
        builder.Services.AddHostedService<KioskOsHardeningService>();
        builder.Services.AddHostedService<ClockSyncService>();

        builder.Services.AddHostedService<ArranqueReporter>();
        builder.Services.AddHostedService<PuertosUsbVigia>();

        // Network diagnostics get a 90-second timeout and the handler built by
        // CreateNetworkDiagnosticHandler instead of the default one.
        builder.Services.AddHttpClient<NetworkDiagnosticService>(c => c.Timeout = TimeSpan.FromSeconds(90))
            .ConfigurePrimaryHttpMessageHandler(() => CreateNetworkDiagnosticHandler());

        builder.Services.AddSingleton<LiveNetMonitor>();
        builder.Services.AddSingleton<NetOutageTracker>();
        builder.Services.AddHostedService<NetProbeService>();

        // Kestrel binds only to loopback on LocalApiPort, so the local API cannot be reached from
        // other machines.
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(agentOpt.LocalApiPort));

        var app = builder.Build();
        var escposLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("EscPOSPrinter");
        // LogSink is a static hook on the printer class. Any exception from logging is swallowed
        // so it never propagates into printing code.
        EscPOSPrinter.LogSink = (mod, msg) => { try { escposLogger.LogInformation("[{Module}] {Message}", mod, msg); } catch { } };

        AgentEndpoints.Map(app);
        WorkerServiceTotem.Local.LocalEndpoints.Map(app);
        // Fire-and-forget para no bloquear el arranque.
        _ = Task.Run(() => { try { WorkerServiceTotem.Infrastructure.UsbPowerGuard.Apply(app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("UsbPowerGuard")); } catch { } });
        // Run blocks until the host shuts down, and only then does Main return 0.
        app.Run();
        return 0;
    }

    /// <summary>
    /// Returns a new handler on each call, with decompression off and no proxy, so diagnostic
    /// requests go straight to their target.
    /// </summary>
    internal static HttpClientHandler CreateNetworkDiagnosticHandler()
    {
        return new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            // Sin proxy HTTP del entorno.
            UseProxy = false,
            Proxy = null
        };
    }
}
