/*
 * Immutable records that carry a health report and a one-value setting payload.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlefen.Server;

/// <summary>
/// Mode and Checks default to null when they are left out.
/// </summary>
internal sealed record HealthResponse(
    string Status,
    string App,
    string Version,
    string? Mode = null,
    IReadOnlyDictionary<string, string>? Checks = null);

internal sealed record SettingBody(string Value);
