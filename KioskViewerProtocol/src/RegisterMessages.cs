using MessagePack;

namespace KioskViewer.Protocol;

[MessagePackObject]
public class RegisterAgentMsg
{
    [Key(0)] public string AgentId { get; set; } = ""; 
    [Key(1)] public string AgentVersion { get; set; } = "";
}

[MessagePackObject]
public class RegisterAckMsg
{
    [Key(0)] public bool Ok { get; set; }
    [Key(1)] public string Reason { get; set; } = "";
}

[MessagePackObject]
public class RequestSessionMsg
{
    [Key(0)] public string AgentId { get; set; } = "";
}

/// <summary>
/// Paired is 0, so an unset status reads as Paired; keep this order.
/// </summary>
public enum SessionStatus : byte { Paired, AgentOffline, AgentBusy }

[MessagePackObject]
public class SessionResultMsg
{
    [Key(0)] public SessionStatus Status { get; set; }
    /// <summary>
    /// Given with Paired; the agent is told the same id in PairAgentMsg.
    /// </summary>
    [Key(1)] public string SessionId { get; set; } = "";
}

[MessagePackObject]
public class PairAgentMsg
{
    [Key(0)] public string SessionId { get; set; } = "";
}
