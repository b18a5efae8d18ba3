namespace Torlefen.Backtest;

/// <summary>
/// Sample moments of value sequences: the moments the probabilistic Sharpe's
/// non-normality correction needs, alongside the bare Sharpe.
/// </summary>
/// <param name="Count">n.</param>
/// <param name="Mean">m1.</param>
/// <param name="StandardDeviation">The sample standard deviation (n - 1).</param>
/// <param name="Skewness">The sample skewness g1 (from the population moments).</param>
/// <param name="Kurtosis">The raw sample kurtosis b2 (3 at normal).</param>
public readonly record struct Moments(
    int Count,
    double Mean,
    double StandardDeviation,
    double Skewness,
    double Kurtosis)
{
    /// <summary>The per-episode Sharpe: mean over sample deviation, 0 without spread.</summary>
    public double Sharpe => StandardDeviation > 0 ? Mean / StandardDeviation : 0;

    /// <summary>The sample's moments: the mean, then the centered sums in a second pass.</summary>
    public static Moments Of(ReadOnlySpan<double> values)
    {
        int n = values.Length;
        // An empty sample reports kurtosis 3 and zero skew, so a normality correction changes
        // nothing.
        if (n == 0) return new(0, 0, 0, 0, 3);
        double m1 = 0;
        foreach (double v in values) m1 += v;
        m1 /= n;
        double population = 0, centered = 0, fourth = 0;
        foreach (double v in values)
        {
            double d = v - m1, d2 = d * d;
            population += d2;
            // This accumulates the third-power sum, the one the skewness uses.
            centered += d2 * d;
            fourth += d2 * d2;
        }

        // A single value has no sample spread, so Sharpe comes out 0. Values 1, 2, 3 give a mean
        // of 2 and a standard deviation of 1.
        double sd = n > 1 ? Math.Sqrt(population / (n - 1)) : 0;
        double m2 = population / n;
        // A constant series (m2 of 0) reports zero skew and kurtosis 3 instead of dividing by
        // zero.
        double g1 = m2 > 0 ? centered / n / Math.Pow(m2, 1.5) : 0;
        double b2 = m2 > 0 ? fourth / n / (m2 * m2) : 3;
        return new(n, m1, sd, g1, b2);
    }
}
