using System;

namespace Torlefen.Backtest;

/// <summary>
/// Bailey and De Prado's tests on a Sharpe: the Probabilistic Sharpe, which deflates for the non-normality of
/// the returns and their short history, and the Deflated Sharpe, which also deflates for the backtests that
/// were run to find it.
/// </summary>
/// <remarks>
/// All of it is per observation, so none of it asks the bar resolution, and a non-positive variance of the
/// Sharpe estimate turns the test into a plain comparison against the benchmark.
/// </remarks>
public static class SharpeTests
{
    /// <summary>
    /// Euler's constant, which weights the two normal quantiles whose mix locates the expected maximum of
    /// normal draws.
    /// </summary>
    private const double EulerGamma = 0.5772156649015329;

    /// <summary>
    /// The probability that the true Sharpe exceeds a benchmark, given the observed one and the non-normality
    /// and length of the returns it was measured from: the standard error of a Sharpe, which for normal returns
    /// is one over the root of the history, falls with the skew and grows with the kurtosis, and its
    /// distance from the benchmark in those units is normal.
    /// </summary>
    /// <param name="sharpe">The observed Sharpe, per period.</param>
    /// <param name="benchmark">The Sharpe to beat, per period.</param>
    /// <param name="observations">The number of observations.</param>
    /// <param name="skewness">The skewness of the returns.</param>
    /// <param name="kurtosis">The kurtosis of the returns, non-excess.</param>
    public static double Probabilistic(double sharpe, double benchmark, int observations, double skewness, double kurtosis)
    {
        // Below two observations the root of observations - 1 is zero, so there is no evidence
        // either way and the result is an even 0.5.
        if (observations < 2)
        {
            return 0.5;
        }

        // The estimate's variance in units of one over the history: 1 - skew·SR + (kurtosis -
        // 1)/4·SR². For normal returns (skew 0, kurtosis 3) and SR 0.1 it is 1 + 0.5·0.01 = 1.005.
        var variance = 1 - (skewness * sharpe) + ((kurtosis - 1) / 4 * sharpe * sharpe);

        // A non-positive variance cannot be rooted, so this falls back to a plain comparison in
        // which a tie scores 0.
        if (variance <= 0)
        {
            return sharpe > benchmark ? 1 : 0;
        }

        return Normal.Cdf((sharpe - benchmark) * Math.Sqrt(observations - 1) / Math.Sqrt(variance));
    }

    /// <summary>
    /// The expected maximum of the trials' Sharpes under the null, which is the benchmark the test compares
    /// against.
    /// </summary>
    /// <param name="trials">The number of candidate Sharpes.</param>
    /// <param name="variance">The variance of their Sharpes.</param>
    public static double ExpectedMaximum(int trials, double variance)
    {
        // One trial would put the first quantile at Normal.Quantile(0), which is minus infinity,
        // so a single trial or no spread leaves a zero hurdle.
        if (trials <= 1 || variance <= 0)
        {
            return 0.0;
        }

        return Math.Sqrt(variance)
            * (((1 - EulerGamma) * Normal.Quantile(1 - (1.0 / trials)))
                + (EulerGamma * Normal.Quantile(1 - (1.0 / (trials * Math.E)))));
    }

    /// <summary>
    /// The deflated Sharpe of a backtest's returns: whether the Sharpe survives having been searched for.
    /// </summary>
    /// <param name="returns">The backtest's returns.</param>
    /// <param name="trials">The number of candidate Sharpes drawn from.</param>
    /// <param name="variance">The variance of the candidates' Sharpes, across them.</param>
    public static DeflatedSharpe Deflated(ReadOnlySpan<double> returns, int trials, double variance)
    {
        var moments = Moments.Of(returns);

        return Deflated(moments.Sharpe, moments.Count, moments.Skewness, moments.Kurtosis, trials, variance);
    }

    /// <summary>
    /// The deflated Sharpe from the returns' moments, already computed, against the expected maximum of the
    /// trials.
    /// </summary>
    /// <param name="variance">The variance of the candidates' Sharpes, a value of zero makes the benchmark zero.</param>
    public static DeflatedSharpe Deflated(double sharpe, int observations, double skewness, double kurtosis, int trials, double variance)
    {
        // The hurdle is the expected best of the trials, not the caller's own benchmark.
        var benchmark = ExpectedMaximum(trials, variance);

        return new DeflatedSharpe(sharpe, benchmark, observations, skewness, kurtosis, trials, variance,
            Probabilistic(sharpe, benchmark, observations, skewness, kurtosis));
    }
}
