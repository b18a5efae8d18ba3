/*
 * Builds the test worlds shared by the trading tests. TestDatabase migrates a SQLite file in a
 * temporary folder and drives it with a hand-set clock; disposing it deletes the folder.
 * SimulatedAccount builds on it: the OKX simulation account, a BTC-EUR instrument, a Ledger, a
 * PaperBroker with zero latency whose quotes come from the settable Bid, and the account's
 * OrderManager. Both sides are funded with 1000 EUR. RunUntilAsync advances the clock a second at
 * a time, pumping the broker and then ticking the manager, until the test's condition holds.
 */
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Trading;

namespace Torlefen.Tests.Trading;

/// <summary>A migrated SQLite database in a temporary folder, with a clock the test moves.</summary>
internal sealed class TestDatabase : IAsyncDisposable
{
    private TestDatabase(string folder, ManualClock clock, Database db) => (Folder, Clock, Db) = (folder, clock, db);

    public string Folder { get; }
    public ManualClock Clock { get; }
    public Database Db { get; }

    public static async Task<TestDatabase> CreateAsync()
    {
        // A fresh folder for each world keeps tests from sharing a database file.
        var folder = Directory.CreateTempSubdirectory("torlefen-trading-").FullName;
        // A fixed starting moment makes every timestamp written during the test repeatable.
        var clock = new ManualClock(new DateTimeOffset(2026, 3, 2, 15, 0, 0, TimeSpan.Zero));
        var db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = Path.Combine(folder, "torlefen.db") });
        // The schema must be migrated before any store reads or writes.
        await Migrations.MigrateAsync(db, clock);
        return new TestDatabase(folder, clock, db);
    }

    public async ValueTask DisposeAsync()
    {
        // The database is disposed before its folder is deleted, since an open SQLite file can
        // block the deletion.
        await Db.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>
/// The OKX simulation account as the engine joins it: a migrated SQLite database, the accounts
/// from AccountSetup, one instrument in the catalog, the ledger, the internal simulator on its
/// stored book and the account's order manager. Quotes are whatever the test sets.
/// </summary>
internal sealed class SimulatedAccount : IAsyncDisposable
{
    private readonly TestDatabase _database;

    private SimulatedAccount(TestDatabase database, AccountContext account, Instrument btc)
    {
        _database = database;
        var (clock, db) = (database.Clock, database.Db);
        Clock = clock;
        Db = db;
        Account = account;
        Btc = btc;
        Ledger = new Ledger(db, clock);
        // Fills arrive on the next pump, not after a simulated delay. The broker resolves only the
        // BTC symbol to a spec, and its book is stored in the same database under this account.
        Broker = new PaperBroker(PaperOptions.Okx("EUR") with { MinLatency = TimeSpan.Zero, MaxLatency = TimeSpan.Zero },
            clock, QuoteAsync, symbol => symbol == btc.Symbol ? btc.Spec : null, new PaperBookStore(db, clock, account.AccountId));
    }

    public ManualClock Clock { get; }
    public Database Db { get; }
    public AccountContext Account { get; }
    public Instrument Btc { get; }
    public Ledger Ledger { get; }
    public PaperBroker Broker { get; }
    /// <summary>
    /// Set by StartAsync right after construction, because the manager needs this world's broker
    /// and quote method.
    /// </summary>
    public OrderManager Manager { get; private set; } = null!;
    /// <summary>
    /// Quotes use this as the bid and add 10 for the ask, so the default mid is 50005.
    /// </summary>
    public decimal Bid { get; set; } = 50000m;

    public static async Task<SimulatedAccount> StartAsync(
        Func<TradeIntent, AccountContext, CancellationToken, Task<GateResult>>? gate = null)
    {
        var database = await TestDatabase.CreateAsync();
        var (clock, db) = (database.Clock, database.Db);
        var accounts = await AccountSetup.EnsureAsync(db, clock);
        var btc = await new InstrumentCatalog(db, clock).EnsureAsync(new InstrumentSpec("okx", "BTC-EUR", "BTC-EUR", "crypto", "EUR")
        {
            BaseCurrency = "BTC", TickSize = 0.1m, LotSize = 0.00000001m, MinSize = 0.00001m, Status = "live",
        }, CancellationToken.None);
        // Single throws unless AccountSetup produced exactly one OKX simulation account.
        var world = new SimulatedAccount(database, accounts.Single(a => a.Broker == "okx" && a.Environment == "simulation"), btc);
        world.Manager = new OrderManager(db, clock, world.Ledger, world.Broker, world.Account, ClientOrderIds.InstallationCode(Guid.NewGuid()),
            (_, _) => Task.FromResult(btc), world.QuoteAsync)
        {
            // The manager does not wait through passive steps, and it treats the market as always
            // open.
            PassiveSteps = 0,
            MarketOpen = (_, _) => Task.FromResult(true),
            Gate = gate,
        };
        // The ledger and the broker are both given 1000 EUR, so a reconcile pass starts with them
        // in agreement.
        await world.Ledger.RecordCapitalAsync(world.Account.AccountId, "crypto_trend", 1000m, "EUR", null, CancellationToken.None);
        await world.Broker.DepositAsync(1000m, "EUR", CancellationToken.None);
        return world;
    }

    public Task<Quote?> QuoteAsync(string symbol, CancellationToken cancellationToken)
        => Task.FromResult<Quote?>(new Quote(symbol, Bid, Bid + 10m, Clock.UtcNow));

    /// <summary>Passes of the simulator and the manager, a second apart, until <paramref name="done"/> holds.</summary>
    public async Task RunUntilAsync(Func<Task<bool>> done)
    {
        // The condition is checked before every pass, so a world already in the expected state
        // runs no pass at all. The loop fails the test at 30 passes.
        for (var pass = 0; !await done(); pass++)
        {
            Assert.True(pass < 30, "the orders did not get there");
            Clock.Set(Clock.UtcNow.AddSeconds(1));
            // The broker is pumped before the manager ticks, so the manager sees fills made in the
            // same pass.
            await Broker.PumpAsync(CancellationToken.None);
            await Manager.TickAsync(CancellationToken.None);
        }
    }

    public Task<long> CountAsync(string sql) => Db.ReadAsync(s => s.CountAsync(sql));

    public async ValueTask DisposeAsync()
    {
        // Disposed in the reverse order of their dependencies: manager, then broker, then the
        // database and its folder.
        Manager.Dispose();
        Broker.Dispose();
        await _database.DisposeAsync();
    }
}
