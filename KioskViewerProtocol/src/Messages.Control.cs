using MessagePack;

namespace KioskViewer.Protocol;

[MessagePackObject]
public class StartCaptureMsg
{
    [Key(0)] public string SessionToken { get; set; } = "";
    /// <summary>
    /// Capture rates are frames per second: 1 when idle, 10 when active.
    /// </summary>
    [Key(1)] public int TargetFpsIdle { get; set; } = 1;
    [Key(2)] public int TargetFpsActive { get; set; } = 10;
}

[MessagePackObject]
public class StopCaptureMsg
{
    [Key(0)] public string SessionToken { get; set; } = "";
}

[MessagePackObject]
public class MouseMoveMsg
{
    /// <summary>
    /// Relative coordinates, so the agent scales them to its own screen size and the viewer's
    /// window size does not matter.
    /// </summary>
    [Key(0)] public float RelX { get; set; }
    [Key(1)] public float RelY { get; set; }
}

/// <summary>
/// Stored as a byte on the wire; keep these values fixed so both ends agree.
/// </summary>
public enum MouseButton : byte { Left=0, Right=1, Middle=2 }

[MessagePackObject]
public class MouseClickMsg
{
    [Key(0)] public float RelX { get; set; }
    [Key(1)] public float RelY { get; set; }
    [Key(2)] public MouseButton Button { get; set; }
    /// <summary>
    /// Press and release are separate messages, so a drag is a down, moves, then an up.
    /// </summary>
    [Key(3)] public bool IsDown { get; set; }
}

[MessagePackObject]
public class MouseScrollMsg
{
    [Key(0)] public float RelX { get; set; }
    [Key(1)] public float RelY { get; set; }
    /// <summary>
    /// The vertical delta takes key 2 before the horizontal one; keep this order.
    /// </summary>
    [Key(2)] public int DeltaY { get; set; }
    [Key(3)] public int DeltaX { get; set; }
}

[MessagePackObject]
public class KeyPressMsg
{
    [Key(0)] public ushort VirtualKeyCode { get; set; }
    [Key(1)] public ushort ScanCode { get; set; }
    /// <summary>
    /// Some keys share a scan code with another key and are told apart by this flag.
    /// </summary>
    [Key(2)] public bool IsExtendedKey { get; set; }
}

[MessagePackObject]
public class KeyReleaseMsg
{
    [Key(0)] public ushort VirtualKeyCode { get; set; }
    [Key(1)] public ushort ScanCode { get; set; }
    [Key(2)] public bool IsExtendedKey { get; set; }
}

[MessagePackObject]
public class AgentReadyMsg
{
    [Key(0)] public string AgentVersion { get; set; } = "1.0.0";
    [Key(1)] public int ScreenWidth { get; set; }
    [Key(2)] public int ScreenHeight { get; set; }
    /// <summary>
    /// Lets the viewer compare agent time with its own clock.
    /// </summary>
    [Key(3)] public long TimestampUtc { get; set; }
}
