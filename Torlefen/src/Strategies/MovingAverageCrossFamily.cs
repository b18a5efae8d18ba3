/*
 * Describes the moving-average example family with two whole-number parameters. It rejects pairs
 * where fast is not below slow and builds MovingAverageCross from the chosen values.
 */
namespace Torlefen.Strategies;

public sealed class MovingAverageCrossFamily : IStrategyFamily
{
    public const string FamilyId = "sma_cross";

    public static MovingAverageCrossFamily Instance { get; } = new();

    public string Id => FamilyId;

    public string Version => "1";

    public string Name => "Incrocio di medie (esempio)";

    public string Description =>
        "Strategia d'esempio per provare il laboratorio, non una di quelle del bot: tiene uno strumento finché la media "
        + "breve dei prezzi di chiusura sta sopra la media lunga, in parti uguali tra gli strumenti scelti. "
        + "Non manda mai ordini.";

    /// <summary>
    /// The bounds overlap (fast up to 200, slow down to 5), so they alone do not keep fast below
    /// slow. Every pair from the listed candidate values does.
    /// </summary>
    public IReadOnlyList<ParameterSpec> Parameters =>
    [
        new("fast", "Giorni della media breve", 20m, [10m, 20m, 30m], Min: 2, Max: 200, Whole: true),
        new("slow", "Giorni della media lunga", 100m, [50m, 100m, 150m], Min: 5, Max: 400, Whole: true)
    ];

    public bool Accepts(StrategyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The comparison is strict, so fast 20 with slow 20 is rejected. Decide takes the last
        // Fast closes out of a window of Slow.
        return parameters.Whole("fast") < parameters.Whole("slow");
    }

    public IStrategy Create(StrategyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        return new MovingAverageCross(parameters.Whole("fast"), parameters.Whole("slow"));
    }
}
