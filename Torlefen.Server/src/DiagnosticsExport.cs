using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Diagnostics;
using Torlefen.Platform;

namespace Torlefen.Server;

/// <summary>
/// Esporta il report diagnostico leggendo lo stesso database che alimenta l'interfaccia: non serve
/// la macchina in corso, è utile anche a freddo. Riusa gli stessi reader e la stessa costruzione
/// dei supporti usati in runtime, così export e schermate dicono lo stesso.
/// </summary>
internal static class DiagnosticsExport
{
    /// <summary>Massimo della finestra quando l'utente non ne indica una: oltre resterebbe
    /// comunque limitata a quanto il raccoglitore ha conservato.</summary>
    public const double MaxHours = 720; // trenta giorni

    /// <summary>
    /// La finestra scelta dai supporti:
    /// <list type="bullet">
    /// <item>solo <c>hours</c>: le ultime <c>N</c> ore fino ad ora;</item>
    /// <item>fra <c>from</c> e <c>to</c>: quell'intervallo (chi aiuta chiede "dal lunedì";</item>
    /// <item>niente delle due: tutto quel che il database conserva, e solo se serve anche per
    /// trenta giorni — più sarebbe scartato dal database e darebbe l'illusione del pieno.</item>
    /// </list>
    /// </summary>
    public static async Task<string> BuildAsync(
        Database db,
        StartupConfig config,
        IReadOnlyDictionary<string, string> environment,
        DateTimeOffset now,
        double? hours,
        DateTimeOffset? from,
        DateTimeOffset? to,
        CancellationToken cancellationToken)
    {
        // L'intervallo resta dove l'ha indicato chi lo scrive: le ore si contano indietro da
        // lui e quel che si scarterebbe è deciso dalla sua finestra. "Dal principio di tutto"
        // comincia invece da quando i dati cominciano davvero: senza questo lo strumento
        // diventava proprio lo scarico del database che prometteva di non fare — trascriveva
        // l'archivio dell'osservatore a riga a riga. Un intervallo indicato resta intoccato.
        var end = to ?? now;
        // The window ends at to, or now. An explicit from wins over hours. Otherwise hours counts
        // back from the end, clamped to 0.25–720: 1000 gives 720 hours, 0.1 gives 15 minutes, and
        // none gives the full 30 days.
        var start = from
            ?? end - TimeSpan.FromHours(Math.Clamp(hours ?? MaxHours, 0.25, MaxHours));
        // This runs only when neither from nor hours is given, so to alone still takes the
        // oldest-sample path.
        if (from is null && hours is null)
        {
            var oldest = await db.ReadAsync(s => s.FirstOrDefaultAsync(
                    "SELECT MIN(taken_at) AS t FROM diagnostic_samples",
                    r => r.MomentOrNull("t")), cancellationToken).ConfigureAwait(false);
            // Start only ever moves later, to the first stored sample, and only when that sample
            // falls strictly inside the window. With no samples the window stays 30 days long.
            if (oldest is { } first && first > start && first < end) start = first;
        }
        var request = new DiagnosticsRequest(start, end, config.TimeZone)
        {
            LogsFolder = config.Data.Logs,
            Setup = Setup(config, environment),
            GeneratedAt = now,
        };
        return await DiagnosticsReporter.BuildAsync(db, request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Le stesse informazioni che la pagina Informazioni mostra, più le variabili di
    /// ambiente che guidano il programma: insieme valgono a capire come è configurato.</summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> Setup(
        StartupConfig config, IReadOnlyDictionary<string, string> environment)
    {
        var pairs = new List<KeyValuePair<string, string>>
        {
            new("Piattaforma", config.Platform.ToString().ToLowerInvariant()),
            new("Database", config.Db?.Describe() ?? "non configurato"),
            new("Cartella dei dati", config.Data.Root),
            new("Raggiungibile da altri computer", config.AllowNetwork ? "sì" : "no"),
            new("Ordini reali consentiti", config.AllowLive ? "sì" : "no"),
        };
        // Passa da qui ogni variabile TORLEFEN_*: è il modo con cui si comandano i supporti, e
        // vale la pena sapere quali erano impostate quando è stato catturato il bundle.
        var active = environment
            .Where(e => e.Key.StartsWith("TORLEFEN_", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(e.Value))
            .OrderBy(e => e.Key, StringComparer.Ordinal)
            .Select(e => e.Key + (Secretive(e.Key) ? "" : "=" + e.Value))
            .ToList();
        // Variables with an empty value were dropped above, so only non-empty TORLEFEN_ ones appear,
        // in ordinal key order. Secret-looking names appear without their =value.
        pairs.Add(new("Variabili impostate", active.Count == 0 ? "nessuna" : string.Join(", ",
            active)));
        return pairs;
    }

    // Non si stampano credenziali né il cliente del credit provider (qualche deployment lo
    // mette nel percorso): il resto, percorsi compreso, serve a capire la configurazione.
    private static readonly string[] _secretWords = ["KEY", "SECRET", "PASS", "TOKEN", "URL"];

    /// <summary>
    /// This is a case-insensitive substring match, so TORLEFEN_DB_PASSWORD or any name containing URL
    /// is listed by name only. It also hides any name that merely contains KEY.
    /// </summary>
    private static bool Secretive(string name) =>
        _secretWords.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>Snapshot delle variabili di ambiente del processo. Diventa un parametro nei test,
    /// così l'export non dipende da ciò che è impostato sulla macchina che li esegue.</summary>
    public static IReadOnlyDictionary<string, string> ProcessEnvironment() =>
        Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (e.Value as string)!, StringComparer.Ordinal);
}
