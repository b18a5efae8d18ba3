using System.Collections.Concurrent;
using Torlefen.Core;

namespace Torlefen.Data;

/// <summary>
/// Watches how old the market data held for each followed instrument is. The monitor keeps, per
/// followed instrument, when the data last moved a bar; once that age passes <see cref="MaxAge"/>,
/// or comes back under it, it publishes <see cref="FreshnessChanged"/> on the bus.
///
/// <para>It only watches; what to do stays with whoever reads it.</para>
/// </summary>
public sealed class FreshnessMonitor
{
    private readonly IClock _clock;
    private readonly EventBus _bus;
    private readonly ConcurrentDictionary<Guid, Entry> _entries = new();
    /// <summary>
    /// Touch, Check and Unfollow each read and then write an entry under this gate, so a removed
    /// instrument cannot be written back by a Touch or Check that read it first.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// The ceiling on a one-minute bar's age (60 s).
    /// </summary>
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromSeconds(60);

    /// <param name="maxAge">
    /// The age beyond which data counts as stale; <see cref="DefaultMaxAge"/> when absent.
    /// </param>
    public FreshnessMonitor(IClock clock, EventBus bus, TimeSpan? maxAge = null)
    {
        _clock = clock;
        _bus = bus;
        MaxAge = maxAge ?? DefaultMaxAge;
    }

    /// <summary>The age beyond which data counts as stale.</summary>
    public TimeSpan MaxAge { get; }

    /// <summary>
    /// Puts an instrument under watch, starting from now. Until its first data arrives it counts
    /// as not fresh.
    /// </summary>
    public void Follow(Guid instrumentId, string symbol)
        => _entries.TryAdd(instrumentId, new Entry(symbol, _clock.UtcNow, LastDataAt: null, Fresh: false));

    /// <summary>
    /// Takes it off the watch, so it no longer answers <see cref="Snapshot"/> and
    /// <see cref="Check"/>.
    /// </summary>
    public void Unfollow(Guid instrumentId)
    {
        using (_gate.EnterScope())
            _entries.TryRemove(instrumentId, out _);
    }

    /// <summary>What is under watch now.</summary>
    public IReadOnlyCollection<Guid> Followed
        => _entries.Keys.ToList();

    /// <summary>
    /// Records that data moved for an instrument at the time the data <i>shows</i> it did, never
    /// later than now. The later of the kept and the new figure is kept. A move that makes the
    /// instrument fresh again says so on the bus.
    /// </summary>
    public void Touch(Guid instrumentId, DateTimeOffset dataAt)
    {
        var now = _clock.UtcNow;
        // A timestamp from the future counts as now. For example, data stamped five minutes ahead
        // goes stale 60 s from now, not six minutes from now.
        var dataAtClamped = dataAt > now ? now : dataAt;

        Entry before, after;
        using (_gate.EnterScope())
        {
            if (!_entries.TryGetValue(instrumentId, out before!))
                return;   // not followed: nothing to record

            // The later figure is kept, so an older bar arriving out of order never moves
            // LastDataAt back.
            after = before with
            {
                LastDataAt = before.LastDataAt is { } kept && kept > dataAtClamped ? kept : dataAtClamped
            };
            // Freshness is worked out from the updated LastDataAt and the same `now`.
            after = after with { Fresh = IsFresh(after, now) };
            _entries[instrumentId] = after;
        }

        // Only the turning point is announced: a fresh instrument being touched is not news.
        if (after.Fresh && !before.Fresh)
            _bus.Publish(new FreshnessChanged(instrumentId, before.Symbol, Fresh: true, after.LastDataAt!.Value, now));
    }

    /// <summary>
    /// Re-reads every age against the clock and announces the ones that crossed the line or came
    /// back across it.
    /// </summary>
    public void Check()
    {
        var now = _clock.UtcNow;
        var changes = new List<FreshnessChanged>();

        // Changes are gathered under the gate and published after it is released, so bus handlers
        // never run while it is held.
        using (_gate.EnterScope())
        {
            foreach (var (instrumentId, entry) in _entries)
            {
                var fresh = IsFresh(entry, now);
                // A followed instrument with no data starts not fresh and computes not fresh, so
                // it is never announced until data arrives.
                if (fresh == entry.Fresh)
                    continue;
                // Writing during the loop is allowed because ConcurrentDictionary enumeration
                // tolerates changes.
                _entries[instrumentId] = entry with { Fresh = fresh };
                changes.Add(new FreshnessChanged(instrumentId, entry.Symbol, fresh, entry.LastDataAt, now));
            }
        }

        foreach (var change in changes)
            _bus.Publish(change);
    }

    /// <summary>
    /// Whether the data for the instrument is inside <see cref="MaxAge"/>. An instrument that is
    /// not followed, or has had no data yet, is not fresh.
    /// </summary>
    public bool IsFresh(Guid instrumentId)
        => _entries.TryGetValue(instrumentId, out var entry) && IsFresh(entry, _clock.UtcNow);

    /// <summary>What is followed and how old it is.</summary>
    public IReadOnlyList<Status> Snapshot()
    {
        var now = _clock.UtcNow;
        // Freshness here comes from the clock and not from the stored flag, so it can differ from
        // the last state announced until Check runs.
        return _entries
            .Select(e => new Status(
                e.Key,
                e.Value.Symbol,
                e.Value.LastDataAt,
                IsFresh(e.Value, now),
                e.Value.LastDataAt is { } last ? now - last : null))
            .OrderBy(s => s.Symbol, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The bound is inclusive: with a 60 s MaxAge, an age of exactly 60 s is fresh.
    /// </summary>
    private bool IsFresh(Entry entry, DateTimeOffset now)
        => entry.LastDataAt is { } last && now - last <= MaxAge;

    /// <summary>What the monitor knows about one followed instrument.</summary>
    /// <param name="Age">Since the last move; absent while no data has arrived to count.</param>
    public sealed record Status(
        Guid InstrumentId,
        string Symbol,
        DateTimeOffset? LastDataAt,
        bool Fresh,
        TimeSpan? Age);

    private sealed record Entry(
        string Symbol,
        DateTimeOffset FollowedSince,
        DateTimeOffset? LastDataAt,
        bool Fresh);
}
