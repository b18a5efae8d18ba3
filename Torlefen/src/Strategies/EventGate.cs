using System;
using System.Collections.Generic;
using System.Linq;
using Torlefen.Data;

namespace Torlefen.Strategies;

/// <summary>
/// Blocked windows around scheduled market-moving events. High-impact US
/// economic releases block from <see cref="Before"/> ahead of the event to
/// <see cref="After"/> past it; central bank decisions block from
/// <see cref="Before"/> ahead to <see cref="AfterCentralBank"/> past it.
/// Events without a known time block nothing.
/// </summary>
public static class CalendarBlocks
{
    public static TimeSpan Before { get; } = TimeSpan.FromMinutes(30);

    public static TimeSpan After { get; } = TimeSpan.FromMinutes(30);

    public static TimeSpan AfterCentralBank { get; } = TimeSpan.FromMinutes(60);

    /// <summary>
    /// The window an event blocks trading in, or null when the event has no
    /// known time or does not qualify.
    /// </summary>
    public static (DateTimeOffset From, DateTimeOffset Until)? Window(CalendarEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        if (!e.TimeKnown)
        {
            return null;
        }

        // Central-bank decisions qualify whatever their currency or impact. Currency must equal
        // "USD" exactly, while impact ignores case.
        return e.Kind switch
        {
            "central_bank" => (e.OccursAt - Before, e.OccursAt + AfterCentralBank),
            "economic" when e.Currency == "USD"
                && string.Equals(e.Impact, "High", StringComparison.OrdinalIgnoreCase) =>
                (e.OccursAt - Before, e.OccursAt + After),
            _ => null,
        };
    }

    /// <summary>
    /// The end of the currently blocked stretch containing
    /// <paramref name="at"/>, or null when no window blocks it. Windows that
    /// chain into each other count as one.
    /// </summary>
    public static DateTimeOffset? BlockedUntil(
        DateTimeOffset at, IEnumerable<CalendarEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var windows = events
            .Select(Window)
            .OfType<(DateTimeOffset From, DateTimeOffset Until)>()
            .OrderBy(w => w.From)
            .ToList();
        DateTimeOffset? end = null;
        var frontier = at;
        foreach (var (from, until) in windows)
        {
            // Windows are sorted by start, so each one that begins at or before the frontier and
            // ends after it extends the stretch. For example, at 14:10, windows 13:30–14:30 and
            // 14:00–15:30 give 15:30. A window ending exactly at the frontier blocks nothing.
            if (from <= frontier && until > frontier)
            {
                end = until;
                frontier = until;
            }
        }

        return end;
    }

    /// <summary>
    /// When an intent blocked at <paramref name="at"/> should be retried, or
    /// null when the block lasts past <paramref name="deadline"/> and the
    /// owner should drop it. When nothing blocks the intent it retries
    /// immediately.
    /// </summary>
    public static DateTimeOffset? RetryAt(
        DateTimeOffset at, IEnumerable<CalendarEvent> events, DateTimeOffset deadline)
    {
        var until = BlockedUntil(at, events);
        if (until is not { } retry)
        {
            // Nothing blocks, so the retry time is at itself.
            return at;
        }

        // A block ending exactly at the deadline is still retried.
        return retry <= deadline ? retry : null;
    }

    /// <summary>
    /// The deadline the gate applies to crypto: 12:00 UTC on the UTC day of
    /// <paramref name="at"/>.
    /// </summary>
    public static DateTimeOffset CryptoDeadline(DateTimeOffset at)
    {
        // UtcDateTime converts first, so 01:00 at +02:00 falls on the previous UTC day.
        var day = at.UtcDateTime.Date;
        // From 12:00 UTC on, this deadline is already past, so any block drops the intent.
        return new DateTimeOffset(day.AddHours(12), TimeSpan.Zero);
    }
}

/// <summary>
/// While an event window blocks the current time and any intent carries a
/// positive target weight, reduces every intent to zero under the
/// calendar reason. Otherwise intents flow through untouched.
/// </summary>
public sealed class CalendarStage : IIntentStage
{
    private readonly Func<DateTimeOffset, IReadOnlyList<CalendarEvent>> _events;

    public CalendarStage(Func<DateTimeOffset, IReadOnlyList<CalendarEvent>> events)
    {
        _events = events;
    }

    public string Name => "calendar";

    public IReadOnlyList<Intent> Apply(StrategyContext context, IReadOnlyList<Intent> intents)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(intents);
        if (!intents.Any(i => i.TargetWeight is > 0m))
        {
            return intents;
        }

        var blockedUntil = CalendarBlocks.BlockedUntil(context.Now, _events(context.Now));
        if (blockedUntil is null)
        {
            return intents;
        }

        // A multiplier of zero removes every intent's weight for the window.
        return [.. intents.Select(i => BookWeights.Reduce(
            context, i, 0m, "calendar_event"))];
    }
}
