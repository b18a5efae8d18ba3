namespace Torlefen.Backtest;

/// <summary>
/// What has already been tried on this strategy before the current run.
///
/// Trying many variants until one looks good is itself a source of overfitting, so the
/// count of earlier attempts and the Sharpes of their variants are kept.
/// </summary>
public sealed record PriorTrials(int Trials, int Variants, IReadOnlyList<double> Sharpes)
{
    /// <summary>Nothing has been tried before this one.</summary>
    public static PriorTrials None { get; } = new(0, 0, []);
}
