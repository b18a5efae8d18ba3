using System;
using System.Collections.Generic;

namespace Torlefen.Diagnostics;

/// <summary>
/// Parameters for collecting a diagnostics bundle: a local time window and the zone that defines it.
/// </summary>
public sealed record DiagnosticsRequest(
    DateTimeOffset From,
    DateTimeOffset To,
    TimeZoneInfo Zone)
{
    /// <summary>
    /// Optional folder the logs are drawn from.
    /// </summary>
    public string? LogsFolder { get; init; }

    /// <summary>
    /// How this workload was set up, as arbitrary key value pairs.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Setup { get; init; } =
        System.Array.Empty<KeyValuePair<string, string>>();

    /// <summary>
    /// When the request was made. If it is never set, it stays at the DateTimeOffset default: the
    /// minimum value with a zero offset.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; init; }
}
