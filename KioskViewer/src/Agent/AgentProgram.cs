using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using KioskViewer.Config;
using KioskViewer.Core;
using KioskViewer.Protocol;
using KioskViewer.Transport;
using MessagePack;

namespace KioskViewer.Agent;

/// <summary>
/// KioskViewer --agent [--id X] [--relay URL] [--password P] --sas-token T --worker-port N:
/// el agente de pantalla que lanza el worker en la sesión del tótem. Se registra en
/// el relay y espera que un Viewer lo pida (desafío con contraseña), y además escucha
/// conexiones LAN directas. Una sesión a la vez.
/// </summary>
public sealed class AgentProgram
{
    static readonly string LogPath = Path.Combine(Path.GetTempPath(), "KioskViewer_agent.log");
    internal static void Log(string m)
    {
        FileLog.Write(LogPath, "[Agent]", m);
        Console.WriteLine("[Agent] " + m);
    }

    private static readonly string Version = typeof(AgentProgram).Assembly.GetName().Version?.ToString() ?? "1.0.0";

    private readonly AgentSettings _settings;
    private readonly string? _sasToken;
    private readonly int _workerPort;
    private int _busy;

    private AgentProgram(AgentSettings settings, string? sasToken, int workerPort)
    {
        _settings = settings;
        _sasToken = sasToken;
        _workerPort = workerPort;
    }

    public static void Run(string[] args)
    {
        // El ID, la contraseña y el relay de la línea de comandos reemplazan a los guardados.
        var (settings, plainPassword) = SettingsStore.LoadOrCreateAgent();
        bool changed = false;
        if (Program.Arg(args, "--id") is { Length: > 0 } id) { settings.AgentId = id; changed = true; }
        if (Program.Arg(args, "--password") is { Length: > 0 } password) { SettingsStore.SetPassword(settings, password); changed = true; plainPassword = null; }
        if (Program.Arg(args, "--relay") is { Length: > 0 } relay) { settings.RelayUrl = relay; changed = true; }
        if (changed) SettingsStore.SaveAgent(settings);
        if (plainPassword != null) Console.WriteLine($"[Agent] contraseña nueva de {settings.AgentId}: {plainPassword}");
        Log($"agente {settings.AgentId} v{Version}, relay '{settings.RelayUrl}'");

        int.TryParse(Program.Arg(args, "--worker-port"), out int workerPort);
        var agent = new AgentProgram(settings, Program.Arg(args, "--sas-token"), workerPort);
        Task.WhenAll(agent.RelayLoopAsync(CancellationToken.None), agent.LanLoopAsync(CancellationToken.None))
            .GetAwaiter().GetResult();
    }

    private async Task RelayLoopAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_settings.RelayUrl)) { Log("sin relay: sólo LAN"); return; }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri(_settings.RelayUrl), ct);
                await using var channel = new WsMessageChannel(ws);
                await channel.SendAsync(MessageType.RegisterAgent, new RegisterAgentMsg { AgentId = _settings.AgentId, AgentVersion = Version }, ct);
                var (type, payload) = await channel.ReceiveAsync(ct);
                if (type != MessageType.RegisterAck || !MessagePackSerializer.Deserialize<RegisterAckMsg>(payload).Ok)
                    throw new InvalidOperationException("el relay rechazó el registro");
                Log("registrado en el relay; esperando un Viewer");

                (type, _) = await channel.ReceiveAsync(ct);
                if (type == MessageType.PairAgent)
                {
                    if (await AuthenticateAsync(channel, ct)) await RunSessionAsync(channel, ct);
                    else await WaitForCloseAsync(channel, ct);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log("relay: " + ex.Message);
            }
            await Task.Delay(1000, ct);
        }
    }

    /// <summary>Desafío: nonce nuevo con el salt e iteraciones guardados; el Viewer responde el MAC.</summary>
    private async Task<bool> AuthenticateAsync(IMessageChannel channel, CancellationToken ct)
    {
        var nonce = PasswordHasher.NewSalt();
        await channel.SendAsync(MessageType.AuthChallenge, new AuthChallengeMsg
        {
            Nonce = nonce,
            Salt = _settings.AuthSaltBytes,
            Iterations = _settings.AuthIterations
        }, ct);
        var (type, payload) = await channel.ReceiveAsync(ct);
        bool ok = type == MessageType.AuthResponse
            && PasswordHasher.VerifyMac(_settings.AuthKeyBytes, nonce, MessagePackSerializer.Deserialize<AuthResponseMsg>(payload).Mac);
        await channel.SendAsync(MessageType.AuthResult, new AuthResultMsg { Ok = ok, Reason = ok ? "" : "la clave no coincide" }, ct);
        Log(ok ? "Viewer autenticado" : "Viewer rechazado: contraseña incorrecta");
        return ok;
    }

    // El resultado ya está en cola: se espera a que el Viewer cierre (hasta 5 s) para no cortarlo.
    private static async Task WaitForCloseAsync(IMessageChannel channel, CancellationToken ct)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(5000);
        try { while (true) await channel.ReceiveAsync(wait.Token); }
        catch { }
    }

    /// <summary>LAN: TCP directo en el puerto que usa el Viewer, sin contraseña (el formulario LAN no la pide).</summary>
    private async Task LanLoopAsync(CancellationToken ct)
    {
        TcpListener listener;
        try
        {
            listener = new TcpListener(IPAddress.Any, StreamMessageChannel.LanPort);
            listener.Start();
        }
        catch (Exception ex)
        {
            Log($"LAN: no se pudo escuchar en {StreamMessageChannel.LanPort}: {ex.Message}");
            return;
        }
        Log($"LAN: escuchando en {StreamMessageChannel.LanPort}");
        while (!ct.IsCancellationRequested)
        {
            var tcp = await listener.AcceptTcpClientAsync();
            tcp.NoDelay = true;
            _ = Task.Run(async () =>
            {
                await using var channel = new StreamMessageChannel(tcp.GetStream(), tcp);
                try { await RunSessionAsync(channel, ct); }
                catch (Exception ex) { Log("LAN: " + ex.Message); }
            });
        }
    }

    private async Task RunSessionAsync(IMessageChannel channel, CancellationToken ct)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            await channel.SendAsync(MessageType.SessionEnd, new SessionEndMsg { Reason = "El equipo está ocupado con otra sesión." }, ct);
            await WaitForCloseAsync(channel, ct);
            return;
        }
        var session = new AgentSession(channel, _sasToken, _workerPort);
        try
        {
            Log("sesión iniciada");
            await session.RunAsync(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log("sesión terminada: " + ex.Message);
        }
        finally
        {
            session.Dispose();
            Interlocked.Exchange(ref _busy, 0);
        }
    }
}
