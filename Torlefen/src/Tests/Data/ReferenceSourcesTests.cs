/*
 * Checks the reference-data refreshes and the monthly Binance import against in-process servers
 * from StandIn.Start that read the test's manual clock. Each refresh reports success as a bool and
 * records a state for its source, which the test reads back. The import reports its bar count, its
 * first and last bar, and its notes.
 */
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Stubs;

namespace Torlefen.Tests.Data;

/// <summary>The reference sources and the Binance import against the stand-in of the outside servers (stubs/).</summary>
public sealed class ReferenceSourcesTests : IAsyncLifetime
{
    /// <summary>
    /// The folder is only named here; DisposeAsync removes it only if something created it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "torlefen-reference-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The clock never moves in these tests; the servers read it through the delegate given at
    /// start.
    /// </summary>
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 1, 20, 10, 0, 0, TimeSpan.Zero));
    private InProcessStandIn _stand = null!;

    public Task InitializeAsync()
    {
        _stand = StandIn.Start(() => _clock.UtcNow);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _stand.DisposeAsync();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Cambi_calendario_fred_trimestrali_e_umore_si_rinfrescano()
    {
        await using var db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = Path.Combine(_folder, "torlefen.sqlite3") });
        await Migrations.MigrateAsync(db, _clock, cancellationToken: CancellationToken.None);
        var http = new HttpClient(_stand.Handler);
        var keys = new Dictionary<string, string> { ["FRED_API_KEY"] = "0123456789abcdef0123456789abcdef", ["FINNHUB_API_KEY"] = "abcdefghij0123456789" };
        // Keys come from the dictionary by name, and a name it lacks yields null.
        var sources = new ReferenceSources(new ApiHttp(http, _clock, "Rete"), db, _clock, new SettingsStore(db, _clock, new EventBus()),
            (name, _) => Task.FromResult<string?>(keys.GetValueOrDefault(name)), new OkxClient(http, _clock));

        // Each refresh returns true when it succeeded.
        Assert.True(await sources.RefreshFxAsync(CancellationToken.None));
        Assert.True(await sources.RefreshCalendarAsync(CancellationToken.None));
        Assert.True(await sources.RefreshFredAsync(CancellationToken.None));
        Assert.True(await sources.RefreshEarningsAsync(new HashSet<string> { "AAPL", "MSFT", "JPM" }, CancellationToken.None));
        Assert.True(await sources.RefreshMoodAsync(CancellationToken.None));

        // The first refresh loads the whole history; the last rate is Monday's, as today's is fixed at 16:00 CET.
        Assert.Equal(new DateOnly(2026, 1, 19), (await new FxStore(db, _clock).LatestAsync("EUR", "USD", CancellationToken.None))!.Date);
        var states = await sources.StatesAsync(CancellationToken.None);
        // Ordinal ordering keeps the comparison independent of culture. Exactly these eight
        // sources must have a state after the five refreshes.
        Assert.Equal(["alternative.me", "cboe", "central_banks", "ecb", "finnhub", "forexfactory", "fred", ReferenceSources.OkxDerivatives],
            states.Select(s => s.Source).Order(StringComparer.Ordinal));
        Assert.All(states, s => Assert.Null(s.LastError));
    }

    [Fact]
    public async Task Binance_importa_il_mese_pubblicato_e_si_ferma_a_quello_in_corso()
    {
        var importer = new BinanceImporter(new ApiHttp(new HttpClient(_stand.Handler), _clock, "Binance"), new ResearchStore(_folder), _clock);

        // Starting from the month given, the import also tries the next month, as the note below
        // shows.
        var result = await importer.ImportAsync("BTCUSDT", "1d", 2025, 12, CancellationToken.None);

        // December's archive is checked against its checksum and lands; January is not published yet.
        Assert.Equal(31, result.Bars);
        Assert.Equal(new DateTimeOffset(2025, 12, 1, 0, 0, 0, TimeSpan.Zero), result.First);
        Assert.Equal(new DateTimeOffset(2025, 12, 31, 0, 0, 0, TimeSpan.Zero), result.Last);
        // The next month is the clock's current one, and it is reported as not yet published
        // rather than failing the import.
        Assert.Equal(["2026-01: archivio non ancora pubblicato"], result.Notes);
    }
}
