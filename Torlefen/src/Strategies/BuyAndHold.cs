namespace Torlefen.Strategies;

/// <summary>
/// Investe in parti uguali alla prima chiusura disponibile di ogni strumento e non vende più nulla.
/// È il confronto di ogni rapporto: dice quanto avrebbe reso non fare nulla.
/// </summary>
public sealed class BuyAndHold : IStrategy
{
    /// <summary>
    /// Leaves 0.5% of equity in cash: with 4 symbols each gets 0.995 / 4 = 0.24875.
    /// </summary>
    public const decimal Invested = 0.995m;

    private readonly int? instruments;

    public BuyAndHold(int? instruments = null)
    {
        this.instruments = instruments;
    }

    public string Id => BuyAndHoldFamily.FamilyId;

    public string Version => "2";

    public IReadOnlyList<DecisionTime> Schedule() => [DecisionTime.AfterClose];

    public IReadOnlyList<string> Universe(UniverseContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Available;
    }

    public IReadOnlyList<Intent> Decide(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A larger instrument count only lowers each weight. With instruments 10 and 4 symbols,
        // each gets 0.0995 and the rest stays in cash.
        var total = Math.Max(instruments ?? context.Universe.Count, context.Universe.Count);

        if (total == 0)
            return [];

        var weight = Invested / total;

        // Only symbols with no holding entry at all get an intent, so nothing is rebought or
        // rebalanced once entered.
        return
        [
            .. context.Universe
                .Where(symbol => context.Portfolio.Of(symbol) is null)
                .Select(symbol => new Intent(symbol, weight, "buy_and_hold"))
        ];
    }
}
