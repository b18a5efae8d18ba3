/*
 * Runs the terminal commands the way the command line would. Each command gets its argument array,
 * a shared StringWriter for output and a Docker-style environment pointed at a temporary data
 * folder. HTTP calls go through the handler of the in-process servers from StandIn.Start. Each
 * test starts from a data folder whose SQLite database exists but is not migrated, and migrates
 * only where the command needs the schema. Exit code 0 means success, 1 a failed database check
 * and 2 a bad command line.
 */
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Server;
using Torlefen.Stubs;

namespace Torlefen.Tests.Commands;

/// <summary>The terminal commands, on a Docker data folder as the first run leaves it, against the stand-in.</summary>
public sealed class CommandsTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlefen-commands-").FullName;
    private readonly StringWriter _output = new();
    /// <summary>
    /// The backtest test replaces this with servers on a fixed clock, so it disposes this instance
    /// first.
    /// </summary>
    private InProcessStandIn _standIn = null!;

    /// <summary>
    /// This is the minimal environment the Docker configuration is loaded from: SQLite as the
    /// engine, plus the secret key and admin password settings.
    /// </summary>
    private static readonly Dictionary<string, string?> Environment = new()
    {
        ["TORLEFEN_DB_ENGINE"] = "sqlite",
        ["TORLEFEN_SECRET_KEY"] = new string('k', 40),
        ["TORLEFEN_ADMIN_PASSWORD"] = "una-password-lunga",
    };

    /// <summary>
    /// The configuration is reloaded on every use rather than cached; each load reads the same
    /// environment and folder.
    /// </summary>
    private StartupConfig Config => DockerPlatform.Load(Environment, _folder);

    /// <summary>
    /// Every command gets the same platform and data-folder options after its own words.
    /// </summary>
    private string[] Args(params string[] command) => [.. command, "--platform", "docker", "--data-dir", _folder];

    public async Task InitializeAsync()
    {
        _standIn = StandIn.Start();
        // This creates the data folders and opens the database once, so the file exists but holds
        // no schema. That is why the database check test sees a failure before it migrates.
        Config.Data.Ensure();
        await using var database = Database.Open(Config.Db!);
        await database.PingAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _standIn.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    private async Task MigrateAsync()
    {
        await using var database = Database.Open(Config.Db!);
        await Migrations.MigrateAsync(database, new SystemClock());
    }

    [Fact]
    public async Task BacktestBaseOfflineWritesTheProofAndTheOutcome()
    {
        await MigrateAsync();
        // BTC and ETH from 2018 and SOL from its listing in April 2022, as the archive serves them
        // at the start of 2023: a month at a time, each through its own importer.
        await _standIn.DisposeAsync();
        // The servers are restarted with a fixed clock, so what they serve does not depend on when
        // the test runs.
        _standIn = StandIn.Start(() => new DateTimeOffset(2023, 1, 4, 12, 0, 0, TimeSpan.Zero));
        using var http = new ApiHttp(_standIn.Handler);
        var store = new ResearchStore(Config.ResearchDir!);
        // The three symbols import concurrently, each with its own BinanceImporter over the shared
        // ApiHttp and ResearchStore.
        await Task.WhenAll(new[] { ("BTCUSDT", 2018), ("ETHUSDT", 2018), ("SOLUSDT", 2022) }.Select(async pair =>
        {
            // Months start in the given year, at month 4 for the 2022 symbol and month 1
            // otherwise, and run while the year is below 2023. That gives sixty monthly imports
            // for each 2018 symbol and nine for the other.
            for (var month = new DateOnly(pair.Item2, pair.Item2 == 2022 ? 4 : 1, 1); month.Year < 2023; month = month.AddMonths(1))
                await new BinanceImporter(http, store, new SystemClock()).ImportMonthAsync(pair.Item1, "1d", month.ToString("yyyy-MM"));
        }));
        var outDir = Path.Combine(_folder, "backtests");

        // --to stops at the last day the imports covered; the report and the outcome files are
        // expected in the --out folder.
        var code = await BacktestCommand.RunAsync(Args("backtest", "base", "--offline", "--to", "2022-12-31", "--out", outDir),
            _output, Environment, _standIn.Handler);

        Assert.Equal(0, code);
        Assert.StartsWith("# Backtest di `crypto_trend`", await File.ReadAllTextAsync(Path.Combine(outDir, "crypto_trend.md")));
        Assert.Contains("\"verdict\":", await File.ReadAllTextAsync(Path.Combine(outDir, "crypto_trend.outcome.json")));
        Assert.Contains("Prova scritta in", _output.ToString());
    }

    [Fact]
    public async Task DataBinanceImportsAMonthAndDataReportWritesItsMarkdown()
    {
        // The research import needs no schema, so it runs before migration; a 31-day month at 1d
        // gives 31 bars.
        Assert.Equal(0, await DataCommand.RunAsync(Args("data", "binance", "BTCUSDT", "1d", "2020-01"), _output, Environment, _standIn.Handler));
        Assert.Contains("binance BTCUSDT 1d: 31 barre", _output.ToString());

        await MigrateAsync();
        var report = Path.Combine(_folder, "qualita.md");
        // The report needs the migrated database and is given no HTTP handler.
        Assert.Equal(0, await DataCommand.RunAsync(Args("data", "report", "--days", "7", "--out", report), _output, Environment));
        Assert.StartsWith("# Qualità dei dati", await File.ReadAllTextAsync(report));
    }

    [Fact]
    public async Task DatabaseCheckFailsOnAnEmptyDatabaseAndPassesOnceMigrated()
    {
        // On the unmigrated database the check fails with exit code 1.
        Assert.Equal(1, await DatabaseCommand.RunAsync(Args("database", "check", "--json"), _output, Environment));
        await MigrateAsync();
        // A fresh writer keeps the failing run's output out of the assertions below.
        var passed = new StringWriter();
        Assert.Equal(0, await DatabaseCommand.RunAsync(Args("database", "check", "--json"), passed, Environment));
        Assert.Contains("\"ok\": true", passed.ToString());
        Assert.DoesNotContain("\"ok\": false", passed.ToString());
    }

    [Fact]
    public async Task DiagnosticsAndSoakPrintTheirReports()
    {
        await MigrateAsync();
        Assert.Equal(0, await DiagnosticsCommand.RunAsync(Args("diagnostics", "--hours", "1"), _output, Environment));
        Assert.Contains("# Torlefen · dati per l'analisi", _output.ToString());
        // Only the soak report's heading is checked, not its exit code.
        await SoakCommand.RunAsync(Args("soak", "--hours", "1"), _output, Environment);
        Assert.Contains("# Prova di durata", _output.ToString());
    }

    [Fact]
    public async Task ABadCommandLinePrintsTheUsage()
    {
        // Each call is malformed in its own way: data binance lacks the timeframe and month, --ore
        // is not a diagnostics option, and the backtest date is not zero-padded.
        Assert.Equal(2, await DataCommand.RunAsync(Args("data", "binance", "BTCUSDT"), _output, Environment));
        Assert.Equal(2, await DiagnosticsCommand.RunAsync(Args("diagnostics", "--ore", "3"), _output, Environment));
        Assert.Equal(2, await BacktestCommand.RunAsync(Args("backtest", "base", "--to", "2020-6-30"), _output, Environment));
        // All three calls return 2, and the shared output must hold the usage banner exactly twice
        // across them.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Count(_output.ToString(), "Uso: torlefen"));
    }
}
