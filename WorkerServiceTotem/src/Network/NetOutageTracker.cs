/*
 * Measures network outages reported by named sources and queues them for sending. SourceDown and
 * SourceUp open and close one interval per source, in Stopwatch ticks. A closed interval of at
 * least one second is trimmed against intervals already sent or in flight, then merged into the
 * queue. TakeReady moves settled items to the in-flight list, and Complete either remembers them
 * as sent or requeues them until the attempt limit. One lock guards every collection, and Changed
 * is raised outside it.
 */
using System.Diagnostics;

namespace WorkerServiceTotem.Network;

/// <summary>
/// Mide los cortes de red del equipo y los deja listos para avisar al Centre.
/// </summary>
public sealed class NetOutageTracker
{
    /// <summary>
    /// One second of ticks; closed outages and trimmed intervals shorter than this are discarded.
    /// </summary>
    private static readonly long MinTicks = Stopwatch.Frequency;
    /// <summary>
    /// A queued item stays held for up to 120 seconds while a source that went down at or before
    /// its end is still down.
    /// </summary>
    private static readonly long HoldTicks = Stopwatch.Frequency * 120;
    /// <summary>
    /// Sent intervals are remembered for 30 minutes so an overlapping report is not sent again.
    /// </summary>
    private static readonly long SentMemoryTicks = Stopwatch.Frequency * 1800;

    /// <summary>Capacidad máxima de la cola.</summary>
    public const int MaxQueue = 50;
    /// <summary>Intentos máximos de envío por evento.</summary>
    public const int MaxAttempts = 3;

    private readonly object _gate = new();
    private readonly Dictionary<string, (long Start, string Kind)> _open = new(StringComparer.Ordinal);
    private readonly List<Item> _queue = [];
    private readonly List<Item> _inFlight = [];
    private readonly List<(long Start, long End)> _sent = [];
    private readonly ILogger<NetOutageTracker> _log;

    /// <summary>Se invoca al cerrarse una caída de alguna fuente.</summary>
    public event Action? Changed;

    /// <summary>Corte medido pendiente de envío.</summary>
    public sealed class Item
    {
        public long Start;
        public long End;
        public string Kind = "tunnel";
        public int Attempts;
    }

    public NetOutageTracker(ILogger<NetOutageTracker> log) => _log = log;

    /// <summary>Marca el inicio de una caída de la fuente indicada.</summary>
    public void SourceDown(string source, string kind, long? startTicks = null)
    {
        // Only the first SourceDown per source counts; repeated calls keep the original start and
        // kind.
        lock (_gate)
            if (!_open.ContainsKey(source))
                _open[source] = (startTicks ?? Stopwatch.GetTimestamp(), kind);
    }

    /// <summary>Marca el fin de una caída y guarda el corte si supera el mínimo.</summary>
    public void SourceUp(string source, long? endTicks = null)
    {
        lock (_gate)
        {
            // Without a matching open interval the method returns before raising Changed; a
            // matched but too short outage still raises it.
            if (!_open.Remove(source, out var open)) return;
            var end = endTicks ?? Stopwatch.GetTimestamp();
            if (end - open.Start >= MinTicks)
            {
                _log.LogInformation("Corte de red medido: fuente={Fuente} duración={Dur}s.",
                    source, Secs(end - open.Start));
                AddLocked(open.Start, end, open.Kind);
            }
        }
        RaiseChanged();
    }

    /// <summary>
    /// Returns false when nothing new remains. Example: new 10–20 s, sent 5–12 s moves the start to
    /// 12; in-flight 18–25 s moves the end to 18; the 6 s left is queued.
    /// </summary>
    private bool AddLocked(long s, long e, string kind)
    {
        var now = Stopwatch.GetTimestamp();
        _sent.RemoveAll(x => now - x.End > SentMemoryTicks);
        foreach (var q in _sent.Concat(_inFlight.Select(i => (i.Start, i.End))).OrderBy(x => x.Start).ToList())
        {
            if (q.End <= s || q.Start >= e) continue;
            // Fully covered by an earlier send or an in-flight item, so nothing is added.
            if (q.Start <= s && q.End >= e) return false;
            if (q.Start <= s) s = q.End;
            else if (q.End >= e) e = q.Start;
        }
        if (e - s < MinTicks) return false;

        var item = new Item { Start = s, End = e, Kind = kind };
        // Runs backward so RemoveAt does not skip entries. Touching or overlapping queued items
        // are absorbed, taking the earliest item's kind and the highest attempt count.
        for (var i = _queue.Count - 1; i >= 0; i--)
        {
            var o = _queue[i];
            if (o.End < item.Start || o.Start > item.End) continue;
            if (o.Start < item.Start) item.Kind = o.Kind;
            item.Start = Math.Min(item.Start, o.Start);
            item.End = Math.Max(item.End, o.End);
            item.Attempts = Math.Max(item.Attempts, o.Attempts);
            _queue.RemoveAt(i);
        }
        _queue.Add(item);
        _queue.Sort((a, b) => a.Start.CompareTo(b.Start));
        while (_queue.Count > MaxQueue) _queue.RemoveAt(0);
        return true;
    }

    /// <summary>Toma los cortes ya asentados para enviar.</summary>
    public List<Item> TakeReady()
    {
        lock (_gate)
        {
            var now = Stopwatch.GetTimestamp();
            var ready = new List<Item>();
            for (var i = 0; i < _queue.Count; i++)
            {
                var q = _queue[i];
                // A source still down at or before this item's end may yet extend it, so the item
                // waits until that outage is 120 seconds old.
                var overlaps = _open.Values.Any(o => o.Start <= q.End && now - o.Start < HoldTicks);
                if (!overlaps) ready.Add(q);
            }
            foreach (var r in ready)
            {
                _queue.Remove(r);
                _inFlight.Add(r);
            }
            return ready;
        }
    }

    /// <summary>Resuelve el resultado de un envío.</summary>
    public void Complete(Item item, bool ok, bool countAttempt = true)
    {
        lock (_gate)
        {
            // Success records only the interval; failure adds an attempt unless countAttempt is
            // false, drops the item at three attempts, and otherwise requeues it in start order.
            _inFlight.Remove(item);
            if (ok)
            {
                _sent.Add((item.Start, item.End));
                return;
            }
            if (countAttempt) item.Attempts++;
            if (item.Attempts >= MaxAttempts) return;
            _queue.Add(item);
            _queue.Sort((a, b) => a.Start.CompareTo(b.Start));
            while (_queue.Count > MaxQueue) _queue.RemoveAt(0);
        }
    }

    /// <summary>Convierte tics del cronómetro a segundos.</summary>
    public static int Secs(long ticks) =>
        (int)Math.Max(0, Math.Round(ticks / (double)Stopwatch.Frequency));

    /// <summary>
    /// Handler exceptions are swallowed so a subscriber cannot make SourceUp throw.
    /// </summary>
    private void RaiseChanged()
    {
        try { Changed?.Invoke(); }
        catch { }
    }
}
