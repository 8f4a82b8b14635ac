using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

// Miembros de .NET moderno que net48 no trae y Polyfill no cubre. Sin namespace: quedan a la
// vista de todos los archivos, que no cambian.

static class NetFxCompat
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return kdf.GetBytes(outputLength);
        }
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(source);
        }
    }

    extension(Environment)
    {
        /// <summary>Milisegundos monótonos (Stopwatch), como Environment.TickCount64.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(WebSocket ws)
    {
        public Task SendAsync(byte[] buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken ct) =>
            ws.SendAsync(new ArraySegment<byte>(buffer), messageType, endOfMessage, ct);
    }

    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>Texto de ayuda (EM_SETCUEBANNER); donde user32 no está, solo se guarda.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var t) ? t : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? "");
                if (box.IsHandleCreated) SetCueBanner(box);
                else box.HandleCreated += (_, _) => SetCueBanner(box);
            }
        }
    }

    private static void SetCueBanner(TextBox box)
    {
        try { SendMessage(box.Handle, 0x1501 /* EM_SETCUEBANNER */, (IntPtr)1, box.PlaceholderText); }
        catch { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
