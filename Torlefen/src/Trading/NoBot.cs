namespace Torlefen.Trading;

using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;

/// <summary>
/// The no-bot's paper money: the value of a passive basket that never trades,
/// priced day by day.
/// </summary>
public static class NoBot
{
    /// <summary>Share of each deposit put into bitcoin.</summary>
    public const decimal BitcoinShare = 0.40m;

    /// <summary>Share of each deposit put into the stock market.</summary>
    public const decimal StockShare = 0.60m;

    /// <summary>The bitcoin leg of the no-bot basket.</summary>
    public const string BitcoinSymbol = "BTC-EUR";

    /// <summary>The stock-market leg of the no-bot basket.</summary>
    public const string StockSymbol = "SPY";

    /// <summary>
    /// The no-bot's balance at <paramref name="today"/>'s prices: each deposit buys
    /// the basket in the fixed shares, each withdrawal shrinks both legs in
    /// proportion. Null when a price is unknown on a flow day or on
    /// <paramref name="today"/>, or when there were no flows: the balance is then
    /// not known, never invented.
    /// </summary>
    public static decimal? Value(
        IEnumerable<(DateOnly Day, decimal Flow)> flows,
        Func<DateOnly, (decimal Bitcoin, decimal Stock)?> prices,
        DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(flows);
        ArgumentNullException.ThrowIfNull(prices);

        var bitcoin = 0m;
        var stock = 0m;
        var seeded = false;
        // Zero flows are dropped, so they neither seed a balance nor need a price. The rest are
        // applied in day order.
        foreach (var (day, amount) in flows.Where(f => f.Flow != 0m).OrderBy(f => f.Day))
        {
            var price = prices(day);
            // One flow day without both prices positive makes the whole balance unknown.
            if (price is not ({ Bitcoin: > 0m } and { Stock: > 0m }))
                return null;

            seeded = true;
            if (amount > 0m)
            {
                // For example, a deposit of 1000 at bitcoin 50000 and stock 500 buys 0.008 bitcoin
                // and 1.2 stock units.
                bitcoin += BitcoinShare * amount / price.Value.Bitcoin;
                stock += StockShare * amount / price.Value.Stock;
            }
            else
            {
                var current = bitcoin * price.Value.Bitcoin + stock * price.Value.Stock;
                // For example, withdrawing 250 from a basket worth 1000 leaves ratio 0.75. A
                // withdrawal above the value clamps to 0 and empties both legs.
                var ratio = current <= 0m ? 0m : Math.Max(0m, 1m + amount / current);
                bitcoin *= ratio;
                stock *= ratio;
            }
        }

        // With no nonzero flows, today's price is never asked for and the result is null.
        var todayPrices = seeded ? prices(today) : null;
        if (todayPrices is not ({ Bitcoin: > 0m } and { Stock: > 0m }))
            return null;
        return Db.DbValues.Money(bitcoin * todayPrices.Value.Bitcoin + stock * todayPrices.Value.Stock);
    }

    /// <summary>
    /// The price seam for <see cref="Value"/> built from the data tables: each
    /// day's <c>(bitcoin EUR, stock EUR)</c> pair, both taken from the day before,
    /// the stock converted to EUR with the latest rate on or before that day. Null
    /// when either instrument or its data is missing; the seam gives null for a day
    /// whose price or rate is missing.
    /// </summary>
    public static async Task<Func<DateOnly, (decimal Bitcoin, decimal Stock)?>> PricesAsync(
        Database db, IClock clock, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        var catalog = new InstrumentCatalog(db, clock);
        var bars = new BarStore(db, clock);
        var btc = await catalog.FindAsync("okx", BitcoinSymbol, cancellationToken).ConfigureAwait(false);
        var spy = await catalog.FindAsync("alpaca", StockSymbol, cancellationToken).ConfigureAwait(false);
        if (btc is null || spy is null)
            return null;

        // Data starts ten days early so the latest-on-or-before lookup still finds a close for the
        // first days after a weekend or holiday gap.
        var start = from.AddDays(-10);
        var bitcoin = (await bars.DailyAsync(btc.Id, start, to, cancellationToken).ConfigureAwait(false))
            .Select(b => (Day: b.Day, Close: (decimal)b.Close)).ToList();
        var rawStock = await bars.DailyAsync(spy.Id, start, to, cancellationToken).ConfigureAwait(false);
        var corporateActions = await new CorporateActionStore(db, clock).ForSymbolAsync(StockSymbol, cancellationToken).ConfigureAwait(false);
        // Stock closes are adjusted, anchored on the last raw bar's day. A bar without an adjusted
        // value keeps its raw close.
        var stock = rawStock.Count is 0 ? []
            : Adjustments.Anchored(rawStock, corporateActions, rawStock[^1].Day)
                .Select(b => (Day: b.Day, Close: (decimal)(b.Adjusted?.Close ?? b.Close))).ToList();
        var rates = await db.ReadAsync(s => s.QueryAsync(
            "SELECT rate_date, rate FROM fx_rates WHERE base = 'EUR' AND quote = 'USD' AND rate_date >= @f AND rate_date <= @t ORDER BY rate_date",
            r => (Day: BarStore.ParseDay(r.Text("rate_date")), Rate: r.Money("rate")),
            ("f", (object)BarStore.DayText(start.AddDays(-10))),
            ("t", BarStore.DayText(to))), cancellationToken).ConfigureAwait(false);

        if (bitcoin.Count is 0 || stock.Count is 0 || rates.Count is 0)
            return null;
        var rateSeries = rates.Select(x => (x.Day, x.Rate)).ToList();
        return (DateOnly day) =>
        {
            // A day is priced at the previous day's closes.
            var on = day.AddDays(-1);
            var btcClose = OnOrBefore(bitcoin, on);
            var stockClose = OnOrBefore(stock, on);
            var rate = OnOrBefore(rateSeries, on);
            // The rate is USD per EUR, so dividing converts: a 500 USD close at 1.10 gives about
            // 454.55 EUR.
            return btcClose is not null && stockClose is not null && rate is > 0m
                ? (btcClose.Value, stockClose.Value / rate.Value)
                : null;
        };
    }

    /// <summary>
    /// This relies on the series being in ascending day order, since it stops at the first later
    /// point.
    /// </summary>
    private static decimal? OnOrBefore(List<(DateOnly Day, decimal Value)> series, DateOnly day)
    {
        decimal? at = null;
        foreach (var point in series)
        {
            if (point.Day > day)
                break;
            at = point.Value;
        }
        return at;
    }
}
