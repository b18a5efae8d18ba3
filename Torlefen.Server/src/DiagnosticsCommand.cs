/*
 * Runs the diagnostics subcommand end to end. It parses its own options, checks the common startup
 * options with ServerOptions, and loads the startup configuration. It then opens the database and
 * passes the chosen window to DiagnosticsExport.BuildAsync. The resulting Markdown is printed, or
 * written to the --out file.
 */
using System.Globalization;

namespace Torlefen.Server;

/// <summary>
/// <c>torlefen diagnostics</c>: stampa in Markdown il report degli ultimi dati raccolti, da
/// incollare a chi aiuta.
/// </summary>
internal static class DiagnosticsCommand
{
    private const string Usage = """
        Uso: torlefen diagnostics [--hours 72] [--from AAAA-MM-GGTHH:MMZ] [--to AAAA-MM-GGTHH:MMZ] [--out file.md]
             senza --hours né --from copre tutto ciò che è stato raccolto (al massimo 30 giorni).
        Opzioni comuni: [--platform docker|desktop] [--data-dir <cartella>]
        """;

    /// <summary>
    /// Prints the report (or writes it to --out): 0 when written, 1 when the configuration is
    /// incomplete, 2 on a bad command line.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter? output = null,
        IReadOnlyDictionary<string, string?>? environment = null)
    {
        var writer = output ?? Console.Out;
        double? hours = null;
        DateTimeOffset? from = null, to = null;
        string? file = null;
        // Index 0 is skipped. Every accepted option consumes the following argument too, so for
        // ["diagnostics", "--hours", "72"] the loop reads 72 at i = 1, and i then becomes 3.
        for (var i = 1; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            // Each arm assigns inside an "is not null" test, so it both stores the value and
            // reports success. A missing value, hours of zero or less, or an unparsable date
            // leaves known false.
            var known = args[i] switch
            {
                "--hours" => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) && h > 0 && (hours = h) is not null,
                "--from" => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var f) && (from = f) is not null,
                "--to" => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) && (to = t) is not null,
                "--out" => (file = value) is not null,
                // The common options are read by ServerOptions below.
                "--platform" or "--data-dir" => value is not null,
                _ => false,
            };
            // Any unknown option or rejected value prints the usage and exits with 2 before
            // anything is loaded.
            if (!known)
            {
                await writer.WriteLineAsync(Usage).ConfigureAwait(false);
                return 2;
            }
            i++;
        }
        if (ServerOptions.Problem(args) is { } problem)
        {
            await writer.WriteLineAsync($"Opzioni di avvio: {problem}").ConfigureAwait(false);
            return 2;
        }

        // The report lists the TORLEFEN_* variables of the environment the command was given.
        var variables = environment is null
            ? DiagnosticsExport.ProcessEnvironment()
            : environment.Where(e => e.Value is not null).ToDictionary(e => e.Key, e => e.Value!, StringComparer.Ordinal);
        // This runs after variables was built, so the report lists exactly the dictionary that was
        // passed in, minus its null values. The configuration falls back to
        // ServerApp.ReadEnvironment only when no dictionary was given.
        environment ??= ServerApp.ReadEnvironment();
        var config = ServerOptions.Parse(args, environment).LoadConfig(environment);
        if (!config.IsComplete)
        {
            await writer.WriteLineAsync("La configurazione d'avvio non è completa: avvia prima il server una volta.").ConfigureAwait(false);
            return 1;
        }
        // The password is registered before the database is opened and before any report text is
        // produced.
        Torlefen.Core.Redactor.Register(config.Db.Password);
        var database = Torlefen.Db.Database.Open(config.Db, false);
        // Awaited disposal closes the database on every exit from this block, including when
        // writing the file throws.
        await using (database.ConfigureAwait(false))
        {
            var markdown = await DiagnosticsExport.BuildAsync(database, config, variables, DateTimeOffset.UtcNow,
                hours, from, to, CancellationToken.None).ConfigureAwait(false);
            // Without --out the whole Markdown goes to the writer. With --out the file is
            // overwritten and only its full path is printed.
            if (file is null) await writer.WriteLineAsync(markdown).ConfigureAwait(false);
            else
            {
                await File.WriteAllTextAsync(file, markdown).ConfigureAwait(false);
                await writer.WriteLineAsync("Rapporto scritto in " + Path.GetFullPath(file)).ConfigureAwait(false);
            }
            return 0;
        }
    }
}
