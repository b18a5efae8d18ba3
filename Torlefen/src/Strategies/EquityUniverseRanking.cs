using Torlefen.Data;

namespace Torlefen.Strategies;

/// <summary>
/// Ranks the stocks a strategy may trade by their traded value.
/// </summary>
public static class EquityUniverseRanking
{
    /// <summary>
    /// The tickers of a strategy's universe: the largest by median traded value over sixty days,
    /// among eligible stocks with at least 300 days of history, still quoted within the last week
    /// and priced above ten.
    /// </summary>
    public static IReadOnlyList<string> Rank(UniverseContext context, int size)
    {
        ArgumentNullException.ThrowIfNull(context);
        var rows = new List<(string Symbol, double Value)>();
        foreach (var symbol in context.Available)
        {
            var spec = context.Spec(symbol);
            if (spec is null || !EquityUniverse.Eligible(spec))
            {
                continue;
            }

            var bars = context.Bars(symbol);
            // Uses the latest bar held, not one taken through context.Day.
            var index = bars.Count - 1;
            if (bars.Count < 300 || bars.Day(index) < context.Day.AddDays(-7) || bars.RealClose(index) <= 10)
            {
                continue;
            }

            // A missing median still ranks, at zero, so short lists can include it.
            rows.Add((symbol, Indicators.MedianValue(bars, 60, index) ?? 0));
        }

        var selected = new List<string>();
        selected.AddRange(rows
            .OrderByDescending(static row => row.Value)
            .ThenBy(static row => row.Symbol, StringComparer.Ordinal)
            .Take(size)
            .Select(static row => row.Symbol));
        return selected;
    }

    /// <summary>
    /// The Monday of the week a date falls in.
    /// </summary>
    public static DateOnly WeekOf(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
}
