/*
 * After each close, compares a symbol's long average of the last Slow adjusted closes with a short
 * average of the last Fast of those. It emits a buy at an equal share when the symbol is not held
 * and the short average is above, or a zero-weight exit when it is held and the short average is
 * below.
 */
namespace Torlefen.Strategies;

/// <summary>
/// Esempio: compra quando la media breve delle chiusure sta sopra quella lunga,
/// esce quando scende sotto.
/// </summary>
public sealed class MovingAverageCross : IStrategy
{
    public MovingAverageCross(int fast, int slow)
    {
        Fast = fast;
        Slow = slow;
    }

    public string Id => MovingAverageCrossFamily.FamilyId;

    public string Version => "1";

    public int Fast { get; }

    public int Slow { get; }

    public IReadOnlyList<DecisionTime> Schedule() => [DecisionTime.AfterClose];

    public IReadOnlyList<string> Universe(UniverseContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Available;
    }

    public IReadOnlyList<Intent> Decide(StrategyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var intents = new List<Intent>();
        // The share is of the whole universe, not only of signalling symbols: with 4 symbols each
        // buy targets 0.25. Max keeps an empty universe from dividing by zero.
        var share = 1m / Math.Max(context.Universe.Count, 1);

        foreach (var symbol in context.Universe)
        {
            var bars = context.Bars(symbol);

            // Symbols with fewer than Slow bars produce no intent, whether held or not.
            if (bars.Count < Slow) continue;

            var closes = bars.Closes(Slow);
            var longAverage = closes.Average();
            // The short average uses the final Fast values of the same window, so both averages
            // end on the latest close.
            var shortAverage = closes[^Fast..].Average();
            var holding = context.Portfolio.Holds(symbol);

            // Equal averages, or a signal that matches the current holding, add nothing.
            if (!holding && shortAverage > longAverage)
                intents.Add(new Intent(symbol, share, "average_cross_up"));
            else if (holding && shortAverage < longAverage)
                intents.Add(new Intent(symbol, 0m, "average_cross_down"));
        }

        return intents;
    }
}
