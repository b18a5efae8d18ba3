/*
 * Drives one strategy's buy through a SimulatedAccount whose order manager asks a RiskEngine
 * before each submission, to show the position limit at work. The gate delegate is built before
 * the engine exists, so it captures a nullable local that is filled in right after StartAsync
 * returns. The engine shares the world's database, clock and ledger, resolves every instrument to
 * the world's BTC, and takes its prices from the world's quotes.
 */
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Tests.Trading;
using Torlefen.Trading;

namespace Torlefen.Tests.Risk;

public class RiskGateTests
{
    [Fact]
    public async Task A_buy_is_cut_to_the_position_limit_and_refused_once_the_position_is_past_it()
    {
        RiskEngine? risk = null;
        await using var world = await SimulatedAccount.StartAsync(gate: (intent, account, ct) => risk!.GateAsync(intent, account, ct));
        risk = new RiskEngine(world.Db, world.Clock, world.Ledger,
            new StageBook(world.Db, world.Clock, TradingConsent.None, (_, _, _) => Task.FromResult(false)),
            new SettingsStore(world.Db, world.Clock, new EventBus()), new FxStore(world.Db, world.Clock),
            (_, _) => Task.FromResult<Instrument?>(world.Btc), world.QuoteAsync);
        // Puts crypto_trend in the simulation stage before any intent reaches the gate.
        await world.Db.WriteAsync(s => s.ExecuteAsync("UPDATE strategy_state SET stage = 'simulation' WHERE strategy = 'crypto_trend'"));

        // 20% of 1000 EUR at the 50010 ask: about 0.004 BTC of the 0.01 asked.
        var (execution, refusal) = await world.Manager.SubmitAsync(Buy(world), CancellationToken.None);
        Assert.Null(refusal);
        var asked = await world.Db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT quantity FROM executions WHERE id = @id", r => r.Money("quantity"), ("id", execution)));
        // 0.2 × 1000 / 50010 ≈ 0.0039992 BTC, compared to six decimal places.
        Assert.Equal(0.2m * 1000m / 50010m, asked, 6);
        // Waits until the cut order is done, so the position exists before the second buy is
        // gated.
        await world.RunUntilAsync(async () => await world.CountAsync("SELECT COUNT(*) FROM executions WHERE status = 'done'") == 1);

        // The price rises: what is held is now worth more than a position may, so a buy gets nothing.
        world.Bid = 53000m;
        (execution, refusal) = await world.Manager.SubmitAsync(Buy(world), CancellationToken.None);
        Assert.Null(execution);
        Assert.Equal("position_limit", refusal);
        // The refusal is also stored as a single decision row with stage risk and outcome refused.
        Assert.Equal(1, await world.CountAsync("SELECT COUNT(*) FROM decisions WHERE stage = 'risk' AND outcome = 'refused'"));
    }

    /// <summary>
    /// A 0.01 BTC entry with its stop 200 below the current bid, and a new Guid on each call.
    /// </summary>
    private static TradeIntent Buy(SimulatedAccount world)
        => new(world.Btc.Id, "crypto_trend", OrderSide.Buy, 0.01m, OrderPurpose.Entry, Guid.NewGuid()) { StopLevel = world.Bid - 200m };
}
