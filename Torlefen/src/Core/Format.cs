using System.Globalization;

namespace Torlefen.Core;

/// <summary>
/// Numbers, amounts and dates as an Italian reader expects them: "1.234,50 €", "−3,20%",
/// "Oggi 14:30", "20 maggio 2024". A negative value takes the minus sign "−" (U+2212) and a signed
/// positive one "+"; the amount and its currency symbol are joined by a no-break space.
/// </summary>
public static class Format
{
    private static readonly CultureInfo _it = CultureInfo.GetCultureInfo("it-IT");

    public static string Money(decimal amount, string currency, bool sign = false, int decimals = 2)
        => Number(amount, decimals, sign) + "\u00A0" + CurrencySymbol(currency);

    /// <summary>Grouped by thousands: 12345.6 with one decimal is "12.345,6".</summary>
    public static string Number(decimal value, int decimals = 0, bool sign = false)
    {
        // Rounded before the sign is chosen, so -0.001 with two decimals reads "0,00".
        var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        return Sign(rounded, sign) + Math.Abs(rounded).ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), _it);
    }

    /// <summary>The value is already a percentage: 5 gives "+5,00%".</summary>
    public static string Percent(decimal value, int decimals = 2, bool signed = true)
        => Number(value, decimals, signed) + "%";

    /// <summary>A quantity with only the decimals it has: 1000.50 gives "1.000,5".</summary>
    public static string Quantity(decimal value)
        => Sign(value, false) + Math.Abs(value).ToString("#,0.############################", _it);

    /// <summary>A price with at least two decimals and as many more as it needs, up to 4 (8 under one).</summary>
    public static string Price(decimal value)
    {
        var rounded = Math.Round(value, Math.Abs(value) >= 1m ? 4 : 8, MidpointRounding.AwayFromZero);
        return Sign(rounded, false) + Math.Abs(rounded).ToString("#,0.00######", _it);
    }

    public static string CurrencySymbol(string currency) => currency switch
    {
        "EUR" => "€",
        "USD" => "$",
        _ => currency,
    };

    /// <summary>
    /// "Oggi" or "Ieri" for today and yesterday in the zone, otherwise day and month (and the year
    /// when it is not the current one); with <paramref name="time"/>, the time follows after a space.
    /// </summary>
    public static string ShortDate(DateTimeOffset moment, DateTimeOffset now, TimeZoneInfo zone, bool time = false)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var local = TimeZoneInfo.ConvertTime(moment, zone);
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        var day = DateOnly.FromDateTime(local.DateTime);
        var text = day == today ? "Oggi"
            : day == today.AddDays(-1) ? "Ieri"
            : local.ToString(day.Year == today.Year ? "d MMMM" : "d MMMM yyyy", _it);
        return time ? text + " " + local.ToString("HH:mm", _it) : text;
    }

    /// <summary>"20 maggio 2024": the year is always the last word.</summary>
    public static string LongDate(DateOnly day) => day.ToString("d MMMM yyyy", _it);

    public static string LongDateTime(DateTimeOffset moment, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return TimeZoneInfo.ConvertTime(moment, zone).ToString("d MMMM yyyy, HH:mm", _it);
    }

    /// <summary>"3 minuti fa", "1 ora fa", "2 giorni fa", in whole units.</summary>
    public static string Ago(TimeSpan elapsed)
    {
        static string Unit(int n, string one, string many) => n == 1 ? $"1 {one} fa" : $"{n} {many} fa";
        return elapsed.TotalHours < 1 ? Unit((int)elapsed.TotalMinutes, "minuto", "minuti")
            : elapsed.TotalDays < 1 ? Unit((int)elapsed.TotalHours, "ora", "ore")
            : Unit((int)elapsed.TotalDays, "giorno", "giorni");
    }

    /// <summary>
    /// Each value's share of the total as a percentage, rounded so the shares add up to exactly
    /// 100 (largest remainders get the leftover units). A zero total gives zeros.
    /// </summary>
    public static IReadOnlyList<decimal> Shares(IReadOnlyList<decimal> values, int decimals = 1)
    {
        ArgumentNullException.ThrowIfNull(values);
        var parts = values.Select(v => Math.Max(0m, v)).ToArray();
        var total = parts.Sum();
        if (total == 0m) return new decimal[parts.Length];
        var unit = 1m;
        for (var i = 0; i < decimals; i++) unit /= 10m;
        var exact = parts.Select(v => v / total * 100m / unit).ToArray();
        var units = exact.Select(Math.Floor).ToArray();
        var left = (int)(100m / unit - units.Sum());
        foreach (var i in Enumerable.Range(0, parts.Length).OrderByDescending(i => exact[i] - units[i]).Take(left))
            units[i]++;
        return [.. units.Select(u => u * unit)];
    }

    private static string Sign(decimal value, bool plus) => value < 0m ? "−" : plus && value > 0m ? "+" : "";
}
