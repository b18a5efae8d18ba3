using System.Globalization;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Demo;
using Torlefen.Platform;
using Torlefen.Trading;

namespace Torlefen.Tests.Demo;

/// <summary>The demo's own data, seeded into a fresh SQLite and read back as the pages read it.</summary>
public sealed class DemoSeedTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlefen-demo-").FullName;
    private readonly ManualClock _clock = new(DemoMode.Now);

    [Fact]
    public async Task SeededBooksPositionsAndDiaryAgreeWithTheDemoFigures()
    {
        var data = new DataDirectory(_folder);
        data.Ensure();
        await using var db = Database.Open(DemoMode.Config(data).Db!);
        await Migrations.MigrateAsync(db, _clock);
        await DemoMode.SeedAsync(db, data, _clock);
        using var aggregates = DemoMode.ReadAggregates(data)!;

        var ledger = new Ledger(db, _clock);
        var positions = await ledger.PositionsAsync();
        Assert.Equal(10, positions.Count);
        Assert.All(positions, p => Assert.True(p.StopPrice < p.LastPrice));

        // The rate the shell shows is the one the books are valued at.
        var rate = (await new FxStore(db, _clock).LatestAsync("EUR", "USD", default))!.Rate;
        Assert.Equal(rate, decimal.Parse(aggregates.RootElement.GetProperty("cambio_eur_usd").GetString()!, CultureInfo.InvariantCulture));

        // The books valued now, as the engine's equity book does, come to the seeded last day:
        // the total and each strategy, in euro.
        _clock.Advance(TimeSpan.FromMinutes(1));
        await new EquityBook(db, _clock, ledger, new FxStore(db, _clock)).TakeAsync(default);
        var shots = await db.ReadAsync(s => s.QueryAsync(
            "SELECT taken_at, scope, strategy, currency, equity FROM equity_snapshots WHERE scope IN ('total', 'strategy') ORDER BY taken_at",
            r => (At: r.Moment("taken_at"), Scope: r.Text("scope"), Strategy: r.TextOrNull("strategy"), Currency: r.Text("currency"), Equity: r.Money("equity"))));
        var valued = shots.Where(s => s.At == _clock.UtcNow).ToList();
        var seeded = shots.Where(s => s.At == DemoMode.Now).ToList();
        Assert.Equal(4, valued.Count);
        foreach (var shot in valued)
        {
            var euro = shot.Currency == "USD" ? shot.Equity / rate : shot.Equity;
            Assert.Equal(seeded.Single(s => s.Scope == shot.Scope && s.Strategy == shot.Strategy).Equity, Math.Round(euro, 2));
        }

        // The overview's last actions are the diary's latest entries.
        var journal = await db.ReadAsync(s => s.QueryAsync("SELECT message FROM journal ORDER BY occurred_at DESC LIMIT 3", r => r.Text("message")));
        var shown = aggregates.RootElement.GetProperty("panoramica").GetProperty("ultime_azioni").EnumerateArray()
            .Select(a => a.GetProperty("testo").GetString()!).ToList();
        Assert.Equal(journal, shown);
    }

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }
}
