namespace Torlefen.Server;

/// <summary>
/// The wording behind a decision, shown where the decision is shown.
/// </summary>
/// <remarks>
/// <para>
/// The machine speaks in codes, such as <c>trend_exit</c> or <c>stop</c>. These
/// codes are chosen so a report can be filtered, counted and compared across weeks.
/// This class turns them into sentences a person can read.
/// </para>
/// <para>
/// The long texts come from the reason catalogue, so there is one list of what
/// can go wrong and one voice.
/// </para>
/// </remarks>
static class ReasonTexts
{
    /// <summary>
    /// Why a position was closed, in a few words.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A known exit code gets its short label. Any other code falls back to the
    /// catalogue text without its final full stop. A missing code reads "Chiusa".
    /// </para>
    /// </remarks>
    public static string Exit(string? code)
    {
        if (code is null) return "Chiusa";

        // The lookup is ordinal and case-sensitive, so "Stop" misses here and falls to the
        // catalogue.
        return ShortExits.TryGetValue(code, out var short_)
            ? short_
            : Text(code).TrimEnd('.');
    }

    /// <summary>
    /// The catalogue's full text for one reason code.
    /// </summary>
    public static string Text(string code)
        => Torlefen.Trading.ReasonCatalog.Text(code);

    /// <summary>
    /// The reasons behind one pipeline stage, one line per reason.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A risk stage that passed without any reason still gets one line saying
    /// that every limit was respected. On the risk stage each line also tells
    /// how much was asked and how much was let through, when less was allowed.
    /// </para>
    /// <para>
    /// A line counts as good when the outcome was good or the stage is the strategy stage.
    /// </para>
    /// </remarks>
    public static IEnumerable<WhyLine> Stage(
        string stage, string? outcome, IReadOnlyList<string> reasons, string? data)
    {
        // Because this method is an iterator, this check runs on the first MoveNext, not when
        // Stage is called.
        ArgumentNullException.ThrowIfNull(reasons);

        // Only these three outcomes count as good. A null or any other outcome does not.
        var good = outcome is "passed" or "proposed" or "same";

        // A decision must say why it was made, even when it was made without a
        // complaint — and especially then. Saying nothing would be indistinguishable
        // from a task that has not been read at all yet.
        if (stage == "risk" && outcome == "passed" && reasons.Count == 0)
        {
            yield return new WhyLine(
                "Tutti i limiti di rischio rispettati" + Asked(data), true);
            yield break;
        }

        // With no reasons, and not the passed risk stage, this yields no lines. Strategy lines are
        // always marked good, whatever the outcome.
        foreach (var reason in reasons)
            yield return new WhyLine(
                Text(reason).TrimEnd('.') + (stage == "risk" ? Asked(data) : ""),
                good || stage == "strategy");
    }

    /// <summary>
    /// What was asked and what was allowed, when less than the asked amount was allowed.
    /// </summary>
    /// <remarks>
    /// Reads the <c>asked</c> and <c>allowed</c> amounts from the stage data.
    /// When either is missing, or nothing was cut, the result is empty.
    /// </remarks>
    private static string Asked(string? data)
    {
        if (data is null) return "";
        // Data that is not valid JSON makes Parse throw a JsonException instead of returning an
        // empty string.
        using var doc = System.Text.Json.JsonDocument.Parse(data);
        // Both amounts must be JSON numbers. A string or a missing property gives an empty result,
        // and so does allowed being greater than or equal to asked.
        if (doc.RootElement.TryGetProperty("asked", out var asked) &&
            doc.RootElement.TryGetProperty("allowed", out var allowed) &&
            asked.TryGetDecimal(out var wanted) &&
            allowed.TryGetDecimal(out var given) &&
            given < wanted)
        {
            // For example, asked 100 and allowed 60 gives the suffix with 100 asked and 60 passed,
            // each passed through Quantity.
            return $" (chiesti {Core.Format.Quantity(wanted)}, passati {Core.Format.Quantity(given)})";
        }
        return "";
    }

    /// <summary>
    /// Short labels for the exit codes, keyed by code.
    /// </summary>
    /// <remarks>
    /// The long texts, with thresholds and details, stay in the catalogue. A code
    /// missing here renders the catalogue text, trimmed of its full stop.
    /// </remarks>
    private static readonly Dictionary<string, string> ShortExits = new(StringComparer.Ordinal)
    {
        ["trend_exit"] = "La tendenza si è interrotta: prezzo sotto lo stop mobile",
        ["momentum_exit_rank"] = "Non era più tra i 30 titoli più forti",
        ["momentum_exit_trend"] = "Il mercato è girato al ribasso",
        ["meanrev_exit_average"] = "Tornata sopra la media a 5 giorni",
        ["meanrev_exit_rsi"] = "Rimbalzo arrivato: forza tornata alta",
        ["meanrev_exit_earnings"] = "Uscita prima della trimestrale",
        ["meanrev_exit_time"] = "Tempo scaduto: nessun rimbalzo in 5 sedute",
        ["stop"] = "Stop di protezione raggiunto",
    };
}
