using System;
using System.IO;

namespace KioskViewer.Core;

// Log de diagnostico a archivo: una linea con fecha por llamada. Nunca lanza.
public static class FileLog
{
    private static readonly object _lock = new();

    public static void Write(string path, string tag, string message)
    {
        try
        {
            lock (_lock)
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {tag} {message}{Environment.NewLine}");
        }
        catch { }
    }
}
