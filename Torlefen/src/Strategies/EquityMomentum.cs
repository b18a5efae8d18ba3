/*
 * Runs after each close. Every day it proposes higher trailing stops for held positions. On the
 * last session of a week it also ranks the universe by averaged multi-lookback momentum, exits
 * held names that drop out of the keep band or lose trend, and, while the market index is above
 * its long average, enters top-ranked trending names. Sizes come from inverse volatility, capped
 * per name and scaled toward a portfolio volatility target. Intents are keyed by symbol, so a
 * later decision for a symbol replaces its earlier stop-only intent.
 */
namespace Torlefen.Strategies;

public sealed record EquityMomentumSettings
{
    public int UniverseSize { get; init; } = 150;
    public IReadOnlyList<int> Lookbacks { get; init; } = [63, 126, 252];
    public int Skip { get; init; } = 5;
    public int Top { get; init; } = 12;
    /// <summary>
    /// A held name survives only while its zero-based rank is below Keep, so the default keeps
    /// ranks 0 to 29. Top limits how far down the ranking entries are sought, and MaxPositions caps
    /// kept plus new names.
    /// </summary>
    public int Keep { get; init; } = 30;
    public int MaxPositions { get; init; } = 12;
    public int Trend { get; init; } = 100;
    public int MarketTrend { get; init; } = 200;
    public string MarketSymbol { get; init; } = "SPY";
    public int AtrLength { get; init; } = 20;
    public double AtrMultiple { get; init; } = 3;
    public int VolatilityWindow { get; init; } = 60;
    public double StrategyVolatility { get; init; } = 0.20;
    /// <summary>
    /// Per-name weight ceiling applied before volatility scaling. The excess is not redistributed,
    /// so weights can sum below one.
    /// </summary>
    public decimal Cap { get; init; } = 0.15m;
    /// <summary>
    /// Relative band: target 0.10 and current 0.08 differ by 0.02, which is under 0.025, so no
    /// resize intent is made.
    /// </summary>
    public decimal Rebalance { get; init; } = 0.25m;
}

public sealed class EquityMomentum(EquityMomentumSettings? settings = null) : IStrategy
{
    public static class Reasons
    {
        public const string Entry = "momentum_entry";
        public const string Increase = "momentum_increase";
        public const string Reduce = "momentum_reduce";
        public const string ExitRank = "momentum_exit_rank";
        public const string ExitTrend = "momentum_exit_trend";
        public const string StopMoved = "momentum_stop";
    }

    private readonly EquityMomentumSettings _settings = settings ?? new();
    public string Id => "equity_momentum";
    public string Version => "1";
    public EquityMomentumSettings Settings => _settings;

    public IReadOnlyList<DecisionTime> Schedule() =>
    [
        DecisionTime.AfterClose,
    ];

    public IReadOnlyList<string> Universe(UniverseContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A Members delegate, when supplied and returning a list, replaces the ranked universe.
        return context.Members?.Invoke(Id, context.Day) ?? EquityUniverseRanking.Rank(context, _settings.UniverseSize);
    }

    public static bool IsReview(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // True when the next session falls in a different week than today. Without a known next
        // session it is never a review.
        return context.NextSession is { } next
            && EquityUniverseRanking.WeekOf(next) != EquityUniverseRanking.WeekOf(context.Day);
    }

    public IReadOnlyList<Intent> Decide(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var equity = context.Portfolio.Equity;
        var existing = context.Portfolio.Holdings.Where(h => h.Value.Quantity > 0)
            .Select(h => h.Key).Order(StringComparer.Ordinal).ToList();
        var stops = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var symbol in existing)
        {
            // A stop is recorded only when TrailingStop finds one higher than the current stop.
            if (TrailingStop(context, symbol) is { } stop) stops[symbol] = stop;
        }

        var intents = new SortedDictionary<string, Intent>(StringComparer.Ordinal);
        foreach (var (symbol, stop) in stops)
            intents[symbol] = new(symbol, null, Reasons.StopMoved) { Stop = stop };
        // Outside review days, or with no positive equity, only the stop-raising intents are
        // returned.
        if (!IsReview(context) || equity <= 0)
            return [.. intents.Values];

        var scores = new List<(string Symbol, double Score)>();
        foreach (var symbol in context.Universe)
        {
            var bars = context.Bars(symbol);
            var parts = _settings.Lookbacks.Select(n => Indicators.Momentum(bars, n, _settings.Skip)).ToList();
            // Symbols lacking any lookback value go unranked, so a held unranked name exits by
            // rank below.
            if (parts.All(p => p.HasValue))
            {
                scores.Add((symbol, parts.Average(p => p!.Value)));
            }
        }
        var ranked = scores.OrderByDescending(s => s.Score).ThenBy(s => s.Symbol, StringComparer.Ordinal)
            .Select(s => s.Symbol).ToList();
        var rank = ranked.Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i, StringComparer.Ordinal);

        bool Trend(string symbol)
        {
            var bars = context.Bars(symbol);
            return Indicators.Sma(bars, _settings.Trend) is { } t && bars.Count > 0 && bars.Close(bars.Count - 1) > t;
        }

        var market = context.Bars(_settings.MarketSymbol);
        // Risk is off whenever the market average cannot be computed.
        var riskOn = Indicators.Sma(market, _settings.MarketTrend) is { } mt
            && market.Close(market.Count - 1) > mt;

        var desired = new List<string>();
        foreach (var symbol in existing)
        {
            if (!rank.TryGetValue(symbol, out var r) || r >= _settings.Keep)
                intents[symbol] = new(symbol, 0, Reasons.ExitRank);
            else if (!Trend(symbol))
                intents[symbol] = new(symbol, 0, Reasons.ExitTrend);
            else
                desired.Add(symbol);
        }

        var entries = new List<string>();
        if (riskOn)
        {
            foreach (var symbol in ranked.Take(_settings.Top))
            {
                // Kept holdings count against MaxPositions, so they crowd out new entries.
                if (desired.Count + entries.Count >= _settings.MaxPositions) break;
                if (!existing.Contains(symbol) && Trend(symbol))
                    entries.Add(symbol);
            }
        }

        // Weights are computed over kept and new names together, so entries shift the targets of
        // existing holdings.
        var target = Weights(context, [.. desired, .. entries]);
        foreach (var symbol in entries)
        {
            var weight = target.GetValueOrDefault(symbol);
            // Entries without a positive weight or an ATR get no intent. The offset is ATR times
            // the multiple, e.g. 2.5 × 3 = 7.5.
            if (weight > 0 && Indicators.Atr(context.Bars(symbol), _settings.AtrLength) is { } atr)
                intents[symbol] = new(symbol, weight, Reasons.Entry)
                {
                    StopOffset = decimal.Round((decimal)(atr * _settings.AtrMultiple), 8),
                };
        }

        foreach (var symbol in desired)
        {
            var bars = context.Bars(symbol);
            var holding = context.Portfolio.Of(symbol);
            // Market value over equity: 100 shares at 50 with equity 100000 gives 0.05.
            var current = holding.Quantity * (decimal)bars.Close(bars.Count - 1) / equity;
            // A name missing from the weights keeps its current weight, so no intent follows.
            var weight = target.GetValueOrDefault(symbol, current);
            if (!riskOn)
                weight = Math.Min(weight, current);
            if (Math.Abs(weight - current) > _settings.Rebalance * weight)
                intents[symbol] = new(symbol, weight, weight > current ? Reasons.Increase : Reasons.Reduce)
                {
                    Stop = stops.GetValueOrDefault(symbol, holding.Stop ?? 0) is > 0 and var stop ? stop : null,
                };
        }

        return [.. intents.Values];
    }

    private Dictionary<string, decimal> Weights(StrategyContext context, IReadOnlyList<string> members)
    {
        var inverse = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var symbol in members)
        {
            // Names with no volatility value or a zero value get no weight.
            if (Indicators.Volatility(context.Bars(symbol), _settings.VolatilityWindow, 252) is { } volatility && volatility > 0)
                inverse[symbol] = 1 / volatility;
        }
        var sum = inverse.Values.Sum();
        // Volatilities 0.2 and 0.4 give inverses 5 and 2.5, normalised to about 0.667 and 0.333,
        // then both are capped to 0.15.
        var weights = inverse.ToDictionary(p => p.Key, p => Math.Min(p.Value / sum, (double)_settings.Cap), StringComparer.Ordinal);
        var portfolio = Indicators.PortfolioVolatility([.. weights.Select(p => (context.Bars(p.Key), p.Value))], _settings.VolatilityWindow, 252);
        // Weights are scaled down only when the portfolio volatility exceeds the target. They are
        // never scaled up.
        var factor = portfolio is > 0 && portfolio.Value > _settings.StrategyVolatility
            ? _settings.StrategyVolatility / portfolio.Value : 1;
        // Truncating toward zero at six places keeps rounding from raising a weight.
        return weights.ToDictionary(p => p.Key, p => decimal.Round((decimal)(p.Value * factor), 6, MidpointRounding.ToZero), StringComparer.Ordinal);
    }

    private decimal? TrailingStop(StrategyContext context, string symbol)
    {
        var holding = context.Portfolio.Of(symbol);
        var bars = context.Bars(symbol);
        if (Indicators.Atr(bars, _settings.AtrLength) is not { } atr ||
            Indicators.HighestCloseSince(bars, holding.EnteredOn) is not { } peak)
            return null;
        // Highest close since entry minus the ATR multiple: a peak of 120 with ATR 4 and multiple
        // 3 gives 108.
        var stop = decimal.Round((decimal)(peak - _settings.AtrMultiple * atr), 8);
        // The stop only ratchets upward, and non-positive stops are dropped.
        return stop > 0 && (holding.Stop is not { } current || stop > current) ? stop : null;
    }
}
