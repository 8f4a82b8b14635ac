using System;
using System.Threading;
using System.Threading.Tasks;

namespace KioskViewer.Protocol;

/// <summary>
/// The type byte of each frame; values must match on every end, and each must fit in one byte.
/// </summary>
public enum MessageType : byte
{
    // Viewer -> Agent
    StartCapture = 0x02,
    /// <summary>
    /// Low values go from viewer to agent; 0x80 and above go from agent to viewer or to and from
    /// the server.
    /// </summary>
    StopCapture  = 0x03,
    MouseMove    = 0x10,
    MouseClick   = 0x11,
    MouseScroll  = 0x12,
    KeyPress     = 0x20,
    KeyRelease   = 0x21,
    KeyCombo     = 0x22,
    ClipboardText = 0x30,
    ClipboardFiles     = 0x31, // Viewer -> Agent: lista de arquivos copiados
    ClipboardFileChunk = 0x32, // Viewer -> Agent: conteúdo de um arquivo (binário)
    ClipboardFilesEnd  = 0x33, // Viewer -> Agent: fim da transferência
    WindowListRequest  = 0x40, // Viewer -> Agent: pede snapshot das janelas
    WindowListResponse = 0x41, // Agent -> Viewer: resposta ao pedido
    CloseWindow        = 0x42, // Viewer -> Agent: solicita fechamento de uma janela (por hwnd)
    KillProcess        = 0x43, // Viewer -> Agent: mata processo inteiro
    ActionResult       = 0x44, // Agent -> Viewer: resultado de CloseWindow/KillProcess

    // Agent -> Viewer
    AgentReady   = 0x82,
    VideoFrame   = 0x91,
    FrameAck     = 0x92,

    // Server <-> Viewer
    RegisterAgent   = 0xC0, 
    RegisterAck     = 0xC1, 
    RequestSession  = 0xC2, 
    SessionResult   = 0xC3,
    PairAgent       = 0xC4,

    // Autenticação (Viewer ↔ Agent, via Server pipe)
    AuthChallenge = 0xC5, // Agent → Viewer: nonce + salt
    AuthResponse  = 0xC6, // Viewer → Agent: mac
    AuthResult    = 0xC7, // Agent → Viewer (Ok/Reason)
    SessionEnd    = 0xC8, // Viewer ou Agent → desconectar sessão
}

[MessagePack.MessagePackObject]
public class AuthChallengeMsg
{
    [MessagePack.Key(0)] public byte[] Nonce { get; set; } = Array.Empty<byte>();
    [MessagePack.Key(1)] public byte[] Salt  { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Sent by the agent so both sides derive the key with the same work factor.
    /// </summary>
    [MessagePack.Key(2)] public int    Iterations { get; set; }
}

[MessagePack.MessagePackObject]
public class AuthResponseMsg
{
    [MessagePack.Key(0)] public byte[] Mac { get; set; } = Array.Empty<byte>();
}

[MessagePack.MessagePackObject]
public class AuthResultMsg
{
    [MessagePack.Key(0)] public bool   Ok     { get; set; }
    [MessagePack.Key(1)] public string Reason { get; set; } = "";
}

[MessagePack.MessagePackObject]
public class SessionEndMsg
{
    [MessagePack.Key(0)] public string Reason { get; set; } = "";
}

/// <summary>
/// Abstracts the transport so callers send and receive typed frames without handling the byte
/// layout.
/// </summary>
public interface IMessageChannel : IAsyncDisposable
{
    ValueTask SendAsync<T>(MessageType type, T message, CancellationToken ct);
    /// <summary>
    /// Returns the raw payload; the caller picks the message class from Type before deserializing.
    /// </summary>
    ValueTask<(MessageType Type, byte[] Payload)> ReceiveAsync(CancellationToken ct);
}
