// Stand-in for the outside servers: computed prices, not market data. Nothing here is real.
using System.Globalization;

namespace Torlefen.Stubs;

/// <summary>
/// Every price the stand-in gives is computed from the asset and the instant: the log price is a
/// sum of smooth noise layers (one minute to two years) seeded by the asset's name, so the same
/// question always gets the same answer and nothing is stored.
/// </summary>
public static class Prices
{
    private static readonly long[] Layers = [60, 900, 14_400, 86_400, 604_800, 2_592_000, 15_552_000, 62_208_000];

    /// <summary>Starting level in US dollars and daily volatility of the assets that need one.</summary>
    private static readonly Dictionary<string, (double Level, double Daily)> Known = new(StringComparer.Ordinal)
    {
        ["BTC"] = (60_000, 0.035), ["ETH"] = (3_000, 0.045), ["SOL"] = (150, 0.06), ["XRP"] = (0.6, 0.05),
        ["DOGE"] = (0.15, 0.06), ["ADA"] = (0.5, 0.05), ["LTC"] = (80, 0.045), ["BNB"] = (500, 0.04),
        ["EUR"] = (1.10, 0.004), ["GBP"] = (1.27, 0.004), ["JPY"] = (0.0068, 0.005), ["CHF"] = (1.13, 0.004),
        ["USD"] = (1, 0), ["USDT"] = (1, 0), ["USDC"] = (1, 0), ["VIX"] = (18, 0.06),
    };

    /// <summary>Currencies quoted against the euro by the ECB stand-in.</summary>
    public static readonly string[] EcbCurrencies = ["USD", "JPY", "GBP", "CHF"];

    /// <summary>The price of one <paramref name="asset"/> in <paramref name="quote"/> at an instant.</summary>
    public static double Of(string asset, string quote, DateTimeOffset at, bool equity = false)
        => Usd(asset, at, equity) / Usd(quote, at, false);

    public static double Usd(string asset, DateTimeOffset at, bool equity = false)
    {
        var (level, daily) = Known.TryGetValue(asset, out var known) ? known
            : equity ? (20 + 500 * Unit(asset, 1, 0), 0.018) : (Math.Pow(10, 4 * Unit(asset, 2, 0) - 2), 0.06);
        // The VIX reverts to its mean: only the layers up to a month move it.
        return level * Math.Exp(Noise(asset, at, daily, asset == "VIX" ? 2_592_000 : long.MaxValue));
    }

    private static double Noise(string key, DateTimeOffset at, double daily, long longest)
    {
        var seconds = at.ToUnixTimeMilliseconds() / 1000.0;
        var sum = 0.0;
        foreach (var layer in Layers)
        {
            if (layer > longest) break;
            var x = seconds / layer;
            var k = (long)Math.Floor(x);
            var f = x - k;
            f = f * f * (3 - 2 * f);
            var a = 2 * Unit(key, layer, k) - 1;
            var b = 2 * Unit(key, layer, k + 1) - 1;
            sum += (a + (b - a) * f) * daily * Math.Sqrt(layer / 86_400.0);
        }
        return sum;
    }

    /// <summary>A number in [0, 1) fixed by the key and two integers.</summary>
    public static double Unit(string key, long a, long b)
    {
        var h = 14695981039346656037UL;
        foreach (var c in key) h = (h ^ c) * 1099511628211UL;
        h = Mix(h ^ Mix((ulong)a + 0x9E3779B97F4A7C15UL) ^ Mix((ulong)b * 0xBF58476D1CE4E5B9UL + 1));
        return (h >> 11) * (1.0 / (1UL << 53));
    }

    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>Open, high, low, close and base volume of the span starting at <paramref name="start"/>.</summary>
    public static Ohlcv Bar(string asset, string quote, DateTimeOffset start, TimeSpan length, bool equity = false)
    {
        var steps = (int)Math.Clamp(length.TotalMinutes, 1, 96);
        double open = Of(asset, quote, start, equity), close = Of(asset, quote, start + length, equity);
        double high = Math.Max(open, close), low = Math.Min(open, close);
        for (var i = 1; i < steps; i++)
        {
            var p = Of(asset, quote, start + length * i / steps, equity);
            high = Math.Max(high, p);
            low = Math.Min(low, p);
        }
        var minute = start.ToUnixTimeSeconds() / 60;
        high *= 1 + 0.0008 * Unit(asset, 3, minute);
        low *= 1 - 0.0008 * Unit(asset, 4, minute);
        // Roughly 20 000 to 120 000 dollars change hands a minute.
        var dollars = length.TotalMinutes * (20_000 + 100_000 * Unit(asset, 5, minute));
        var volume = dollars / Usd(asset, start, equity);
        return new(Round(open, equity), Round(high, equity), Round(low, equity), Round(close, equity), Math.Round((decimal)volume, 4),
            (int)Math.Max(1, dollars / 2_000));
    }

    /// <summary>Bid and ask around the computed mid, with the sizes shown on each side.</summary>
    public static (decimal Bid, decimal Ask, decimal BidSize, decimal AskSize) Quote(string asset, string quote, DateTimeOffset at, bool equity = false)
    {
        var mid = Of(asset, quote, at, equity);
        var half = mid * (equity ? 0.0003 : 0.0001);
        var bid = Round(mid - half, equity);
        var ask = Round(mid + half, equity);
        if (ask <= bid) ask = bid + (equity ? 0.01m : Tick(mid));
        var second = at.ToUnixTimeSeconds();
        var size = (decimal)(5_000 / Usd(asset, at, equity));
        return (bid, ask, Math.Round(size * (decimal)(0.2 + Unit(asset, 6, second)), 6) + Tick(1),
            Math.Round(size * (decimal)(0.2 + Unit(asset, 7, second)), 6) + Tick(1));
    }

    /// <summary>Decimals a price of this size is quoted with: two at least, about six significant digits.</summary>
    public static int Decimals(double price)
        => price <= 0 ? 2 : Math.Clamp(6 - (int)Math.Ceiling(Math.Log10(price)), 2, 8);

    public static decimal Tick(double price) => (decimal)Math.Pow(10, -Decimals(price));

    /// <summary>A price on its tick: stocks in cents (four decimals under a dollar), the rest by <see cref="Decimals"/>.</summary>
    public static decimal Round(double price, bool equity = false)
        => Math.Round((decimal)price, equity ? price >= 1 ? 2 : 4 : Decimals(price));

    /// <summary>A decimal as the wire carries it: invariant, no trailing zeros.</summary>
    public static string Text(decimal value) => (value / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
}

public sealed record Ohlcv(decimal Open, decimal High, decimal Low, decimal Close, decimal Volume, int Trades);

/// <summary>Trading days and sessions of the US stock market and of the ECB (TARGET), by rule.</summary>
public static class Calendars
{
    public static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    public static readonly TimeZoneInfo Frankfurt = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

    public static DateTimeOffset At(DateOnly day, int hour, int minute, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(new TimeOnly(hour, minute));
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }

    public static DateOnly Day(DateTimeOffset at, TimeZoneInfo zone) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, zone).DateTime);

    public static DateOnly Easter(int year)
    {
        int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451, month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(year, month, day);
    }

    private static DateOnly Nth(int year, int month, DayOfWeek weekday, int n)
    {
        var day = new DateOnly(year, month, 1);
        while (day.DayOfWeek != weekday) day = day.AddDays(1);
        return n > 0 ? day.AddDays(7 * (n - 1)) : LastOf(year, month, weekday);
    }

    private static DateOnly LastOf(int year, int month, DayOfWeek weekday)
    {
        var day = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        while (day.DayOfWeek != weekday) day = day.AddDays(-1);
        return day;
    }

    /// <summary>A fixed holiday on a Saturday is kept on the Friday, on a Sunday on the Monday.</summary>
    private static DateOnly Observed(DateOnly day) => day.DayOfWeek switch
    {
        DayOfWeek.Saturday => day.AddDays(-1),
        DayOfWeek.Sunday => day.AddDays(1),
        _ => day,
    };

    public static bool UsTradingDay(DateOnly day)
    {
        if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return false;
        var y = day.Year;
        // New Year on a Saturday is not moved back into the old year.
        var newYear = new DateOnly(y, 1, 1).DayOfWeek == DayOfWeek.Sunday ? new DateOnly(y, 1, 2) : new DateOnly(y, 1, 1);
        DateOnly[] holidays =
        [
            newYear, Nth(y, 1, DayOfWeek.Monday, 3), Nth(y, 2, DayOfWeek.Monday, 3), Easter(y).AddDays(-2),
            Nth(y, 5, DayOfWeek.Monday, -1), Observed(new DateOnly(y, 7, 4)), Nth(y, 9, DayOfWeek.Monday, 1),
            Nth(y, 11, DayOfWeek.Thursday, 4), Observed(new DateOnly(y, 12, 25)),
        ];
        return !holidays.Contains(day) && !(y >= 2022 && day == Observed(new DateOnly(y, 6, 19)));
    }

    /// <summary>The regular session in UTC; early closes at 13:00 the day after Thanksgiving, on 24 December and 3 July.</summary>
    public static (DateTimeOffset Open, DateTimeOffset Close)? UsSession(DateOnly day)
    {
        if (!UsTradingDay(day)) return null;
        var early = day == Nth(day.Year, 11, DayOfWeek.Thursday, 4).AddDays(1)
            || day == new DateOnly(day.Year, 12, 24) || day == new DateOnly(day.Year, 7, 3);
        return (At(day, 9, 30, NewYork), At(day, early ? 13 : 16, 0, NewYork));
    }

    public static bool UsOpen(DateTimeOffset at)
        => UsSession(Day(at, NewYork)) is { } s && at >= s.Open && at < s.Close;

    public static bool TargetDay(DateOnly day)
    {
        if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return false;
        var easter = Easter(day.Year);
        return !(day == easter.AddDays(-2) || day == easter.AddDays(1)
            || (day.Month, day.Day) is (1, 1) or (5, 1) or (12, 25) or (12, 26));
    }
}
