namespace Torlefen.Strategies;

/// <summary>
/// Mean reversion inside a long-term up-trend — the second family. A stock above its long
/// moving average that dips (two-day RSI below the entry level, close below the short average)
/// is bought after the close, and sold on the first rebound above the short average, when
/// overbought, before a scheduled earnings report, or after a maximum number of sessions.
/// </summary>
public sealed record EquityMeanrevSettings
{
    /// Top symbols of the ranked universe whose trend we read.
    public int UniverseSize { get; init; } = 100;
    /// Trend filter: close above its simple moving average over this many bars.
    public int Trend { get; init; } = 200;
    /// Connors' two-day RSI.
    public int RsiLength { get; init; } = 2;
    public double EntryRsi { get; init; } = 10;
    public double ExitRsi { get; init; } = 70;
    /// Bounce target: close above the n-day average.
    public int Fast { get; init; } = 5;
    public int MaxPositions { get; init; } = 3;
    /// Time exit: holding this many sessions without a rebound.
    public int MaxSessions { get; init; } = 5;
    /// Stop = ATR(AtrLength) × AtrMultiple below the entry close.
    public int AtrLength { get; init; } = 14;
    public double AtrMultiple { get; init; } = 2.5;
    /// Fraction of the reference equity risked per trade.
    public decimal RiskPerTrade { get; init; } = 0.004m;
    public decimal Cap { get; init; } = 0.30m;
    /// Never sell a position on its first session.
    public bool PdtGuard { get; init; }
    /// Sessions ahead inside which a scheduled report blocks an entry.
    public int EarningsSessions { get; init; } = 3;
}

public sealed class EquityMeanrev : IStrategy
{
    private readonly EquityMeanrevSettings _settings;

    public EquityMeanrev(EquityMeanrevSettings? settings = null) => _settings = settings ?? new();

    public string Id => "equity_meanrev";
    public string Version => "1";
    public EquityMeanrevSettings Settings => _settings;

    public IReadOnlyList<DecisionTime> Schedule() => [DecisionTime.AfterClose];

    public static class Reasons
    {
        public const string Entry = "meanrev_entry";
        public const string ExitAverage = "meanrev_exit_average";
        public const string ExitRsi = "meanrev_exit_rsi";
        public const string ExitEarnings = "meanrev_exit_earnings";
        public const string ExitTime = "meanrev_exit_time";
    }

    public IReadOnlyList<string> Universe(UniverseContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Preferred path: the members the momentum family holds for that date; otherwise the
        // universe is ranked directly.
        var pool = context.Members?.Invoke(EquityMomentumFamily.FamilyId, context.Day)
                   ?? EquityUniverseRanking.Rank(context, 150);
        // The trend filter runs before Take, so UniverseSize counts passing symbols in pool order;
        // a symbol with fewer bars than Trend is dropped.
        return [.. pool
            .Where(s => context.Bars(s) is var bars &&
                        Indicators.Sma(bars, _settings.Trend) is { } sma &&
                        bars.Close(bars.Count - 1) > sma)
            .Take(_settings.UniverseSize)];
    }

    public IReadOnlyList<Intent> Decide(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var equity = context.Portfolio.Equity;
        var intents = new List<Intent>();
        var cash = context.Portfolio.Cash;
        var held = 0;

        // Exits first — cash is cash, and deterministic order decides who gets it.
        foreach (var (symbol, holding) in context.Portfolio.Holdings
                     .Where(h => h.Value.Quantity > 0m)
                     .OrderBy(h => h.Key, StringComparer.Ordinal))
        {
            var bars = context.Bars(symbol);
            // Without bars the position cannot be judged, so it is kept and still counts against
            // MaxPositions.
            if (bars.Count == 0) { held++; continue; }
            var close = bars.Close(bars.Count - 1);
            var sessions = Indicators.SessionsSince(bars, holding.EnteredOn);
            var exit = ExitReason(context, symbol, bars, close, sessions);
            // Sessions counts the entry day. With PdtGuard, an exit signal on the entry session is
            // deferred and the position still takes a slot.
            if (exit is not null && (!_settings.PdtGuard || sessions > 1))
            {
                intents.Add(new Intent(symbol, 0m, exit) { AtClose = true });
                // Crediting the sale at the last close lets the entries below spend the proceeds
                // in this same decision.
                cash += holding.Quantity * (decimal)close;  // The close is the best accounting we have
                continue;
            }
            held++;
        }

        // Entries.
        var slots = _settings.MaxPositions - held;
        // With no free slot, or no positive equity to size against and divide by, only the exits
        // are returned.
        if (slots <= 0 || equity <= 0m) return intents;

        var candidates = new List<(string Symbol, double Rsi, double Close, double Atr)>();
        foreach (var symbol in context.Universe)
        {
            if (context.Portfolio.Holds(symbol)) continue;
            if ((context.Restricted?.Invoke(symbol) ?? false) || EarningsAhead(context, symbol)) continue;
            var bars = context.Bars(symbol);
            if (Indicators.Rsi(bars, _settings.RsiLength) is not { } rsi ||
                Indicators.Sma(bars, _settings.Fast) is not { } average ||
                Indicators.Atr(bars, _settings.AtrLength) is not { } atr) continue;
            var close = bars.Close(bars.Count - 1);
            if (rsi < _settings.EntryRsi && close < average)
                candidates.Add((symbol, rsi, close, atr));
        }

        // Deepest dip first; ties by symbol.
        foreach (var candidate in candidates
                     .OrderBy(c => c.Rsi)
                     .ThenBy(c => c.Symbol, StringComparer.Ordinal))
        {
            if (slots == 0) break;
            var stopOffset = Math.Round((decimal)(candidate.Atr * _settings.AtrMultiple), 8);
            // A flat series gives a zero ATR; skipping it keeps the sizing division away from
            // zero.
            if (stopOffset <= 0m) continue;
            // Volatility sizing under the cap.
            var amount = _settings.RiskPerTrade * context.ReferenceEquity / stopOffset * (decimal)candidate.Close;
            amount = Math.Min(amount, _settings.Cap * equity);
            // A candidate that does not fit in the remaining cash is skipped, not shrunk; a
            // smaller one further down may still take the slot.
            if (amount > cash) continue;
            // The weight is truncated, never rounded up, so it never exceeds the amount charged
            // against cash.
            intents.Add(new Intent(candidate.Symbol, Math.Round(amount / equity, 6, MidpointRounding.ToZero), Reasons.Entry)
            {
                StopOffset = stopOffset
            });
            cash -= amount;
            slots--;
        }
        return intents;
    }

    /// <summary>
    /// Checks run in order and the first match names the exit, so a rebound above the average
    /// reports ExitAverage even when RSI is also high.
    /// </summary>
    private string? ExitReason(StrategyContext context, string symbol, BarSeries bars, double close, int sessions)
    {
        if (Indicators.Sma(bars, _settings.Fast) is { } average && close > average)
            return Reasons.ExitAverage;                       // Mean reverted: the trade succeeded
        if (Indicators.Rsi(bars, _settings.RsiLength) is { } rsi && rsi > 0 && rsi > _settings.ExitRsi)
            return Reasons.ExitRsi;                           // Overbought: sell into strength
        if (context.NextEarnings?.Invoke(symbol) is { } earnings && earnings <= context.NextSession)
            return Reasons.ExitEarnings;                      // Out before a known report
        // With MaxSessions 5, the time exit fires on the fifth session counting the entry day.
        return sessions >= _settings.MaxSessions
            ? Reasons.ExitTime
            : null;
    }

    private bool EarningsAhead(StrategyContext context, string symbol)
    {
        if (context.NextEarnings?.Invoke(symbol) is not { } report || context.NextSession is not { } next) return false;
        var until = next;
        for (var i = 0; i < _settings.EarningsSessions; i++)
            until = until.AddDays(until.DayOfWeek == DayOfWeek.Friday ? 3 : 1);  // Skip the weekend
        return report >= context.Day && report <= until;
    }
}

/// <summary>
/// The second family's <see cref="IStrategyFamily"/>: identifier, display name/description,
/// parameter grid and factory for <see cref="EquityMeanrev"/>.
/// </summary>
public sealed class EquityMeanrevFamily : IStrategyFamily
{
    /// <summary>The family's stable identifier — the `strategy` column of its variants.</summary>
    public const string FamilyId = "equity_meanrev";
    public const string FamilyVersion = "1";
    public string Id => FamilyId;
    public string Version => FamilyVersion;
    public string Name => "Mean reversion azioni";
    public string Description =>
        "Compra le azioni solide, sopra la loro media di 200 giorni, dopo un calo di pochi giorni, " +
        "e le rivende al primo rimbalzo o dopo cinque sedute. Al massimo 3 posizioni, ognuna con un " +
        "rischio piccolo e uno stop fisso.";

    public IReadOnlyList<ParameterSpec> Parameters =>
    [
        new("entry_rsi", "RSI a 2 giorni per entrare (sotto)", 10m, [5m, 10m, 15m], 1m, 50m, Whole: true),
        new("max_sessions", "Sedute al massimo in portafoglio", 5m, [3m, 5m, 7m], 1m, 20m, Whole: true)
    ];

    public static EquityMeanrevFamily Instance { get; } = new();

    public IStrategy Create(StrategyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        return new EquityMeanrev(new EquityMeanrevSettings
        {
            EntryRsi = (double)parameters["entry_rsi"],
            MaxSessions = parameters.Whole("max_sessions")
        });
    }
}
