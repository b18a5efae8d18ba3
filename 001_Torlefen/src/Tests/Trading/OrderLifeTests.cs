using Torlefen.Trading;

namespace Torlefen.Tests.Trading;

public class OrderLifeTests
{
    [Fact]
    public async Task A_buy_fills_gets_its_stop_and_a_sale_closes_the_trade_with_its_result()
    {
        await using var world = await SimulatedAccount.StartAsync();
        var account = world.Account.AccountId;

        var (bought, refusal) = await world.Manager.SubmitAsync(new TradeIntent(world.Btc.Id, "crypto_trend", OrderSide.Buy, 0.01m,
            OrderPurpose.Entry, Guid.NewGuid()) { StopLevel = 45000m }, CancellationToken.None);
        Assert.Null(refusal);
        Assert.NotNull(bought);
        await world.RunUntilAsync(async () =>
            await world.CountAsync("SELECT COUNT(*) FROM orders WHERE purpose = 'stop' AND status = 'submitted'") == 1);

        // The fee is paid in kind, so the position is the quantity bought less the fee, all of it in one lot.
        var position = Assert.Single(await world.Ledger.PositionsAsync(account));
        Assert.Equal(0.01m * (1 - 0.002m), position.Quantity);
        Assert.Equal(45000m, position.StopPrice);
        var lot = Assert.Single(await world.Ledger.OpenLotsAsync(account, world.Btc.Id, "crypto_trend", CancellationToken.None));
        Assert.Equal(position.Quantity, lot.remaining);
        var book = Assert.Single(await world.Ledger.EquitiesAsync(CancellationToken.None));
        Assert.True(book.Cash is > 499m and < 500m, $"cash {book.Cash}");
        var stop = await world.Db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT quantity, stop_price FROM orders WHERE purpose = 'stop'", r => (q: r.Money("quantity"), p: r.Money("stop_price"))));
        Assert.Equal((position.Quantity, 45000m), stop);

        world.Bid = 51000m;
        var (sold, _) = await world.Manager.SubmitAsync(new TradeIntent(world.Btc.Id, "crypto_trend", OrderSide.Sell, position.Quantity,
            OrderPurpose.Exit, Guid.NewGuid()), CancellationToken.None);
        Assert.NotNull(sold);
        await world.RunUntilAsync(async () => await world.CountAsync("SELECT COUNT(*) FROM trades WHERE status = 'closed'") == 1);

        Assert.Empty(await world.Ledger.PositionsAsync(account));
        Assert.Equal(0, await world.CountAsync("SELECT COUNT(*) FROM orders WHERE purpose = 'stop' AND status = 'submitted'"));
        var trade = await world.Db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT bought_value, sold_value, realized FROM trades",
            r => (bought: r.Money("bought_value"), sold: r.Money("sold_value"), realized: r.Money("realized"))));
        Assert.True(trade.realized > 0m);
        Assert.Equal(trade.sold - trade.bought, trade.realized, 2);
    }
}
