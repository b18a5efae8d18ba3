using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>
/// Wires the live pipeline into the backtest options of the base strategies.
/// </summary>
public static partial class StrategyPipeline
{
    /// <summary>The default capital share of each base strategy; null for any other.</summary>
    public static decimal? DefaultShare(string strategy) => strategy switch
    {
        "crypto_trend" => 0.40m,
        "equity_momentum" => 0.45m,
        "equity_meanrev" => 0.15m,
        _ => null,
    };

    /// <summary>Whether the strategy is one of the base strategies, those with a default share.</summary>
    public static bool IsBase(string strategy) => DefaultShare(strategy) is not null;

    /// <summary>
    /// The options with the live pipeline wired in: the engine's corrective stages and the
    /// live risk gate. A dataset-derived stage that can't be built (no BTC series) is
    /// dropped, so synthetic datasets keep their bare replay.
    /// </summary>
    /// <param name="strategy">The strategy's module name.</param>
    /// <param name="data">The dataset the run replays (supplies the crypto stage's inputs).</param>
    /// <param name="options">The caller's options.</param>
    /// <param name="share">The reference capital; null resolves to the options' own or the default share.</param>
    public static BacktestOptions For(string strategy, BacktestDataset data, BacktestOptions options, decimal? share = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(options);
        // Other strategies keep the caller's options as they are.
        if (!IsBase(strategy)) return options;
        IReadOnlyList<IIntentStage> correctives = Array.Empty<IIntentStage>();
        if (strategy == "crypto_trend")
        {
            // The first tradable instrument with a BTC base drives the regime stage; without one
            // the correctives stay empty.
            var btc = data.Tradable.FirstOrDefault(i => Symbols.BaseOf(i.Spec) == "BTC");
            if (btc is not null) correctives = [new CryptoRegimeStage(btc.Symbol)];
        }
        return options with
        {
            Correctives = correctives,
            Risk = new BacktestRisk(),
            ReferenceShare = share ?? options.ReferenceShare ?? DefaultShare(strategy),
        };
    }
}
