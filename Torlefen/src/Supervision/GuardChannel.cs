using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlefen.Supervision;

/// <summary>The keys of one service that the engine hands to the guard, so it can act without the engine.</summary>
/// <param name="Service">"alpaca", "okx" or "telegram".</param>
/// <param name="Environment">The broker environment the keys belong to; null for Telegram.</param>
/// <param name="Values">The key values, in the order the service's credentials take them.</param>
public sealed record GuardKeys(string Service, string? Environment, IReadOnlyList<string> Values);

/// <summary>One line on the guard's pipe; <see cref="Type"/> is one of <see cref="GuardMessageTypes"/>.</summary>
public sealed record GuardMessage(string Type)
{
    /// <summary>For a beat: one of <see cref="GuardStages"/>; null for a plain pulse.</summary>
    public string? Stage { get; init; }

    /// <summary>For a beat: the step the engine is on.</summary>
    public string? Step { get; init; }

    /// <summary>For keys: the keys held now; null clears them.</summary>
    public IReadOnlyList<GuardKeys>? Keys { get; init; }

    /// <summary>For stopping: why the engine stops.</summary>
    public string? Reason { get; init; }
}

/// <summary>The pipe's codec: one JSON object per line, and the same JSON for the guard's files.</summary>
public static class GuardChannel
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The message as one line, without the newline.</summary>
    public static string Write(GuardMessage message) => JsonSerializer.Serialize(message, Json);

    /// <summary>The message on a line, or null when the line is not one.</summary>
    public static GuardMessage? Read(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<GuardMessage>(line, Json) is { Type: not null } message ? message : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
