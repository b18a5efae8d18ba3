using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Stubs;
using Torlefen.Trading;

namespace Torlefen.Tests.Trading;

/// <summary>
/// The trading engine as the host runs it: TradingService on a migrated SQLite, its jobs on the
/// scheduler, prices and daily bars of the OKX stand-in written through the project's catalog and
/// bar store, and a hand-moved clock that the stand-in shares.
/// </summary>
public sealed class TradingServiceTests : IAsyncLifetime
{
    /// <summary>Just after midnight UTC: yesterday's daily bar is complete, the 00:05 decision still ahead.</summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 11, 0, 1, 0, TimeSpan.Zero);

    /// <summary>
    /// The database file and the stop file both live in this folder, which DisposeAsync deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("torlefen-trading-").FullName;
    private readonly ManualClock _clock = new(Start);
    private readonly CancellationToken _ct = CancellationToken.None;
    private InProcessStandIn _standIn = null!;
    private HttpClient _http = null!;
    private Database _db = null!;
    private SecretStore _secrets = null!;
    private SettingsStore _settings = null!;
    private OkxClient _okx = null!;

    public async Task InitializeAsync()
    {
        _standIn = StandIn.Start(() => _clock.UtcNow);
        _http = new HttpClient(_standIn.Handler);
        _db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = Path.Combine(_folder, "torlefen.db") });
        await Migrations.MigrateAsync(_db, _clock);
        _secrets = new SecretStore(_db, _clock, new byte[32]);
        _settings = new SettingsStore(_db, _clock, new EventBus());
        // The market data client paces itself on real time; its prices come at the stand-in's time.
        _okx = new OkxClient(_http, SystemClock.Instance);
        var catalog = new InstrumentCatalog(_db, _clock);
        // The catalog must hold the instruments before bars can be stored by instrument id.
        await catalog.SyncAsync(Venues.Okx, await _okx.ListInstrumentsAsync(_ct), true, _ct);
        var yesterday = DateOnly.FromDateTime(Start.UtcDateTime).AddDays(-1);
        // For each core crypto symbol, daily bars from 600 days before the previous day up to that
        // day are fetched and stored under the instrument's catalog id.
        foreach (var symbol in MarketDataService.CoreCrypto)
            await new BarStore(_db, _clock).UpsertDailyAsync((await catalog.FindAsync(Venues.Okx, symbol, _ct))!.Id,
                await _okx.FetchDailyBarsAsync(symbol, yesterday.AddDays(-600), yesterday, _ct), Venues.Okx, _ct);
    }

    public async Task DisposeAsync()
    {
        await _db.DisposeAsync();
        // Microsoft.Data.Sqlite keeps pooled connections that can hold the file open. Clearing the
        // pools releases it before the folder is deleted.
        SqliteConnection.ClearAllPools();
        _http.Dispose();
        await _standIn.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Each call builds a new service on the same database. The fixed installation code is the same
    /// for every service built here, so a second service continues the first one's client order
    /// ids. The stop file path lies inside the test folder.
    /// </summary>
    private TradingService Service() => new(_db, _clock, _settings, _secrets,
        new QuoteBook(_clock, async (symbol, ct) => await _okx.FetchQuoteAsync(symbol, ct)), null, null,
        TradingConsent.None, _http, ClientOrderIds.InstallationCode(Guid.Parse("6d1f0c0e-3b7a-4c55-9a41-2f0d8e6b1a77")),
        Path.Combine(_folder, "STOP"), (_, _, _) => Task.FromResult(false), NullLogger.Instance, _standIn.Sockets);

    /// <summary>
    /// The service is started before its jobs are taken and added to a fresh scheduler.
    /// </summary>
    private async Task<(TradingService Service, Scheduler Scheduler)> StartAsync()
    {
        var service = Service();
        await service.StartAsync(_ct);
        var scheduler = new Scheduler(_clock, new EventBus());
        foreach (var job in service.Jobs())
            scheduler.Add(job);
        return (service, scheduler);
    }

    private Task<long> CountAsync(string sql) => _db.ReadAsync(s => s.CountAsync(sql), _ct);

    /// <summary>Moves the clock on and runs what fell due, until the condition holds or five minutes have passed.</summary>
    private async Task RunUntilAsync(Scheduler scheduler, string sql)
    {
        // At most 30 steps of 10 seconds. The loop ends quietly when the count becomes non-zero or
        // the steps run out, so the caller's assertions decide the result.
        for (var i = 0; i < 30 && await CountAsync(sql) == 0; i++)
        {
            _clock.Advance(TimeSpan.FromSeconds(10));
            await scheduler.RunDueAsync(_ct);
        }
    }

    [Fact]
    public async Task La_chiusura_crypto_decide_compra_sul_simulatore_e_registra_le_esecuzioni()
    {
        var (service, scheduler) = await StartAsync();
        using var _ = service;
        Assert.True(service.IsStarted);
        // The two simulators, and no demo account without keys.
        Assert.Equal(["alpaca", "okx"], service.Managers.Select(m => m.Account.Broker).Order());
        // The stage is raised straight in strategy_state, so the decision job will trade
        // crypto_trend on the simulator.
        await _db.WriteAsync(s => s.ExecuteAsync("UPDATE strategy_state SET stage = 'simulation' WHERE strategy = 'crypto_trend'", _ct), _ct);
        await service.SetCapitalAsync("okx", 10_000m, "prova", _ct);

        _clock.Set(Start.AddMinutes(5));
        // Moving five minutes past Start brings the decision job due. A single RunDueAsync must
        // record one engine run and submit planned buys.
        await scheduler.RunDueAsync(_ct);
        Assert.Equal(1, await CountAsync("SELECT COUNT(*) FROM engine_runs WHERE run_key = 'crypto_trend:2026-03-10'"));
        Assert.True(await CountAsync("SELECT COUNT(*) FROM planned_orders WHERE strategy = 'crypto_trend' AND side = 'buy' AND status = 'submitted'") > 0);

        // Fills come from later ticks, so the scheduler is stepped until the first fill appears.
        await RunUntilAsync(scheduler, "SELECT COUNT(*) FROM fills");
        var okx = service.Managers.Single(m => m.Account.Broker == "okx").Account.AccountId;
        var positions = await service.Ledger.PositionsAsync(okx, _ct);
        Assert.NotEmpty(positions);
        Assert.All(positions, p => Assert.Equal("crypto_trend", p.Strategy));
        // The broker's account holds what the ledger does.
        var held = await service.ManagerOf(okx)!.Broker.GetPositionsAsync(_ct);
        foreach (var position in positions)
            Assert.Contains(held, h => h.Quantity == position.Quantity);

        // Snapshots with money invested come from a later job, so the test waits for them
        // separately.
        await RunUntilAsync(scheduler, "SELECT COUNT(*) FROM equity_snapshots WHERE scope = 'strategy' AND strategy = 'crypto_trend' AND invested > 0");
        Assert.True(await CountAsync("SELECT COUNT(*) FROM equity_snapshots WHERE scope = 'strategy' AND strategy = 'crypto_trend' AND invested > 0") > 0);
    }

    [Fact]
    public async Task Al_riavvio_l_acquisto_interrotto_si_annulla_e_si_ripianifica()
    {
        var (first, scheduler) = await StartAsync();
        await _db.WriteAsync(s => s.ExecuteAsync("UPDATE strategy_state SET stage = 'simulation' WHERE strategy = 'crypto_trend'", _ct), _ct);
        await first.SetCapitalAsync("okx", 10_000m, "prova", _ct);
        _clock.Set(Start.AddMinutes(5));
        await scheduler.RunDueAsync(_ct);
        // One tick sends the first step to the simulator, which fills it no sooner than the next one.
        _clock.Advance(first.TickInterval);
        await scheduler.RunDueAsync(_ct);
        Assert.True(await CountAsync("SELECT COUNT(*) FROM orders WHERE status = 'submitted' AND side = 'buy'") > 0);
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM fills"));
        // The first service is disposed while its buy orders are still submitted, leaving work
        // unfinished for the next start.
        first.Dispose();

        _clock.Advance(TimeSpan.FromMinutes(2));
        // Only the new service is kept. Its start must settle what the first one left.
        var (second, _) = await StartAsync();
        using var _ = second;
        var working = await CountAsync("SELECT COUNT(*) FROM executions WHERE status = 'working'");
        var canceled = await CountAsync("SELECT COUNT(*) FROM executions WHERE status = 'canceled' AND reason = 'restart'");
        var replanned = await CountAsync("SELECT COUNT(*) FROM planned_orders WHERE status = 'pending' AND side = 'buy'");
        Assert.Equal((0, true), (working, canceled > 0));
        // Each execution canceled for the restart has its planned buy back in pending, so the
        // counts match.
        Assert.Equal(canceled, replanned);
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM orders WHERE status = 'submitted' AND side = 'buy'"));
    }

    [Fact]
    public async Task Chiavi_sbagliate_il_broker_le_rifiuta()
    {
        using var service = Service();
        var refusal = await Assert.ThrowsAsync<BrokerException>(() => service.TestKeysAsync("okx",
            [OkxStandIn.Key, "chiave-sbagliata", OkxStandIn.Passphrase], _ct));
        Assert.Contains("OKX", refusal.Message);
        var rights = await service.TestKeysAsync("okx", [OkxStandIn.Key, OkxStandIn.Secret, OkxStandIn.Passphrase], _ct);
        Assert.Equal((true, false), (rights.CanTrade, rights.CanWithdraw));
    }
}
