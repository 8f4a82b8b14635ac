namespace WorkerServiceTotem.Pos;

/// <summary>Estado compartido por instancia de cooldown entre POST /sales/sale, finSale y canPay.</summary>
public sealed class PosCooldownState
{
    /// <summary>
    /// Base of the doubling backoff: failure n waits 1800 * 2^(n-1) ms, so 1800, 3600, 7200, 14400,
    /// 28800, then capped at 30000.
    /// </summary>
    private const int PostFailureCooldownMs = 1800;
    private const int MaxFailureCooldownMs = 30000;

    private readonly object _sync = new();
    private DateTime _cooldownUntilUtc = DateTime.MinValue;
    private int _consecutiveFailures;
    /// <summary>
    /// Zero is reserved to mean no failure yet, which is why both reset paths write 0 instead of
    /// the current tick.
    /// </summary>
    private long _lastFailureTick; // Environment.TickCount64 del último fallo (0 = nunca)
    private string _lastReason = "-";

    /// <summary>
    /// Milisegundos restantes del cooldown actualmente activo (0 si no hay).
    /// </summary>
    public int GetPendingCooldownMs(out string reason)
    {
        lock (_sync)
        {
            reason = _lastReason;
            var now = DateTime.UtcNow;
            if (_cooldownUntilUtc <= now)
                return 0;

            // Guards against a negative span if the clock moves between the comparison and the
            // subtraction.
            return (int)Math.Max(0, (_cooldownUntilUtc - now).TotalMilliseconds);
        }
    }

    /// <summary>Transacción aprobada/rechazada: limpia fallos y cooldown pendiente.</summary>
    public void RegisterSuccess()
    {
        lock (_sync)
        {
            _consecutiveFailures = 0;
            _cooldownUntilUtc = DateTime.MinValue;
            _lastFailureTick = 0;
        }
    }

    /// <summary>Limpia el cooldown pendiente sin tocar la racha de fallos (p. ej. servicio reiniciado).</summary>
    public void ClearPendingCooldown()
    {
        lock (_sync)
        {
            _cooldownUntilUtc = DateTime.MinValue;
            _lastFailureTick = 0;
        }
    }

    /// <summary>
    /// Indica si hubo ≥2 fallos consecutivos de POST /sales/sale en los últimos <paramref name="ventanaMs"/> ms.
    /// Usado por /pinpad-chile/canPay para reportar ESTADO_CAIDO_SIA y evitar reintentos inútiles del cliente.
    /// </summary>
    public bool CaidoReciente(int ventanaMs, out int haceMs, out int fallas)
    {
        lock (_sync)
        {
            fallas = _consecutiveFailures;
            // With no recorded failure the elapsed time is treated as infinite, so the window
            // check below can never pass.
            var tick = _lastFailureTick == 0 ? long.MaxValue : Environment.TickCount64 - _lastFailureTick;
            haceMs = (int)Math.Min(int.MaxValue, Math.Max(0L, tick));
            // Needs both a streak of at least two and a recent last failure; an old streak alone
            // does not report the terminal as down.
            return _consecutiveFailures >= 2 && tick < ventanaMs;
        }
    }

    /// <summary>Falla de POST /sales/sale (timeout, error), host caído, etc.</summary>
    public int RegisterFailure(string reason, out int consecutiveFailures)
    {
        lock (_sync)
        {
            _lastReason = reason;
            _consecutiveFailures++;
            _lastFailureTick = Environment.TickCount64;
            consecutiveFailures = _consecutiveFailures;

            // The shift exponent is clamped at 4, so the streak counter can keep growing without
            // overflowing the shift; the 30000 cap applies from the fifth failure onward.
            var cooldown = Math.Min(
                PostFailureCooldownMs * (1 << Math.Min(_consecutiveFailures - 1, 4)),
                MaxFailureCooldownMs);
            var until = DateTime.UtcNow.AddMilliseconds(cooldown);
            // Only extends the deadline, so a shorter cooldown never cuts an existing longer one
            // short.
            if (until > _cooldownUntilUtc)
                _cooldownUntilUtc = until;

            return cooldown;
        }
    }
}
