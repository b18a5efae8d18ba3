using System.Linq;

namespace Torlefen.Core;

/// <summary>
/// The session a market calendar reports for a date: the instants at which that market opens and
/// closes for trading, both in UTC.
///
/// <para>
/// These two instants are the anchors an <see cref="Schedule.Market"/> schedule is drawn against.
/// The schedules above a calendar only ever see these two numbers, so a new market is a new calendar
/// and nothing else. A date the market was not open on has no session at all, and a schedule falls
/// back to the next date it was.
/// </para>
/// </summary>
public sealed record MarketSession(DateOnly Date, DateTimeOffset OpenUtc, DateTimeOffset CloseUtc);

/// <summary>
/// When a job is next due. Every schedule here answers an instant strictly later than the one it is
/// asked about, or none at all.
///
/// <para>
/// There are three of them. <see cref="Daily"/> has the preferred minute of the day: a minute the
/// daylight-saving change skipped that day is moved on to the first minute that exists after it, a
/// minute it was said twice is taken at the first time it was said. <see cref="Every"/> counts whole
/// intervals from the start of the calendar and so is on the same instants every time, for everyone,
/// with nothing to normalise. <see cref="Market"/> fires at an offset from a market's open or close,
/// so it asks a market calendar where each date's session is.
/// </para>
/// </summary>
public abstract record Schedule
{
    /// <summary>The first instant this schedule is due at, strictly after <paramref name="afterUtc"/>.</summary>
    public abstract DateTimeOffset? NextAfter(DateTimeOffset afterUtc);

    /// <summary>Once a day, at <paramref name="time"/> in <paramref name="zone"/>.</summary>
    public static Schedule Daily(TimeOnly time, TimeZoneInfo zone) => new DailySchedule(time, zone);

    /// <summary>Every <paramref name="interval"/>, counted in whole intervals from the start of the calendar.</summary>
    public static Schedule Every(TimeSpan interval) => new IntervalSchedule(interval);

    /// <summary>
    /// At <paramref name="offset"/> from <paramref name="anchor"/>, on the days
    /// <paramref name="calendar"/> was open. A negative offset fires before the open or the close.
    /// </summary>
    public static Schedule Market(MarketAnchor anchor, TimeSpan offset, IMarketCalendar calendar)
        => new MarketSchedule(anchor, offset, calendar);
}

/// <summary>Every day, at a fixed time of the day, in a given time zone.</summary>
internal sealed record DailySchedule(TimeOnly Time, TimeZoneInfo Zone) : Schedule
{
    public override DateTimeOffset? NextAfter(DateTimeOffset afterUtc)
    {
        // This is the date in Zone, not in UTC, because Time is read on that calendar.
        DateOnly first = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(afterUtc, Zone).DateTime).AddDays(-1);

        for (DateOnly day = first; day <= first.AddDays(3); day = day.AddDays(1))
        {
            DateTimeOffset at = ToUtc(day.ToDateTime(Time));

            // The days from the one before the local date to three after it always hold the next
            // instant, whatever the offset of the zone.
            if (at > afterUtc)
            {
                return at;
            }
        }

        return null;
    }

    private DateTimeOffset ToUtc(DateTime local)
    {
        // With an unspecified kind, the zone queries read the value as a time in Zone rather than
        // as machine-local or UTC. The DateTimeOffset built below also accepts any offset for it.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

        // A minute the clock sprang forward over never occurred; it is moved on to the first minute
        // after it that did. An ambiguous minute is taken with the larger offset, its first occurrence.
        while (Zone.IsInvalidTime(local))
        {
            local = local.AddMinutes(1);
        }

        TimeSpan offset = Zone.IsAmbiguousTime(local)
            ? Zone.GetAmbiguousTimeOffsets(local).Max()
            : Zone.GetUtcOffset(local);

        return new DateTimeOffset(local, offset).ToUniversalTime();
    }
}

/// <summary>A fixed interval counted from the start of the calendar: the same instants for every caller and every restart.</summary>
internal sealed record IntervalSchedule(TimeSpan Interval) : Schedule
{
    public override DateTimeOffset? NextAfter(DateTimeOffset afterUtc)
    {
        // A zero interval would divide by zero below, and a negative one would count backwards.
        if (Interval <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("The interval must be positive.");
        }

        // Counts whole intervals from tick zero and takes the next one. With a 15-minute interval,
        // 10:07 UTC gives 40 intervals, plus one, so 10:15. Exactly 10:15 gives 42 intervals, so
        // 10:30, which keeps the answer strictly later.
        return new DateTimeOffset((afterUtc.UtcTicks / Interval.Ticks + 1) * Interval.Ticks, TimeSpan.Zero);
    }
}

/// <summary>An offset off a market's open or close, and a calendar for where those are on a given day.</summary>
internal sealed record MarketSchedule(MarketAnchor Anchor, TimeSpan Offset, IMarketCalendar Calendar) : Schedule
{
    public override DateTimeOffset? NextAfter(DateTimeOffset afterUtc)
    {
        // Dates from two days before the UTC date to fourteen after it are asked. A session on an
        // earlier date plus a positive offset can still be due after afterUtc.
        DateOnly first = DateOnly.FromDateTime(afterUtc.UtcDateTime).AddDays(-2);

        for (DateOnly day = first; day <= first.AddDays(16); day = day.AddDays(1))
        {
            MarketSession? session = Calendar.SessionOn(day);

            // A date the market was not open on has no session and falls to the next date it was.
            if (session is null)
            {
                continue;
            }

            // A negative offset can put this before the session opens, or on the day before.
            DateTimeOffset at = (Anchor == MarketAnchor.Open ? session.OpenUtc : session.CloseUtc) + Offset;

            if (at > afterUtc == true)
            {
                return at;
            }
        }

        // No session in the window gave a later instant.
        return null;
    }
}
