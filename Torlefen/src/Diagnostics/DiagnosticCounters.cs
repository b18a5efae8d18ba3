using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;

namespace Torlefen.Diagnostics;

/// <summary>
/// What the log contained this cycle (0.4.13): synchronous logger calls by level, taken at emit.
/// In-memory by design — a heartbeat spool would drain it on the first post, which is the very
/// thing the per-cycle health assertion could never notice.
/// </summary>
public static class LogCounter
{
    /// <summary>
    /// Interlocked increments and exchanges mean concurrent loggers never lose a count.
    /// </summary>
    static long _warnings;
    /// <summary>
    /// Take clamps each count to int.MaxValue when narrowing from long.
    /// </summary>
    static long _errors;

    /// <summary>Sync and external producers call this straight from the emit hook.</summary>
    public static void Record(LogLevel level)
    {
        // Levels below Warning, and None, are not counted; Critical counts as an error.
        if (level == LogLevel.Warning) Interlocked.Increment(ref _warnings);
        else if (level is LogLevel.Error or LogLevel.Critical) Interlocked.Increment(ref _errors);
    }

    /// <returns>The counts since the last call, reset.</returns>
    public static (int Warnings, int Errors) Take()
        => ((int)Math.Min(int.MaxValue, Interlocked.Exchange(ref _warnings, 0)),
            (int)Math.Min(int.MaxValue, Interlocked.Exchange(ref _errors, 0)));
}

/// <summary>
/// Cumulative .NET exceptions thrown in the process (0.4.13) — the on-box counterpart of the
/// collector's <c>exceptions_per</c>. <c>AppDomain.FirstChanceException</c> is cheap (no stack
/// capture on the counter path) and counts every throw, handled or not; the Event Pipe status line
/// reports it too, but that line is host-only under the systemd unit, so the counter is what reaches
/// the heartbeat.
/// </summary>
public static class ExceptionCounter
{
    static long _count;
    static int _started;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read whole on 32-bit platforms.
    /// </summary>
    public static long Count => Interlocked.Read(ref _count);

    /// <summary>
    /// Idempotent. Subscribe once, at startup — the stage path is a heartbeat assertion, and
    /// subscribing there turns over the sensor whose reading the assertion relies on.
    /// </summary>
    public static void Start()
    {
        // Only the first caller sees 0 and subscribes; a second subscription would count every
        // throw twice.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        // This runs on every throw, handled or not, so it does no more than one increment.
        AppDomain.CurrentDomain.FirstChanceException += (_, _) => Interlocked.Increment(ref _count);
    }
}
