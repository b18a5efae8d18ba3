namespace Torlefen.Risk;

/// <summary>Everything the monitor remembers between evaluations.</summary>
public sealed record RiskMonitorState
{
    /// <summary>Until this instant new entries wait because a bad day just ended.</summary>
    public DateTimeOffset? DailyBlockUntil { get; init; }

    /// <summary>Until this instant the risk per entry is halved because a bad week just ended.</summary>
    public DateTimeOffset? WeeklyHalvingUntil { get; init; }

    /// <summary>The instant from which the peak is measured. It is set again when a restart follows a hard stop.</summary>
    public DateTimeOffset? PeakFrom { get; init; }

    /// <summary>The highest equity seen so far, the reference for the drawdown.</summary>
    public decimal? Peak { get; init; }

    /// <summary>The hard stop has tripped: no more entries until the owner asks to resume.</summary>
    public bool Tripped { get; init; }

    /// <summary>When the hard stop tripped.</summary>
    public DateTimeOffset? TrippedAt { get; init; }

    /// <summary>The warnings already sent, by key, so that each is said once until it clears (see <see cref="RiskMonitor.Step"/>).</summary>
    public IReadOnlyList<string> Warned { get; init; } = Array.Empty<string>();

    /// <summary>Nothing remembered yet.</summary>
    public static RiskMonitorState Initial { get; } = new();
}
