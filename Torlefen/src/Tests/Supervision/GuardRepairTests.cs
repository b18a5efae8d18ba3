/*
 * Sets up a PaperBroker with zero latency over a fixed quote, and a GuardState written after one
 * buy. It then adds a fill and a resting order that the state does not know about.
 * GuardRepair.RunAsync must cancel the waiting entry and place one stop covering everything the
 * broker holds, at the state's stop price. A second run must place nothing.
 */
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Supervision;
using Torlefen.Trading;

namespace Torlefen.Tests.Supervision;

public sealed class GuardRepairTests
{
    [Fact]
    public async Task Repair_withdraws_waiting_entries_then_stops_what_is_held_counting_fills_since_the_state()
    {
        var clock = new ManualClock(new DateTimeOffset(2025, 3, 10, 9, 0, 0, TimeSpan.Zero));
        var spec = new InstrumentSpec("okx", "BTC-EUR", "BTC-EUR", "crypto", "EUR")
        {
            BaseCurrency = "BTC", TickSize = 0.1m, LotSize = 0.00000001m, MinSize = 0.00001m, Status = "live",
        };
        // Zero latency lets each order settle on the next PumpAsync. Every quote is bid 50000, ask
        // 50010 at the clock's current time, and only BTC-EUR resolves to a spec.
        using var broker = new PaperBroker(PaperOptions.Okx("EUR") with { MinLatency = TimeSpan.Zero, MaxLatency = TimeSpan.Zero }, clock,
            (symbol, _) => Task.FromResult<Quote?>(new Quote(symbol, 50000m, 50010m, clock.UtcNow)),
            symbol => symbol == spec.Symbol ? spec : null);
        await broker.DepositAsync(5000m, "EUR", CancellationToken.None);
        const string installation = "AB12";
        var sequence = 0;
        // Each buy gets a new client order id built from the installation code and a rising
        // sequence. The broker is then pumped, so a market order fills at once.
        async Task Buy(OrderKind kind, decimal quantity, decimal? limit = null)
        {
            var id = ClientOrderIds.Build(installation, "demo", "crypto_trend", OrderPurpose.Entry, "KEY00001", ++sequence);
            await broker.SubmitOrderAsync(new OrderRequest(id, spec.Symbol, OrderSide.Buy, kind, quantity, TimeInForce.Gtc) { LimitPrice = limit }, CancellationToken.None);
            await broker.PumpAsync(CancellationToken.None);
        }

        await Buy(OrderKind.Market, 0.01m);
        // The state knows only the first 0.01 and a stop of 45000, which the repaired stop reuses.
        var state = new GuardState(clock.UtcNow, installation,
        [
            new GuardAccount(Guid.NewGuid(), "OKX demo", "okx", "demo", false,
                [new GuardPosition(Guid.NewGuid(), spec.Symbol, "crypto_trend", 0.01m, 45000m, 0.00000001m, true, "STOPKEY1", 0)], []),
        ]);
        // After the state was written: a further buy filled, and one still waits.
        clock.Set(clock.UtcNow.AddMinutes(1));
        await Buy(OrderKind.Market, 0.005m);
        // A limit at 40000, below the 50010 ask, stays open: this is the waiting entry the repair
        // must cancel.
        await Buy(OrderKind.Limit, 0.002m, 40000m);

        var outcome = await GuardRepair.RunAsync(state, state.Accounts[0], broker, clock, CancellationToken.None);

        Assert.True(outcome.Ok);
        Assert.Contains("Ho annullato l'acquisto di BTC/EUR rimasto in attesa.", outcome.Lines);
        var stop = Assert.Single(outcome.Placed);
        // 0.01 + 0.005 bought, less the fee the exchange kept in coin: all the broker holds.
        Assert.Equal((await broker.GetPositionsAsync(CancellationToken.None)).Single().Quantity, stop.Quantity);
        // The stop covers more than the 0.01 in the state, so the later fill was counted.
        Assert.True(stop.Quantity > 0.01m);
        Assert.Equal(45000m, stop.StopPrice);
        // The only order still open is the new stop; the limit buy is gone.
        var open = Assert.Single(await broker.GetOpenOrdersAsync(CancellationToken.None));
        Assert.Equal(stop.ClientOrderId, open.ClientOrderId);
        Assert.Equal(OrderKind.Stop, open.Kind);

        // A second pass finds the holding covered and places nothing.
        Assert.Empty((await GuardRepair.RunAsync(state, state.Accounts[0], broker, clock, CancellationToken.None)).Placed);
    }
}
