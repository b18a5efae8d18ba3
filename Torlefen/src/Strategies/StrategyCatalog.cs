namespace Torlefen.Strategies;

/// <summary>
/// Elenco di tutte le famiglie, deciso in un punto solo: se una strategia non è qui,
/// nessun laboratorio la propone e nessuna config salvata la ritrova.
/// </summary>
public static class StrategyCatalog
{
    public static IReadOnlyList<IStrategyFamily> All { get; } =
    [
        CryptoTrendFamily.Instance,
        EquityMomentumFamily.Instance,
        EquityMeanrevFamily.Instance,
        MovingAverageCrossFamily.Instance,
        BuyAndHoldFamily.Instance
    ];

    /// <summary>
    /// Ids match exactly and by case. Unknown ids give null. If two families share an Id, the
    /// earlier one in All wins.
    /// </summary>
    public static IStrategyFamily? Find(string id) => All.FirstOrDefault(f => f.Id == id);
}
