using System;
using System.Linq;

namespace Torlefen.Strategies;

/// <summary>
/// Configuration for <see cref="CryptoRegime"/>.
/// </summary>
public sealed record CryptoRegimeSettings
{
    /// <summary>
    /// With the defaults the percentile rule needs at least 395 bars, because RollingVolatility
    /// yields the bar count minus VolatilityDays (30) values and MinPercentileDays is 365.
    /// </summary>
    public int AverageDays { get; init; } = 200;
    public int VolatilityDays { get; init; } = 30;
    public int PercentileDays { get; init; } = 730;
    public double Percentile { get; init; } = 0.9;
    public int MinPercentileDays { get; init; } = 365;
    public decimal Multiplier { get; init; } = 0.5m;
}

/// <summary>
/// Detects regimes in which long crypto exposure is risky: BTC closes below
/// its moving average, or its current rolling volatility lies above the
/// configured percentile of its recent rolling volatilities. It produces no
/// weight of its own; the regime stage scales down weights already allowed
/// by the other strategies.
/// </summary>
public static class CryptoRegime
{
    /// <summary>
    /// Returns the regime reason naming the condition active on <paramref name="btc"/>'s
    /// last bar, or null when neither applies. The moving average takes
    /// precedence over the percentile rule.
    /// </summary>
    public static string? Risky(BarSeries btc, CryptoRegimeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(btc);
        ArgumentNullException.ThrowIfNull(settings);
        if (btc.Count == 0)
        {
            return null;
        }

        // When Sma yields no value, the average rule is skipped and the volatility rule alone
        // decides.
        if (Indicators.Sma(btc, settings.AverageDays) is { } average
            && btc.Close(btc.Count - 1) < average)
        {
            return "crypto_regime_below_average";
        }

        var volatilities = RollingVolatility(
            btc, settings.VolatilityDays, settings.PercentileDays);
        if (volatilities.Length < settings.MinPercentileDays)
        {
            return null;
        }

        var current = volatilities[^1];
        var sorted = volatilities.Order().ToArray();
        // With 730 volatilities and Percentile 0.9 the index is floor(0.9 * 729) = 656. Math.Min
        // keeps a Percentile above 1 on the last element.
        var threshold = sorted[(int)Math.Min(
            sorted.Length - 1,
            Math.Floor(settings.Percentile * (sorted.Length - 1)))];
        // Strictly greater: a current volatility equal to the threshold is not risky.
        return current > threshold ? "crypto_regime_high_volatility" : null;
    }

    /// <summary>
    /// Returns up to <paramref name="days"/> rolling standard deviations of
    /// <paramref name="window"/> log returns, ending at the last bar,
    /// computed with running sums so the work is linear in the series length.
    /// </summary>
    public static double[] RollingVolatility(BarSeries bars, int window, int days)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var n = bars.Count;
        var eligible = n - window;
        if (eligible <= 0)
        {
            return [];
        }

        var points = Math.Min(days, eligible);
        // start is never negative because points is at most n - window. For example, n = 100,
        // window = 30 and days = 730 give points = 70, start = 0 and 99 returns.
        var start = n - points - window;
        var returns = new double[points + window - 1];
        for (var i = 0; i < returns.Length; i++)
        {
            returns[i] = Math.Log(bars.Close(start + i + 1) / bars.Close(start + i));
        }

        var volatilities = new double[points];
        double sum = 0;
        double sumSquares = 0;
        for (var i = 0; i < returns.Length; i++)
        {
            sum += returns[i];
            sumSquares += returns[i] * returns[i];
            if (i >= window)
            {
                // Drops the return leaving the window, so the sums always cover the last window
                // returns.
                sum -= returns[i - window];
                sumSquares -= returns[i - window] * returns[i - window];
            }

            if (i >= window - 1 && i - (window - 1) < points)
            {
                var mean = sum / window;
                volatilities[i - (window - 1)] = Math.Sqrt(
                    Math.Max(0, (sumSquares - window * mean * mean) / (window - 1)));
            }
        }

        return volatilities;
    }
}
