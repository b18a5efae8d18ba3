using System.Reflection;
using System.Text.Json;
using Torlefen.Trading;

namespace Torlefen.Backtest;

/// <summary>
/// Gli esiti salvati come risorse incorporate: uno per strategia, nome
/// <c>Torlefen.Backtests.&lt;strategy&gt;.outcome.json</c>.
/// </summary>
public static class BacktestOutcomes
{
    /// <summary>Prefisso dei nomi di risorsa degli esiti.</summary>
    public const string ResourcePrefix = "Torlefen.Backtests.";

    /// <summary>
    /// This starts from the reading options, so the written file keeps the settings the reader
    /// expects; only indentation is added.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(Qualification.Json) { WriteIndented = true };

    /// <summary>L'esito salvato della strategia (null se il binario non ne ha uno).</summary>
    public static Qualification? Find(string strategy)
    {
        // For crypto_trend this is "Torlefen.Backtests.crypto_trend.outcome.json". A missing
        // resource gives null, not an error.
        using var stream = typeof(BacktestOutcomes).Assembly.GetManifestResourceStream(ResourcePrefix + strategy + ".outcome.json");
        return stream is null ? null : JsonSerializer.Deserialize<Qualification>(stream, Qualification.Json);
    }

    /// <summary>Il testo del file dell'esito, a capo in fondo.</summary>
    public static string ToJson(Qualification qualification) =>
        JsonSerializer.Serialize(qualification, Indented) + "\n";
}
