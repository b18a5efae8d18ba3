namespace Torlefen.Backtest;

/// <summary>
/// One recorded backtest run.
///
/// The plan is what was run; the summary is what came out. Read together they let anyone
/// check whether the result can be believed - which is the point of keeping a trial at all.
/// </summary>
public sealed record Trial(
    Guid Id,
    string Strategy,
    string StrategyVersion,
    TrialPlan Plan,
    string PlanHash,
    int Variants,
    string Status,
    string? Verdict,
    string? DataFingerprint,
    TrialSummary? Summary,
    string? Error,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt)
{
    /// <summary>True when the trial has reached a terminal state.</summary>
    public bool IsFinished => Status is "done" or "failed";

    /// <summary>True when the stored plan still matches its hash. A false value means the record was altered.</summary>
    public bool PlanIntact { get; init; } = true;
}
