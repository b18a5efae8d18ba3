/*
 * Follows an order's life from start to finish through SimulatedAccount. The first test buys with
 * a stop level, waits until the stop order is resting, and checks the position, the lot, the cash
 * and the stop against each other. It then sells the whole position at a higher bid and checks the
 * closed trade's result. The second test writes two buys into the ledger directly, then applies a
 * split dated between them.
 */
using Torlefen.Trading;

namespace Torlefen.Tests.Trading;

public class OrderLifeTests
{
    [Fact]
    public async Task A_buy_fills_gets_its_stop_and_a_sale_closes_the_trade_with_its_result()
    {
        await using var world = await SimulatedAccount.StartAsync();
        var account = world.Account.AccountId;

        // A 0.01 buy with a protective level at 45000. A null refusal together with a non-null
        // order means the manager accepted it.
        var (bought, refusal) = await world.Manager.SubmitAsync(new TradeIntent(world.Btc.Id, "crypto_trend", OrderSide.Buy, 0.01m,
            OrderPurpose.Entry, Guid.NewGuid()) { StopLevel = 45000m }, CancellationToken.None);
        Assert.Null(refusal);
        Assert.NotNull(bought);
        // The stop is placed only after the entry fills, so the test runs passes of the simulator
        // and the manager until exactly one stop order is submitted.
        await world.RunUntilAsync(async () =>
            await world.CountAsync("SELECT COUNT(*) FROM orders WHERE purpose = 'stop' AND status = 'submitted'") == 1);

        // The fee is paid in kind, so the position is the quantity bought less the fee, all of it in one lot.
        var position = Assert.Single(await world.Ledger.PositionsAsync(account));
        // 0.01 × (1 − 0.002) = 0.00998, so the position is smaller than the quantity asked for.
        Assert.Equal(0.01m * (1 - 0.002m), position.Quantity);
        Assert.Equal(45000m, position.StopPrice);
        var lot = Assert.Single(await world.Ledger.OpenLotsAsync(account, world.Btc.Id, "crypto_trend", CancellationToken.None));
        // A single buy yields a single lot, whose remaining quantity is the whole position.
        Assert.Equal(position.Quantity, lot.remaining);
        var book = Assert.Single(await world.Ledger.EquitiesAsync(CancellationToken.None));
        // Starting from 1000 of recorded capital, buying 0.01 near 50000 costs about 500. A range
        // is checked rather than an exact figure, so the exact fill price does not matter.
        Assert.True(book.Cash is > 499m and < 500m, $"cash {book.Cash}");
        var stop = await world.Db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT quantity, stop_price FROM orders WHERE purpose = 'stop'", r => (q: r.Money("quantity"), p: r.Money("stop_price"))));
        // The stop order covers exactly the quantity held after the fee, not the 0.01 asked for.
        Assert.Equal((position.Quantity, 45000m), stop);

        // Raising the bid from 50000 to 51000 makes the sale worth more than the purchase, so the
        // trade must close with a gain.
        world.Bid = 51000m;
        var (sold, _) = await world.Manager.SubmitAsync(new TradeIntent(world.Btc.Id, "crypto_trend", OrderSide.Sell, position.Quantity,
            OrderPurpose.Exit, Guid.NewGuid()), CancellationToken.None);
        Assert.NotNull(sold);
        // The sale fills on a later pass, so the test waits for the trade row to turn closed.
        await world.RunUntilAsync(async () => await world.CountAsync("SELECT COUNT(*) FROM trades WHERE status = 'closed'") == 1);

        Assert.Empty(await world.Ledger.PositionsAsync(account));
        // Closing the position also takes the stop out of the submitted state.
        Assert.Equal(0, await world.CountAsync("SELECT COUNT(*) FROM orders WHERE purpose = 'stop' AND status = 'submitted'"));
        var trade = await world.Db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT bought_value, sold_value, realized FROM trades",
            r => (bought: r.Money("bought_value"), sold: r.Money("sold_value"), realized: r.Money("realized"))));
        Assert.True(trade.realized > 0m);
        // The realized result must equal sold value less bought value, to two decimal places.
        Assert.Equal(trade.sold - trade.bought, trade.realized, 2);
    }

    [Fact]
    public async Task A_split_leaves_the_lots_in_the_order_they_were_bought()
    {
        await using var world = await SimulatedAccount.StartAsync();
        var (account, day) = (world.Account.AccountId, world.Clock.UtcNow);
        // Two buys of 1: at 100 on the first day and at 300 two days later.
        foreach (var (price, at) in new[] { (100m, day), (300m, day.AddDays(2)) })
        {
            // The clock is moved first, so each fill is recorded at its own time.
            world.Clock.Set(at);
            await world.Ledger.RecordFillAsync(new LedgerFill(account, world.Btc.Id, "crypto_trend", Guid.NewGuid().ToString(),
                OrderSide.Buy, 1m, price, 0m, "EUR", at), CancellationToken.None);
        }

        // A split by two between the two buys: the older lot becomes 2 at 50 and keeps its place, behind the newer one.
        world.Clock.Set(day.AddDays(3));
        // The split's effective moment is one day after the first buy. Only the lot bought before
        // it is changed: 1 at 100 becomes 2 at 50, and the buy at 300 is left as it is.
        await world.Ledger.ApplySplitAsync(account, world.Btc.Id, "split", 2m, day.AddDays(1), CancellationToken.None);
        var lots = await world.Ledger.OpenLotsAsync(account, world.Btc.Id, "crypto_trend", CancellationToken.None);
        // Lots come back newest first, so the split lot still comes after the later buy.
        Assert.Equal([(1m, 300m), (2m, 50m)], lots.Select(l => (l.remaining, l.price)));
    }
}
