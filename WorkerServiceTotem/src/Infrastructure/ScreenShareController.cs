using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Manages the KioskViewer.exe remote-view agent process.
///
/// The agent is launched in the active user session (as SYSTEM when possible, otherwise with
/// the user's token) with a fresh per-session token and the local worker port, and is killed
/// on stop or before a new launch.
/// </summary>
public sealed class ScreenShareController
{
    private ILogger<ScreenShareController> _log;
    private IOptions<AgentOptions> _opt;
    /// <summary>
    /// Start and Stop take this lock, so a launch and a kill of the agent never run at the same
    /// time.
    /// </summary>
    private readonly object _lock = new object();
    private int _pid;

    public ScreenShareController(ILogger<ScreenShareController> log, IOptions<AgentOptions> options)
    {
        _log = log;
        _opt = options;
    }

    private static string ExePath => Path.Combine(
        AppContext.BaseDirectory, "KioskViewer.exe");

    /// <summary>Token of the current agent session; null when no agent was launched or it was stopped.</summary>
    public static string? CurrentSasToken { get; private set; }

    /// <summary>
    /// Launch the agent, killing any previous instance first.
    /// Returns false with a reason if the agent binary is missing or it could not be launched.
    /// </summary>
    public (bool Ok, string? Error) Start(string? relayUrl, string? password, string? id)
    {
        lock (_lock)
        {
            string exe = ExePath;
            if (!File.Exists(exe))
                return (false, $"No se encuentra {exe}");

            // The old agent is killed before the new token is created, so the previous agent's
            // session and the new token never exist together.
            KillExisting();

            // Fresh random token per session.
            string sasToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            CurrentSasToken = sasToken;
            var args = new StringBuilder("--agent");
            if (!string.IsNullOrWhiteSpace(id))          args.Append(" --id ").Append(Quote(id));
            if (!string.IsNullOrWhiteSpace(relayUrl))    args.Append(" --relay ").Append(Quote(relayUrl));
            if (!string.IsNullOrWhiteSpace(password))    args.Append(" --password ").Append(Quote(password));
            args.Append($" --sas-token {sasToken}");
            args.Append($" --worker-port {_opt.Value.LocalApiPort}");

            // Preferimos lanzar el agente como SYSTEM en la sesión activa. Si no se puede,
            // caemos al lanzamiento con el token del propio usuario.
            int pid = SessionLauncher.LaunchInActiveSessionAsSystem(exe, args.ToString(), out uint session, out string lastError);
            // A pid of 0 means the SYSTEM launch failed; the same arguments are then tried with
            // the user's token.
            if (pid == 0)
            {
                _log.LogWarning("Screenshare: no se pudo lanzar el agente como SYSTEM ({motivo}); se usa el token del usuario", lastError);
                pid = SessionLauncher.LaunchInActiveSession(exe, args.ToString(), out session, out lastError);
            }
            if (pid == 0)
                return (false, "No se pudo lanzar el agente en la sesion del usuario: "
                    + (string.IsNullOrWhiteSpace(lastError) ? "sin usuario logueado." : lastError + "."));

            _pid = pid;
            _log.LogInformation("Screenshare: agente lanzado PID {pid} en sesion {s}", pid, session);
            return (true, null);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            KillExisting();
            // The session token dies with the agent.
            CurrentSasToken = null;
            _log.LogInformation("Screenshare: agente detenido.");
        }
    }

    /// <summary>Quotes a command-line argument so embedded quotes and trailing backslashes stay inside it.</summary>
    private static string Quote(string value)
    {
        // Backslashes are counted and written only once the next character is known: before a
        // quote they are doubled plus one escape, for example a\" becomes a\\\", and before the
        // closing quote they are doubled.
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\') { slashes++; continue; }
            sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch);
            slashes = 0;
        }
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }

    private void KillExisting()
    {
        try
        {
            if (_pid != 0)
            {
                using var p = Process.GetProcessById(_pid);
                // Waits up to 3 s for the process to exit; if it does not, the code still
                // continues.
                if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); }
            }
        }
        catch { /* already gone */ }

        // Belt-and-suspenders: kill any orphan KioskViewer.exe we may have missed
        // (e.g. if the terminal restarted and we lost track of the original PID).
        try
        {
            // Ends every process with this name, whether or not this service started it.
            foreach (var p in Process.GetProcessesByName("KioskViewer"))
            {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }

        _pid = 0;
    }

}
