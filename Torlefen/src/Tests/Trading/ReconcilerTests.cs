using Torlefen.Brokers;
using Torlefen.Data;
using Torlefen.Stubs;
using Torlefen.Trading;

namespace Torlefen.Tests.Trading;

public class ReconcilerTests
{
    [Fact]
    public async Task A_missing_stop_is_healed_and_a_ledger_difference_holds_the_account_until_it_is_resolved()
    {
        await using var world = await SimulatedAccount.StartAsync();
        // The reconciler shares the world's database, clock and ledger, so it sees the same orders
        // and positions as the manager.
        var reconciler = new Reconciler(world.Db, world.Clock, world.Ledger);
        await world.Manager.SubmitAsync(new TradeIntent(world.Btc.Id, "crypto_trend", OrderSide.Buy, 0.01m,
            OrderPurpose.Entry, Guid.NewGuid()) { StopLevel = 45000m }, CancellationToken.None);
        const string submittedStops = "SELECT COUNT(*) FROM orders WHERE purpose = 'stop' AND status = 'submitted'";
        // Reconciling is only meaningful once the entry has filled and its stop is submitted.
        await world.RunUntilAsync(async () => await world.CountAsync(submittedStops) == 1);

        // The stop disappears from the account behind the manager's back: the pass puts it back.
        var stop = await world.Db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT client_order_id FROM orders WHERE purpose = 'stop'", r => r.Text("client_order_id")));
        // Cancelling through the broker rather than the manager leaves the orders table still
        // showing the stop, which creates the mismatch.
        await world.Broker.CancelOrderAsync(stop!, world.Btc.Symbol, CancellationToken.None);
        var report = await reconciler.ReconcileAsync(world.Manager, CancellationToken.None);
        // A missing stop is something the pass can repair, so the outcome is "healed" and the
        // account stays in normal mode.
        Assert.Equal(("healed", "normal"), (report.Outcome, report.Mode));
        Assert.Equal(1, await world.CountAsync(submittedStops));

        // The strategy's cash in the ledger goes below zero: no healing for that, the account turns prudent.
        await world.Ledger.AdjustCashAsync(world.Account.AccountId, "crypto_trend", -600m, "EUR", null, CancellationToken.None);
        report = await reconciler.ReconcileAsync(world.Manager, CancellationToken.None);
        Assert.Equal(("different", "prudent"), (report.Outcome, report.Mode));
        // Exactly one difference is reported, and it is of kind "ledger" rather than a position or
        // order mismatch.
        Assert.Equal("ledger", Assert.Single(report.Differences).Kind);
        // While the account is prudent, even a tiny entry is refused with "account_prudent".
        var (_, refusal) = await world.Manager.SubmitAsync(new TradeIntent(world.Btc.Id, "crypto_trend", OrderSide.Buy, 0.001m,
            OrderPurpose.Entry, Guid.NewGuid()), CancellationToken.None);
        Assert.Equal("account_prudent", refusal);

        // Set aside, the difference no longer holds the account, and the next pass does not count it.
        await reconciler.ResolveAsync(world.Manager, ReconcileChoice.ExcludeHoldings, "test", CancellationToken.None);
        // Resolving alone returns the account to normal mode, before any further reconcile pass
        // runs.
        Assert.Equal("normal", (await reconciler.StateAsync(world.Account.AccountId, CancellationToken.None)).Mode);
        report = await reconciler.ReconcileAsync(world.Manager, CancellationToken.None);
        Assert.Equal(("clean", "normal"), (report.Outcome, report.Mode));
    }

    [Fact]
    public async Task Aligning_with_a_demo_account_takes_out_of_the_ledger_what_the_account_does_not_hold()
    {
        // This test builds its own world, because it needs the Alpaca demo account instead of the
        // simulated OKX one.
        await using var database = await TestDatabase.CreateAsync();
        var (clock, db, ct) = (database.Clock, database.Db, CancellationToken.None);
        // alpacaDemo: true makes AccountSetup create the demo account. Single throws unless
        // exactly one alpaca demo account is among those returned.
        var account = (await AccountSetup.EnsureAsync(db, clock, alpacaDemo: true)).Single(a => a is { Broker: "alpaca", Environment: "demo" });
        await using var standIn = StandIn.Start(() => clock.UtcNow);
        using var http = new HttpClient(standIn.Handler);
        var broker = new AlpacaTrading(http, clock, new AlpacaCredentials(AlpacaStandIn.KeyId, AlpacaStandIn.Secret),
            new AlpacaTradingOptions { Environment = "demo" }, TradingConsent.None);
        var apple = await new InstrumentCatalog(db, clock).EnsureAsync(
            new InstrumentSpec("alpaca", "AAPL", "Apple Inc.", "equity", "USD") { Status = "active" }, ct);
        var ledger = new Ledger(db, clock);
        // Every symbol resolves to the Apple instrument and every quote to null. The reconciler
        // needs neither prices nor other instruments.
        using var manager = new OrderManager(db, clock, ledger, broker, account, ClientOrderIds.InstallationCode(Guid.NewGuid()),
            (_, _) => Task.FromResult(apple), (_, _) => Task.FromResult<Quote?>(null));
        var reconciler = new Reconciler(db, clock, ledger);

        // The ledger holds ten shares the account does not have.
        await ledger.RecordFillAsync(new LedgerFill(account.AccountId, apple.Id, "equity_momentum", "lost-1", OrderSide.Buy,
            10m, 200m, 0m, "USD", clock.UtcNow), ct);
        var report = await reconciler.ReconcileAsync(manager, ct);
        Assert.Equal(("different", "prudent"), (report.Outcome, report.Mode));
        // The difference reports 10 in the ledger against 0 at the broker.
        Assert.Contains(report.Differences, d => (d.Kind, d.Ledger, d.Broker) == ("position", 10m, 0m));

        // Aligning with the account takes the ten shares out of the ledger, so the next pass finds
        // nothing to report.
        await reconciler.ResolveAsync(manager, ReconcileChoice.AlignWithAccount, "test", ct);
        Assert.Empty(await ledger.PositionsAsync(account.AccountId));
        report = await reconciler.ReconcileAsync(manager, ct);
        Assert.Equal(("clean", "normal"), (report.Outcome, report.Mode));
    }
}
