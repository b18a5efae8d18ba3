using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Trading;

namespace Torlefen.Backtest;

/// <summary>
/// One execution, costed. <paramref name="CashDelta"/> is signed: buying pays
/// <c>notional + fee</c>, selling receives <c>notional &#8722; fee</c>. Crypto
/// taker fees come out of the proceeds, so selling credits less than the fill
/// is worth — price that in when judging a sale.
/// </summary>
public sealed record CostedFill(
    decimal Quantity,
    decimal Price,
    decimal Gross,
    decimal CashFee,
    decimal CoinFee,
    decimal CashDelta)
{
    // The coin fee is valued at the fill price.
    public decimal FeeValue => CashFee + DbValues.Money(CoinFee * Price);
}

/// <summary>
/// The backtest's cost assumptions, taken from the venue's own
/// <see cref="PaperOptions"/>. <see cref="Multiplier"/> > 1 replays the same
/// price path through stressed costs.
/// </summary>
public sealed record CostModel(decimal Multiplier = 1m)
{
    /// <summary>
    /// Any venue other than "alpaca" is costed with the OKX price list in the instrument's quote
    /// currency.
    /// </summary>
    public static PaperOptions PriceList(InstrumentSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return spec.Venue == "alpaca" ? PaperOptions.Alpaca() : PaperOptions.Okx(spec.QuoteCurrency);
    }

    /// <summary>Standard price lists for both venues, at a multiplier of 1.</summary>
    public static CostModel Standard { get; } = new(1m);

    /// <summary>
    /// Slippage in <em>rate</em> form: the venue's basis points, scaled by
    /// <see cref="Multiplier"/>.
    /// </summary>
    public decimal SlippageRate(InstrumentSpec spec)
        => PaperBroker.SlippageBp(spec) / 10_000m * Multiplier;

    public decimal ExecutionPrice(InstrumentSpec spec, OrderSide side, decimal reference)
    {
        ArgumentNullException.ThrowIfNull(spec);
        decimal half = SlippageRate(spec);
        // Slippage always moves the price against the trader. With a rate of 0.0005 and a
        // reference of 100, a buy fills at 100.05 and a sell at 99.95.
        decimal price = side == OrderSide.Buy ? reference * (1 + half) : reference * (1 - half);
        // Round to the venue's tick, against the trader.
        decimal? tick = OrderRules.TickOf(spec, price);
        // A null or zero tick leaves the slipped price unrounded.
        if (tick is > 0)
        {
            price = side == OrderSide.Buy ? OrderRules.RoundUp(price, tick.Value) : OrderRules.RoundDown(price, tick.Value);
        }
        return DbValues.Money(price);
    }

    /// <summary>
    /// What a given quantity and price cost, at this venue's rates: the taker
    /// fee on the notional (taken in kind on buys where the venue does so), a
    /// per-share fee, and on sales a fee on the sold value.
    /// </summary>
    public CostedFill Fill(InstrumentSpec spec, OrderSide side, decimal quantity, decimal price)
    {
        PaperOptions fees = PriceList(spec);
        decimal rate = fees.TakerFee * Multiplier;
        decimal notional = DbValues.Money(quantity * price);
        // Rounded up to the cent. For example, 3 shares at 0.005 gives 0.015, which becomes 0.02.
        decimal share = fees.ShareFee > 0
            ? OrderRules.RoundUp(quantity * fees.ShareFee * Multiplier, 0.01m)
            : 0;
        if (side == OrderSide.Buy)
        {
            if (fees.FeeInKind)
            {
                decimal inKind = DbValues.Money(quantity * rate);
                // The fee in kind comes out of the units received, so only the notional leaves as
                // cash.
                return new(quantity - inKind, price, notional, 0, inKind, -notional);
            }
            decimal fee = DbValues.Money(notional * rate) + share;
            return new(quantity, price, notional, fee, 0, -(notional + fee));
        }
        // Sales pay their fees out of the proceeds.
        decimal cashFee = DbValues.Money(notional * rate)
            + share
            + (fees.SellValueFee > 0 ? OrderRules.RoundUp(notional * fees.SellValueFee * Multiplier, 0.01m) : 0);
        return new(quantity, price, notional, cashFee, 0, notional - cashFee);
    }

    /// <summary>
    /// The largest order the account can fund from <paramref name="cash"/>.
    /// Fees are charged on top of the notional, so the quantity is right only
    /// once <see cref="Fill"/> stops disagreeing.
    /// </summary>
    public decimal Affordable(InstrumentSpec spec, decimal cash, decimal price)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Returning here also avoids dividing by a zero per-unit cost.
        if (cash <= 0 || price <= 0)
        {
            return 0;
        }
        PaperOptions fees = PriceList(spec);
        // Cash outflow per bought unit; a fee taken in kind costs no cash.
        decimal perUnit = price * (1 + (fees.FeeInKind ? 0 : fees.TakerFee * Multiplier))
            + fees.ShareFee * Multiplier;
        decimal step = OrderRules.LotOf(spec);
        // This is only an estimate, because Fill rounds each fee up to the cent and can cost
        // slightly more than perUnit predicts.
        decimal quantity = OrderRules.RoundDown(cash / perUnit, step);
        // Step down until the order fits the cash, at most eight times.
        for (int i = 0; i < 8 && quantity > 0; i++)
        {
            // Positive means the exact fill needs more cash than is held.
            decimal over = -Fill(spec, OrderSide.Buy, quantity, price).CashDelta - cash;
            if (over <= 0)
            {
                break;
            }
            // Each pass sheds the shortfall in units plus one whole lot, so the quantity always
            // shrinks.
            quantity = OrderRules.RoundDown(quantity - over / perUnit - step, step);
        }
        // Stepping down can overshoot below zero.
        return Math.Max(quantity, 0);
    }
}
