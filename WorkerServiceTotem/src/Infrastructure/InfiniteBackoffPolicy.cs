/*
 * Gives SignalR reconnects a randomized delay whose ceiling grows with the retry count to 30
 * seconds; it never returns null, so retries never stop.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Backoff infinito (nunca cede): intenta reconectar siempre.
/// </summary>
internal sealed class InfiniteBackoffPolicy : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext ctx)
    {
        var sec = ctx.PreviousRetryCount switch
        {
            0 => 2,
            1 => 5,
            2 => 10,
            3 => 20,
            _ => 30
        };
        // The delay is picked uniformly below the ceiling; for example, retry count 2 waits
        // somewhere under 10 seconds.
        return TimeSpan.FromSeconds(Random.Shared.NextDouble() * sec);
    }
}
