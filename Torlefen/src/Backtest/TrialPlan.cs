using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlefen.Backtest;

/// <summary>
/// The plan for a backtest trial: the strategy and its version, the parameter grid, the
/// data to run on, the initial capital, the cost levels to test, the validation settings
/// and the thresholds. It is read and written as snake_case JSON.
/// </summary>
public sealed record TrialPlan(
    string Strategy,
    string StrategyVersion,
    IReadOnlyDictionary<string, IReadOnlyList<decimal>> Grid,
    TrialData Data,
    decimal InitialCapital,
    IReadOnlyList<decimal> CostMultipliers,
    TrialValidation Validation,
    TrialThresholds Thresholds,
    string Engine,
    DateTimeOffset WrittenAt)
{
    /// <summary>
    /// Shared by ToJson and FromJson, so the names read must match the snake_case names written. A
    /// hash taken over ToJson output depends on these settings, so changing any of them changes the
    /// hash of an unchanged plan.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        WriteIndented = false,
    };

    /// <summary>Optional reference share; left out of the JSON when null.</summary>
    public decimal? ReferenceShare { get; init; }

    /// <summary>
    /// WrittenAt is serialized too, so two saves of the same plan at different times hash
    /// differently.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// The JSON literal null deserializes to null; this turns it into a JsonException instead of
    /// returning null.
    /// </summary>
    public static TrialPlan FromJson(string text) =>
        JsonSerializer.Deserialize<TrialPlan>(text, Json) ?? throw new JsonException("Empty plan");

    /// <summary>SHA-256 of the UTF-8 JSON text, as lowercase hex.</summary>
    public static string Hash(string json) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
}
