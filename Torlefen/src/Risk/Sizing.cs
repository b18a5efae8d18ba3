namespace Torlefen.Risk;

/// <summary>
/// One buy sizing request. Everything is euro except Price and Reference —
/// the asset's quote currency and the euro-quoted line for the same asset
/// (the holding's live value for the holdings watch, the poll quote for the
/// scanner). Same currency in, same in euro out: the ratios carry the FX.
/// </summary>
public sealed record PurchaseRequest
{
    /// <summary>Quote price in the asset's own currency, fees excluded.</summary>
    public required decimal Price { get; init; }
    /// <summary>Units already held.</summary>
    public required decimal Held { get; init; }
    /// <summary>Units wanted on top of the holding (100% signal).</summary>
    public required decimal Wanted { get; init; }
    /// <summary>Stop price; null treats the whole of Price as exposed.</summary>
    public decimal? Stop { get; init; }
    /// <summary>Fraction of Price used for sizing; defaults to 1, clamped to [0, 1].</summary>
    public decimal Multiplier { get; init; } = 1m;
    /// <summary>Euro value of the rest of the portfolio (Equity + EurCash).</summary>
    public required decimal WorldEquity { get; init; }
    /// <summary>Euros of the rest of the portfolio already invested.</summary>
    public required decimal WorldInvested { get; init; }
    /// <summary>Euro-quoted line for this asset: holding live value, poll quote…</summary>
    public required decimal Reference { get; init; }
    public bool IsCrypto { get; init; }
    /// <summary>Euro value already held across the crypto venues.</summary>
    public decimal CryptoValue { get; init; }
}

/// <summary>
/// The size a buy is worth, with the limits that shrank it. Quantity zero
/// means no buy within limits; Reasons names the limits that bit, in order.
/// </summary>
public sealed record PurchaseSize(
    decimal Quantity,
    IReadOnlyList<string> Reasons)
{
    public bool Reduced => Reasons.Count > 0;
}

/// <summary>
/// Buy sizing against the limits. Pure: same request and limits, same size;
/// nothing read from a clock or a store.
/// </summary>
public static class RiskRules
{
    /// <summary>
    /// How many units of the request are worth buying within limits —
    /// <see cref="PurchaseRequest.Wanted"/> when nothing binds. Every
    /// binding limit caps the size; <see cref="PurchaseSize.Reasons"/>
    /// names them in binding order, telling a buy that cannot go ahead
    /// as it is from one that fits. The caps: Wanted itself; with
    /// multiplier m below 1, the held-plus-wanted units scaled by m —
    /// risk_reduction; then the share of the portfolio already
    /// invested — invested_limit; the holding against MaxPosition
    /// — position_limit; the crypto stand-alone line — crypto_limit; and
    /// the loss through the stop from MaxTradeRisk — trade_risk_limit.
    /// The stop at or above the price, leaving no per-unit loss, buys
    /// nothing — stop_above_price.
    /// </summary>
    public static PurchaseSize SizePurchase(
        PurchaseRequest r, RiskLimits limits)
    {
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(limits);

        var reasons = new List<string>();
        // A negative Wanted counts as zero.
        var q = Math.Max(0m, r.Wanted);
        void Cap(decimal room, string reason)
        {
            // Negative room means no buy. A room equal to q records no reason; only a room that
            // shrinks q does.
            var capped = Math.Max(0m, room);
            if (q <= capped) return;
            q = capped;
            reasons.Add(reason);
        }

        // Guards every division by Price below; it returns zero with no reason, so Reduced stays
        // false.
        if (r.Price <= 0m || q == 0m)
            return new PurchaseSize(0m, reasons);
        var m = Math.Clamp(r.Multiplier, 0m, 1m);
        if (m < 1m)
            Cap(Math.Max(r.Held, m * (r.Held + r.Wanted)) - r.Held,
                "risk_reduction");
        Cap((limits.MaxInvested * r.WorldEquity - r.WorldInvested) / r.Price,
            "invested_limit");
        // Euro value of the holding after the buy against the per-position cap
        Cap(limits.MaxPosition * r.Reference / r.Price - r.Held,
            "position_limit");
        // The crypto stand-alone line
        if (r.IsCrypto) Cap((limits.MaxCrypto * r.Reference - r.CryptoValue) / r.Price,
            "crypto_limit");
        if (r.Stop is { } stop && stop >= r.Price)
            Cap(0m, "stop_above_price");
        else
        {
            // Loss through the stop against the loss cap
            var lossPerUnit = r.Stop switch { > 0m and var s => r.Price - s, _ => r.Price };
            // Total units whose loss through the stop fits MaxTradeRisk of Reference, less those
            // held: 0.02 × 10000 / (100 − 90) = 20 units, so with 5 held the room is 15.
            // lossPerUnit is positive here because the stop sits below a positive price.
            Cap(limits.MaxTradeRisk * r.Reference / lossPerUnit - r.Held,
                "trade_risk_limit");
        }
        return new PurchaseSize(q, reasons);
    }

    /// <summary>
    /// What a position exceeds the per-position cap by, in units held.
    /// Zero within the cap, and zero where the held amount, price or
    /// reference that prices it is missing or not positive: an unpriced
    /// holding surfaces no alert, as everywhere else when a price is
    /// missing.
    /// </summary>
    public static decimal Excess(
        decimal held, decimal price, decimal reference, RiskLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        if (held <= 0 || price <= 0 || reference <= 0) return 0m;
        return Math.Max(0m, held - limits.MaxPosition * reference / price);
    }

    /// <summary>
    /// Why a sizing input may not be trusted right now, or <c>null</c>
    /// when every check passes. Pure: every input is passed in.
    /// </summary>
    public static string? TechnicalRefusal(
        DateTimeOffset now, DateTimeOffset? priceAt, decimal? lastPrice,
        decimal? limitPrice, TimeSpan? clockSkew, RiskLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        // Checks run in order and the first failure wins. Requiring a positive lastPrice here
        // keeps the division in the price-gap check defined. A priceAt in the future gives a
        // negative age and passes.
        if (priceAt is not { } at || now - at > limits.MaxPriceAge
            || lastPrice is not > 0m) return "stale_price";
        // Duration counts skew in either direction.
        if (clockSkew is { } skew && skew.Duration() > limits.MaxClockSkew)
            return "clock_skew";
        // The gap is relative: a limit of 105 against a last price of 100 is 0.05.
        if (limitPrice is { } pegged
            && Math.Abs(pegged / lastPrice.Value - 1m) > limits.MaxPriceGap)
            return "price_gap";
        return null;
    }
}
