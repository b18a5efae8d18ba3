using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Platform;

namespace Torlefen.Server;

/// <summary>Il sottocomando da terminale <c>torlefen database</c>: controlli e dimensione dell'archivio.</summary>
internal static class DatabaseCommand
{
    public static async Task<int> RunAsync(string[] args, TextWriter? output = null, IReadOnlyDictionary<string, string?>? environment = null)
    {
        // A missing action is treated as empty and gets the usage.
        string db = args.Length > 1 ? args[1] : "";
        if (db != "check" && db != "size")
        {
            await (output ?? Console.Out).WriteLineAsync("Uso: torlefen database check [--json]  |  torlefen database size [--json]\nOpzioni comuni: [--platform docker|desktop] [--data-dir <cartella>]").ConfigureAwait(false);
            return 2;
        }
        // --json is looked for anywhere after the action.
        bool json = args.Skip(2).Contains("--json");
        // The loader collects its problems in config.Problems. The check path needs only the
        // database key and never tests IsComplete, while size requires a complete configuration
        // below.
        environment ??= ServerApp.ReadEnvironment();
        var config = ServerOptions.Parse(args, environment).LoadConfig(environment);
        var clock = new SystemClock();

        if (db == "check")
        {
            // È per gli amministratori: qui ci vuole la chiave del database, altrimenti non si controlla nulla.
            if (config.Db is null)
            {
                await (output ?? Console.Out).WriteLineAsync(string.Join("\n", config.Problems.Select(p => $"{p.Setting}: {p.What} {p.Remedy}")
                    .DefaultIfEmpty("La configurazione d'avvio non è completa: avvia prima il server una volta."))).ConfigureAwait(false);
                return 1;
            }
            var checks = await new DatabaseReport(config.Db, clock).CheckAsync().ConfigureAwait(false);
            var w = output ?? Console.Out;
            if (json) await w.WriteLineAsync(Torlefen.Core.Json.Serialize(checks, ReportJson.Context.JsonCheckArray)).ConfigureAwait(false);
            else { await w.WriteLineAsync(checks.ToHuman()).ConfigureAwait(false); await w.WriteLineAsync(checks.Summary).ConfigureAwait(false); }
            // The exit code is 0 only when every check passed and Error is null or empty.
            return checks.AllOk && checks.Error is not { Count: > 0 } ? 0 : 1;
        }
        if (!config.IsComplete)
        {
            await (output ?? Console.Out).WriteLineAsync("La configurazione d'avvio non è completa: avvia prima il server una volta.").ConfigureAwait(false);
            return 1;
        }
        Database database = Database.Open(config.Db, false);
        await using (database)
        {
            // The names of the schema's tables are passed to the size report.
            var report = await new DatabaseReport(config.Db, clock).SizeAsync(database, [.. Schema.Tables.Select(t => t.Name)]).ConfigureAwait(false);
            var w = output ?? Console.Out;
            if (json) await w.WriteLineAsync(Torlefen.Core.Json.Serialize(report, ReportJson.Context.DbSizeReport)).ConfigureAwait(false);
            else await w.WriteLineAsync(report.ToHuman()).ConfigureAwait(false);
        }
        return 0;
    }
}
