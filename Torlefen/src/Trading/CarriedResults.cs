/*
 * Rebuilds per-account carried and baseline amounts from a JSON state string, giving an empty
 * result when there is no state.
 */
using System.Text.Json.Nodes;

namespace Torlefen.Trading;

/// <summary>The per-strategy books and the run-time bases a restart must not lose.</summary>
public sealed record CarriedResults(
    IReadOnlyDictionary<Guid, decimal> Carried, IReadOnlyDictionary<Guid, decimal> Baselines)
{
    public static CarriedResults Empty { get; } = new(new Dictionary<Guid, decimal>(), new Dictionary<Guid, decimal>());

    /// <summary>
    /// Accounts with no recorded baseline count as zero.
    /// </summary>
    public decimal Baseline(Guid account) => Baselines.TryGetValue(account, out var b) ? b : 0m;

    /// <summary>
    /// Drops entries whose key is not a GUID or whose value is null; a missing or non-object node
    /// gives an empty map.
    /// </summary>
    internal static Dictionary<Guid, decimal> Dict(JsonNode? n) =>
        n is not JsonObject o ? [] : o
            .Where(p => Guid.TryParse(p.Key, out _) && p.Value is not null)
            .ToDictionary(p => Guid.Parse(p.Key), p => p.Value!.GetValue<decimal>());

    public static CarriedResults Parse(string? state)
    {
        // Malformed JSON is not caught here and throws.
        if (string.IsNullOrEmpty(state) || JsonNode.Parse(state) is not JsonObject o) return Empty;

        return new CarriedResults(Dict(o["carried"]), Dict(o["baselines"]));
    }
}
