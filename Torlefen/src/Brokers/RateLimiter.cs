using Torlefen.Core;

namespace Torlefen.Brokers;

/// <summary>
/// A sliding-window limiter: at most <c>permits</c> calls start within any
/// <c>window</c>. Every public OKX endpoint has a published ceiling, and
/// hitting it turns into a <c>429</c> handling there and back, so staying
/// under is much cheaper than recovering.
/// </summary>
/// <remarks>
/// The permit is taken when the call <em>starts</em> rather than when it
/// ends, because it is the start times that count against the server's
/// window — a request that fails still cost the ceiling.
/// </remarks>
public sealed class RateLimiter
{
    private readonly IClock clock;
    private readonly Lock gate = new();

    // Start times of the calls still inside the window, oldest at the front.
    private readonly Queue<DateTimeOffset> recent = new();

    /// <summary>Builds a limiter allowing <paramref name="maxPerWindow"/> per <paramref name="window"/>.</summary>
    public RateLimiter(IClock clock, int maxPerWindow, TimeSpan window)
    {
        // Zero permits would leave every caller waiting forever, since no call could ever fit in
        // the window.
        if (maxPerWindow <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxPerWindow));

        this.clock = clock;
        Permits = maxPerWindow;
        Window = window;
    }

    /// <summary>How many calls are allowed in one window.</summary>
    public int Permits { get; }

    /// <summary>The window the permits are counted over.</summary>
    public TimeSpan Window { get; }

    /// <summary>Waits until a permit is available, then takes it.</summary>
    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        // The loop checks again after each wait, because another caller may have taken the freed
        // permit first.
        while (true)
        {
            DateTimeOffset until;

            lock (gate)
            {
                // A start exactly one Window old no longer counts, because the age test below uses
                // >=.
                var now = clock.UtcNow;

                // Forget the calls that have aged out of the window.
                while (recent.Count > 0 && now - recent.Peek() >= Window)
                    recent.Dequeue();

                if (recent.Count < Permits)
                {
                    recent.Enqueue(now);
                    return;
                }

                // Full: wait until the oldest call leaves the window.
                until = recent.Peek() + Window;
            }

            // Example: with 2 permits per second and calls at 0.0 s and 0.3 s, a third at 0.5 s
            // sleeps until 1.0 s.
            await clock.WaitUntilAsync(until, cancellationToken).ConfigureAwait(false);
        }
    }
}
