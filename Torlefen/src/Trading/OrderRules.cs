using Torlefen.Data;

namespace Torlefen.Trading;

/// <summary>The result of fitting an order to its instrument's rules.</summary>
public sealed record RoundedOrder(decimal Quantity, decimal? LimitPrice, decimal? StopPrice, string? Rejection)
{
    /// <summary>False when the order cannot be sent and the reason is in <see cref="Rejection"/>.</summary>
    public bool IsValid => Rejection is null;
}

/// <summary>
/// Makes an order fit the rules of the instrument it is sent to. The numbers come
/// from the instrument's row where it has them, with venue defaults otherwise.
/// </summary>
public static class OrderRules
{
    /// <summary>
    /// Alpaca fractional crypto trades in steps of 0.000000001.
    /// </summary>
    public static readonly decimal AlpacaFractionStep = 0.000000001m;

    /// <summary>The smallest order value Alpaca accepts when the instrument names none.</summary>
    public static readonly decimal AlpacaMinimumNotional = 1m;

    /// <summary>The step a quantity must be a multiple of: the instrument's lot size
    /// when known, whole shares for an Alpaca asset that is not fractionable, and a
    /// billionth otherwise.</summary>
    public static decimal LotOf(InstrumentSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // A zero or negative lot size counts as unknown and falls through to the venue defaults.
        if (spec.LotSize is { } lot && lot > 0)
        {
            return lot;
        }

        // A missing Fractionable flag counts as not fractionable, so such an Alpaca asset trades
        // whole shares.
        if (spec.Venue == "alpaca" && spec.Fractionable != true)
        {
            return 1m;
        }

        return 0.000000001m;
    }

    /// <summary>The smallest order notional the venue will take, zero when unknown.</summary>
    public static decimal MinimumNotionalOf(InstrumentSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // The instrument's own value wins even when it is zero. The Alpaca default applies only
        // when that value is absent.
        return spec.MinNotional
            ?? (spec.Venue == "alpaca" ? AlpacaMinimumNotional : 0m);
    }

    /// <summary>The price increment of the instrument's order book.</summary>
    public static decimal? TickOf(InstrumentSpec spec, decimal price)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (spec.TickSize is { } tick && tick > 0)
        {
            return tick;
        }

        // Other venues with no tick size get null, which leaves their prices unrounded.
        if (spec.Venue != "alpaca")
        {
            return null;
        }

        // Alpaca quotes to the cent at or above a dollar and to four decimals below.
        return price >= 1m ? 0.01m : 0.0001m;
    }

    /// <summary>Rounds a value down to a step; non-positive steps leave it untouched.</summary>
    public static decimal RoundDown(decimal value, decimal step) =>
        step <= 0 ? value : Math.Floor(value / step) * step;

    /// <summary>Rounds a value up to a step; non-positive steps leave it untouched.</summary>
    public static decimal RoundUp(decimal value, decimal step) =>
        step <= 0 ? value : Math.Ceiling(value / step) * step;

    /// <summary>
    /// A limit price on the instrument's increment, rounded so it is never worse than
    /// asked for: down for a buy, up for a sell.
    /// </summary>
    public static decimal LimitPrice(decimal price, OrderSide side, decimal? tick) =>
        tick is { } step && step > 0
            ? side == OrderSide.Buy ? RoundDown(price, step) : RoundUp(price, step)
            : price;

    /// <summary>
    /// A stop price on the instrument's increment, rounded upward.
    /// </summary>
    public static decimal StopPrice(decimal price, decimal? tick) =>
        tick is { } step && step > 0 ? RoundUp(price, step) : price;

    /// <summary>Splits a quantity into its whole part and the fraction left over.</summary>
    public static (decimal Whole, decimal Fraction) SplitWhole(decimal quantity)
    {
        // This uses floor, not truncation: -1.5 splits into -2 and 0.5, so the fraction always
        // lies in [0, 1).
        var whole = Math.Floor(quantity);
        return (whole, quantity - whole);
    }

    /// <summary>
    /// Fits an order to an instrument's rules: the quantity is rounded down to the lot,
    /// the prices to the tick, and a rejection reason is given when the result cannot
    /// be sent.
    /// </summary>
    public static RoundedOrder Round(
        InstrumentSpec spec,
        OrderSide side,
        OrderKind kind,
        decimal quantity,
        decimal referencePrice,
        decimal? limitPrice = null,
        decimal? stopPrice = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // A missing status counts as tradable.
        if (spec.Status is not (null or "live" or "LIVE" or "active"))
        {
            return new RoundedOrder(0m, null, null, "instrument_not_live");
        }

        var lot = LotOf(spec);
        // Rounding down never raises the size. For example, 2.7 with a lot of 0.5 becomes 2.5.
        var qty = RoundDown(quantity, lot);
        // A positive quantity smaller than one lot rounds to zero and is reported as
        // below_min_size, not zero_quantity.
        if (qty <= 0)
        {
            return new RoundedOrder(
                0m,
                null,
                null,
                quantity <= 0 ? "zero_quantity" : "below_min_size");
        }

        // This is judged on the rounded quantity, so rounding alone can push an order under the
        // minimum.
        if (spec.MinSize is { } minimum && minimum > 0 && qty < minimum)
        {
            return new RoundedOrder(qty, null, null, "below_min_size");
        }

        // The tick is looked up at the price being rounded. An Alpaca price below one dollar goes
        // to four decimals, and one at or above a dollar goes to the cent.
        var limit = limitPrice is null ? (decimal?)null : LimitPrice(limitPrice.Value, side, TickOf(spec, limitPrice.Value));
        var stop = stopPrice is null ? (decimal?)null : StopPrice(stopPrice.Value, TickOf(spec, stopPrice.Value));
        // The notional is valued at the limit price first, then the stop price, then the reference
        // price.
        var price = limit ?? stop ?? referencePrice;
        if (price <= 0)
        {
            return new RoundedOrder(qty, limit, stop, "no_price");
        }

        // A stop's notional is an estimate, so the notional floor only judges orders
        // that execute directly.
        if (kind != OrderKind.Stop && qty * price < MinimumNotionalOf(spec))
        {
            return new RoundedOrder(qty, limit, stop, "below_min_notional");
        }

        return new RoundedOrder(qty, limit, stop, null);
    }

    /// <summary>
    /// Whether a position can never be sold: a limit sell of the whole quantity falls
    /// below the instrument's minimum size or minimum notional.
    /// </summary>
    public static bool IsUnsellable(InstrumentSpec spec, decimal quantity, decimal price)
    {
        // The given price values the notional. A non-live instrument or a missing price does not
        // count as unsellable. For example, 0.5 at 1.50 is 0.75, which is under Alpaca's default
        // of 1.
        return quantity > 0 && Round(spec, OrderSide.Sell, OrderKind.Limit, quantity, price)
            .Rejection is "below_min_size" or "below_min_notional";
    }
}
