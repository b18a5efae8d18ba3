using Torlefen.Core;

namespace Torlefen.Access;

public sealed record SessionInfo(Guid Id, User User, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

/// <summary>Remembers failed attempts to sign in, by address, so that the
/// password can be guessed only slowly. An attempt blocked by the limiter is
/// not remembered.</summary>
public sealed class LoginLimiter(IClock clock)
{
    /// <summary>How long a failure is counted against an address.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    public const int PerAddress = 5;
    public const int Overall = 20;

    private readonly Lock _gate = new();
    private readonly Dictionary<string, List<DateTimeOffset>> _failures = new(StringComparer.Ordinal);
    private readonly List<DateTimeOffset> _all = [];

    private IClock _clock = clock;

    /// <summary>How much longer an address must wait before the next attempt,
    /// or <see cref="TimeSpan.Zero"/> if it may try now.</summary>
    public TimeSpan Wait(string address)
    {
        using var _ = _gate.EnterScope();
        var now = _clock.UtcNow;
        Trim(now);

        var tried = _failures.TryGetValue(address, out var failures) ? failures : [];
        var wait = TimeSpan.Zero;
        if (tried.Count >= PerAddress)
        {
            // Times are appended in order, so this is the fifth newest failure. With it at minute
            // 0 and now at minute 6, the wait is 9 minutes.
            wait = tried[^PerAddress] + Window - now;
        }
        if (_all.Count >= Overall)
        {
            var overall = _all[^Overall] + Window - now;
            wait = overall > wait ? overall : wait;
        }
        return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
    }

    /// <summary>Reserves a place for an attempt and returns how long the
    /// address must wait, or <see cref="TimeSpan.Zero"/> if it may
    /// proceed now. Checking and the reservation happen as one step, so that
    /// simultaneous attempts cannot all pass the limit together.</summary>
    public TimeSpan Begin(string address)
    {
        using var _ = _gate.EnterScope();
        // Lock lets the thread that holds it enter again, so Wait and Failed can run inside this
        // scope. The reservation is recorded as a failure and counts until Forgive or Succeeded
        // removes it.
        var wait = Wait(address);
        if (wait == TimeSpan.Zero)
        {
            Failed(address);
        }
        return wait;
    }

    /// <summary>Withdraws the reservation of an attempt that never took
    /// place, for instance because the credential was being changed.</summary>
    public void Forgive(string address)
    {
        using var _ = _gate.EnterScope();
        if (_failures.TryGetValue(address, out var atAddress) && atAddress.Count > 0)
        {
            // Only the newest failure is withdrawn, together with one equal time from the overall
            // list.
            var time = atAddress[^1];
            atAddress.RemoveAt(atAddress.Count - 1);
            var index = _all.LastIndexOf(time);
            if (index >= 0)
            {
                _all.RemoveAt(index);
            }
        }
    }

    public void Failed(string address)
    {
        using var _ = _gate.EnterScope();
        var now = _clock.UtcNow;
        if (!_failures.TryGetValue(address, out var atAddress))
        {
            _failures[address] = atAddress = [];
        }
        atAddress.Add(now);
        _all.Add(now);
    }

    public void Succeeded(string address)
    {
        using var _ = _gate.EnterScope();
        // Only the count for this address is cleared. Its failures still count toward Overall
        // until they age out.
        _failures.Remove(address);
    }

    private void Trim(DateTimeOffset now)
    {
        // A failure stops counting exactly Window after it happened.
        _all.RemoveAll(t => t + Window <= now);
        foreach (var address in _failures.Keys.ToList())
        {
            _failures[address].RemoveAll(t => t + Window <= now);
            if (_failures[address].Count == 0)
            {
                _failures.Remove(address);
            }
        }
    }
}
