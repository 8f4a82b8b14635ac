namespace WorkerServiceTotem.Printer;

/// <summary>
/// "Qual impressora" a fila usa. Um alvo so — modo COM (serial, Hook='COM') ou modo USB
/// (impressora por nome, Hook='USB'+Name).
///
/// Resolucao (PrinterTarget.Resolve): valor da requisicao vence; sem ele, cai no default global.
/// </summary>
public sealed record PrinterTarget(bool IsUsb, int? ComPort, int? BaudRate, string? UsbPrinterName)
{
    public const string ModeCom = "COM";
    public const string ModeUsb = "USB";

    /// <summary>"COM" ou "USB".</summary>
    public string Mode => IsUsb ? ModeUsb : ModeCom;

    /// <summary>Rotulo humano para os logs/respostas: "COM1 @ 9600" ou "USB 'Ticketeira'".</summary>
    public string Label => IsUsb ? $"USB '{UsbPrinterName}'" : $"{ModeCom}{ComPort?.ToString() ?? "?"} @ {BaudRate?.ToString() ?? "?"}";

    /// <summary>
    /// Any mode other than "usb" in any case, including null or unknown text, means COM.
    /// </summary>
    public static bool IsUsbMode(string? mode) =>
        string.Equals((mode ?? "").Trim(), ModeUsb, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fonte unica "requisicao substitui a config": para cada campo, vence o que vier na requisicao;
    /// sem ele, usa o default global. Nome USB em branco vira null.
    /// </summary>
    public static PrinterTarget Resolve(
        string? reqMode, int? reqCom, int? reqBaud, string? reqUsbName,
        string? optMode, int? optCom, int? optBaud, string? optUsbName)
    {
        // A blank or whitespace request mode falls back to the configured mode; with both missing
        // the mode is empty, which IsUsbMode reads as COM.
        var mode = !string.IsNullOrWhiteSpace(reqMode) ? reqMode! : (optMode ?? "");
        // Zero or negative request values count as absent, so a port of 0 never overrides the
        // default; the configured value is kept even if null.
        var com  = reqCom is { } rc && rc > 0 ? rc : optCom;
        var baud = reqBaud is { } rb && rb > 0 ? rb : optBaud;
        // Only the chosen name is trimmed, so "  " from the request yields the default name, and a
        // blank result becomes null below.
        var usb  = !string.IsNullOrWhiteSpace(reqUsbName) ? reqUsbName!.Trim() : (optUsbName ?? "").Trim();
        return new PrinterTarget(IsUsbMode(mode), com, baud, usb.Length == 0 ? null : usb);
    }
}
