namespace Torlefen.Supervision;

/// <summary>
/// Why the watcher acted.
/// </summary>
/// <param name="At">When.</param>
/// <param name="Reason">The reason — silence, stalled or crash.</param>
/// <param name="Lines">What there was to say, in the guard's own words.</param>
/// <param name="Placed">The protective stops it put up.</param>
public sealed record GuardNote(DateTimeOffset At, string Reason, IReadOnlyList<string> Lines, IReadOnlyList<PlacedStop> Placed)
{
    /// <summary>
    /// The reason for the silence alert.
    /// </summary>
    public const string Silence = "silence";

    /// <summary>
    /// The reason for the stalled alert.
    /// </summary>
    public const string Stalled = "stalled";

    /// <summary>
    /// The reason for the crash alert.
    /// </summary>
    public const string Crash = "crash";

    /// <summary>
    /// True when this note is the one that keeps new entries from going out.
    /// </summary>
    public bool StopFileCreated { get; init; }
}
