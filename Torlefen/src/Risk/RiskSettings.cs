using Torlefen.Core;

namespace Torlefen.Risk;

/// <summary>
/// The account settings that shape the limits: they are read from the encrypted vault,
/// and a relaxation takes effect after a waiting period while a tightening takes effect
/// at once (ADR 0007). The percentages are shown and entered as percentages and stored
/// as fractions, the form in which every limit is read.
/// </summary>
public static class RiskSettings
{
    /// <summary>
    /// Stored values are written and parsed in this culture, so the text in the vault reads the
    /// same whatever the machine's language.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>The permitted loss of one day at equity (6.2).</summary>
    public static readonly SettingDefinition DailyLoss = Percent(
        "risk.daily_loss", "Perdita in un giorno (%)", RiskLimits.Default.DailyLoss, 0.5m, 10m);

    /// <summary>The limited mode for the rest of the week (Part 1).</summary>
    public static readonly SettingDefinition WeeklyLoss = Percent(
        "risk.weekly_loss", "Perdita in una settimana (%)", RiskLimits.Default.WeeklyLoss, 1m, 20m);

    /// <summary>The loss from the high that halves the risk (Part 1).</summary>
    public static readonly SettingDefinition DrawdownHalf = Percent(
        "risk.drawdown_half", "Calo dal massimo: rischio dimezzato (%)", RiskLimits.Default.DrawdownHalf, 2m, 30m);

    /// <summary>The loss from the high that halts the machine (Part 1).</summary>
    public static readonly SettingDefinition DrawdownStop = Percent(
        "risk.drawdown_stop", "Calo dal massimo: interruttore (%)", RiskLimits.Default.DrawdownStop, 3m, 40m);

    /// <summary>The capital invested at most.</summary>
    public static readonly SettingDefinition MaxInvested = Percent(
        "risk.max_invested", "Capitale investito (%)", RiskLimits.Default.MaxInvested, 10m, 100m);

    /// <summary>The weight of a single position.</summary>
    public static readonly SettingDefinition MaxPosition = Percent(
        "risk.max_position", "Peso di una sola posizione (%)", RiskLimits.Default.MaxPosition, 1m, 50m);

    /// <summary>The share of crypto in the account.</summary>
    public static readonly SettingDefinition MaxCrypto = Percent(
        "risk.max_crypto", "Crypto sul totale (%)", RiskLimits.Default.MaxCrypto, 0m, 100m);

    /// <summary>The risk of a single trade: 1% of the capital.</summary>
    public static readonly SettingDefinition MaxTradeRisk = Percent(
        "risk.max_trade_risk", "Rischio di una singola operazione (%)", RiskLimits.Default.MaxTradeRisk, 0.1m, 5m);

    /// <summary>The orders sent per minute.</summary>
    public static readonly SettingDefinition OrdersPerMinute = new(
        "risk.orders_per_minute", "Ordini al minuto",
        RiskLimits.Default.OrdersPerMinute.ToString(Invariant),
        Check: value => Whole(value, 1, 60));

    /// <summary>The age of a price older than which the order is not accepted, in seconds.</summary>
    public static readonly SettingDefinition MaxPriceAge = new(
        "risk.price_age", "Età dei prezzi (secondi)",
        ((int)RiskLimits.Default.MaxPriceAge.TotalSeconds).ToString(Invariant),
        Check: value => Whole(value, 5, 600));

    /// <summary>The distance between the price of the order and the last market price.</summary>
    public static readonly SettingDefinition MaxPriceGap = Percent(
        "risk.price_gap", "Prezzo dell'ordine: distanza dall'ultimo prezzo (%)", RiskLimits.Default.MaxPriceGap, 0.1m, 5m);

    /// <summary>The clock deviation from an authenticated time, in seconds.</summary>
    public static readonly SettingDefinition MaxClockSkew = new(
        "risk.clock_skew", "Scarto dell'orologio (secondi)",
        ((int)RiskLimits.Default.MaxClockSkew.TotalSeconds).ToString(Invariant),
        Check: value => Whole(value, 1, 30));

    /// <summary>The pattern-day-trade guard (ADR 0006), off by default.</summary>
    public static readonly SettingDefinition PdtGuard = new(
        "risk.pdt_guard", "Protezione day trade", "off", Allowed: ["off", "on"]);

    /// <summary>Every setting that builds the <see cref="RiskLimits"/>.</summary>
    public static readonly IReadOnlyList<SettingDefinition> Limits =
    [
        DailyLoss, WeeklyLoss, DrawdownHalf, DrawdownStop, MaxInvested, MaxPosition, MaxCrypto,
        MaxTradeRisk, OrdersPerMinute, MaxPriceAge, MaxPriceGap, MaxClockSkew,
    ];

    /// <summary>All the risk settings, including the PDT guard.</summary>
    public static readonly IReadOnlyList<SettingDefinition> All = [.. Limits, PdtGuard];

    /// <summary>The limits built from the stored values.</summary>
    public static RiskLimits From(Func<string, string> value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // The stored text is a percentage and becomes a fraction: "2" gives 0.02 and "0.5" gives
        // 0.005. The range check is not run here, and text that is not a number throws.
        decimal P(SettingDefinition d) => decimal.Parse(value(d.Key), Invariant) / 100m;
        // Counts and seconds are whole numbers, so "1.5" throws here.
        int W(SettingDefinition d)     => int.Parse(value(d.Key), Invariant);

        return new RiskLimits
        {
            DailyLoss      = P(DailyLoss),
            WeeklyLoss     = P(WeeklyLoss),
            DrawdownHalf   = P(DrawdownHalf),
            DrawdownStop   = P(DrawdownStop),
            MaxInvested    = P(MaxInvested),
            MaxPosition    = P(MaxPosition),
            MaxCrypto      = P(MaxCrypto),
            MaxTradeRisk   = P(MaxTradeRisk),
            OrdersPerMinute = W(OrdersPerMinute),
            MaxPriceAge    = TimeSpan.FromSeconds(W(MaxPriceAge)),
            MaxPriceGap    = P(MaxPriceGap),
            MaxClockSkew   = TimeSpan.FromSeconds(W(MaxClockSkew)),
        };
    }

    /// <summary>The limits built from the stored settings.</summary>
    public static async Task<RiskLimits> LoadAsync(SettingsStore settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Keys match exactly, case included.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        // Only the limit settings are read; the PDT guard has its own reader.
        foreach (var definition in Limits)
            values[definition.Key] = (await settings.GetAsync(definition.Key, cancellationToken).ConfigureAwait(false)).Value;

        // Every key that From asks for must be in Limits, or this lookup throws, so a new limit
        // has to be added to both.
        return From(k => values[k]);
    }

    /// <summary>True when the pattern-day-trade guard is switched on.</summary>
    public static async Task<bool> PdtGuardAsync(SettingsStore settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Only the exact text "on" switches the guard on; any other stored value, "On" included,
        // leaves it off.
        return (await settings.GetAsync(PdtGuard.Key, cancellationToken).ConfigureAwait(false)).Value == "on";
    }

    /// <summary>
    /// The default is the fraction shown as a percentage with at most two decimals: 0.02 gives "2",
    /// 0.10 gives "10" and 0.005 gives "0.5". A fraction with more places would be rounded in the
    /// default text. Each default lies inside its own min and max.
    /// </summary>
    private static SettingDefinition Percent(
        string key,
        string label,
        decimal fraction,
        decimal min,
        decimal max) => new(key,
            label,
            (fraction * 100m).ToString("0.##", Invariant),
            Check: value => Number(value, min, max));

    private static string? Number(string text, decimal min, decimal max)
    {
        // Both bounds are inclusive. Null means accepted; otherwise the returned text is the
        // message shown. The dot is the decimal separator and a comma is read as a group
        // separator, so "2,5" reads as 25. The message prints its bounds the Italian way, so 0.5
        // appears as "0,5".
        return decimal.TryParse(text, System.Globalization.NumberStyles.Number, Invariant, out var v)
               && v >= min
               && v <= max
            ? null
            : string.Create(System.Globalization.CultureInfo.GetCultureInfo("it-IT"), $"Serve un numero tra {min} e {max}.");
    }

    private static string? Whole(string text, int min, int max)
    {
        // Digits only: a sign, spaces or a decimal point are rejected, so "+10" and "10.0" fail.
        return int.TryParse(text, System.Globalization.NumberStyles.None, Invariant, out var v)
               && v >= min
               && v <= max
            ? null
            : $"Serve un numero intero tra {min} e {max}.";
    }
}
