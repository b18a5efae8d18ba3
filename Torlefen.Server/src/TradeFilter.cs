using System.Globalization;

namespace Torlefen.Server;

/// <summary>
/// I filtri della pagina trade: testo libero, singolo conto, singola strategia,
/// l'esito per chiusura, il periodo e la pagina. Sono il contratto tra i filtri a
/// comparsa (la pagina) e la query (il download) — entrambi partono dalla stessa istanza.
/// </summary>
internal sealed record TradeFilter(string? Search, Guid? Account, string? Strategy, string? Result, string Period, int Page)
{
    public const int PageSize = 20;

    public static readonly IReadOnlyList<(string Key, string Label)> Periods =
    [
        ("avvio", "Dall'avvio"),
        ("7", "Ultimi 7 giorni"),
        ("30", "Ultimi 30 giorni"),
        ("90", "Ultimi 90 giorni"),
    ];

    public static readonly IReadOnlyList<(string Key, string Label)> Results =
    [
        ("", "Guadagni e perdite"),
        ("guadagni", "Solo guadagni"),
        ("perdite", "Solo perdite"),
    ];

    /// <summary>
    /// Costruisce il filtro dalle query string. Tutti opzionali: chi non li passa ha
    /// le liste senza filtri, dall'avvio, alla prima pagina.
    /// </summary>
    public static TradeFilter Parse(string? search, string? account, string? strategy, string? result, string? period, string? page)
    {
        Guid? acc = Guid.TryParse(account, out Guid id) ? id : null;

        return new TradeFilter(
            string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
            acc,
            string.IsNullOrWhiteSpace(strategy) ? null : strategy,
            result == "guadagni" || result == "perdite" ? result : null,
            Periods.Any(p => p.Key == period) ? period! : "avvio",
            int.TryParse(page, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 1);
    }

    /// <summary>Ricostruisce la query string — per il download, che salta a un endpoint altro.</summary>
    public string Query(int? page = null)
    {
        var parts = new List<string>();
        add("cerca", Search);
        add("conto", Account?.ToString());
        add("strategia", Strategy);
        add("esito", Result);
        // Defaults are left out, so an unfiltered first page yields "" rather than "?".
        add("periodo", Period == "avvio" ? null : Period);
        // A caller can override the page, e.g. for links to other pages.
        int p = page ?? Page;
        add("pagina", p > 1 ? p.ToString(CultureInfo.InvariantCulture) : null);

        return parts.Count == 0 ? "" : "?" + string.Join('&', parts);

        void add(string key, string? value)
        {
            if (!string.IsNullOrEmpty(value)) parts.Add($"{key}={Uri.EscapeDataString(value)}");
        }
    }
}
