/*
 * Sends the process to one of six command runners chosen by the first argument, returning that
 * runner's exit code, or else builds and runs the server. The same file declares immutable record
 * types for account trends and panorama news, learning progress, limits and strategies.
 */
using System.Collections.Generic;

namespace Torlefen.Server;

/// <summary>
/// The entry point: a command by its first word, handed the whole command line, exits with its
/// code; anything else starts the server.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // An empty argument array gives null here, which matches no case and so starts the server.
        switch (args.FirstOrDefault())
        {
            case "backtest":
                return await BacktestCommand.RunAsync(args).ConfigureAwait(false);
            case "data":
                return await DataCommand.RunAsync(args).ConfigureAwait(false);
            case "database":
                return await DatabaseCommand.RunAsync(args).ConfigureAwait(false);
            case "diagnostics":
                return await DiagnosticsCommand.RunAsync(args).ConfigureAwait(false);
            case "guard":
                return await GuardCommand.RunAsync(args).ConfigureAwait(false);
            case "soak":
                return await SoakCommand.RunAsync(args).ConfigureAwait(false);
            default:
                // Returns 0 whenever the server's run completes; an exception thrown while
                // building or running propagates out of Main instead.
                await ServerApp.Build(args).RunAsync().ConfigureAwait(false);
                return 0;
        }
    }
}

sealed record AccountTrend(decimal Month, IReadOnlyList<decimal> Points);
sealed record PanoramaNews(string When, string About, string Title, string Effect, bool Active);
sealed record PanoramaLearning(int Signals, int Needed, int Precision, string Trained, string NextCheck);
/// <summary>
/// Worst is optional and stays null unless a caller supplies it.
/// </summary>
sealed record PanoramaLimit(string Label, string Value, string Threshold, decimal Share, decimal? Worst = null);
sealed record PanoramaStrategy(string Name, string Color, decimal Result, decimal Bar, string Stage, string Trades);
