namespace Torlefen.Trading;

/// <summary>The closing decisions of one rebalance, one list of names per bucket.</summary>
/// <param name="Outside">The number of members kept outside the "held firm" bucket.</param>
public sealed record DecisionSummary(
    IReadOnlyList<string> Bought,
    IReadOnlyList<string> Increased,
    IReadOnlyList<string> Reduced,
    IReadOnlyList<string> Sold,
    IReadOnlyList<string> Held,
    int Outside)
{
    /// <summary>True when anything was bought, increased, reduced or sold.</summary>
    public bool HasChanges => Bought.Count + Increased.Count + Reduced.Count + Sold.Count > 0;
}
