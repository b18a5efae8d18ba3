/*
 * Supplies the buy-and-hold benchmark family: fixed identity, name and description, no tunable
 * parameters, and a factory that returns a fresh strategy.
 */
namespace Torlefen.Strategies;

public sealed class BuyAndHoldFamily : IStrategyFamily
{
    public const string FamilyId = "buy_and_hold";

    public static BuyAndHoldFamily Instance { get; } = new();

    public string Id => FamilyId;

    public string Version => "2";

    public string Name => "Comprare e tenere";

    public string Description =>
        "Compra in parti uguali alla prima chiusura di ogni strumento e tiene fino alla fine. "
        + "È il confronto di ogni rapporto: dice quanto avrebbe reso non fare nulla.";

    public IReadOnlyList<ParameterSpec> Parameters => [];

    public IStrategy Create(StrategyParameters parameters)
    {
        // The parameters are ignored and no instrument count is passed, so each decision splits
        // the invested fraction over the current universe size.
        return new BuyAndHold();
    }
}
