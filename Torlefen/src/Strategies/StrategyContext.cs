using Torlefen.Data;

namespace Torlefen.Strategies;

public sealed class StrategyParameters
{
    /// <summary>
    /// Ordinal sort keeps Values and ToString in the same order whatever the input order or
    /// culture, and names stay case-sensitive.
    /// </summary>
    private readonly SortedDictionary<string, decimal> _values = new(StringComparer.Ordinal);

    public StrategyParameters(IEnumerable<KeyValuePair<string, decimal>> values)
    {
        // Indexer assignment means a repeated name keeps its last value instead of throwing.
        foreach (var (name, value) in values)
            _values[name] = value;
    }

    public IReadOnlyDictionary<string, decimal> Values => _values;

    /// <summary>
    /// Shared empty set. Every lookup on it throws KeyNotFoundException.
    /// </summary>
    public static StrategyParameters None { get; } = new([]);

    /// <summary>
    /// A missing name throws rather than defaulting to zero.
    /// </summary>
    public decimal this[string name]
        => _values.TryGetValue(name, out var value)
            ? value
            : throw new KeyNotFoundException($"Missing parameter {name}");

    /// <summary>
    /// The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2. A value outside the int
    /// range throws OverflowException.
    /// </summary>
    public int Whole(string name) => (int)this[name];

    /// <summary>
    /// Invariant culture keeps '.' as the separator. Decimal keeps its scale, so {b=2, a=1.50}
    /// prints "a=1.50;b=2", which is not the same text as a=1.5.
    /// </summary>
    public override string ToString()
        => string.Join(';', _values.Select(p => p.Key + "=" + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}

public sealed record EquityMark(DateOnly Day, decimal Equity, decimal Invested);

/// <summary>The point-in-time snapshot handed to each strategy or model invocation.</summary>
public sealed class StrategyContext(
    DateOnly day,
    DateTimeOffset now,
    IReadOnlyList<string> universe,
    PortfolioView portfolio,
    Func<string, BarSeries> bars,
    Func<string, InstrumentSpec?> spec
)
{
    public DateOnly Day { get; } = day;
    public DateTimeOffset Now { get; } = now;

    /// <summary>
    /// Symbols a strategy *trades* — emits intents for. An ordered list, not a
    /// set: several strategies iterate this for per-symbol actions; a symbol
    /// with no data or history is skipped in place; the ORDER is deterministic
    /// across hosts (caller order as given). NOT the data catalogue — a
    /// universe may also hold context-only feature symbols (SRD §3.9, §3.12).
    /// </summary>
    public IReadOnlyList<string> Universe { get; } = universe;

    public PortfolioView Portfolio { get; } = portfolio;
    /// <summary>
    /// Forwards to the host delegate on every call. Nothing is cached here.
    /// </summary>
    public BarSeries Bars(string symbol) => bars(symbol);
    public InstrumentSpec? Spec(string symbol) => spec(symbol);

    // ---------------------------------------------------------- optional capabilities
    //
    // These members are all optional: a strategy that doesn't need them ignores
    // them, and a host that can't supply one leaves the default. They are init
    // properties rather than constructor parameters so adding one never breaks
    // an existing caller nor the snapshot records that wrap this context.

    /// <summary>
    /// Next market session strictly after <see cref="Day"/>; null = unknown. Lets
    /// a redemption-deferral strategy (fund) compute the real settlement day rather
    /// than assume an unbounded trading calendar.
    /// </summary>
    public DateOnly? NextSession { get; init; }

    /// <summary>
    /// AUM for a fund/subscription reference, per SRD D-4: the *source account's*
    /// balance — the account a capital deposit arrived in, and a redemption pays
    /// from. A fund trades several instruments, so the strategy's own account
    /// (<see cref="PortfolioView.Equity"/>) must never be mistaken for it.
    /// Defaults to that equity, which is the right figure for a single-instrument
    /// strategy; the host overrides it with the funding account's balance on an
    /// account-bound slot. Default → <see cref="PortfolioView.Equity"/>.
    /// </summary>
    private readonly decimal? _reference;
    public decimal ReferenceEquity
    {
        // With no init value, this reads Portfolio.Equity on each access. Any initialised value
        // overrides it, including zero, because only a null backing field falls back.
        get => _reference ?? Portfolio.Equity;
        init => _reference = value;
    }

    /// <summary>
    /// Bars per year for annualising a rate or a volatility (SRD B-12): 252 for
    /// equities, 365 for a universe that trades every day. Default = <c>365</c>.
    /// </summary>
    public int PeriodsPerYear { get; init; } = 365;

    /// <summary>
    /// Next earnings date for a symbol; null = data unavailable. Lets a behaviour
    /// mix score earnings convexity (SRD B-9). Injected like <see cref="Bars"/>, so
    /// a strategy never does disk I/O.
    /// </summary>
    public Func<string, DateOnly?>? NextEarnings { get; init; }

    /// <summary>
    /// Jurisdiction screening (SRD B-18): true = cannot trade this leg of the
    /// spread, so a cross-venue strategy treats the whole spread as closed rather
    /// than mixing it with one that is. Default = nothing restricted.
    /// </summary>
    public Func<string, bool>? Restricted { get; init; }

    /// <summary>
    /// The equity curve up to and including <see cref="Day"/>, for strategies
    /// whose decision is path-dependent — a defensive switch watching its own
    /// drawdown, a momentum engine watching its own losses. Because it ends at
    /// the decision day, reading it cannot peek ahead.
    /// </summary>
    public IReadOnlyList<EquityMark> History { get; init; } = [];
}
