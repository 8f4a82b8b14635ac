namespace WorkerServiceTotem.Infrastructure;

public static class AgentVersion
{
    /// <summary>Token de producto para User-Agent; sin versión queda solo el nombre (válido igual).</summary>
    public static string UserAgent
    {
        get
        {
            var v = AgentInfo.GetAgentVersion();
            return v.Length > 0 ? "TotemAgent/" + v : "TotemAgent";
        }
    }
}
