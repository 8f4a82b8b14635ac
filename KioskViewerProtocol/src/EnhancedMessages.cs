using System.Collections.Generic;
using MessagePack;

namespace KioskViewer.Protocol;

// ═══════════ Clipboard de texto ═════════════════════════════════════════
[MessagePackObject]
public class ClipboardTextMsg
{
    /// <summary>
    /// MessagePack maps members by these Key indices, so both ends must keep each index fixed;
    /// renumbering breaks older peers.
    /// </summary>
    [Key(0)] public string Text { get; set; } = "";
}

// ═══════════ Clipboard de arquivos ══════════════════════════════════════
// Viewer → Agent: envia lista de arquivos copiados (controller → kiosk).
[MessagePackObject]
public class ClipboardFilesMsg
{
    /// <summary>
    /// Ties the file list, every chunk and the end marker of one transfer together.
    /// </summary>
    [Key(0)] public string TransferId { get; set; } = "";
    /// <summary>Nome (sem path) de cada arquivo.</summary>
    [Key(1)] public string[] Names { get; set; } = System.Array.Empty<string>();
    /// <summary>Tamanho de cada arquivo em bytes.</summary>
    [Key(2)] public long[] Sizes { get; set; } = System.Array.Empty<long>();
}

// Transferência em chunks (reutilizada nos dois sentidos).
[MessagePackObject]
public class ClipboardFileChunkMsg
{
    [Key(0)] public string TransferId { get; set; } = "";
    /// <summary>Índice do arquivo na lista (0..N-1).</summary>
    [Key(1)] public int FileIndex { get; set; }
    /// <summary>
    /// Chunks carry no offset, so each file's bytes are rebuilt only by appending chunks in arrival
    /// order.
    /// </summary>
    [Key(2)] public byte[] Data { get; set; } = System.Array.Empty<byte>();
}

// Marca fim da sequência de chunks para TODOS os arquivos do TransferId.
[MessagePackObject]
public class ClipboardFilesEndMsg
{
    [Key(0)] public string TransferId { get; set; } = "";
    /// <summary>
    /// Set false to end a transfer that failed; the receiver sees the same end marker either way.
    /// </summary>
    [Key(1)] public bool Ok { get; set; } = true;
}

// ═══════════ Atalhos de teclado ═════════════════════════════════════════
// Viewer → Agent: solicita o agent executar uma combinação conhecida por nome.
[MessagePackObject]
public class KeyComboMsg
{
    /// <summary>
    /// The agent matches this by name, so the text must equal a combo the agent knows.
    /// </summary>
    [Key(0)] public string Combo { get; set; } = "";   // ex.: "CtrlAltDel"
}

// ═══════════ Controle de janelas/processos ══════════════════════════════
[MessagePackObject]
public class WindowListRequestMsg { }

[MessagePackObject]
public class WindowInfoMsg
{
    /// <summary>
    /// A window handle stored as long so it fits 64-bit handles; CloseWindowMsg sends it back
    /// unchanged.
    /// </summary>
    [Key(0)] public long Hwnd { get; set; }
    [Key(1)] public string Title { get; set; } = "";
    [Key(2)] public int Pid { get; set; }
    [Key(3)] public string ProcessName { get; set; } = "";
    [Key(4)] public bool IsForeground { get; set; }
}

[MessagePackObject]
public class WindowListMsg
{
    [Key(0)] public List<WindowInfoMsg> Windows { get; set; } = new();
}

[MessagePackObject]
public class CloseWindowMsg
{
    [Key(0)] public long Hwnd { get; set; }
}

[MessagePackObject]
public class KillProcessMsg
{
    [Key(0)] public int Pid { get; set; }
}

[MessagePackObject]
public class ActionResultMsg
{
    [Key(0)] public bool Ok { get; set; }
    [Key(1)] public string Message { get; set; } = "";
}
