namespace Torlefen.Backtest;

/// <summary>
/// Percorso atteso del capitale: bootstrap a blocchi dei rendimenti giornalieri dello studio.
/// Ogni percorso parte da un punto qualsiasi della sequenza e prosegue con il giorno seguente
/// (la sequenza è circolare), ripartendo da un punto a caso in media ogni <see cref="Block"/>
/// giornate.
/// </summary>
public static class PathBootstrap
{
    /// <summary>Percorsi simulati.</summary>
    public const int Paths = 2000;

    /// <summary>Lunghezza media dei blocchi, in giornate.</summary>
    public const int Block = 20;

    /// <summary>Seme del progetto: stessi rendimenti, stesso percorso.</summary>
    public const int Seed = 20260101;

    /// <summary>
    /// Il quantile richiesto del rendimento cumulato, giorno per giorno, su tutti i percorsi
    /// (frazione).
    /// </summary>
    public static IReadOnlyList<double> Percentile(IReadOnlyList<double> returns, int days, double percentile, int paths, int block, int seed)
    {
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentOutOfRangeException.ThrowIfLessThan(days, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(paths, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(block, 1);
        // Empty input gives a flat curve of days zeros.
        if (returns.Count == 0) return new double[days]; // senza rendimenti non c'è sequenza a cui attaccarsi
        var random = new Random(seed);
        // Quantili su tutti i percorsi di una stessa giornata.
        var curves = new double[days][];
        for (var d = 0; d < days; d++) curves[d] = new double[paths];
        for (var p = 0; p < paths; p++)
        {
            var level = 1.0;
            var start = random.Next(returns.Count);
            for (var d = 0; d < days; d++)
            {
                // Each day after the first restarts at a random day with chance 1/block (5% for
                // 20), so blocks average block days. Otherwise it moves on, wrapping at the end.
                if (d > 0 && random.NextDouble() < 1.0 / block) start = random.Next(returns.Count);
                else if (d > 0) start = (start + 1) % returns.Count;
                level *= 1.0 + returns[start];
                curves[d][p] = level - 1.0;
            }
        }
        var curve = new double[days];
        for (var d = 0; d < days; d++)
        {
            Array.Sort(curves[d]);
            // With 0.05 and 2000 paths, floor(0.05 × 1999) = 99, the 100th lowest. The clamp
            // covers percentiles outside 0 to 1.
            var index = (int)Math.Floor(percentile * (paths - 1));
            curve[d] = curves[d][Math.Clamp(index, 0, paths - 1)];
        }
        return curve;
    }
}
