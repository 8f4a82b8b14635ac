using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Lanza procesos desde el servicio (sesión 0) en la sesión de consola activa, en
/// <c>winsta0\default</c>: con el token del usuario logueado o con el token del propio servicio
/// (SYSTEM) movido a esa sesión. Devuelve el PID, o 0 con el motivo en <c>error</c>; nunca lanza.
/// </summary>
public static class SessionLauncher
{
    private const uint NoSession = 0xFFFFFFFF;

    public static bool HasConsoleUser()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            uint session = WTSGetActiveConsoleSessionId();
            if (session == NoSession) return false;
            if (!WTSQueryUserToken(session, out var token)) return false;
            CloseHandle(token);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Proceso con el token del usuario de la consola.</summary>
    public static int LaunchInActiveSession(string exe, string args, out uint session, out string error)
        => Launch(exe, args, asSystem: false, out session, out error);

    /// <summary>Proceso con el token del servicio (SYSTEM) en la sesión de la consola.</summary>
    public static int LaunchInActiveSessionAsSystem(string exe, string args, out uint session, out string error)
        => Launch(exe, args, asSystem: true, out session, out error);

    private static int Launch(string exe, string args, bool asSystem, out uint session, out string error)
    {
        session = NoSession;
        error = "";
        if (!OperatingSystem.IsWindows())
        {
            error = "las API de sesiones de Windows no están disponibles en este sistema";
            return 0;
        }
        IntPtr userToken = IntPtr.Zero, primary = IntPtr.Zero, env = IntPtr.Zero;
        try
        {
            session = WTSGetActiveConsoleSessionId();
            if (session == NoSession) { error = "sin sesión de consola activa"; return 0; }

            IntPtr source;
            if (asSystem)
            {
                if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out source)) return Fail("OpenProcessToken", out error);
            }
            else if (!WTSQueryUserToken(session, out source)) return Fail("WTSQueryUserToken (sin usuario logueado)", out error);
            userToken = source;

            if (!DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, IntPtr.Zero, 2 /* SecurityImpersonation */, 1 /* TokenPrimary */, out primary))
                return Fail("DuplicateTokenEx", out error);
            if (asSystem)
            {
                // El token del servicio vive en la sesión 0: se lo mueve a la de la consola.
                uint s = session;
                if (!SetTokenInformation(primary, 12 /* TokenSessionId */, ref s, sizeof(uint)))
                    return Fail("SetTokenInformation(TokenSessionId)", out error);
            }
            CreateEnvironmentBlock(out env, primary, false);

            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            var cmd = $"\"{exe}\" {args}";
            if (!CreateProcessAsUser(primary, null, cmd, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_NEW_CONSOLE, env, Path.GetDirectoryName(exe), ref si, out var pi))
                return Fail("CreateProcessAsUser", out error);
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return pi.dwProcessId;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return 0;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    private static int Fail(string api, out string error)
    {
        error = api + " falló: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
        return 0;
    }

    private const uint TOKEN_ALL_ACCESS = 0xF01FF;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NEW_CONSOLE = 0x00000010;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved; public string? lpDesktop; public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attrs, int level, int type, out IntPtr newToken);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool DestroyEnvironmentBlock(IntPtr env);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, string cmd, IntPtr procAttrs, IntPtr threadAttrs,
        bool inherit, uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
}
