/*
 * Runs the base-protocol backtest from the terminal and writes a proof of it. The arguments must
 * start with "backtest" and the protocol id; the words after them go through the shared
 * startup-option checks, and the command then reads the optional --to, --out and --offline values.
 * It loads the ECB EUR/USD rates, opens the database and loads the qualification state. It runs
 * ProtocolBacktester up to the chosen last day, saves the proof with the data notes and prints the
 * outcome. Usage and option errors return 2, an incomplete configuration returns 1, and success
 * returns 0.
 */
using System.Globalization;
using Torlefen.Backtest;
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary>Il sottocomando da terminale <c>torlefen backtest</c>: il backtest del protocollo base con la sua prova scritta.</summary>
internal static class BacktestCommand
{
    private const string Usage = """
        Uso: torlefen backtest base [--to AAAA-MM-GG] [--out docs/backtests] [--offline]
             --offline usa solo gli archivi già scaricati (i cambi BCE li scarica solo se mancano). Opzioni comuni: [--platform docker|desktop] [--data-dir <cartella>]
        """;

    public static async Task<int> RunAsync(
        string[] args, TextWriter? output = null,
        IReadOnlyDictionary<string, string?>? environment = null, HttpMessageHandler? handler = null)
    {
        var writer = output ?? Console.Out;
        // Any other first two words print the usage and return 2; this length check is also what
        // makes args[2..] below valid.
        if (args.Length < 2 || args[0] != "backtest" || args[1] != CryptoTrendProtocol.ProtocolId)
        {
            await writer.WriteLineAsync(Usage).ConfigureAwait(false);
            return 2;
        }
        var options = args[2..].ToList();
        if (ServerOptions.Problem(options) is { } problem)
        {
            await writer.WriteLineAsync($"Opzioni di avvio: {problem}").ConfigureAwait(false);
            return 2;
        }
        environment ??= ServerApp.ReadEnvironment();
        var config = ServerOptions.Parse([.. options], environment).LoadConfig(environment);
        string? taken = Option(options, "--to");
        DateOnly lastDay;
        // When --to is absent, DateOnly.MaxValue is passed as the last day; a value like
        // 30/06/2018 throws FormatException and ends the command with 2.
        try { lastDay = taken is null ? DateOnly.MaxValue : DateOnly.ParseExact(taken, "yyyy-MM-dd", CultureInfo.InvariantCulture); }
        catch (FormatException) { await writer.WriteLineAsync("--to deve avere la forma AAAA-MM-GG, per esempio --to 2018-06-30.").ConfigureAwait(false); return 2; }
        // The --offline flag is matched anywhere among the options, with no value after it.
        bool offline = options.Contains("--offline");
        if (!config.IsComplete)
        {
            await writer.WriteLineAsync("La configurazione d'avvio non è completa: avvia prima il server una volta.").ConfigureAwait(false);
            return 1;
        }
        Redactor.Register(config.Db.Password);
        string researchRoot = config.ResearchDir ?? throw new InvalidOperationException("Cartella di ricerca non configurata.");
        using var http = new ApiHttp(handler);
        // The rates are loaded before the database is opened, so a failed download throws before
        // any database connection exists.
        var rates = await RatesAsync(http, researchRoot, offline, writer).ConfigureAwait(false);
        Database database = Database.Open(config.Db, false);
        // The finally releases the database whether qualification loading, the backtest or the
        // proof saving succeeds or throws.
        try
        {
            var clock = new SystemClock();
            var qualification = await new QualificationService(
                    database, new Ledger(database, clock), clock, Telemetry.Off())
                .LoadAsync().ConfigureAwait(false);
            var outcome = await new ProtocolBacktester(researchRoot)
                .RunAsync(lastDay, rates, offline, qualification).ConfigureAwait(false);
            // The default folder is relative to the current working directory; the full path is
            // printed at the end.
            string outDir = Option(options, "--out") ?? Path.Combine("docs", "backtests");
            string path = await Proof.SaveBaseAsync(outDir, outcome, database, DataNotes(outcome, rates)).ConfigureAwait(false);
            await writer.WriteLineAsync(outcome.ToConsole()).ConfigureAwait(false);
            await writer.WriteLineAsync().ConfigureAwait(false);
            await writer.WriteLineAsync("Prova scritta in " + Path.GetFullPath(path)).ConfigureAwait(false);
            return 0;
        }
        finally { await database.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>I cambi della BCE: scaricati nella cartella degli archivi, o solo riletti se offline e già presenti.</summary>
    private static async Task<IReadOnlyList<FxRate>> RatesAsync(ApiHttp http, string researchRoot, bool offline, TextWriter output)
    {
        var zip = Path.Combine(researchRoot, "ecb-eurofxref-hist.zip");
        // Online runs always download again and overwrite the zip; offline runs still download
        // when no zip is cached yet.
        if (!(offline && File.Exists(zip)))
        {
            byte[] bytes = await http.GetBytesAsync(Ecb.History).ConfigureAwait(false)
                ?? throw new MarketDataException("BCE: lo storico dei cambi non è disponibile.");
            await File.WriteAllBytesAsync(zip, bytes).ConfigureAwait(false);
        }
        // Only the USD column is asked for, so each returned FxRate carries the EUR/USD rate of
        // one day.
        var rates = Ecb.ParseHistoryCsv(Ecb.ExtractHistoryCsv(await File.ReadAllBytesAsync(zip).ConfigureAwait(false)), ["USD"]);
        await output.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"Cambi BCE EUR/USD: {rates.Count} giorni, dal {rates[0].Date:yyyy-MM-dd} al {rates[^1].Date:yyyy-MM-dd}.")).ConfigureAwait(false);
        return rates;
    }

    /// <summary>
    /// Builds the notes that are saved with the proof: the data sources, the currency
    /// approximation, the universe size and the spread limit.
    /// </summary>
    private static List<string> DataNotes(ProtocolOutcome outcome, IReadOnlyList<FxRate> rates)
    {
        // The instruments of the first run's report are treated as the broad universe, both for
        // the count and for the off-universe check.
        var broad = outcome.Runs[0].Report.Instruments;
        // Numbers in the notes are formatted with Italian conventions, unlike the console lines,
        // which use the invariant culture.
        var c = CultureInfo.GetCultureInfo("it-IT");
        // Gli archivi del protocollo i cui simboli non compaiono nell'universo ampio: non usati, e si dice.
        var offUniverse = CryptoTrendProtocol.Archives.Select(EuroHistory.SymbolOf)
            .Where(s => broad.All(i => i.Symbol != s)).ToList();
        var notes = new List<string>
        {
            "Archivi giornalieri di data.binance.vision in USDT, ogni file controllato con la sua impronta SHA-256 prima dell'uso.",
            string.Create(c, $"Prezzi convertiti in euro con il cambio EUR/USD della BCE del giorno ({rates.Count} giorni di cambi), contando un USDT come un dollaro. Le coppie in euro di OKX esistono solo da novembre 2023: questo storico è un'approssimazione (SPEC 8.1)."),
            string.Create(c, $"{broad.Count} coppie nell'universo ampio, comprese quelle poi chiuse da Binance: ogni mese la strategia sceglie le 10 con più scambi tra quelle quotate da almeno 400 giorni."),
            "Lo spread non si può misurare su questo storico: il filtro dello spread vale solo dal vivo.",
        };
        // This line is added only when at least one protocol archive symbol is missing from that
        // universe.
        if (offUniverse.Count > 0) notes.Add("Senza archivi nel periodo, quindi non usate: " + string.Join(", ", offUniverse) + ".");
        return notes;
    }

    private static string? Option(List<string> args, string name)
    {
        int i = args.IndexOf(name);
        // This returns the word after the first occurrence of the name; with ["--offline", "--to"]
        // it returns null, so a bare trailing --to behaves as if it were absent.
        return i < 0 || i == args.Count - 1 ? null : args[i + 1];
    }
}
