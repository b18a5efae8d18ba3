using System.Runtime.InteropServices;
using Torlefen.Core;
using Torlefen.Supervision;

namespace Torlefen.Server;

/// <summary>
/// <c>torlefen guard</c>: la guardia che avvia il motore (questo stesso programma), lo sorveglia, lo
/// ferma e lo riavvia quando tace; <c>torlefen guard drill</c>: la sua esercitazione.
/// </summary>
internal static class GuardCommand
{
    private const string Usage = """
        Uso: torlefen guard         avvia il motore e lo sorveglia
             torlefen guard drill   esercitazione della guardia, in una cartella temporanea
        Opzioni comuni: [--platform docker|desktop] [--data-dir <cartella>]
        """;

    public static async Task<int> RunAsync(string[] args, TextWriter? output = null,
        IReadOnlyDictionary<string, string?>? environment = null)
    {
        var writer = output ?? Console.Out;
        var drill = args.Length > 1 && args[1] == "drill";
        // Only the common options, each with its value; the drill takes none.
        string[] common = args[(drill ? 2 : 1)..];
        if ((drill && common.Length > 0) || common.Length % 2 != 0
            || common.Where((arg, i) => i % 2 == 0).Any(arg => arg is not ("--platform" or "--data-dir")))
        {
            await writer.WriteLineAsync(Usage).ConfigureAwait(false);
            return 2;
        }
        if (ServerOptions.Problem(common) is { } problem)
        {
            await writer.WriteLineAsync($"Opzioni di avvio: {problem}").ConfigureAwait(false);
            return 2;
        }

        // A stop asked of the guard is passed on to the engine rather than ending the guard at once.
        using var shutdown = new CancellationTokenSource();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            shutdown.Cancel();
        }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

        if (drill)
            return await GuardDrill.RunAsync(GuardLaunch.Server(), writer, shutdown.Token).ConfigureAwait(false);

        environment ??= ServerApp.ReadEnvironment();
        var config = ServerOptions.Parse(common, environment).LoadConfig(environment);
        var clock = new SystemClock();
        var logger = new LineLogger(line => writer.WriteLine(line));
        using var http = new HttpClient();
        var guardian = new Guardian(new GuardPaths(config.Data.Root), clock, new GuardOptions(),
            start => ChildEngine.Start(GuardLaunch.Dotnet(), [GuardLaunch.Server(), .. common], environment!, start),
            (account, keys) => GuardBrokers.Create(http, clock, account, keys),
            (text, keys, cancellationToken) => GuardBrokers.AlertAsync(http, logger, keys, text, cancellationToken),
            logger);
        return await guardian.RunAsync(shutdown.Token).ConfigureAwait(false);
    }
}
