using Torlefen.Data;

namespace Torlefen.Strategies;

/// <summary>
/// What a universe selector may see when asked whether a symbol belongs to its
/// universe on a given day.
///
/// A universe is a predicate, not a pick: it is a function of this context
/// rather than a mutable list the host writes to. That is what makes a
/// rotation across thousands of symbols ordinary data, queryable per date —
/// and, for point-in-time honesty, what lets a survivorship-bias-free selector
/// compute membership from an observation window rather than read it from
/// whatever list is "current" (SRD §10.2).
///
/// <para>This type deliberately contains no I/O and no host dependency. It is
/// filled from the same snapshot a strategy gets, so the host never
/// implements the abstraction itself.</para>
/// </summary>
public sealed record UniverseContext
{
    /// <summary>
    /// Only Day and Available are set here. Bars and Spec fall back to an empty series and a null
    /// spec, but SpreadBp and Members stay null unless the host initialises them, so a selector
    /// must handle null for those two.
    /// </summary>
    public UniverseContext(DateOnly Day, IReadOnlyList<string> Available)
    {
        this.Day = Day;
        this.Available = Available;
    }

    /// <summary>The session date the selector is being asked about.</summary>
    public DateOnly Day { get; init; }

    /// <summary>Every symbol the run has data for.</summary>
    public IReadOnlyList<string> Available { get; init; }

    /// <summary>Daily bars of a symbol, through <see cref="Day"/>.</summary>
    public Func<string, BarSeries> Bars { get; init; } = _ => BarSeries.Empty;

    /// <summary>A symbol's instrument specification; null when unknown.</summary>
    public Func<string, InstrumentSpec?> Spec { get; init; } = _ => null;

    /// <summary>A symbol's half-spread in basis points; null when unknown.</summary>
    public Func<string, double?>? SpreadBp { get; init; }

    /// <summary>
    /// Base membership: how a universe's selector names its symbols without
    /// hard-coding them. A function of this context, for the same reason the
    /// selector itself is — the membership of a past day is not the present one.
    /// </summary>
    public Func<string, DateOnly, IReadOnlyList<string>>? Members { get; init; }

    /// <summary>
    /// Yields only Day and Available, so the delegate members never take part in positional
    /// deconstruction. Record equality still compares them, by delegate equality, so two contexts
    /// for the same day can differ.
    /// </summary>
    public void Deconstruct(out DateOnly Day, out IReadOnlyList<string> Available)
    {
        Day = this.Day;
        Available = this.Available;
    }
}
