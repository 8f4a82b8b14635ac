/*
 * Sets the Windows system clock from a UTC DateTime. TrySetUtc first enables the time-setting
 * privilege on the current process token through HabilitarPrivilegio, then fills a SYSTEMTIME and
 * calls SetSystemTime. Every failure becomes a readable error string instead of an exception, and
 * on other operating systems it returns false at once.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WorkerServiceTotem.Infrastructure;

internal static class SystemClock
{
#pragma warning disable SYSLIB1054
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetSystemTime(ref SYSTEMTIME st);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll,
        ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);
#pragma warning restore SYSLIB1054

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID { public uint LowPart; public int HighPart; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEMTIME
    {
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public LUID Luid;
        public uint Attributes;
    }

    /// <summary>
    /// Access rights requested on the process token: adjusting privileges plus querying.
    /// </summary>
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY             = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED    = 0x0002;
    private const int  ERROR_NOT_ALL_ASSIGNED  = 1300;

    public static bool TrySetUtc(DateTime utc, out string? error)
    {
        error = null;
        if (!OperatingSystem.IsWindows()) { error = "solo Windows"; return false; }
        try
        {
            // A privilege held by the account is not necessarily enabled, so it is switched on
            // first, and any error from that step is returned as is.
            if (!HabilitarPrivilegio("SeSystemtimePrivilege", out error)) return false;

            // SpecifyKind relabels without converting, so callers must already pass UTC; a Local
            // value would be applied as though it were UTC.
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            // DayOfWeek casts directly because both .NET and SYSTEMTIME number Sunday as 0.
            // Milliseconds are kept, while sub-millisecond ticks are dropped.
            var st = new SYSTEMTIME
            {
                wYear = (ushort)utc.Year, wMonth = (ushort)utc.Month,
                wDayOfWeek = (ushort)utc.DayOfWeek, wDay = (ushort)utc.Day,
                wHour = (ushort)utc.Hour, wMinute = (ushort)utc.Minute, wSecond = (ushort)utc.Second,
                wMilliseconds = (ushort)utc.Millisecond,
            };
            if (SetSystemTime(ref st)) return true;

            error = "SetSystemTime: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static bool HabilitarPrivilegio(string nombre, out string? error)
    {
        error = null;
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
        {
            error = "OpenProcessToken: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }
        // Once opened, the token handle is closed on every path.
        try
        {
            if (!LookupPrivilegeValue(null, nombre, out var luid))
            {
                error = "LookupPrivilegeValue: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }
            var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            if (!AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
            {
                error = "AdjustTokenPrivileges: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }
            // AdjustTokenPrivileges reports success even when the account lacks the privilege.
            // Only a last error of 1300 reveals this, so the check must follow a true return.
            if (Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
            {
                error = $"la cuenta del servicio no tiene el privilegio {nombre}";
                return false;
            }
            return true;
        }
        finally { CloseHandle(token); }
    }
}
