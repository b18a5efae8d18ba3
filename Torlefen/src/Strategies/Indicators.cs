namespace Torlefen.Strategies;

/// <summary>
/// Technical indicators over bar series. All values are pure functions of bar data — no state,
/// no I/O.
/// </summary>
public static class Indicators
{
    /// Changes per unit of RSI length read before the last bar: the seed's weight has decayed
    /// to (1 − 1/N)^(50N) ≈ e^−50 of the value.
    public const int RsiWarmUp = 50;

    /// <summary>Simple moving average of close over the last <paramref name="length"/> bars.</summary>
    public static double? Sma(BarSeries bars, int length) => Sma(bars, length, bars?.Count - 1 ?? -1);

    /// <summary>Simple moving average of close at <paramref name="end"/> over <paramref name="length"/> bars.</summary>
    public static double? Sma(BarSeries bars, int length, int end)
    {
        ArgumentNullException.ThrowIfNull(bars);
        // End is inclusive: length 5 at end 4 averages bars 0–4.
        if (length <= 0 || end < length - 1 || end >= bars.Count) return null;
        double sum = 0;
        for (var i = end - length + 1; i <= end; i++) sum += bars.Close(i);
        return sum / length;
    }

    /// <summary>Average true range: the plain mean of the last <paramref name="length"/> true ranges.</summary>
    public static double? Atr(BarSeries bars, int length)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var last = bars.Count - 1;
        // Length 14 needs 15 bars. With a previous close of 10, high 12 and low 11, the true range
        // is 2, the gap above that close.
        if (length <= 0 || last < length) return null;   // Needs a previous close beyond the window
        double sum = 0;
        for (var i = last - length + 1; i <= last; i++)
        {
            var close = bars.Close(i - 1);
            var high = bars.High(i);
            var low = bars.Low(i);
            sum += Math.Max(high - low, Math.Max(Math.Abs(high - close), Math.Abs(low - close)));
        }
        return sum / length;
    }

    /// <summary>Wilder's RSI over <paramref name="length"/> changes, seeded
    /// <see cref="RsiWarmUp"/> × <paramref name="length"/> changes back; returns null without
    /// <c>length + 1</c> bars. A series without losses reads 100, a flat one 50.</summary>
    public static double? Rsi(BarSeries bars, int length)
    {
        ArgumentNullException.ThrowIfNull(bars);
        if (length <= 0 || bars.Count < length + 1) return null;
        // The seed starts at most RsiWarmUp × length changes back. With 300 bars and length 2,
        // origin is 199, the seed covers changes 200–201, and smoothing runs through bar 299.
        // Shorter series start at bar 0.
        var origin = Math.Max(0, bars.Count - RsiWarmUp * length - 1);
        double gains = 0, losses = 0;
        for (var i = origin + 1; i <= origin + length; i++)
        {
            var change = bars.Close(i) - bars.Close(i - 1);
            gains += Math.Max(change, 0);
            losses += Math.Max(-change, 0);
        }
        gains /= length;
        losses /= length;
        for (var i = origin + length + 1; i < bars.Count; i++)
        {
            var change = bars.Close(i) - bars.Close(i - 1);
            gains = (gains * (length - 1) + Math.Max(change, 0)) / length;
            losses = (losses * (length - 1) + Math.Max(-change, 0)) / length;
        }
        // No losses reads 100, or 50 when there are also no gains. Otherwise gains 1 and losses
        // 0.5 give RS 2 and an RSI of 66.7.
        return losses == 0 ? gains == 0 ? 50 : 100 : 100 - 100 / (1 + gains / losses);
    }

    /// <summary>Simple returns over the last <paramref name="count"/> changes; a non-positive
    /// previous close yields a zero return.</summary>
    public static double[]? Returns(BarSeries bars, int count)
    {
        ArgumentNullException.ThrowIfNull(bars);
        if (count <= 0 || bars.Count < count + 1) return null;
        var returns = new double[count];
        // With 10 bars and count 3, the returns are those of bars 7–9, each over the bar before.
        var first = bars.Count - count;
        for (var k = 0; k < count; k++)
        {
            var previous = bars.Close(first + k - 1);
            returns[k] = previous > 0 ? bars.Close(first + k) / previous - 1 : 0;
        }
        return returns;
    }

    /// <summary>Annualized realized volatility over the last <paramref name="count"/> bar returns.</summary>
    public static double? Volatility(BarSeries bars, int count, int periodsPerYear)
    {
        var returns = Returns(bars, count);
        // At least two returns are required here, giving null instead of the zero
        // StandardDeviation would return. A deviation of 0.01 with 252 periods annualizes to about
        // 0.159.
        if (returns is null || returns.Length < 2) return null;
        return StandardDeviation(returns) * Math.Sqrt(periodsPerYear);
    }

    /// <summary>n-bar total return ending at <paramref name="skip"/> bars back, as a fraction.</summary>
    public static double? Momentum(BarSeries bars, int length, int skip)
    {
        ArgumentNullException.ThrowIfNull(bars);
        // With 300 bars, length 252 and skip 21, end is 278 and start is 26. A non-positive start
        // close gives null.
        var end = bars.Count - 1 - skip;
        var start = end - length;
        if (start < 0 || end < 0) return null;
        var from = bars.Close(start);
        return from > 0 ? bars.Close(end) / from - 1 : null;
    }

    /// <summary>
    /// Annualized realized volatility of a weighted portfolio over the last
    /// <paramref name="count"/> return dates — weight × per-symbol return, aligned by date; a
    /// holding without a return on a date contributes zero there.
    /// </summary>
    public static double? PortfolioVolatility(IReadOnlyList<(BarSeries Bars, double Weight)> holdings,
        int count, int periodsPerYear)
    {
        ArgumentNullException.ThrowIfNull(holdings);
        var series = new List<(Dictionary<DateOnly, double> Returns, double Weight)>();
        var dates = new SortedSet<DateOnly>();
        foreach (var (bars, weight) in holdings)
        {
            // Each holding needs count + 1 bars; zero weights are skipped since they add nothing.
            if (weight == 0 || bars.Count < count + 1) continue;
            var returns = new Dictionary<DateOnly, double>(count);
            for (var i = bars.Count - count; i < bars.Count; i++)
            {
                var previous = bars.Close(i - 1);
                returns[bars.Day(i)] = previous > 0 ? bars.Close(i) / previous - 1 : 0;
            }
            series.Add((returns, weight));
        }
        if (series.Count == 0) return null;
        foreach (var (returns, _) in series) dates.UnionWith(returns.Keys);
        // Holdings can end on different days, so the window is the last count dates across all of
        // them, not of each.
        var window = dates.TakeLast(count).ToList();
        if (window.Count < 2) return null;
        return StandardDeviation(window
                   .Select(date => series.Sum(s => s.Weight * s.Returns.GetValueOrDefault(date)))
                   .ToArray())
               * Math.Sqrt(periodsPerYear);
    }

    /// <summary>Sample standard deviation; zero with fewer than two values.</summary>
    public static double StandardDeviation(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count < 2) return 0;
        var mean = values.Average();
        double squares = 0;
        foreach (var value in values) squares += (value - mean) * (value - mean);
        return Math.Sqrt(squares / (values.Count - 1));
    }

    /// <summary>Highest close reached on or after <paramref name="from"/> (trailing-stop reference).</summary>
    public static double? HighestCloseSince(BarSeries bars, DateOnly from)
    {
        ArgumentNullException.ThrowIfNull(bars);
        double? highest = null;
        // The walk stops at the first bar before from, so it relies on bars in ascending day
        // order. The result is null when no bar is on or after from.
        for (var i = bars.Count - 1; i >= 0 && bars.Day(i) >= from; i--)
            highest = Math.Max(highest ?? double.MinValue, bars.Close(i));
        return highest;
    }

    /// <summary>Sessions from <paramref name="from"/> to the series' last bar, inclusive.</summary>
    public static int SessionsSince(BarSeries bars, DateOnly from)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var count = 0;
        // Entered Monday with the last bar Wednesday gives 3; zero when from is after the last
        // bar.
        for (var i = bars.Count - 1; i >= 0 && bars.Day(i) >= from; i--) count++;
        return count;
    }

    /// <summary>Median of the <paramref name="count"/> values ending at <paramref name="end"/>;
    /// an even count takes the mean of the two central values.</summary>
    public static double? MedianValue(BarSeries bars, int count, int end)
    {
        ArgumentNullException.ThrowIfNull(bars);
        if (end < count - 1 || end >= bars.Count) return null;
        var values = new double[count];
        for (var i = 0; i < count; i++) values[i] = bars.Value(end - count + 1 + i);
        Array.Sort(values);
        // Values 3, 1, 2, 5 sort to 1, 2, 3, 5, so the median is (2 + 3) / 2 = 2.5.
        return count % 2 == 1
            ? values[count / 2]
            : (values[count / 2 - 1] + values[count / 2]) / 2;
    }
}
