/*
 * Tracks in-flight POS and print operations as counters changed by disposable scopes. It records
 * the tick of the last scope start or end and keeps a separate update-freeze flag. Every field
 * goes through Volatile or Interlocked, so readers on any thread see current values.
 */
namespace WorkerServiceTotem.Infrastructure;

public sealed class DeviceActivityTracker
{
    private int _posInFlight;
    private int _printInFlight;
    private int _updateFrozen;
    /// <summary>
    /// long.MinValue marks that no scope has ever started, which SinceLastHardwareActivity reports
    /// as TimeSpan.MaxValue.
    /// </summary>
    private long _lastHardwareActivityTick = long.MinValue;

    public bool IsPosBusy => Volatile.Read(ref _posInFlight) > 0;
    public bool IsPrintBusy => Volatile.Read(ref _printInFlight) > 0;
    public bool IsBusy => IsPosBusy || IsPrintBusy;

    public TimeSpan SinceLastHardwareActivity
    {
        get
        {
            var last = Volatile.Read(ref _lastHardwareActivityTick);
            return last == long.MinValue
                ? TimeSpan.MaxValue
                : TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64 - last));
        }
    }

    /// <summary>
    /// True only when nothing is in flight and the last activity is at least the window ago; a
    /// device never used counts as quiet.
    /// </summary>
    public bool QuietFor(TimeSpan window) => !IsBusy && SinceLastHardwareActivity >= window;

    public bool IsUpdateFrozen => Volatile.Read(ref _updateFrozen) == 1;
    public void FreezeForUpdate() => Interlocked.Exchange(ref _updateFrozen, 1);
    public void UnfreezeForUpdate() => Interlocked.Exchange(ref _updateFrozen, 0);

    public IDisposable BeginPosOperation() => new Scope(this, isPos: true);
    public IDisposable BeginPrint() => new Scope(this, isPos: false);

    public string DescribeBusy()
    {
        var parts = new List<string>(2);
        if (IsPosBusy) parts.Add("operación POS");
        if (IsPrintBusy) parts.Add("impresión");
        return parts.Count == 0 ? "idle" : string.Join(" + ", parts);
    }

    private void Touch() => Volatile.Write(ref _lastHardwareActivityTick, Environment.TickCount64);

    private sealed class Scope : IDisposable
    {
        private readonly DeviceActivityTracker _owner;
        private readonly bool _isPos;
        private int _disposed;

        public Scope(DeviceActivityTracker owner, bool isPos)
        {
            _owner = owner;
            _isPos = isPos;
            if (isPos) Interlocked.Increment(ref owner._posInFlight);
            else Interlocked.Increment(ref owner._printInFlight);
            owner.Touch();
        }

        public void Dispose()
        {
            // Exchange turns a second Dispose into a no-op, so a scope disposed twice cannot push
            // its counter below the real count.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            if (_isPos) Interlocked.Decrement(ref _owner._posInFlight);
            else Interlocked.Decrement(ref _owner._printInFlight);
            _owner.Touch();
        }
    }
}
