using System.Globalization;

namespace Torlefen.Data;

/// <summary>Turning corporate actions into the two forms the platform keeps prices in:
/// restated history, and move-preserving live levels.</summary>
public static class Adjustments
{
    /// <summary>The factor a cash dividend puts on the adjusted series: the fraction of yesterday's
    /// close that survives it.</summary>
    public static double PriceFactor(CorporateAction action, double? closeBeforeEx)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (action.ChangesShares)
        {
            // A split with Ratio 2 halves every earlier price: 1 / 2 = 0.5. Ratio must be set
            // whenever ChangesShares holds.
            return 1d / (double)action.Ratio!.Value;
        }

        // Cash must be positive and below the prior close, so the factor stays strictly between 0
        // and 1. Anything else leaves prices unchanged. Example: close 100, cash 2 gives 0.98.
        if (action.Kind == "cash_dividend"
            && action.CashAmount is { } cash and > 0
            && closeBeforeEx is { } yesterday and > 0 && yesterday > (double)cash)
        {
            return (yesterday - (double)cash) / yesterday;
        }

        return 1d;
    }

    /// <summary>Rewrite one day of raw history with the corporate actions from <paramref name="anchor"/>
    /// onwards applied — the adjusted view as of that date.</summary>
    public static IReadOnlyList<DailyBar> Anchored(
        IReadOnlyList<DailyBar> raw, IEnumerable<CorporateAction> actions, DateOnly anchor)
    {
        ArgumentNullException.ThrowIfNull(raw);
        ArgumentNullException.ThrowIfNull(actions);

        var bars = raw.Where(b => b.Day <= anchor).OrderBy(b => b.Day).ToList();
        // An action dated on or before the first bar would scale no bar, so only those after it
        // and up to the anchor count. Each factor uses the last close before its ex-date.
        var events = actions
            .Where(a => a.ExDate <= anchor && a.ExDate > (bars.Count > 0 ? bars[0].Day : anchor))
            .OrderBy(a => a.ExDate)
            .ToList()
            .Select(a =>
            {
                var before = bars.LastOrDefault(b => b.Day < a.ExDate);
                double price = PriceFactor(a, before?.Close);
                double shares = a.ChangesShares ? (double)a.Ratio!.Value : 1d;
                return (a.ExDate, price, shares);
            })
            .ToList();

        var result = new List<DailyBar>(bars.Count);
        foreach (var bar in bars)
        {
            double price = 1d, shares = 1d;
            foreach (var (exDate, factor, sharesFactor) in events)
            {
                // An action applies only to bars strictly before its ex-date, and factors
                // compound. Volume moves the other way, so a 2:1 split halves earlier prices and
                // doubles their volume.
                if (exDate > bar.Day)
                {
                    price *= factor;
                    shares *= sharesFactor;
                }
            }

            result.Add(bar with { Adjusted = bar.Prices.Scale(price), Volume = bar.Volume * shares });
        }

        return result;
    }

    /// <summary>The whole adjusted series re-rooted on one anchor: every bar multiplied by the one
    /// factor that makes the last bar's adjusted close equal its raw close.</summary>
    public static IReadOnlyList<Ohlc> RescaledAt(IReadOnlyList<DailyBar> bars, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(bars);

        var ordered = bars.Where(b => b.Day <= day).OrderBy(b => b.Day).ToList();
        if (ordered.Count == 0)
        {
            return Array.Empty<Ohlc>();
        }

        var anchor = ordered[ordered.Count - 1];
        if (anchor.Adjusted is not { } adjusted)
        {
            throw new InvalidOperationException("Bar without adjusted prices: " + anchor.Day);
        }

        // Example: raw close 50 and adjusted close 25 give factor 2. The last bar then equals its
        // raw prices, and earlier bars keep their relative moves.
        double factor = anchor.Close / adjusted.Close;
        return ordered.Select(b =>
        {
            if (b.Adjusted is not { } prices)
            {
                throw new InvalidOperationException("Bar without adjusted prices: " + b.Day);
            }

            return prices.Scale(factor);
        }).ToList();
    }

    /// <summary>A stored price level on the live-calendar scale, restated across a corporate action.</summary>
    public static decimal ConvertLevel(decimal level, CorporateAction action, decimal? closeBeforeEx = null)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (action.ChangesShares)
        {
            return level / action.Ratio!.Value;
        }

        if (action.Kind == "cash_dividend"
            && action.CashAmount is { } cash and > 0
            && closeBeforeEx is { } yesterday and > 0 && yesterday > cash)
        {
            return level * (yesterday - cash) / yesterday;
        }

        return level;
    }

    /// <summary>A share quantity held before a split, in shares held now.</summary>
    public static decimal ConvertQuantity(decimal quantity, CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return action.ChangesShares ? quantity * action.Ratio!.Value : quantity;
    }

    /// <summary>Find splits and cash dividends in a stretch of bars by the arithmetic, where no provider
    /// event record exists. A split shows up as the adjustment factor moving between two consecutive
    /// days.</summary>
    public static IReadOnlyList<CorporateAction> Detect(string symbol, IReadOnlyList<DailyBar> bars, double tolerance = 0.002)
    {
        ArgumentNullException.ThrowIfNull(bars);

        var found = new List<CorporateAction>();
        var ordered = bars
            .Where(b => b.Adjusted is { Close: > 0 } && b.Close > 0)
            .OrderBy(b => b.Day)
            .ToList();

        for (int i = 1; i < ordered.Count; i++)
        {
            double previousFactor = ordered[i - 1].Adjusted!.Value.Close / ordered[i - 1].Close;
            // This is today's adjusted-to-raw ratio over yesterday's. A split of ratio r shows as
            // r, and a dividend as 1 over its price factor.
            double factor = ordered[i].Adjusted!.Value.Close / ordered[i].Close / previousFactor;
            if (Math.Abs(factor - 1d) <= tolerance)
            {
                continue;
            }

            var day = ordered[i].Day;
            // The key depends only on symbol and day, so detecting the same stretch again yields
            // the same key.
            string key = $"detected:{symbol}:{day:yyyy-MM-dd}";

            if (SimpleRatio(factor, tolerance) is { } ratio)
            {
                found.Add(new CorporateAction(symbol, "split", day, "detected", key) { Ratio = ratio });
            }
            else if (factor > 1d && factor < 1.25)
            {
                // Only rises under 25% that match no split ratio are read as dividends; other
                // moves yield nothing. Example: prior close 100 and factor 1.02 give about 1.96
                // cash.
                double cash = ordered[i - 1].Close * (1d - 1d / factor);
                found.Add(new CorporateAction(symbol, "cash_dividend", day, "detected", key)
                {
                    CashAmount = Math.Round((decimal)cash, 4)
                });
            }
        }

        return found;
    }

    private static decimal? SimpleRatio(double value, double tolerance)
    {
        // The tolerance is relative, so 0.002 allows 0.2% around each candidate. Whole ratios and
        // their reciprocals are tried before the fractional table, so a factor near 2 is read as
        // 2.
        for (int n = 2; n <= 50; n++)
        {
            if (Math.Abs(value - n) <= tolerance * n)
            {
                return n;
            }

            if (Math.Abs(value - 1d / n) <= tolerance / n)
            {
                // Going through a ten-place string gives a finite decimal: 1/3 becomes
                // 0.3333333333.
                return decimal.Parse((1.0m / n).ToString("0.##########", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
        }

        foreach ((int Splits, int Shares) ratio in new[] { (3, 2), (5, 4), (4, 3), (5, 2), (2, 3), (4, 5), (3, 4), (2, 5) })
        {
            if (Math.Abs(value - (double)ratio.Splits / ratio.Shares) <= tolerance * ratio.Splits / ratio.Shares)
            {
                return (decimal)ratio.Splits / ratio.Shares;
            }
        }

        return null;
    }
}
