/*
 * Handles the research-data subcommands `data report`, `data binance` and `data csv`. The words
 * after the subcommand are split at the first one starting with "--" into positional words and
 * options, and the options are checked before the subcommand name. A report needs a complete
 * configuration and builds a markdown quality report over a number of days from the database. The
 * imports fetch one Binance month, or read one CSV file with its column mapping, into the research
 * folder and print a one-line summary. Usage and option errors return 2, while an incomplete
 * configuration or a market-data or crypto error returns 1.
 */
using System.Globalization;
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;

namespace Torlefen.Server;

/// <summary>I dati di ricerca da terminale: rapporto di qualità e acquisizione dagli archivi esterni.</summary>
internal static class DataCommand
{
    private const string Usage = """
        Uso: torlefen data report [--days N] [--out file.md]
             torlefen data binance <SIMBOLO> <1d|1m> <AAAA-MM>   (per esempio BTCUSDT 1d 2017-08)
             torlefen data csv <file.csv>                         (colonne descritte in file.mapping.json o mapping.json)
        Opzioni comuni: [--platform docker|desktop] [--data-dir <cartella>]
        """;

    public static async Task<int> RunAsync(
        string[] args, TextWriter? output = null,
        IReadOnlyDictionary<string, string?>? environment = null, HttpMessageHandler? handler = null)
    {
        // For example, binance BTCUSDT 1d 2017-08 --data-dir x gives rest [BTCUSDT, 1d, 2017-08]
        // and options [--data-dir, x].
        var (rest, options) = Split(args.Length > 1 ? args[2..] : []);
        if (ServerOptions.Problem(options) is { } problem)
        {
            await (output ?? Console.Out).WriteLineAsync($"Opzioni di avvio: {problem}").ConfigureAwait(false);
            return 2;
        }
        // Option problems are reported before an unknown subcommand, so a bad option wins over a
        // bad kind.
        string kind = args.Length > 1 ? args[1] : "";
        if (kind != "report" && kind != "binance" && kind != "csv")
        {
            await (output ?? Console.Out).WriteLineAsync(Usage).ConfigureAwait(false);
            return 2;
        }
        environment ??= ServerApp.ReadEnvironment();
        var config = ServerOptions.Parse([.. options], environment).LoadConfig(environment);
        var clock = new SystemClock();
        // The report takes no positional words and returns before the count check below.
        if (kind == "report") return await ReportAsync(config, clock, options, output ?? Console.Out).ConfigureAwait(false);
        // Binance needs the symbol, timeframe and month; csv needs only the file path, and any
        // extra positional words are ignored.
        if (rest.Count < (kind == "binance" ? 3 : 1))
        {
            await (output ?? Console.Out).WriteLineAsync(Usage).ConfigureAwait(false);
            return 2;
        }

        await (output ?? Console.Out).WriteLineAsync("Importo: riscrivo lo stesso simbolo, timeframe e mese già acquisiti, con un pezzo alla volta, così la memoria resta quella che serve per un solo pezzo.").ConfigureAwait(false);
        using var http = new ApiHttp(handler);
        try
        {
            // Binance imports throw InvalidOperationException when no research folder is
            // configured; the CSV mapping comes from CsvImporter.MappingFor on the file path.
            ImportResult result = kind == "binance"
                ? await new BinanceImporter(config.ResearchDir ?? throw new InvalidOperationException("Cartella di ricerca non configurata."), http)
                    .ImportMonthAsync(rest[0], rest[1], rest[2]).ConfigureAwait(false)
                : await new CsvImporter(new ResearchStore(config.ResearchDir!)).ImportAsync(rest[0], CsvImporter.MappingFor(rest[0]), CancellationToken.None).ConfigureAwait(false);
            await WriteAsync(output ?? Console.Out, result).ConfigureAwait(false);
            return 0;
        }
        catch (MarketDataException e)
        {
            await (output ?? Console.Out).WriteLineAsync
            (e.Message + (kind == "binance" ? " Usate come indirizzo `data binance SIMBOLO 1d 2025-03` per i file giornalieri." : "")).ConfigureAwait(false);
            return 1;
        }
        catch (CryptoException e)
        {
            await (output ?? Console.Out).WriteLineAsync(e.Message).ConfigureAwait(false);
            return 1;
        }
    }

    private static async Task<int> ReportAsync(StartupConfig config, IClock clock, IReadOnlyList<string> options, TextWriter output)
    {
        if (!config.IsComplete)
        {
            await output.WriteLineAsync("La configurazione d'avvio non è completa: avvia prima il server una volta.").ConfigureAwait(false);
            return 1;
        }
        Redactor.Register(config.Db.Password);
        // The report window defaults to 7 days and is passed as a TimeSpan counted back by
        // QualityReport from the clock.
        int days = Option(options, "--days") is { } d ? int.Parse(d, CultureInfo.InvariantCulture) : 7;
        Database database = Database.Open(config.Db, false);
        try
        {
            var report = await QualityReport.BuildAsync(database, clock, TimeSpan.FromDays(days), CancellationToken.None).ConfigureAwait(false);
            string text = report.ToMarkdown();
            // With --out, only the full path of the written file is printed; otherwise the
            // markdown itself goes to the output.
            if (Option(options, "--out") is { } path)
            {
                await File.WriteAllTextAsync(path, text).ConfigureAwait(false);
                await output.WriteLineAsync("Rapporto scritto in " + Path.GetFullPath(path)).ConfigureAwait(false);
            }
            else await output.WriteAsync(text).ConfigureAwait(false);
            return 0;
        }
        finally { await database.DisposeAsync(); }
    }

    private static Task WriteAsync(TextWriter output, ImportResult result)
    {
        // Times use the invariant culture and are labelled UTC; each import note then follows as a
        // "- " line.
        var lines = new List<string> { string.Create(CultureInfo.InvariantCulture, $"{result.Venue} {result.Symbol} {result.Timeframe}: {result.Bars} barre, dal {result.First:yyyy-MM-dd HH:mm} al {result.Last:yyyy-MM-dd HH:mm} (UTC).") };
        lines.AddRange(result.Notes.Select(n => "- " + n));
        return output.WriteLineAsync(string.Join(Environment.NewLine, lines));
    }

    private static string? Option(IReadOnlyList<string> args, string name)
    {
        // The loop stops one short of the end, so a name given as the last word returns null; the
        // first match wins.
        for (int i = 0; i < args.Count - 1; i++) if (args[i] == name) return args[i + 1];
        return null;
    }

    private static (List<string> Remaining, List<string> Options) Split(string[] args)
    {
        // If no word starts with "--", every word is positional and the options list is empty.
        int at = Array.FindIndex(args, a => a.StartsWith("--", StringComparison.Ordinal));
        return at < 0 ? (args.ToList(), []) : (args[..at].ToList(), args[at..].ToList());
    }
}
