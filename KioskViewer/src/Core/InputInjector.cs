using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using KioskViewer.Protocol;
using static KioskViewer.Core.NativeMethods;

namespace KioskViewer.Core;

/// <summary>
/// Entrada remota del Viewer inyectada con SendInput. Las coordenadas llegan
/// relativas (0..1) a la imagen y se llevan a la pantalla principal.
/// </summary>
public static class InputInjector
{
    static readonly string LogPath = Path.Combine(Path.GetTempPath(), "KioskViewer_input.log");
    static void Log(string m) => FileLog.Write(LogPath, "[Input]", m);

    // Teclas por nombre, tal como las manda el menú "Enviar teclas" del Viewer.
    static readonly Dictionary<string, ushort> ComboKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = 0x11, ["alt"] = 0x12, ["shift"] = 0x10, ["win"] = 0x5B,
        ["esc"] = 0x1B, ["tab"] = 0x09, ["f4"] = 0x73, ["d"] = 0x44, ["del"] = 0x2E,
    };

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static void MouseMove(float relX, float relY) =>
        Send(Mouse(relX, relY, MOUSEEVENTF_MOVE, 0));

    public static void MouseClick(MouseClickMsg m)
    {
        uint flag = m.Button switch
        {
            MouseButton.Right => m.IsDown ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP,
            MouseButton.Middle => m.IsDown ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP,
            _ => m.IsDown ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP,
        };
        // El botón se aprieta donde está el puntero del Viewer.
        Send(Mouse(m.RelX, m.RelY, MOUSEEVENTF_MOVE, 0), Mouse(m.RelX, m.RelY, flag, 0));
    }

    public static void MouseScroll(MouseScrollMsg m)
    {
        var inputs = new List<INPUT> { Mouse(m.RelX, m.RelY, MOUSEEVENTF_MOVE, 0) };
        // Un click de rueda son 120 unidades de Windows.
        if (m.DeltaY != 0) inputs.Add(Mouse(m.RelX, m.RelY, MOUSEEVENTF_WHEEL, m.DeltaY * 120));
        if (m.DeltaX != 0) inputs.Add(Mouse(m.RelX, m.RelY, MOUSEEVENTF_HWHEEL, m.DeltaX * 120));
        Send(inputs.ToArray());
    }

    public static void Key(ushort vk, ushort scan, bool extended, bool up) =>
        Send(KeyInput(vk, scan, (extended ? KEYEVENTF_EXTENDEDKEY : 0) | (up ? KEYEVENTF_KEYUP : 0)));

    /// <summary>
    /// Combinación del menú: se aprietan las teclas en orden y se sueltan al revés.
    /// Ctrl+Alt+Supr no se puede inyectar (sólo un servicio puede llamar SendSAS):
    /// se le pide al worker por /screenshare/sas con el token de esta sesión.
    /// </summary>
    public static async Task<ActionResultMsg> ComboAsync(string combo, string? sasToken, int workerPort)
    {
        if (string.Equals(combo, "ctrl+alt+del", StringComparison.OrdinalIgnoreCase))
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{workerPort}/screenshare/sas");
            req.Headers.Add("X-Screenshare-Token", sasToken ?? "");
            using var resp = await Http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            Log($"SAS -> worker {(int)resp.StatusCode}: {body}");
            return new ActionResultMsg { Ok = resp.IsSuccessStatusCode, Message = body };
        }

        var keys = new List<ushort>();
        foreach (var part in combo.Split('+'))
        {
            if (!ComboKeys.TryGetValue(part.Trim(), out var vk))
                return new ActionResultMsg { Ok = false, Message = "Combinación desconocida: " + combo };
            keys.Add(vk);
        }
        var inputs = new List<INPUT>();
        foreach (var vk in keys) inputs.Add(KeyInput(vk, 0, 0));
        for (int i = keys.Count - 1; i >= 0; i--) inputs.Add(KeyInput(keys[i], 0, KEYEVENTF_KEYUP));
        Send(inputs.ToArray());
        return new ActionResultMsg { Ok = true, Message = combo };
    }

    private static INPUT Mouse(float relX, float relY, uint flags, int data)
    {
        // SendInput absoluto usa 0..65535 sobre la pantalla principal.
        return new INPUT
        {
            type = INPUT_MOUSE,
            u = new InputUnion
            {
                mi = new MOUSEINPUT
                {
                    dx = (int)(Math.Clamp(relX, 0f, 1f) * 65535),
                    dy = (int)(Math.Clamp(relY, 0f, 1f) * 65535),
                    mouseData = data,
                    dwFlags = flags | MOUSEEVENTF_ABSOLUTE,
                }
            }
        };
    }

    private static INPUT KeyInput(ushort vk, ushort scan, uint flags) =>
        new() { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } };

    private static void Send(params INPUT[] inputs)
    {
        uint sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
        if (sent != inputs.Length)
            Log($"SendInput envio {sent}/{inputs.Length} (Win32 {Marshal.GetLastWin32Error()})");
    }
}
