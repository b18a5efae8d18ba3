using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// Options that shape a backtest run.
public sealed record BacktestOptions
{
    /// <summary>
    /// Defaults to 10,000 when a caller sets no starting capital.
    /// </summary>
    public decimal InitialCapital { get; init; } = 10_000m;
    public CostModel Costs { get; init; } = CostModel.Standard;
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }

    /// Optional corrective stages interposed between policy and execution.
    public IReadOnlyList<IIntentStage> Correctives { get; init; } = [PassThroughStage.Correctives];
    /// <summary>
    /// Unlike Correctives, risk is a single stage; it defaults to a pass-through.
    /// </summary>
    public IIntentStage Risk { get; init; } = PassThroughStage.Risk;

    /// Reference share used to size risk‑controlled intents.
    public decimal? ReferenceShare { get; init; }
}
