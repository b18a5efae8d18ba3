using Torlefen.Core;

namespace Torlefen.Trading;

/// <summary>
/// CTRADER4 B2: a sliding-window pacer for order sends. cTrader allows roughly
/// six trading requests per minute; exceeding it gets the account but not the box
/// blacklisted for 30-60 minutes. Tracks send times in a one-minute window and
/// lets a caller ask for a slot. Deterministic over the clock so it is testable.
/// </summary>
public sealed class SendPacer(IClock clock, int perMinute = 6)
{
    public int PerMinute { get; } = perMinute;

    private readonly Queue<DateTimeOffset> _sent = new();

    /// How many more sends fit in the current window.
    public int Available { get { Trim(); return PerMinute - _sent.Count; } }

    /// Takes a send slot if one is free. False means the caller must defer.
    public bool TryTake()
    {
        Trim();
        if (_sent.Count >= PerMinute) return false;
        // Refused attempts are never recorded, so retrying does not extend the wait.
        _sent.Enqueue(clock.UtcNow);
        return true;
    }

    private void Trim()
    {
        var now = clock.UtcNow;
        // An entry leaves at exactly one minute old: six sends at 0s-5s refuse a seventh at 30s,
        // and the 0s slot frees at 60s.
        while (_sent.Count > 0 && now - _sent.Peek() >= TimeSpan.FromMinutes(1))
            _sent.Dequeue();
    }
}
