/*
 * Exercises the backtest laboratory end to end on a temporary SQLite database and research folder.
 * Trials are planned first, then one background worker works the queue until it is cancelled, and
 * each outcome is read back from the trial store. Plan validation is checked case by case against
 * the error code each bad request should raise. Walk-forward validation is checked on a return
 * series with no spread. Each test gets its own temporary folder, which is removed on disposal.
 */
using Microsoft.Data.Sqlite;
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Strategies;

namespace Torlefen.Tests.Backtest;

public sealed class LaboratoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so every test gets its own folder, and Dispose
    /// removes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("torlefen-lab-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the
        // recursive delete fail, so the pools are emptied first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Le_prove_in_coda_arrivano_a_fine_una_alla_volta()
    {
        var clock = new SystemClock();
        await using var db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = Path.Combine(_dir, "torlefen.db") });
        // Migration builds the schema that InstrumentCatalog, BarStore and TrialStore read and
        // write below.
        await Migrations.MigrateAsync(db, clock, null, CancellationToken.None);
        var research = Path.Combine(_dir, "ricerca");
        var first = new DateOnly(2023, 1, 1);
        // A rising path with a wave on it, so the two averages cross now and then.
        var prices = Enumerable.Range(0, 400).Select(i => (Day: first.AddDays(i), Price: 100m + i * 0.2m + 8m * (decimal)Math.Sin(i / 15.0))).ToList();
        // The same 400 closes are written twice: as research bars for the Research source and as
        // daily bars in the database for the Database source. Each has its high 1 % above and its
        // low 1 % below the close, so both sources see the same prices.
        await new ResearchStore(research).WriteAsync("binance", "BTCUSDT", "1d", prices.Select(p =>
            new ResearchBar(new DateTimeOffset(p.Day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero), p.Price, p.Price * 1.01m, p.Price * 0.99m, p.Price, 1000m)),
            CancellationToken.None);
        var btc = await new InstrumentCatalog(db, clock).EnsureAsync(new InstrumentSpec("okx", "BTC-EUR", "Bitcoin", "crypto", "EUR"), CancellationToken.None);
        await new BarStore(db, clock).UpsertDailyAsync(btc.Id, prices.Select(p =>
            new DailyBar(p.Day, (double)p.Price, (double)p.Price * 1.01, (double)p.Price * 0.99, (double)p.Price, 1000)), "okx", CancellationToken.None);

        var lab = new Laboratory(db, clock, research);
        // There is one fast/slow pair per fast value: 5 with 30 and 10 with 30 give the two
        // variants each report is expected to hold.
        var grid = new Dictionary<string, IReadOnlyList<decimal>> { ["fast"] = [5m, 10m], ["slow"] = [30m] };
        // Testing from day 100 to day 399 leaves a hundred days of history before the window, more
        // than the slow value of 30 needs.
        var request = new TrialRequest("sma_cross", TrialSources.Research, "binance", ["BTCUSDT"], first.AddDays(100), first.AddDays(399), 10_000m, grid);
        // The first has no history at all: it fails, and the queue goes on.
        var trials = new List<Trial>();
        // Planning only records the three trials; none of them runs until the worker starts below.
        foreach (var r in new[] { request with { Symbols = ["ETHUSDT"] }, request, request with { Source = TrialSources.Database, Venue = "okx", Symbols = ["BTC-EUR"] } })
            trials.Add(await lab.PlanAsync(r, CancellationToken.None));

        using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // RunAsync keeps going until its token is cancelled, so the test polls the store rather
        // than awaiting the worker.
        var worker = lab.RunAsync(stop.Token);
        var store = new TrialStore(db, clock);
        // Trials run one at a time in planning order, so once the last one is finished the others
        // are too. The worker completing early also ends the wait. If the queue gets stuck, the
        // two-minute token makes the delay throw instead of hanging.
        while (!worker.IsCompleted && !(await store.GetAsync(trials[^1].Id, CancellationToken.None))!.IsFinished)
            await Task.Delay(100, stop.Token);
        await stop.CancelAsync();
        // Cancellation is the only way the worker is expected to end.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => worker);

        var failed = (await store.GetAsync(trials[0].Id, CancellationToken.None))!;
        // A failed trial carries no verdict.
        Assert.Equal((TrialStatuses.Failed, null), (failed.Status, failed.Verdict));
        Assert.Contains("storico di ricerca", failed.Error);
        foreach (var trial in trials.Skip(1))
        {
            var done = (await store.GetAsync(trial.Id, CancellationToken.None))!;
            Assert.True(done.Status == TrialStatuses.Done, done.Error);
            var report = BacktestReport.FromJson((await store.ReportJsonAsync(trial.Id, CancellationToken.None))!);
            // The verdict stored on the trial must agree with the Passed flag of the report saved
            // alongside it.
            Assert.Equal(report.Passed ? TrialVerdicts.Passed : TrialVerdicts.Rejected, done.Verdict);
            Assert.Equal(2, report.Variants.Count);
            // Progress is only tracked while a trial runs; a finished trial has none.
            Assert.Null(lab.Progress(trial.Id));
        }
    }

    [Fact]
    public void BuildPlan_rifiuta_ogni_richiesta_sbagliata_con_il_suo_codice()
    {
        var now = DateTimeOffset.UtcNow;
        // This request is valid; each case below changes one field so that exactly one check
        // should trip.
        var ok = new TrialRequest("sma_cross", TrialSources.Database, "okx", ["BTC-EUR"],
            new DateOnly(2024, 1, 1), new DateOnly(2024, 12, 31), 10_000m);
        static IReadOnlyDictionary<string, IReadOnlyList<decimal>> Grid(string name, params decimal[] values) =>
            new Dictionary<string, IReadOnlyList<decimal>> { [name] = values };
        // Limits shown by the cases: 61 symbols is too many; capitals of 0.5 and 10,000,001 are
        // out of range; a grid key the family does not know is refused; so are a fast value of 1
        // and a fractional 10.5. The Database source with venue binance is reported as a Source
        // error.
        var cases = new (string Code, TrialRequest Request)[]
        {
            (TrialRequestErrors.Strategy, ok with { Strategy = "nessuna" }),
            (TrialRequestErrors.Source, ok with { Source = "altrove" }),
            (TrialRequestErrors.Source, ok with { Venue = "binance" }),
            (TrialRequestErrors.Symbols, ok with { Symbols = [] }),
            (TrialRequestErrors.Symbols, ok with { Symbols = Enumerable.Range(0, 61).Select(i => "S" + i).ToList() }),
            (TrialRequestErrors.Dates, ok with { To = ok.From }),
            (TrialRequestErrors.Capital, ok with { InitialCapital = 0.5m }),
            (TrialRequestErrors.Capital, ok with { InitialCapital = 10_000_001m }),
            (TrialRequestErrors.Grid, ok with { Grid = Grid("lenta", 30m) }),
            (TrialRequestErrors.Grid, ok with { Grid = Grid("fast", 1m) }),
            (TrialRequestErrors.Grid, ok with { Grid = Grid("fast", 10.5m) }),
            // Fast at or above every slow value: the family accepts no combination.
            (TrialRequestErrors.Combinations, ok with { Grid = Grid("fast", 200m) }),
            // 15 × 14 combinations, all accepted.
            (TrialRequestErrors.Combinations, ok with
            {
                Grid = new Dictionary<string, IReadOnlyList<decimal>>
                {
                    ["fast"] = [.. Enumerable.Range(2, 15).Select(i => (decimal)i)],
                    ["slow"] = [.. Enumerable.Range(20, 14).Select(i => (decimal)i)],
                },
            }),
        };
        // Each case must throw TrialRequestException with the matching Code. In the large grid
        // fast runs from 2 to 16 and slow from 20 to 33, so all 210 pairs are valid, yet that many
        // is still refused.
        foreach (var (code, request) in cases)
            Assert.Equal(code, Assert.Throws<TrialRequestException>(() => Laboratory.BuildPlan(request, now)).Code);

        // Without a grid the family's own is written into the plan, with the three cost levels.
        var (plan, variants) = Laboratory.BuildPlan(ok, now);
        // Nine variants are expected from the family's default grid.
        Assert.Equal(9, variants);
        Assert.Equal([10m, 20m, 30m], plan.Grid["fast"]);
        Assert.Equal([1m, 2m, 3m], plan.CostMultipliers);
    }

    [Fact]
    public void Una_serie_senza_dispersione_ha_Sharpe_zero()
    {
        // Every bar returns the same 0.07 %: what rounding leaves in the sums is no spread.
        var flat = Validation.WalkForward([new Variant(0, new StrategyParameters([]), [])], [Enumerable.Repeat(0.0007, 100).ToArray()])!;
        // Each window, and the series as a whole, must report a Sharpe of exactly 0. Otherwise a
        // near-zero standard deviation from floating-point residue would produce a huge ratio.
        Assert.All(flat.Windows, w => Assert.Equal(0, w.TestSharpe));
        Assert.Equal(0, flat.Sharpe);
    }
}
