using System.Net;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Trading;

namespace Torlefen.Tests.Pages;

/// <summary>The overview, accounts, trades and strategies on one signed-in server.</summary>
public sealed class OverviewPagesTests(SignedInServer server) : IClassFixture<SignedInServer>
{
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public async Task The_overview_and_the_exports_show_what_the_ledger_holds()
    {
        var services = server.Services;
        var trading = services.Trading!;
        var okx = trading.Managers.Single(m => m.Account.Broker == "okx").Account.AccountId;
        var clock = server.Host.Clock;
        // A coin no market quotes, so that no mark of the engine moves the price written here.
        var coin = await new InstrumentCatalog(services.Db, clock).EnsureAsync(
            new InstrumentSpec("okx", "TLF-EUR", "Prova", "crypto", "EUR"), _ct);
        await trading.Ledger.RecordCapitalAsync(okx, "crypto_trend", 10_000m, "EUR", null, _ct);
        // One round trip closed at a gain, then a position still open.
        var now = clock.UtcNow;
        foreach (var (id, side, quantity, price) in new[] { ("e1", OrderSide.Buy, 0.1m, 50_000m), ("e2", OrderSide.Sell, 0.1m, 51_000m), ("e3", OrderSide.Buy, 0.05m, 51_000m) })
            await trading.Ledger.RecordFillAsync(new LedgerFill(okx, coin.Id, "crypto_trend", id, side, quantity, price, 0m, "EUR", now), _ct);
        await trading.Ledger.MarkAsync(coin.Id, 52_000m, _ct);
        await new EquityBook(services.Db, clock, trading.Ledger, new FxStore(services.Db, clock)).TakeAsync(_ct);

        var overview = await server.PageAsync("/");
        Assert.Contains("10.150,00", overview);
        Assert.Contains("Prossime mosse", overview);
        Assert.Contains("Chiusura giornaliera crypto", overview);
        Assert.Contains("TLF-EUR;Prova;okx;crypto_trend;0,05;51000;52000;EUR;2600;50;",
            await server.PageAsync("/api/conti/posizioni.csv"));
        Assert.Contains(";TLF-EUR;Prova;crypto_trend;OKX simulatore;0,1;50000;51000;EUR;100;100;0;",
            await server.PageAsync("/api/operazioni.csv"));
    }

    [Fact]
    public async Task A_stage_chosen_on_the_strategies_page_is_stored_and_shown()
    {
        var stages = server.Services.Trading!.Stages;
        // A passed qualification at the first start brings the strategy into simulation.
        await stages.ApplyQualificationAsync(StrategyNames.EquityMeanrev,
            new Qualification { Passed = true, Verdict = "Superato", Report = "Prova" }, _ct);
        Assert.Equal("/strategie?ok=osservazione", await server.PostAsync("/strategie", "/azioni/strategie/equity_meanrev/osservazione"));
        Assert.Equal("observation", (await stages.GetAsync(StrategyNames.EquityMeanrev, _ct))!.Stage);
        // Shown in observation, with the way back open to a passed qualification.
        Assert.Contains("/azioni/strategie/equity_meanrev/simulazione", await server.PageAsync("/strategie"));

    }

    [Fact]
    public async Task An_absence_is_told_once_and_goes_once_seen()
    {
        var host = server.Host;
        // The last sign of life an hour ago: the next start of the services finds the silence.
        await server.Services.Db.WriteAsync(s => s.ExecuteAsync("UPDATE diagnostic_samples SET taken_at = @t", _ct,
            ("t", host.Clock.UtcNow.AddHours(-1))), _ct);
        await host.RestartServicesAsync(_ct);
        await host.WaitForAsync(Torlefen.Server.HostMode.Ready, TimeSpan.FromSeconds(30));

        var overview = await server.PageAsync("/");
        var seen = System.Text.RegularExpressions.Regex.Matches(overview, "/azioni/assenza/([0-9a-f-]+)/vista");
        Assert.Single(seen);
        Assert.Equal("/", await server.PostAsync("/", seen[0].Value));
        Assert.DoesNotContain("/azioni/assenza/", await server.PageAsync("/"));
    }
}
