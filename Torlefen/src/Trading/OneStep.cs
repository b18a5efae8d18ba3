namespace Torlefen.Trading;

using Torlefen.Backtest;

/// <summary>
/// The morning check after one simulated session: the decisions the system would
/// make now are computed twice, and any divergence beyond the tolerance is reported.
/// </summary>
public static class OneStep
{
    /// <summary>How much a target may differ without being called a divergence.</summary>
    public const decimal SizeTolerance = 0.10m;

    /// <summary>
    /// The symbols whose decision differs between the two computations — the same
    /// portfolio, the same day, taken twice.
    /// </summary>
    /// <remarks>
    /// A decision is what the system would do: buy or grow a position, hold one,
    /// sell or shrink one. A report of the prices alone would always differ at the
    /// smallest level — the bar of a still-open session changes until the session
    /// settles — and would hide a divergence in call <i>direction</i>.
    /// </remarks>
    public static IReadOnlyList<string> Compare(
        PortfolioState state,
        IReadOnlyList<(string Symbol, decimal? Weight)> live,
        IReadOnlyList<(string Symbol, decimal? Weight)> again,
        BacktestDataset data,
        DateOnly day
    )
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(again);
        ArgumentNullException.ThrowIfNull(data);

        // Equity is cash plus each holding at its latest close through the day, falling back to
        // the holding's average price when no bar is found.
        var equity = state.Cash + state.Holdings.Sum(h => h.Value.Quantity * Price(data, h.Key, day, h.Value.AveragePrice));
        // A symbol listed more than once keeps only its last weight; symbols are matched
        // ordinally, so case matters.
        var liveByKey = live.GroupBy(i => i.Symbol, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last().Weight, StringComparer.Ordinal);
        var againByKey = again.GroupBy(i => i.Symbol, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last().Weight, StringComparer.Ordinal);

        // Only held symbols, plus any symbol either side would buy, are checked. A symbol that
        // neither side holds nor buys cannot be reported.
        var checkedSymbols = new SortedSet<string>(state.Holdings.Keys, StringComparer.Ordinal);
        checkedSymbols.UnionWith(liveByKey.Where(x => Decision(x.Key, x.Value) is "buy").Select(x => x.Key));
        checkedSymbols.UnionWith(againByKey.Where(x => Decision(x.Key, x.Value) is "buy").Select(x => x.Key));

        var divergent = new List<string>();
        foreach (var symbol in checkedSymbols)
        {
            // A symbol missing from one side gets a null weight, which counts as "keep".
            liveByKey.TryGetValue(symbol, out var liveWeight);
            againByKey.TryGetValue(symbol, out var againWeight);
            var liveAction = Decision(symbol, liveWeight);
            var againAction = Decision(symbol, againWeight);
            if (liveAction != againAction)
            {
                divergent.Add(symbol);
                continue;
            }
            // Sizes are compared only when both sides give a weight. For example, 0.20 against
            // 0.25 differs by 0.05/0.25 = 0.20, which is over 0.10 and so divergent; 0.20 against
            // 0.21 is about 0.048 and passes.
            if (liveWeight is { } first && againWeight is { } second)
            {
                // When both weights are zero, the larger is zero, and the check is skipped to
                // avoid dividing by it.
                var larger = Math.Max(Math.Abs(first), Math.Abs(second));
                if (larger > 0 && Math.Abs(first - second) / larger > SizeTolerance)
                    divergent.Add(symbol);
            }
        }

        return divergent;

        // This is the current weight of the holding in equity. It is zero for a symbol not held,
        // or when equity is zero or negative.
        decimal Now(string symbol) =>
            equity <= 0 || !state.Holdings.TryGetValue(symbol, out var holding) ? 0 : holding.Quantity * Price(data, symbol, day, holding.AveragePrice) / equity;

        string Decision(string symbol, decimal? weight) => weight switch
        {
            null => "keep",
            0 => Now(symbol) > 0 ? "exit" : "none",
            var target when target > Now(symbol) => "buy",
            var target when target < Now(symbol) => "reduce",
            _ => "keep",
        };
    }

    /// <summary>
    /// The fallback is used when the dataset has no such symbol or counts no bar through the day.
    /// </summary>
    private static decimal Price(BacktestDataset data, string symbol, DateOnly day, decimal fallback)
    {
        var instrument = data[symbol];
        var through = instrument?.CountThrough(day) ?? 0;
        return through > 0 ? (decimal)instrument!.Bars[through - 1].Close : fallback;
    }
}
