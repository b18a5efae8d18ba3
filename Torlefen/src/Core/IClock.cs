namespace Torlefen.Core;

/// <summary>
/// Injectable time so calendars, quarantine windows, cadence end-times and
/// sizing freshness tests advance deterministically instead of sleeping.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Read time from here, not from DateTimeOffset.UtcNow, so tests can move it forward without
    /// waiting.
    /// </summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>Waits until the instant is reached or the task cancels.</summary>
    Task WaitUntilAsync(DateTimeOffset dueUtc, CancellationToken cancellationToken);
}
