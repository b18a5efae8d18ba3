namespace Torlefen.Supervision;

/// <summary>
/// The guard's timings and limits.
/// </summary>
public sealed record GuardOptions
{
    /// <summary>How often the guard looks at the engine.</summary>
    public TimeSpan Poll { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>A gap between rounds longer than this is the machine sleeping, not the engine.</summary>
    public TimeSpan ClockJump { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>How long a running engine may go without a beat.</summary>
    public TimeSpan Silence { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>How long a start may stay on one step.</summary>
    public TimeSpan StalledStart { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>How long a stop that was asked for may take before the engine is ended.</summary>
    public TimeSpan GracefulStop { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The window over which forced restarts are counted.</summary>
    public TimeSpan ForcedWindow { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Forced restarts in the window that make the guard write the STOP file.</summary>
    public int ForcedLimit { get; init; } = 3;

    /// <summary>How often the user hears that the engine is still down.</summary>
    public TimeSpan DownAlertEvery { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>The pause before a restart after the first, second and later crashes.</summary>
    public IReadOnlyList<TimeSpan> CrashPauses { get; init; } = [TimeSpan.Zero, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5)];
}
