namespace Torlefen.Risk;

/// <summary>The numeric limits of the account, read from the settings.</summary>
/// <remarks>
/// <para>
/// These values are not part of the build. Someone who holds the machine changes them
/// without recompiling: the program remembers the previous numbers and decides whether
/// the change is a relaxation or a tightening. A relaxation takes effect after a waiting
/// period; a tightening takes effect at once (ADR 0007). Every limit expressed as a
/// share is read from the account settings: fractions of the capital as it was
/// evaluated, shares of a position or of an order.
/// </para>
/// </remarks>
public sealed record RiskLimits
{
    /// <summary>The warning thresholds: 80% of each stop (Part 1).</summary>
    public const decimal WarningShare = 0.8m;

    /// <summary>How long the day is blocked (Part 1).</summary>
    public static TimeSpan DailyBlock { get; } = TimeSpan.FromHours(24);

    /// <summary>How long the reduction due to a weekly loss lasts (Part 1).</summary>
    public static TimeSpan WeeklyHalving { get; } = TimeSpan.FromDays(7);

    /// <summary>The limits in force for a new account (Part 2).</summary>
    public static RiskLimits Default { get; } = new();

    /// <summary>The permitted loss of one day at equity (6.2): 2%.</summary>
    public decimal DailyLoss { get; init; } = 0.02m;

    /// <summary>The limited mode for the rest of the week (Part 1): 5%.</summary>
    public decimal WeeklyLoss { get; init; } = 0.05m;

    /// <summary>The loss from the high: risk halved (Part 1): 10%.</summary>
    public decimal DrawdownHalf { get; init; } = 0.10m;

    /// <summary>The loss from the high: the breaker (Part 1): 15%.</summary>
    public decimal DrawdownStop { get; init; } = 0.15m;

    /// <summary>The capital invested: at most 100% of the account.</summary>
    /// <remarks>The account has no margin (ADR 0003): it borrows nothing.</remarks>
    public decimal MaxInvested { get; init; } = 1.00m;

    /// <summary>The weight of one position over the capital as it was evaluated: 20%.</summary>
    public decimal MaxPosition { get; init; } = 0.20m;

    /// <summary>The share of crypto over the capital as it was evaluated: 40%.</summary>
    public decimal MaxCrypto { get; init; } = 0.40m;

    /// <summary>The risk of a single trade over the capital as it was evaluated (checklist, part G): 1%.</summary>
    public decimal MaxTradeRisk { get; init; } = 0.01m;

    /// <summary>Orders per minute (Part 3): 10.</summary>
    public int OrdersPerMinute { get; init; } = 10;

    /// <summary>The maximum age of a market price for accepting an order (list 4): 60 seconds.</summary>
    public TimeSpan MaxPriceAge { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The maximum distance between the price of the order and the last market price:
    /// 1% (Part 5).
    /// </summary>
    public decimal MaxPriceGap { get; init; } = 0.01m;

    /// <summary>The maximum PC clock deviation from an authenticated time: 2 seconds.</summary>
    public TimeSpan MaxClockSkew { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>True if <paramref name="next"/> relaxes at least one limit.</summary>
    /// <remarks>
    /// Any single limit becoming more permissive counts as a relaxation: the program does
    /// not read a mix of the two directions.
    /// </remarks>
    public bool RaisedBy(RiskLimits next)
    {
        // A null set of limits throws here instead of being read as no relaxation.
        ArgumentNullException.ThrowIfNull(next);

        // Each limit is compared on its own, and a higher value always permits more: more loss, a
        // larger weight, more orders, older prices, a wider gap or more skew. The comparison is
        // strict, so an unchanged value is not a relaxation. Decimals compare by value, so 0.020
        // equals 0.02. A mix still counts: DailyLoss 0.02 → 0.03 with WeeklyLoss 0.05 → 0.04
        // returns true. A limit added to the record must also be added here, or raising it would
        // never be reported.
        return next.DailyLoss > DailyLoss
            || next.WeeklyLoss > WeeklyLoss
            || next.DrawdownHalf > DrawdownHalf
            || next.DrawdownStop > DrawdownStop
            || next.MaxInvested > MaxInvested
            || next.MaxPosition > MaxPosition
            || next.MaxCrypto > MaxCrypto
            || next.MaxTradeRisk > MaxTradeRisk
            || next.OrdersPerMinute > OrdersPerMinute
            || next.MaxPriceAge > MaxPriceAge
            || next.MaxPriceGap > MaxPriceGap
            || next.MaxClockSkew > MaxClockSkew;
    }
}
