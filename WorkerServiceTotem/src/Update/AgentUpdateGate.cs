using System.Collections.Concurrent;

namespace WorkerServiceTotem.Update;

/// <summary>
/// Serializa la actualización remota push: una sola a la vez.
/// </summary>
public sealed class AgentUpdateGate
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    /// <summary>Intenta registrar el pedido. false = ya hay un pedido en curso.</summary>
    public bool TryBegin(string orderId, out CancellationTokenSource? cts)
    {
        // Created outside the lock to keep the lock short, and disposed below if the order is
        // rejected.
        cts = new CancellationTokenSource();
        lock (_sync)
        {
            // IsEmpty makes the gate exclusive across all ids. A second TryBegin for the running
            // id also returns false.
            if (_inFlight.IsEmpty && _inFlight.TryAdd(orderId, cts)) return true;
        }
        cts.Dispose();
        cts = null;
        return false;
    }

    /// <summary>
    /// False when idle or when the running order is this same id.
    /// </summary>
    public bool IsBusyWithOther(string orderId) => !_inFlight.IsEmpty && !_inFlight.ContainsKey(orderId);

    public void End(string orderId)
    {
        // An unknown id is a no-op. Every successful TryBegin needs a matching End, or the gate
        // stays busy.
        if (_inFlight.TryRemove(orderId, out var cts)) { try { cts.Dispose(); } catch { } }
    }

    public bool TryCancel(string orderId)
    {
        // Returns true whenever the id is running, even if Cancel throws.
        if (_inFlight.TryGetValue(orderId, out var cts)) { try { cts.Cancel(); } catch { } return true; }
        return false;
    }
}
