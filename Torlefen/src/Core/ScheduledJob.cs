namespace Torlefen.Core;

/// <summary>
/// A scheduled job: what it is called, what it does, when it is due, and the work itself.
/// </summary>
/// <param name="Name">The job's name.</param>
/// <param name="Description">A description of what the job does.</param>
/// <param name="Schedule">When the job is due.</param>
/// <param name="Run">The work itself.</param>
public sealed record ScheduledJob(
    string Name,
    string Description,
    Schedule Schedule,
    Func<CancellationToken, Task> Run)
{
    /// <summary>
    /// How long a run is allowed to be overdue before it counts as late. Fifteen minutes unless set.
    /// </summary>
    public TimeSpan MaxLateness { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>Whether the job is a move rather than an ordinary run.</summary>
    public bool IsMove { get; init; }

    /// <summary>
    /// How far catching up on an overdue run reaches; null when no window is set.
    /// </summary>
    public TimeSpan? CatchUpWithin { get; init; }
}
