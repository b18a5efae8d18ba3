/*
 * Exercises the settings-side pages on one shared SignedInServer: laboratory trials posted through
 * the form, a position limit set from the risk form, a backup made from the settings page, and
 * pausing and resuming the bot. All tests in SettingsPagesTests share that server, so capital,
 * limits and bot state left by one test are seen by the others. Broker keys get a fixture of their
 * own because saving them restarts the services. Forms go through SignedInServer.PostAsync, whose
 * return value is the redirect target asserted here.
 */
using System.Text.RegularExpressions;
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Stubs;
using Torlefen.Trading;

namespace Torlefen.Tests.Pages;

/// <summary>The laboratory, the risk limits, the backups and the bot's commands on one signed-in server.</summary>
public sealed class SettingsPagesTests(SignedInServer server) : IClassFixture<SignedInServer>
{
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public async Task Trials_planned_from_the_form_run_show_their_verdict_and_compare()
    {
        // 400 daily bars from 2023-01-01, closing at 100 + 0.2·i plus 8·sin(i/15), a wave of about
        // 94 days (30π). Highs and lows sit 1% above and below the close, and volume is 1000.
        var first = new DateOnly(2023, 1, 1);
        // A rising path with a wave on it, so the two averages cross now and then.
        await new ResearchStore(server.Host.Config.Data.Research).WriteAsync("binance", "BTCUSDT", "1d",
            Enumerable.Range(0, 400).Select(i => 100m + i * 0.2m + 8m * (decimal)Math.Sin(i / 15.0)).Select((price, i) =>
                new ResearchBar(new DateTimeOffset(first.AddDays(i).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero), price, price * 1.01m, price * 0.99m, price, 1000m)),
            _ct);
        var ids = new List<Guid>();
        // Two trials against slow 30: a grid of fast 5 and 10, then fast 8 alone.
        foreach (var fast in new[] { "5, 10", "8" })
        {
            // The range starts on day 100 (2023-04-11) and ends on day 399 (2024-02-04), the last
            // bar written above.
            var page = await server.PostAsync("/laboratorio", "/azioni/laboratorio", ("strategia", "sma_cross"), ("origine", "research"),
                ("strumenti", "BTCUSDT"), ("dal", "2023-04-11"), ("al", "2024-02-04"), ("capitale", "10.000"),
                ("griglia_fast", fast), ("griglia_slow", "30"));
            Assert.StartsWith("/laboratorio/", page);
            // The trial id is the rest of the redirect path after /laboratorio/.
            ids.Add(Guid.Parse(page!["/laboratorio/".Length..]));
        }
        var store = new TrialStore(server.Services.Db, server.Host.Clock);
        // Trials finish in the background, so each one is polled every 100 ms. After a minute the
        // token cancels the delay, which throws and fails the test instead of leaving it hanging.
        using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        foreach (var id in ids)
            while (!(await store.GetAsync(id, _ct))!.IsFinished)
                await Task.Delay(100, wait.Token);

        foreach (var id in ids)
        {
            var trial = (await store.GetAsync(id, _ct))!;
            // If the trial did not end as done, its error becomes the failure message.
            Assert.True(trial.Status == TrialStatuses.Done, trial.Error);
            Assert.Contains(Torlefen.Server.LabText.Verdict(trial.Verdict), await server.PageAsync("/laboratorio/" + id));
        }
        Assert.Contains("Confronto tra due test", await server.PageAsync($"/laboratorio/confronto?a={ids[0]}&b={ids[1]}"));
    }

    [Fact]
    public async Task A_position_limit_saved_from_the_form_cuts_the_next_buy()
    {
        var trading = server.Services.Trading!;
        // OKX gets 1000 euro of capital and a maximum position of 5, so the limit comes to 50
        // euro.
        Assert.Equal("/impostazioni?ok=capitale#conti", await server.PostAsync("/impostazioni", "/azioni/capitale/okx", ("euro", "1000")));
        Assert.Equal("/impostazioni?ok=limiti#rischio", await server.PostAsync("/impostazioni", "/azioni/rischio/limiti", ("risk.max_position", "5")));
        // crypto_trend is set to the simulation stage directly in the database before the buy.
        await server.Services.Db.WriteAsync(s => s.ExecuteAsync("UPDATE strategy_state SET stage = 'simulation' WHERE strategy = 'crypto_trend'", _ct), _ct);

        var btc = await new InstrumentCatalog(server.Services.Db, server.Host.Clock).EnsureAsync(
            new InstrumentSpec("okx", "BTC-EUR", "Bitcoin", "crypto", "EUR"), _ct);
        var ask = (await server.Services.MarketData!.Quotes.GetAsync("BTC-EUR", _ct))!.Ask;
        // A tenth of the capital: within the default fifth, past the five per cent now set.
        var manager = trading.Managers.Single(m => m.Account.Broker == "okx");
        // The quantity is worth 100 euro at the ask, rounded to six decimals, with a stop 2% below
        // the ask.
        var (execution, refusal) = await manager.SubmitAsync(new TradeIntent(btc.Id, "crypto_trend", OrderSide.Buy,
            Math.Round(100m / ask, 6), OrderPurpose.Entry, Guid.NewGuid()) { StopLevel = ask * 0.98m }, _ct);

        // The buy is cut down, not refused.
        Assert.Null(refusal);
        var asked = await server.Services.Db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT quantity FROM executions WHERE id = @id", r => r.Money("quantity"), ("id", execution)), _ct);
        // The quantity actually placed is worth between 45 and 55 euro, around the 50 the limit
        // allows, with room for rounding.
        Assert.InRange(asked * ask, 45m, 55m);
    }

    [Fact]
    public async Task A_backup_from_the_settings_lands_in_its_folder_and_lists()
    {
        // The post redirects with an ok parameter whose value is not checked.
        var done = await server.PostAsync("/impostazioni", "/azioni/salvataggio");
        Assert.StartsWith("/impostazioni?ok=", done);
        // Exactly one backup folder must exist; its name is then looked for on the settings page.
        var file = Path.GetFileName(Assert.Single(Directory.GetDirectories(server.Host.Config.Data.Backups)));
        Assert.Contains(file, await server.PageAsync("/impostazioni"));
    }

    [Fact]
    public async Task Pause_and_resume_change_the_bot_and_write_the_diary()
    {
        // Reads the bot state setting again from the store on each call.
        async Task<string> State() => (await server.Services.Settings.GetAsync(SettingsStore.BotState.Key, _ct)).Value!;
        // Pausing from the overview redirects back to /.
        Assert.Equal("/", await server.PostAsync("/", "/azioni/bot/pausa"));
        Assert.Equal("paused", await State());
        // Resuming sends a ritorno field, and the redirect goes to the page it names.
        Assert.Equal("/diario", await server.PostAsync("/diario", "/azioni/bot/riprendi", ("ritorno", "/diario")));
        Assert.Equal("active", await State());
        // Both commands leave their entry in the diary.
        var diary = await server.PageAsync("/diario");
        Assert.Contains("Bot in pausa", diary);
        Assert.Contains("Bot ripartito dalla pausa", diary);
    }
}

/// <summary>Broker keys saved from the settings, on a server of their own: they restart the services.</summary>
public sealed class BrokerKeysTests(SignedInServer server) : IClassFixture<SignedInServer>
{
    [Fact]
    public async Task Keys_saved_for_the_OKX_demo_account_restart_the_services_with_it()
    {
        // The three OKX fields are filled from OkxStandIn's Key, Secret and Passphrase.
        var saved = await server.PostAsync("/impostazioni", "/azioni/chiavi/okx",
            ("OKX_API_KEY", OkxStandIn.Key), ("OKX_API_SECRET", OkxStandIn.Secret), ("OKX_API_PASSPHRASE", OkxStandIn.Passphrase));
        Assert.Equal("/impostazioni?ok=chiavi#conti", saved);
        // Saving keys restarts the services, so the test waits for Ready before it reads Services
        // again.
        await server.Host.WaitForAsync(Torlefen.Server.HostMode.Ready, TimeSpan.FromSeconds(30));
        // An OKX account in the demo environment is now among the managers.
        Assert.Contains(server.Services.Trading!.Managers, m => m.Account is { Broker: "okx", Environment: TradingEnvironments.Demo });
        // The OKX strategies trade under it from then on.
        var onDemo = await server.Services.Db.ReadAsync(s => s.QueryAsync(
            "SELECT s.strategy FROM strategy_state s JOIN accounts a ON a.id = s.account_id WHERE a.broker = 'okx' AND a.environment = 'demo'",
            r => r.Text("strategy")));
        // Every OKX strategy in StrategyNames.Base, and no other, is on the demo OKX account; both
        // lists are sorted, so their order does not matter.
        Assert.Equal(StrategyNames.Base.Where(b => b.Broker == "okx").Select(b => b.Strategy).Order(), onDemo.Order());
    }
}
