namespace Torlefen.Risk;

/// <summary>A reading of the index at an instant.</summary>
/// <remarks>
/// The index is the account's capital rescaled by an outside flow, so that a deposit or
/// a withdrawal does not read as a gain or a loss. Only the flow reported by the
/// exchange decides the rescaling: an index of 1.000 means "as much as it was".
/// </remarks>
public sealed record IndexPoint(DateTimeOffset At, decimal Index);

/// <summary>The change of the index over the day and over the week, and the drawdown from its peak.</summary>
/// <remarks>
/// <para>
/// Every reference is a reading already stored, so nothing in the module keeps state of
/// its own: a restart does not restart the peak.
/// </para>
/// <para>
/// Where the record holds no reading at or before a moment, and therefore the account
/// is at its first day, the first reading is the reference: there is nothing earlier to lose.
/// The weekly reference is the last reading at least seven days back, so in a quiet
/// stretch it is seven days rather than "as it was Monday".
/// The peak is the highest reading of the period from the last withdrawal: the capital
/// taken out is spent and belongs to no period, and an index rescaled by a withdrawal
/// cannot say what was withdrawn.
/// </para>
/// </remarks>
public sealed record RiskMeasures(decimal DayChange, decimal WeekChange, decimal Drawdown)
{
    /// <summary>No reading: nothing has been lost yet.</summary>
    public static RiskMeasures None { get; } = new(0m, 0m, 0m);

    /// <summary>The last reading, attached to the change and the drawdown.</summary>
    public decimal? Index { get; init; }

    /// <summary>The highest reading of the period from the last withdrawal.</summary>
    public decimal? Peak { get; init; }

    /// <summary>
    /// The measures of a series of readings at an instant.
    /// </summary>
    /// <param name="series">The readings, in order of time.</param>
    /// <param name="now">The instant measured.</param>
    /// <param name="peakFrom">
    /// The opening of the period of the peak in force: readings before it do not count
    /// towards the peak. No period and the whole series count.
    /// </param>
    /// <param name="knownPeak">
    /// The period's peak already informed by the caller (ADR 0026): the read
    /// model folds the readings as they arrive, and a window that no longer reaches them
    /// takes the known peak instead.
    /// </param>
    public static RiskMeasures From(
        IReadOnlyList<IndexPoint> series,
        DateTimeOffset now,
        DateTimeOffset? peakFrom,
        decimal? knownPeak = null)
    {
        ArgumentNullException.ThrowIfNull(series);

        var last = LastAtOrBefore(series, now);

        // With no reading at or before now, and also with an empty series, every measure is zero.
        // Readings stamped after now are ignored throughout.
        if (last < 0)
            return None;

        var index = series[last].Index;

        // The day's reference is the last reading before midnight, read in Italy
        // (ADR 0022). The first day, when there is no such reading, takes the first
        // one: there is nothing earlier to lose.
        var midnight = RiskMonitor.ItalianMidnight(now);
        // Stepping back one tick makes the search strict, so a reading stamped exactly at midnight
        // opens the new day instead of serving as its reference.
        var dayAt = LastAtOrBefore(series, midnight.AddTicks(-1));
        var day = series[Math.Max(dayAt, 0)].Index;

        // A reading exactly seven days back qualifies. Without one, the first reading stands in,
        // as it does for the day.
        var weekAt = LastAtOrBefore(series, now - TimeSpan.FromDays(7));
        var week = series[Math.Max(weekAt, 0)].Index;

        // The peak over the period from the last withdrawal: the walk stops at the
        // first reading before the opening of the period, and a known peak from before
        // it keeps the floor.
        var peak = Math.Max(index, knownPeak ?? index);

        // The walk runs backwards from the current reading and relies on time order to stop at the
        // first reading before the period.
        for (var i = last; i >= 0; i--)
        {
            if (peakFrom is { } from && series[i].At < from)
                break;

            peak = Math.Max(peak, series[i].Index);
        }

        // Drawdown is never positive because the peak is at least the index: an index of 0.90
        // against a peak of 1.00 gives -0.10. A day reference of 1.00 with an index of 1.02 gives
        // 0.02.
        return new RiskMeasures(Change(index, day), Change(index, week), Change(index, peak)) { Index = index, Peak = peak };
    }

    /// <summary>The change of the index at one point against a previous one; zero when there is nothing to compare with.</summary>
    public static decimal Change(decimal current, decimal reference) => reference <= 0m ? 0m : current / reference - 1m;

    // The last reading at or before an instant: the series is in order of time, so a
    // binary search finds it without reading every stored moment.
    private static int LastAtOrBefore(IReadOnlyList<IndexPoint> series, DateTimeOffset at)
    {
        var low = 0;
        var high = series.Count - 1;
        var match = -1;

        while (low <= high)
        {
            var middle = (low + high) / 2;

            // On equal instants the search keeps moving right, so it returns the last of several
            // readings at the same instant. It returns -1 when every reading is later or the
            // series is empty.
            if (series[middle].At <= at)
            {
                match = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return match;
    }
}
