namespace Torlefen.Trading;

/// <summary>
/// One simulated venue's rules — fees and what the venue actually supports. Separate from the fill policy
/// (<see cref="IFillPolicy"/>), which decides *behaviour*; these are the numbers a venue publishes.
/// </summary>
public sealed record PaperOptions
{
    /// <summary>The venue being simulated, e.g. <c>okx</c> or <c>alpaca</c>.</summary>
    public required string Venue { get; init; }

    /// <summary>The account's quote currency.</summary>
    public required string Currency { get; init; }

    /// <summary>
    /// Fee rates are fractions of notional: 0.001 is 0.1%, so a 1,000 fill pays 1.
    /// </summary>
    public decimal MakerFee { get; init; } = 0.001m;

    public decimal TakerFee { get; init; } = 0.002m;

    /// <summary>
    /// OKX charges fees in the currency received — base on a buy, quote (EURC) on a sell. That is the design's
    /// venue contract and is why settlement must be ledger-based.
    /// </summary>
    public bool FeeInKind { get; init; } = true;

    /// <summary>
    /// Zero unless a preset or caller sets it, so this fee is off by default.
    /// </summary>
    public decimal SellValueFee { get; init; }

    public decimal ShareFee { get; init; }

    /// <summary>
    /// The window an order waits before it can fill. Drawn per order from the seeded RNG, so the same scenario
    /// and seed replay identically while different runs do not share one deterministic assumption.
    /// </summary>
    public TimeSpan MinLatency { get; init; } = TimeSpan.FromMilliseconds(300);

    public TimeSpan MaxLatency { get; init; } = TimeSpan.FromMilliseconds(1000);

    public TimeSpan QuoteMaxAge { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A fixed default seed makes runs replay identically unless a caller supplies another.
    /// </summary>
    public ulong Seed { get; init; } = 20_261_110;

    /// <summary>
    /// Restates the default fees so this preset stays the same if the property defaults change.
    /// </summary>
    public static PaperOptions Okx(string currency = "EUR") => new()
    {
        Venue = "okx",
        Currency = currency,
        MakerFee = 0.001m,
        TakerFee = 0.002m,
        FeeInKind = true,
    };

    public static PaperOptions Alpaca() => new()
    {
        Venue = "alpaca",
        Currency = "USD",
        SellValueFee = 0.0000206m,
        ShareFee = 0.000003m,
    };

    /// <summary>
    /// Exact, case-sensitive match on the venue name, so only "alpaca" reserves quantity for stops.
    /// </summary>
    public bool StopsReserveQuantity => Venue == "alpaca";
}
