namespace Torlefen.Strategies;

/// <summary>
/// The first <see cref="IStrategyFamily"/>: US-equity momentum. The factory, the display
/// name/description and the parameter grid live here, next to the settings they configure.
/// </summary>
public sealed class EquityMomentumFamily : IStrategyFamily
{
    /// <summary>The family's stable identifier - the `strategy` column of its variants.</summary>
    public const string FamilyId = "equity_momentum";
    /// <summary>The family's own code version (behaviour changes bump it).</summary>
    public const string FamilyVersion = "1";
    public string Id => FamilyId;
    public string Version => FamilyVersion;
    public string Name => "Momentum azioni";
    public string Description =>
        "Ogni settimana compra le azioni americane salite di più nell'ultimo anno, fino a 12, ma solo " +
        "quando il mercato nel suo insieme sale. Vende quelle che perdono forza o scendono sotto la " +
        "loro media; ognuna ha uno stop che sale con il prezzo.";
    public IReadOnlyList<ParameterSpec> Parameters =>
    [
        new("positions", "Numero massimo di titoli", 12m, [8m, 12m, 16m], 3m, 30m, Whole: true),
        new("stop_atr", "Stop in ATR sotto il massimo", 3m, [2m, 3m, 4m], 1m, 10m, Whole: true)
    ];

    /// <summary>
    /// Shared instance; the family keeps no state of its own.
    /// </summary>
    public static EquityMomentumFamily Instance { get; } = new();

    public IStrategy Create(StrategyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // One parameter sets both how many ranked names are kept and how many may be held, so the
        // two can never disagree.
        var positions = parameters.Whole("positions");
        return new EquityMomentum(new EquityMomentumSettings
        {
            Top = positions, MaxPositions = positions, AtrMultiple = (double)parameters["stop_atr"]
        });
    }
}
