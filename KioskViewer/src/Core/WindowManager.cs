using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using KioskViewer.Protocol;

namespace KioskViewer.Core;

/// <summary>Admin remoto de aplicaciones: enumerar ventanas y cerrarlas o terminar su
/// proceso.</summary>
public static class WindowManager
{
    static readonly string LogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "KioskViewer_input.log");
    static void Log(string m) => FileLog.Write(LogPath, "[Windows]", m);

    const int GWL_EXSTYLE = -20;
    const long WS_EX_TOOLWINDOW = 0x80;
    const uint WM_CLOSE = 0x0010;

    // Procesos que nunca se terminan desde acá (sesión del sistema y del propio kiosco).
    static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    { "WorkerServiceTotem", "KioskViewer", "winlogon", "csrss", "lsass", "services", "smss", "wininit", "svchost", "dwm" };

    public static WindowListMsg ListWindows()
    {
        var result = new WindowListMsg();
        var names = new Dictionary<int, string>();
        // Windows owned by the agent itself are left out of the list and cannot be closed.
        int self = Environment.ProcessId;
        // The foreground handle is read once, before enumeration, and every window is compared
        // against it.
        IntPtr fg = NativeMethods.GetForegroundWindow();
        try
        {
            // The callback always returns true so a single bad window never stops the enumeration,
            // and its exceptions are swallowed for the same reason.
            NativeMethods.EnumWindows((hWnd, _) =>
            {
                try
                {
                    if (!NativeMethods.IsWindowVisible(hWnd)) return true;
                    int len = NativeMethods.GetWindowTextLength(hWnd);
                    if (len <= 0) return true;
                    // WS_EX_TOOLWINDOW: barras/paneles que no aparecen en el alt-tab.
                    if ((NativeMethods.GetWindowLongPtr(hWnd, GWL_EXSTYLE)
                         & WS_EX_TOOLWINDOW) != 0)
                        return true;
                    NativeMethods.GetWindowThreadProcessId(hWnd, out uint pidU);
                    int pid = (int)pidU;
                    // pid 0 means the window owner could not be resolved.
                    if (pid == 0 || pid == self) return true;
                    var sb = new System.Text.StringBuilder(len + 1);
                    NativeMethods.GetWindowText(hWnd, sb, sb.Capacity);
                    // Process names are cached per pid so a process with many windows is only
                    // looked up once; a process that has gone becomes "?".
                    if (!names.TryGetValue(pid, out var pname))
                    {
                        try { using var p = Process.GetProcessById(pid); pname = p.ProcessName; }
                        catch { pname = "?"; }
                        names[pid] = pname;
                    }
                    result.Windows.Add(new WindowInfoMsg
                    {
                        Hwnd = hWnd.ToInt64(),
                        Title = sb.ToString(),
                        Pid = pid,
                        ProcessName = pname,
                        IsForeground = hWnd == fg,
                    });
                }
                catch { }
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception ex) { Log("EnumWindows fallo: " + ex.Message); }
        return result;
    }

    /// <summary>Pide el cierre amable de una ventana (WM_CLOSE): la app puede preguntar
    /// "¿guardar cambios?" en el escritorio remoto. No es un kill de proceso.</summary>
    public static ActionResultMsg CloseWindow(long hwnd)
    {
        try
        {
            var hWnd = new IntPtr(hwnd);
            // The handle comes from an earlier list, and the window may have been destroyed since
            // then.
            if (!NativeMethods.IsWindow(hWnd)) return Fail("La ventana ya no existe");
            NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
            if ((int)pid == Environment.ProcessId) return Fail("No se puede cerrar una ventana del propio agente");
            if (!NativeMethods.PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero))
                return Fail($"PostMessage(WM_CLOSE) falló (Win32 {Marshal.GetLastWin32Error()})");
            Log($"WM_CLOSE -> hwnd 0x{hwnd:X} (pid {pid})");
            return Ok("Cierre solicitado (WM_CLOSE); si la aplicación pide confirmar, hazlo en el escritorio remoto");
        }
        catch (Exception ex) { return Fail(ex.Message); }
    }

    public static ActionResultMsg KillProcess(int pid)
    {
        try
        {
            // PIDs 0 through 4 belong to system pseudo-processes and are always refused.
            if (pid <= 4) return Fail("PID no válido");
            if (pid == Environment.ProcessId) return Fail("No se puede terminar el propio agente");
            using var p = Process.GetProcessById(pid);
            string name = p.ProcessName;
            // The name is compared without extension and case-insensitively against the protected
            // set.
            if (Protected.Contains(name)) return Fail("El proceso " + name + " está protegido y no se termina desde el Viewer");
            // The whole child tree is killed; the 3 s wait is best effort and its result is
            // ignored.
            p.Kill(entireProcessTree: true);
            p.WaitForExit(3000);
            Log($"Kill -> {name} (pid {pid})");
            return Ok($"Proceso {name} (PID {pid}) terminado");
        }
        catch (ArgumentException)
        {
            return Fail("El proceso ya no existe");
        }
        catch (Exception ex) { return Fail("No se pudo terminar el proceso: " + ex.Message); }
    }

    static ActionResultMsg Ok(string m) => new() { Ok = true, Message = m };
    static ActionResultMsg Fail(string m) => new() { Ok = false, Message = m };
}
