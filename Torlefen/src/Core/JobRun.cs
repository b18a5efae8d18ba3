namespace Torlefen.Core;

/// <summary>One job's one scheduled start, from the moment it was due to the moment it was known to be over.</summary>
/// <remarks>
/// A record, so two runs can be compared directly: they are equal when every one of these fields is,
/// the times included.
/// </remarks>
public sealed record JobRun(
    string Name,
    DateTimeOffset DueUtc,
    DateTimeOffset StartedUtc,
    DateTimeOffset FinishedUtc,
    JobOutcome Outcome,
    string? Error)
{
    /// <summary>Whether the run was missed.</summary>
    public bool Missed { get; init; }

    /// <summary>A note attached to the run; null when there is none.</summary>
    public string? Description { get; init; }
}
