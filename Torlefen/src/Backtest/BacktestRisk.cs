using System.Runtime.CompilerServices;
using Torlefen.Risk;
using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>
/// The live risk gate (Torlefen.Risk's RiskMonitor and RiskLimits) driven on the day-by-day
/// replay, as a pipeline stage: records the daily equity index, steps the same pure state
/// machine the live loop runs, and applies its adjustments to the round's intents.
/// </summary>
/// <remarks>
/// The walk reads only <see cref="StrategyContext.History"/>, which the harness already
/// replays to this round, so the index is as causal as the strategies' own indicators.
/// </remarks>
public sealed class BacktestRisk : IIntentStage
{
    private readonly RiskLimits _limits;
    /// <summary>
    /// One walker per history list, so rounds sharing a schedule share one walk and several runs
    /// through the same stage keep apart; an entry goes once its list is collected.
    /// </summary>
    private readonly ConditionalWeakTable<IReadOnlyList<EquityMark>, Walker> _walkers;

    public BacktestRisk(RiskLimits? limits = null)
    {
        _limits = limits ?? RiskLimits.Default;
        _walkers = new();
    }

    /// <inheritdoc/>
    public string Name => "risk";

    /// <summary>The thresholds this stage applies.</summary>
    public RiskLimits Limits => _limits;

    /// <summary>
    /// The simulated clock: the round's trading day as midday UTC. The state machine reads
    /// days and hours from it.
    /// </summary>
    public static DateTimeOffset At(DateOnly day) => new(day.ToDateTime(new TimeOnly(12, 0)), TimeSpan.Zero);

    public IReadOnlyList<Intent> Apply(StrategyContext context, IReadOnlyList<Intent> intents)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(intents);
        // Records every mark added to the history since the last call before any rule is read, so
        // the state reflects today.
        var (state, measures, other) = _walkers.GetValue(context.History, _ => new(_limits)).Advance(context);
        var at = At(context.Day);
        if (state.Tripped)
        {
            // A tripped switch turns every weighted intent into an exit; weightless
            // intents pass through unchanged.
            return [.. intents.Select(i => i.TargetWeight is not null ? (i with { TargetWeight = null, StopOffset = null }).Adjusted("switch_tripped") : i)];
        }
        bool blocked = RiskMonitor.EntriesBlocked(state, at);
        decimal multiplier = RiskMonitor.Multiplier(state, measures, at, _limits);
        decimal equity = context.Portfolio.Equity;
        decimal invested = 0m;
        decimal crypto = 0m;
        foreach (var (symbol, holding) in context.Portfolio.Holdings.Where(h => h.Value.Quantity > 0))
        {
            decimal value = holding.Quantity * BookWeights.Price(context, symbol);
            invested += value;
            if (context.Spec(symbol)?.AssetClass == "crypto") crypto += value;
        }
        var result = new List<Intent>(intents.Count);
        foreach (var intent in intents)
        {
            // Weightless intents and a flat book carry nothing to size.
            if (intent.TargetWeight is not { } desired || context.Portfolio.Equity <= 0m)
            {
                result.Add(intent);
                continue;
            }
            decimal current = BookWeights.Current(context, intent.Symbol);
            // A downward move is always a risk reduction: both controls only scale purchases.
            if (desired <= current) { result.Add(intent); continue; }
            if (blocked) { result.Add(BookWeights.Reduce(context, intent, 0m, "daily_loss_block")); continue; }
            // The stop: the intent's own, then the holding's, then the offset from the price.
            decimal price = BookWeights.Price(context, intent.Symbol);
            var existing = context.Portfolio.Of(intent.Symbol);
            decimal held = existing?.Quantity ?? 0m;
            decimal? stop = intent.Stop ?? existing?.Stop ?? (intent.StopOffset is { } offset ? price - offset : null);
            bool isCrypto = context.Spec(intent.Symbol)?.AssetClass == "crypto";
            // Shares still to buy: a 0.10 weight of 10,000 equity at price 50 is 20 shares, minus
            // 5 held gives 15.
            decimal wanted = desired * equity / price - held;
            var sized = RiskRules.SizePurchase(new PurchaseRequest
            {
                Price = price,
                Held = held,
                Wanted = wanted,
                Stop = stop,
                Multiplier = multiplier,
                WorldEquity = equity + other,
                WorldInvested = invested,
                Reference = context.ReferenceEquity,
                IsCrypto = isCrypto,
                CryptoValue = crypto,
            }, _limits);
            // The book's running total grows by what went through, so two names can't both
            // spend the same headroom.
            decimal taken = sized.Reduced ? sized.Quantity : wanted;
            // An unreduced buy counts in full, so a later intent in the same round sees the
            // headroom this one used.
            invested += taken * price;
            crypto += isCrypto ? taken * price : 0m;
            if (!sized.Reduced) { result.Add(intent); continue; }
            // The shrunk buy re-targets at the weight that buys it, or leaves the book when
            // there is no admitted lot and no holding to defend.
            decimal targetWeight = Math.Round((held + sized.Quantity) * price / equity, 6, MidpointRounding.ToZero);
            var adjusted = intent;
            foreach (string reason in sized.Reasons) adjusted = adjusted.Adjusted(reason);
            result.Add(targetWeight <= current
                ? held > 0m ? adjusted with { TargetWeight = null } : adjusted with { TargetWeight = null, Stop = null, StopOffset = null }
                : adjusted with { TargetWeight = targetWeight });
        }
        // The per-name size cap lowers the name's last intent to the capped weight, or adds
        // a capped intent when the name has none.
        foreach (var (symbol, holding) in context.Portfolio.Holdings.Where(h => h.Value.Quantity > 0))
        {
            decimal price = BookWeights.Price(context, symbol);
            if (RiskRules.Excess(holding.Quantity, price, context.ReferenceEquity, _limits) <= 0m) continue;
            // The cap is set against reference equity but stated as a weight of this book: a
            // MaxPosition of 0.1 with reference 4,000 and equity 10,000 gives 0.04.
            decimal cap = Math.Round(_limits.MaxPosition * context.ReferenceEquity / equity, 6, MidpointRounding.ToZero);
            int buy = result.FindLastIndex(i => i.Symbol == symbol);
            // A last intent already at or below the cap is kept as it stands.
            if (buy >= 0 && result[buy].TargetWeight is { } weight && weight <= cap) continue;
            if (buy >= 0) result[buy] = (result[buy] with { TargetWeight = cap }).Adjusted("position_limit");
            else result.Add(new Intent(symbol, cap, "position_limit") { Adjustments = ["position_limit"] });
        }
        return result;
    }

    /// <summary>The assumed spell a derisk leaves the breaker tripped (live runs until an operator resets).</summary>
    public static readonly TimeSpan AssumedRestart = TimeSpan.FromDays(7);

    /// <summary>One schedule's walk: the index recorded so far and the state machine's progress along it.</summary>
    private sealed class Walker(RiskLimits limits)
    {
        private RiskLimits _limits = limits;
        /// <summary>
        /// The walker can be reached from several rounds at once through the shared table, so each
        /// walk runs under the lock.
        /// </summary>
        private readonly Lock _lock = new();
        private readonly List<IndexPoint> _points = [];
        private RiskMonitorState _state = RiskMonitorState.Initial;
        private RiskMeasures _measures = RiskMeasures.None;
        private decimal _peak;
        private decimal? _other;
        public (RiskMonitorState State, RiskMeasures Measures, decimal Other) Advance(StrategyContext context)
        {
            using var scope = _lock.EnterScope();
            var history = context.History;
            // The equity held outside this book, fixed from the first mark for the run.
            _other ??= history.Count > 0 && context.Portfolio.Equity > 0
                ? Math.Max(0m, history[0].Equity * (context.ReferenceEquity / context.Portfolio.Equity - 1m))
                : 0m;
            // Only new marks are walked. Point i must match history mark i, which assumes the
            // history only grows.
            for (int i = _points.Count; i < history.Count; i++)
            {
                var at = BacktestRisk.At(history[i].Day);
                decimal equity = history[i].Equity + _other.Value;
                // After the assumed spell the derisk is treated as a restart: the state
                // resets and the high-water mark starts over.
                if (_state.Tripped && _state.TrippedAt is { } tripped && at >= tripped + AssumedRestart)
                {
                    _state = RiskMonitor.Restart(_state, at);
                    _peak = 0m;
                }
                _points.Add(new(at, equity));
                _peak = Math.Max(_peak, equity);
                // The first point is its own day base, so its daily change is zero.
                decimal dayBase = i > 0 ? _points[i - 1].Index : equity;
                // The weekly base is the last point at or before seven days back, or the first
                // point early in the run.
                decimal weekBase = _points[WeekBase(at - TimeSpan.FromDays(7))].Index;
                _measures = new(RiskMeasures.Change(equity, dayBase), RiskMeasures.Change(equity, weekBase), RiskMeasures.Change(equity, _peak));
                _state = RiskMonitor.Step(_state, _measures, at, _limits).State;
            }
            return (_state, _measures, _other.Value);
        }

        /// <summary>The last index point at or before the cut (the first point when none is).</summary>
        private int WeekBase(DateTimeOffset at)
        {
            // Binary search over points kept in ascending time order; found stays 0 when every
            // point is later than the cut.
            int lo = 0, hi = _points.Count - 1, found = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (_points[mid].At <= at) { found = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return found;
        }
    }
}
