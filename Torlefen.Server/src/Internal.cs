using System;
using System.Globalization;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Platform;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary><c>torlefen soak</c> — the longer stability run.</summary>
internal static class SoakCommand
{
    private const string Usage =
        "Uso: torlefen soak [--from AAAA-MM-GGTHH:MMZ] [--to AAAA-MM-GGTHH:MMZ] [--hours 48] [--out file.md]\n" +
        "     senza --from la prova è delle ultime --hours ore fino a --to (o adesso).\n" +
        "Opzioni comuni: [--platform docker|desktop] [--data-dir <cartella>]";

    /// <summary>Prints the report in Markdown (or writes it to --out): 0 when every check passed, 1 when not or
    /// when the configuration is incomplete, 2 on a bad command line.</summary>
    public static async Task<int> RunAsync(string[] args, TextWriter? output = null,
        IReadOnlyDictionary<string, string?>? environment = null)
    {
        var writer = output ?? Console.Out;
        DateTimeOffset? from = null, to = null;
        var hours = 48;
        string? file = null;
        for (var i = 1; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            var known = args[i] switch
            {
                "--from" => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var f) && (from = f) is not null,
                "--to" => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) && (to = t) is not null,
                "--hours" => int.TryParse(value, CultureInfo.InvariantCulture, out hours) && hours > 0,
                "--out" => (file = value) is not null,
                // The common options are read by ServerOptions below.
                "--platform" or "--data-dir" => value is not null,
                _ => false,
            };
            if (!known)
            {
                await writer.WriteLineAsync(Usage).ConfigureAwait(false);
                return 2;
            }
            i++;
        }

        environment ??= ServerApp.ReadEnvironment();
        var config = ServerOptions.Parse(args, environment).LoadConfig(environment);
        if (!config.IsComplete)
        {
            await writer.WriteLineAsync("La configurazione d'avvio non è completa: avvia prima il server una volta.").ConfigureAwait(false);
            return 1;
        }
        var end = to ?? DateTimeOffset.UtcNow;
        var minimum = TimeSpan.FromHours(hours);
        var database = Torlefen.Db.Database.Open(config.Db!, false);
        await using (database.ConfigureAwait(false))
        {
            var report = await Torlefen.Supervision.SoakReporter.BuildAsync(database, from ?? end - minimum, end,
                minimum, config.TimeZone).ConfigureAwait(false);
            var markdown = report.Markdown(config.TimeZone);
            if (file is null) await writer.WriteLineAsync(markdown).ConfigureAwait(false);
            else await File.WriteAllTextAsync(file, markdown).ConfigureAwait(false);
            return report.Passed ? 0 : 1;
        }
    }
}

/// <summary>
/// One strategy as the shell shows it: its stage, rules, account, results, open positions,
/// equity curve and the requirements it still has to meet.
/// </summary>
internal sealed record StrategyCard(
    StrategyStage Stage, string Name, string Description, IReadOnlyList<string> Rules,
    string Account, string Currency, decimal CapitalEur, decimal ResultEur, decimal ResultPercent,
    decimal WorstFall, int Closed, int Winners, IReadOnlyList<string> Open,
    IReadOnlyList<(DateTimeOffset Stage, decimal ResultEur)> Curve,
    IReadOnlyList<Requirement> Requirements, string Phrase, int? DaysToGo,
    IReadOnlyList<string> Summary, decimal? TwinGap)
{
    // var(--s-<kebab>): the strategy key's underscore becomes a hyphen.
    public string Color => "var(--s-" + Stage.Strategy.Replace('_', '-') + ")";

    // True when every requirement is met.
    public bool AllMet => Requirements.All(r => r.Met);
}

/// <summary>
/// What the shell reads beyond its tables. In demo mode the EUR/USD rate
/// (<c>cambio_eur_usd</c>) and the data age (<c>dati_aggiornati_secondi</c>) come from the
/// demo's JSON file.
/// </summary>
internal sealed class ShellData
{
    private readonly TorlefenHost _host;
    private readonly IClock _clock;
    private decimal? _demoRate;
    private int? _demoAge;

    public ShellData(TorlefenHost host, IClock clock)
    {
        _host = host;
        _clock = clock;
    }

    public bool IsDemo => _host.IsDemo;
    public TimeZoneInfo Zone => _host.Config.TimeZone;
    public DateTimeOffset Now => _clock.UtcNow;

    public async Task<ShellSnapshot> SnapshotAsync(CancellationToken cancellationToken = default)
    {
        var services = _host.Services;
        var bot = "active";
        var currency = "EUR";
        var theme = "auto";
        // Without services the snapshot keeps the defaults: active, EUR and auto theme.
        if (services is not null)
        {
            bot = (await services.Settings
                      .GetAsync(SettingsStore.BotState.Key, cancellationToken)
                      .ConfigureAwait(false)).Value;
            currency = (await services.Settings
                           .GetAsync(SettingsStore.Currency.Key, cancellationToken)
                           .ConfigureAwait(false)).Value;
            theme = (await services.Settings
                        .GetAsync(SettingsStore.Theme.Key, cancellationToken)
                        .ConfigureAwait(false)).Value;
        }

        // Any state other than paused or stopped, including an unknown one, shows as active.
        var (label, detail) = bot switch
        {
            "paused" => ("Bot in pausa", "In pausa"),
            "stopped" => ("Bot fermo", "Fermo"),
            _ => ("Bot attivo", "Attivo"),
        };

        // The demo file's age wins when present. Otherwise it is the seconds since the last check,
        // truncated (12.9 s gives 12) and clamped at zero, so a last check stamped later than the
        // clock gives 0 rather than a negative age. With no check yet it is also 0.
        var lastCheckAge = DemoAge() ?? (_host.LastCheckUtc is { } last
            ? (int)Math.Max(0d, (_clock.UtcNow - last).TotalSeconds)
            : 0);

        return new ShellSnapshot(
            Mode: _host.Status.Mode.ToString(),
            Bot: bot,
            BotLabel: label,
            BotShort: detail,
            // Real money is at work while any strategy trades live.
            RealMoney: services?.Trading is { } trading
                && await trading.Stages.AnyLiveAsync(cancellationToken: cancellationToken).ConfigureAwait(false),
            Currency: currency,
            Theme: theme,
            Now: Format.LongDateTime(_clock.UtcNow, Zone),
            AgeSeconds: lastCheckAge,
            Demo: _host.IsDemo,
            Version: TorlefenInfo.Version);
    }

    // An amount in the currency it is shown in: dollars only when the demo file gives a rate.
    public string Money(decimal euro, string currency, bool withSign = false, int decimals = 2) =>
        Format.Money(Convert(euro, currency), Effective(currency), withSign, decimals);

    /// <summary>
    /// Convert and Effective apply the same USD-with-rate test, so an amount and its label always
    /// agree.
    /// </summary>
    public decimal Convert(decimal euro, string currency)
    {
        // Only a demo file carries a rate — otherwise the amount stays in euro.
        var rate = currency == "USD" ? DemoRate() : null;
        // With a rate of 1.08, 100 euro becomes 108.
        return rate is { } value ? euro * value : euro;
    }

    // The label the amounts carry.
    public string Effective(string currency) =>
        currency == "USD" && DemoRate() is not null
            ? "USD" : "EUR";

    // The demo file's rate, read once; none outside demo mode or without a file.
    private decimal? DemoRate()
    {
        if (!_host.IsDemo)
            return null;
        // The value is cached only once the file is found. Without a file it stays null and the
        // file is tried again on the next call. The rate is a JSON string parsed with the
        // invariant culture, so "1.08" reads the same under any server locale.
        if (_demoRate is null && Aggregates() is { } file)
            _demoRate = decimal.Parse(
                file.RootElement.GetProperty("cambio_eur_usd").GetString()!,
                CultureInfo.InvariantCulture);
        return _demoRate;
    }

    // The demo file's data age in seconds, read once; none outside demo mode or without a file.
    private int? DemoAge()
    {
        if (!_host.IsDemo)
            return null;
        // As with the rate, a missing file leaves the age uncached and it is retried on each call.
        if (_demoAge is null && Aggregates() is { } file)
            _demoAge = file.RootElement.GetProperty("dati_aggiornati_secondi").GetInt32();
        return _demoAge;
    }

    // The demo's aggregates file, or nothing outside demo mode.
    public JsonDocument? Aggregates() =>
        !_host.IsDemo ? null : Demo.DemoMode.ReadAggregates(_host.Config.Data);

    public PlatformKind Platform => _host.Config.Platform;
}
