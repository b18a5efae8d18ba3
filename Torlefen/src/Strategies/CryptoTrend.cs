/*
 * Selects a monthly crypto universe and turns each coin's breakout trend state into target weights
 * and order intents after every close. Universe ranks eligible coins by median traded value. It
 * reuses a ranking it has recorded, or its last result when the month and available list are
 * unchanged. Decide runs every universe coin and every held coin through that coin's TrendTracker,
 * then sizes each weight from the ensemble share and volatility. It scales all weights to fit the
 * book and the portfolio volatility ceiling, then compares them with current holdings to emit
 * intents. Trackers persist in a dictionary across calls, so each call resumes from the bars
 * already walked.
 */
using System.Globalization;

using Torlefen.Data;

namespace Torlefen.Strategies;

/// <summary>
/// The most traded crypto coins, re-ranked monthly by median daily traded value. Each coin follows
/// several channel breakouts at once; the share of periods in a trend sets its weight, scaled to a
/// volatility target per coin and capped higher for the majors. The whole book is held under a
/// volatility ceiling, with an exchange stop under each position.
/// </summary>
public sealed class CryptoTrend : IStrategy
{
    private readonly CryptoTrendSettings _settings;
    private readonly Dictionary<string, TrendTracker> _trackers;
    /// <summary>
    /// Single-entry cache of the last computed ranking, keyed by month and the available symbol
    /// list; a new key replaces it.
    /// </summary>
    private (string Key, IReadOnlyList<string> Members)? _universe;

    public CryptoTrend(CryptoTrendSettings? settings = null)
    {
        _settings = settings ?? new CryptoTrendSettings();
        _trackers = new Dictionary<string, TrendTracker>(StringComparer.Ordinal);
    }

    public string Id => "crypto_trend";

    public string Version => "1";

    public CryptoTrendSettings Settings => _settings;

    public IReadOnlyList<DecisionTime> Schedule() => [DecisionTime.AfterClose];

    public IReadOnlyList<string> Universe(UniverseContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var month = new DateOnly(context.Day.Year, context.Day.Month, 1);
        // A recorded membership for this strategy and month wins outright and is returned without
        // touching the cache.
        var recorded = context.Members?.Invoke(Id, month);
        if (recorded is not null)
        {
            return recorded;
        }

        // The key changes whenever the month or the available list changes, including a change
        // only in the list's order.
        var key = month.ToString("yyyy-MM", CultureInfo.InvariantCulture) + "|" + string.Join(',', context.Available);
        if (_universe is { Key: var cached } && cached == key)
        {
            return _universe.Value.Members;
        }

        var rows = new List<(string Symbol, double Value)>();
        foreach (var symbol in context.Available)
        {
            var spec = context.Spec(symbol);
            if (spec is null || spec.AssetClass != "crypto" || CryptoUniverse.Excluded(Symbols.BaseOf(spec)))
            {
                continue;
            }

            var bars = context.Bars(symbol);
            // The bar at this index drives the window and staleness checks below. With a window of
            // 60, the index must be at least 59, and that bar's day may be at most three days
            // before the month's first day.
            var index = bars.IndexThrough(month);

            // quoted around the start of the month and listed long enough
            if (index < _settings.ValueWindow - 1
                || bars.Day(index) < month.AddDays(-3))
            {
                continue;
            }

            // Without a listing time, the first bar's day stands in; FirstDay is non-null here
            // because the index check needs at least one bar.
            var listed = spec.ListedAt is { } at ? DateOnly.FromDateTime(at.UtcDateTime) : bars.FirstDay!.Value;
            // The coin must have been listed at least MinAgeDays before the first day of the
            // month.
            if (listed > month.AddDays(-_settings.MinAgeDays))
            {
                continue;
            }

            // A missing median becomes 0, so it fails the next check whenever MinValue is zero or
            // more.
            var value = Indicators.MedianValue(bars, _settings.ValueWindow, index) ?? 0;
            if (value <= _settings.MinValue)
            {
                continue;
            }

            // The spread filter applies only when a spread source exists; then an unknown spread
            // excludes the coin, as does one at or above MaxSpreadBp.
            if (context.SpreadBp is not null
                && (context.SpreadBp(symbol) is not { } spread || spread >= _settings.MaxSpreadBp))
            {
                continue;
            }

            rows.Add((symbol, value));
        }

        // Ties in value fall back to ordinal symbol order, so the same input always yields the
        // same list.
        var selected = rows
            .OrderByDescending(static row => row.Value)
            .ThenBy(static row => row.Symbol, StringComparer.Ordinal)
            .Take(_settings.UniverseSize)
            .Select(static row => row.Symbol)
            .ToList();
        _universe = (key, selected);
        return selected;
    }

    public IReadOnlyList<Intent> Decide(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var equity = context.Portfolio.Equity;
        // With no positive equity, no intents are produced; this also keeps the division by equity
        // below away from zero.
        if (equity <= 0)
        {
            return [];
        }

        var inUniverse = new HashSet<string>(context.Universe, StringComparer.Ordinal);
        // Held coins outside the universe are included so they can still be reduced or exited;
        // ordinal sorting fixes the order of the intents.
        var symbols = context.Universe
            .Concat(context.Portfolio.Holdings.Where(static holding => holding.Value.Quantity > 0).Select(static holding => holding.Key))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();

        var rows = new List<Row>();
        foreach (var symbol in symbols)
        {
            var bars = context.Bars(symbol);
            // A symbol with no bars gets no row and so no intent, even when it is held.
            if (bars.Count == 0)
            {
                continue;
            }

            // The tracker advances for every row, including rows that end up with zero weight, so
            // its state stays current.
            var tracker = Tracker(symbol).Advance(bars, _settings);
            var close = bars.Close(bars.Count - 1);
            var holding = context.Portfolio.Of(symbol);
            // Current weight is market value over equity, e.g. 2 units at a close of 500 with
            // equity 10000 gives 0.1.
            var current = holding is { Quantity: > 0 } && close > 0 ? holding.Quantity * (decimal)close / equity : 0m;
            var weight = 0d;
            if (tracker.Ensemble > 0
                && Indicators.Volatility(bars, _settings.VolatilityWindow, 365) is { } volatility and > 0)
            {
                var coin = _settings.Majors.Contains(Symbols.BaseOf(context.Spec(symbol), symbol))
                    ? (double)_settings.MajorCap
                    : (double)_settings.OtherCap;
                // e.g. ensemble 0.5, CoinVolatility 0.15 and volatility 0.6 give 0.125, then the
                // major or other cap applies.
                weight = Math.Min(tracker.Ensemble * _settings.CoinVolatility / volatility, coin);
            }

            rows.Add(new Row(symbol, bars, tracker, holding, current, weight, inUniverse.Contains(symbol)));
        }

        // the weights together never exceed the whole book
        var total = rows.Sum(static row => row.Weight);
        // e.g. weights 0.6, 0.5 and 0.4 sum to 1.5 and become 0.4, about 0.333 and about 0.267.
        if (total > 1)
        {
            foreach (var row in rows)
            {
                row.Weight /= total;
            }
        }

        var positions = new List<(BarSeries, double)>();
        positions.AddRange(rows.Where(static row => row.Weight > 0).Select(static row => (row.Bars, row.Weight)));
        // Portfolio risk uses only rows with positive weight; if it is 0.5 against a 0.25 ceiling,
        // every weight is halved.
        if (Indicators.PortfolioVolatility(positions, _settings.VolatilityWindow, 365) is { } risk and > 0
            && risk > _settings.StrategyVolatility)
        {
            var factor = _settings.StrategyVolatility / risk;
            foreach (var row in rows)
            {
                row.Weight *= factor;
            }
        }

        var intents = new List<Intent>();
        foreach (var row in rows)
        {
            // Truncating toward zero at six decimals means rounding never raises a weight.
            var rounded = Math.Round((decimal)row.Weight, 6, MidpointRounding.ToZero);

            // a coin held outside the universe may shrink but not grow
            if (!row.InUniverse)
            {
                // For a coin that is not held, Current is 0, so a coin outside the universe can
                // never be entered.
                rounded = Math.Min(rounded, row.Current);
            }

            // The stop is null when the tracker has no active period, and it is rounded to 8
            // decimals otherwise.
            decimal? stop = row.Tracker.ServerStop is { } level ? Math.Round((decimal)level, 8) : null;
            var has = row.Holding is { Quantity: > 0 };
            if (has && rounded <= 0)
            {
                intents.Add(new Intent(row.Symbol, 0, Reasons.Exit));
            }
            else if (!has && rounded > 0)
            {
                if (rounded > _settings.RebalanceMinimum)
                {
                    intents.Add(new Intent(row.Symbol, rounded, Reasons.Entry) { Stop = stop });
                }
            }
            else if (has)
            {
                var difference = Math.Abs(rounded - row.Current);
                // Both thresholds must be passed: with RebalanceRelative 0.2, a target of 0.1 and
                // a current weight of 0.07, the 0.03 gap beats 0.02 but must also exceed
                // RebalanceMinimum.
                if (difference > _settings.RebalanceRelative * rounded && difference > _settings.RebalanceMinimum)
                {
                    intents.Add(new Intent(row.Symbol, rounded, rounded > row.Current ? Reasons.Increase : Reasons.Reduce) { Stop = stop });
                }
                else if (stop is not null && stop != row.Holding!.Stop)
                {
                    intents.Add(new Intent(row.Symbol, null, Reasons.StopMoved) { Stop = stop });
                }
            }
        }

        return intents;
    }

    /// <summary>
    /// The trend state of one coin, kept across decisions.
    /// </summary>
    public TrendTracker Tracker(string symbol)
    {
        // A tracker is created on first use and kept for this instance's lifetime.
        if (!_trackers.TryGetValue(symbol, out var tracker))
        {
            tracker = new TrendTracker();
            _trackers[symbol] = tracker;
        }

        return tracker;
    }

    /// <summary>
    /// Per-symbol working record for one Decide call; only Weight changes, through the two scaling
    /// passes.
    /// </summary>
    private sealed class Row(string symbol, BarSeries bars, TrendTracker tracker, Holding? holding, decimal current, double weight, bool inUniverse)
    {
        public string Symbol { get; } = symbol;

        public BarSeries Bars { get; } = bars;

        public TrendTracker Tracker { get; } = tracker;

        public Holding? Holding { get; } = holding;

        public decimal Current { get; } = current;

        public double Weight { get; set; } = weight;

        public bool InUniverse { get; } = inUniverse;
    }

    public static class Reasons
    {
        public const string Entry = "trend_entry";
        public const string Increase = "trend_increase";
        public const string Reduce = "trend_reduce";
        public const string Exit = "trend_exit";
        public const string StopMoved = "trend_stop";
    }
}
