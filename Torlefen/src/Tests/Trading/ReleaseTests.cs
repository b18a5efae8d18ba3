/*
 * Checks how LiveEngine releases planned orders that have fallen due. Each test inserts rows into
 * planned_orders through PlanAsync, then builds a LiveEngine that routes the simulated account to
 * its OrderManager and asks SimulatedAccount for quotes. A single PulseAsync turns due rows into
 * executions. The first test checks that an exit of everything is sized to the quantity held, and
 * that a stop offset becomes a price level. The second test checks that two orders of one decision
 * get separate order keys and client order ids. It also checks that a row set back to pending
 * after it was sent does not create a second execution.
 */
using Torlefen.Core;
using Torlefen.Trading;

namespace Torlefen.Tests.Trading;

public class ReleaseTests
{
    [Fact]
    public async Task Due_planned_orders_go_out_sized_on_what_is_held_now()
    {
        await using var world = await SimulatedAccount.StartAsync();
        // A real position is bought first, so the exit has something to be sized on.
        await world.Manager.SubmitAsync(new TradeIntent(world.Btc.Id, "crypto_trend", OrderSide.Buy, 0.01m,
            OrderPurpose.Entry, Guid.NewGuid()) { StopLevel = 45000m }, CancellationToken.None);
        await world.RunUntilAsync(async () => await world.CountAsync("SELECT COUNT(*) FROM executions WHERE status = 'done'") == 1);
        var held = Assert.Single(await world.Ledger.PositionsAsync(world.Account.AccountId)).Quantity;

        // An exit of everything planned for more than is held, and a buy whose stop is a distance below the price.
        await PlanAsync(world, "sell", "exit", 0.5m, exitAll: true, stopOffset: null);
        await PlanAsync(world, "buy", "entry", 0.001m, exitAll: false, stopOffset: 1000m);
        // The StageBook callback always returns false. The manager lookup answers only for the
        // simulated account, and quotes come from the world's fixed bid and ask.
        using var engine = new LiveEngine(world.Db, world.Clock, world.Ledger,
            new StageBook(world.Db, world.Clock, TradingConsent.None, (_, _, _) => Task.FromResult(false)),
            id => id == world.Account.AccountId ? world.Manager : null, async (symbol, ct) => (await world.QuoteAsync(symbol, ct))!);
        await engine.PulseAsync(CancellationToken.None);

        // Both rows are released and linked to an execution in the same pulse.
        Assert.Equal(2, await world.CountAsync("SELECT COUNT(*) FROM planned_orders WHERE status = 'submitted' AND execution_id IS NOT NULL"));
        var working = await world.Db.ReadAsync(s => s.QueryAsync(
            "SELECT side, quantity, stop_level FROM executions WHERE status = 'working' ORDER BY side",
            r => (r.Text("side"), r.Money("quantity"), r.MoneyOrNull("stop_level"))));
        // The stop sits 1000 below the mid of 50000 and 50010.
        Assert.Equal([("buy", 0.001m, (decimal?)49005m), ("sell", held, null)], working);
    }

    [Fact]
    public async Task Two_orders_of_one_decision_go_out_under_their_own_client_order_ids()
    {
        await using var world = await SimulatedAccount.StartAsync();
        // Both planned orders carry this decision id, so the engine must tell them apart by
        // something other than the decision.
        var decision = Guid.NewGuid();
        await PlanAsync(world, "buy", "entry", 0.001m, exitAll: false, stopOffset: null, decision);
        await PlanAsync(world, "buy", "entry", 0.002m, exitAll: false, stopOffset: null, decision);
        using var engine = new LiveEngine(world.Db, world.Clock, world.Ledger,
            new StageBook(world.Db, world.Clock, TradingConsent.None, (_, _, _) => Task.FromResult(false)),
            id => id == world.Account.AccountId ? world.Manager : null, async (symbol, ct) => (await world.QuoteAsync(symbol, ct))!);
        await engine.PulseAsync(CancellationToken.None);
        // Both executions must finish, so the filled quantities can be compared with those asked.
        await world.RunUntilAsync(async () => await world.CountAsync("SELECT COUNT(*) FROM executions WHERE status = 'done'") == 2);

        var executions = await world.Db.ReadAsync(s => s.QueryAsync(
            "SELECT e.order_key, o.client_order_id, e.quantity, o.filled_quantity FROM executions e JOIN orders o ON o.execution_id = e.id",
            r => (Key: r.Text("order_key"), Client: r.Text("client_order_id"), Asked: r.Money("quantity"), Filled: r.Money("filled_quantity"))));
        Assert.Equal(2, executions.Select(e => e.Key).Distinct().Count());
        Assert.Equal(2, executions.Select(e => e.Client).Distinct().Count());
        // Each execution is filled in full: 0.001 and 0.002 respectively.
        Assert.All(executions, e => Assert.Equal(e.Asked, e.Filled));

        // After a restart an instruction found pending again is recognised by its key, not sent twice.
        await world.Db.WriteAsync(s => s.ExecuteAsync("UPDATE planned_orders SET status = 'pending'"));
        await engine.PulseAsync(CancellationToken.None);
        // The second pulse marks both rows with outcome 'unlinked'. The execution count staying at
        // 2 shows that nothing was sent again.
        Assert.Equal(2, await world.CountAsync("SELECT COUNT(*) FROM planned_orders WHERE outcome = 'unlinked'"));
        Assert.Equal(2, await world.CountAsync("SELECT COUNT(*) FROM executions"));
    }

    /// <summary>
    /// Inserts one pending planned order for crypto_trend on the world's BTC instrument, due at the
    /// current clock time, with a reference price of 50000 and no fixed stop level. Without a
    /// decision argument each call gets a fresh decision id.
    /// </summary>
    private static Task PlanAsync(SimulatedAccount world, string side, string purpose, decimal quantity, bool exitAll, decimal? stopOffset,
        Guid? decision = null)
        => world.Db.WriteAsync(s => s.ExecuteAsync(
            "INSERT INTO planned_orders (id, decision_id, strategy, account_id, instrument_id, side, purpose, quantity, exit_all, " +
            "stop_level, stop_offset, reference_price, reason, due_at, status, created_at, updated_at) " +
            "VALUES (@id, @d, 'crypto_trend', @a, @i, @side, @p, @q, @all, NULL, @off, 50000, 'trend_entry', @now, 'pending', @now, @now)",
            ("id", Ids.NewId(world.Clock)), ("d", decision ?? Ids.NewId(world.Clock)), ("a", world.Account.AccountId), ("i", world.Btc.Id),
            ("side", side), ("p", purpose), ("q", quantity), ("all", exitAll), ("off", stopOffset), ("now", world.Clock.UtcNow)));
}
