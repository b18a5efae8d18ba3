/*
 * Drives the market data service against the in-process servers from StandIn.Start, each test on a
 * freshly migrated SQLite file. Jobs are looked up by name in Jobs() and run directly in a chosen
 * order. The live stream is started through RunAsync and watched by polling until a condition
 * holds. Secrets saved in the database carry over from one service to the next, which the restart
 * test relies on. A clock that jumps on every wait keeps rate-limited collection from taking real
 * time.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Stubs;

namespace Torlefen.Tests.Data;

/// <summary>The collection and the live stream against the stand-in, on a migrated SQLite.</summary>
public sealed class MarketDataServiceTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("torlefen-market-").FullName;
    /// <summary>
    /// A fixed start makes Today, and all the day arithmetic below, independent of when the test
    /// runs.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 4, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Today is the UTC date of Start.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(Start.UtcDateTime);
    private Database _db = null!;

    public async Task InitializeAsync()
    {
        _db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = Path.Combine(_dir, "torlefen.db") });
        await Migrations.MigrateAsync(_db, SystemClock.Instance, null, CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // The database is disposed and the pools cleared before the folder is deleted, so no
        // connection still holds the file.
        await _db.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Un_giro_della_raccolta_riempie_strumenti_storico_universo_e_riferimenti()
    {
        var clock = new JumpClock(Start);
        await using var standIn = StandIn.Start(() => clock.UtcNow);
        var market = await ServiceAsync(clock, standIn, keys: true);
        // The jobs run in this order, one after another, each awaited to completion.
        await RunAsync(market, "dati-strumenti", "dati-storico", "dati-storico-azioni", "dati-riferimento");

        var catalog = new InstrumentCatalog(_db, clock);
        var bars = new BarStore(_db, clock);
        var btc = (await catalog.FindAsync("okx", "BTC-EUR", default))!;
        // History must run from HistoryFrom up to yesterday; no daily bar for today is expected.
        Assert.Equal(MarketDataService.HistoryFrom, await bars.FirstDayAsync(btc.Id, default));
        Assert.Equal(Today.AddDays(-1), await bars.LastDayAsync(btc.Id, default));
        // The Nasdaq directory marks the fund that the asset list does not.
        Assert.True((await catalog.FindAsync("alpaca", "SPY", default))!.Spec.IsFund);
        var aapl = (await catalog.FindAsync("alpaca", "AAPL", default))!;
        Assert.Equal(Today.AddDays(-1), await bars.LastDayAsync(aapl.Id, default));
        // After these jobs the US calendar must cover today.
        Assert.True(market.UsCalendar.Covers(Today));
        Assert.NotNull(market.LastHistoryRun);
        Assert.NotEmpty(await new UniverseStore(_db, clock).AsOfAsync(Universes.Crypto, Today, default));
        Assert.NotEmpty(await new UniverseStore(_db, clock).AsOfAsync(Universes.Equity, Today, default));
        Assert.NotNull(await new FxStore(_db, clock).LatestAsync("EUR", "USD", default));
        // Each table must have at least one row after a single round; the table name is the
        // assertion message, so a failure says which table.
        foreach (var table in new[] { "calendar_events", "market_mood", "universe_members", "spread_samples" })
            Assert.True(await _db.ReadAsync(s => s.CountAsync($"SELECT COUNT(*) FROM {table}")) > 0, table);

        var states = (await new SourceStateStore(_db, clock).ListAsync(default)).ToDictionary(s => s.Source);
        // Each of these sources must be enabled, with no last error and a recorded success; the
        // name labels any failure.
        foreach (var source in new[] { "okx", "alpaca", "storico", "storico_azioni", "ecb", "forexfactory", "fred", "finnhub", "alternative.me", "cboe", "okx_derivatives" })
            Assert.True(states.TryGetValue(source, out var state) && state is { Enabled: true, LastError: null, LastSuccessAt: not null }, source);
    }

    [Fact]
    public async Task Una_lacuna_nello_storico_diventa_un_problema_dei_dati_e_si_riprende()
    {
        var clock = new JumpClock(Start);
        await using var standIn = StandIn.Start(() => clock.UtcNow);
        // The service is built without keys, which the final Alpaca assertion relies on.
        var market = await ServiceAsync(clock, standIn, keys: false);
        await RunAsync(market, "dati-strumenti", "dati-storico");
        var btc = (await new InstrumentCatalog(_db, clock).FindAsync("okx", "BTC-EUR", default))!;
        var bars = new BarStore(_db, clock);
        // This makes two holes: one five days back inside the history, and one at yesterday, the
        // last stored day.
        await bars.DeleteDailyAsync(btc.Id, Today.AddDays(-5), default);
        await bars.DeleteDailyAsync(btc.Id, Today.AddDays(-1), default);

        // A second history run must find the inner hole and fill it again.
        await RunAsync(market, "dati-storico");

        // Exactly one issue is expected: a gap starting at midnight of the inner hole and already
        // marked Recovered, with the bar for that day back in place.
        var issue = Assert.Single(await new DataIssueStore(_db, clock).SinceAsync(Start.AddDays(-1), default));
        Assert.Equal((IssueKinds.Gap, IssueStatus.Recovered, btc.Id), (issue.Kind, issue.Status, issue.InstrumentId!.Value));
        Assert.Equal(QualityChecks.Midnight(Today.AddDays(-5)), issue.StartsAt);
        Assert.Single(await bars.DailyAsync(btc.Id, Today.AddDays(-5), Today.AddDays(-5), default));
        // Without the keys, Alpaca says it is off rather than failing.
        Assert.Contains(await new SourceStateStore(_db, clock).ListAsync(default), s => s is { Source: "alpaca", Enabled: false });
    }

    [Fact]
    public async Task Il_flusso_dal_vivo_rende_fresco_lo_strumento_e_scrive_il_minuto()
    {
        // Here time moves only when the test advances it below, one minute per attempt.
        var clock = new ManualClock(Start);
        await using var standIn = StandIn.Start(() => clock.UtcNow);
        var market = await ServiceAsync(clock, standIn, keys: false);
        await RunAsync(market, "dati-strumenti");
        var btc = (await new InstrumentCatalog(_db, clock).FindAsync("okx", "BTC-EUR", default))!;

        using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        var running = market.RunAsync(stop.Token);
        // Wait until the live stream holds a fresh price for BTC-EUR and reports being connected.
        await UntilAsync(() => Task.FromResult(market.Freshness.IsFresh(btc.Id) && market.LiveConnected), stop.Token);
        // The next minute closes the bar that was forming, once the candle socket has seen it form.
        await UntilAsync(async () =>
        {
            // Each attempt advances one minute, then gives the service 1.5 real seconds to close
            // and store the bar.
            clock.Advance(TimeSpan.FromMinutes(1));
            await Task.Delay(1500, stop.Token);
            // The wait ends once a stored minute bar at or after Start exists.
            return await new BarStore(_db, clock).LastMinuteAsync(btc.Id, default) is { } last && last >= Start;
        }, stop.Token);
        Assert.True((await market.Quotes.GetAsync("BTC-EUR", default))!.Bid > 0);

        await stop.CancelAsync();
        // Cancelling must end RunAsync with OperationCanceledException. A hang past 30 seconds
        // raises TimeoutException instead, which fails the assertion.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task Le_chiavi_di_Alpaca_salvate_dopo_il_primo_avvio_riempiono_il_suo_elenco_al_riavvio()
    {
        var clock = new ManualClock(Start);
        await using var standIn = StandIn.Start(() => clock.UtcNow);
        await RunAsync(await ServiceAsync(clock, standIn, keys: false), "dati-strumenti");
        var catalog = new InstrumentCatalog(_db, clock);
        // Without keys, the first round lists no Alpaca instruments.
        Assert.Empty(await catalog.ListAsync("alpaca", default));

        // A second service over the same database, now with the keys saved, sees what a restart
        // would see.
        var market = await ServiceAsync(clock, standIn, keys: true);
        using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        var running = market.RunAsync(stop.Token);
        // The Alpaca list must appear through RunAsync alone, without running the instruments job
        // by hand.
        await UntilAsync(async () => await catalog.FindAsync("alpaca", "AAPL", default) is not null, stop.Token);

        await stop.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    private async Task<MarketDataService> ServiceAsync(IClock clock, InProcessStandIn standIn, bool keys)
    {
        var bus = new EventBus();
        // Secrets are kept in the database through SecretStore, so a later service on the same
        // database reads the keys saved here.
        var secrets = new SecretStore(_db, clock, new byte[32]);
        if (keys)
        {
            await secrets.SetAsync("ALPACA_API_KEY", AlpacaStandIn.KeyId, "test");
            await secrets.SetAsync("ALPACA_API_SECRET", AlpacaStandIn.Secret, "test");
            await secrets.SetAsync("FRED_API_KEY", new string('a', 32), "test");
            await secrets.SetAsync("FINNHUB_API_KEY", new string('b', 20), "test");
        }
        // HTTP requests and sockets both go to the same in-process servers.
        return new MarketDataService(_db, clock, bus, new SettingsStore(_db, clock, bus), secrets,
            standIn.Handler, null, null, Path.Combine(_dir, "ricerca"), NullLogger.Instance, standIn.Sockets);
    }

    private static async Task RunAsync(MarketDataService market, params string[] names)
    {
        // Single throws if no job, or more than one, has the given name, so a renamed job fails
        // loudly.
        foreach (var name in names)
            await market.Jobs().Single(j => j.Name == name).Run(CancellationToken.None);
    }

    private static async Task UntilAsync(Func<Task<bool>> done, CancellationToken cancellationToken)
    {
        // This polls every 100 ms. Apart from done returning true, the only way out is
        // cancellation, which Task.Delay throws.
        while (!await done())
            await Task.Delay(100, cancellationToken);
    }

    /// <summary>A clock whose waits end at once, moving it to when they were due: rate limits cost no time.</summary>
    private sealed class JumpClock(DateTimeOffset start) : IClock
    {
        /// <summary>
        /// The lock guards _now, since service tasks may read and wait on the clock at the same
        /// time.
        /// </summary>
        private readonly Lock _gate = new();
        private DateTimeOffset _now = start;

        public DateTimeOffset UtcNow { get { lock (_gate) return _now; } }

        public Task WaitUntilAsync(DateTimeOffset dueUtc, CancellationToken cancellationToken)
        {
            // The clock only moves forward: at 12:00, a wait until 12:05 sets it to 12:05 and
            // returns at once, while a wait until 11:59 leaves it at 12:00.
            lock (_gate) if (dueUtc > _now) _now = dueUtc;
            return Task.CompletedTask;
        }
    }
}
