using System.Globalization;

namespace Torlefen.Data;

/// <summary>
/// Decisioni sui tassi di Fed e BCE. Non c'è una fonte aperta con le date in arrivo, quindi
/// la lista si scrive a mano; chi non la tocca parte da DefaultList.
/// </summary>
public static class CentralBanks
{
    public const string Source = "central_banks";

    /// <summary>
    /// Una riga per riunione: banca e data. La Fed annuncia alle 14:00 di New York, la BCE
    /// alle 14:15 di Francoforte.
    /// </summary>
    public const string DefaultList = """
        FED 2026-12-09
        FED 2027-01-27
        FED 2027-03-17
        FED 2027-04-28
        FED 2027-06-09
        FED 2027-07-28
        FED 2027-09-15
        FED 2027-10-27
        FED 2027-12-08
        BCE 2026-12-17
        BCE 2027-02-04
        BCE 2027-03-18
        BCE 2027-04-29
        BCE 2027-06-10
        BCE 2027-07-22
        BCE 2027-09-09
        BCE 2027-10-28
        BCE 2027-12-16
        """;

    /// <summary>
    /// null se l'elenco è a posto, altrimenti il motivo in italiano da mettere in pagina.
    /// Così la riga sbagliata si vede subito invece di disattivare gli annunci in silenzio.
    /// </summary>
    public static string? Check(string list)
    {
        // Only FormatException is turned into a message; a null list still throws
        // ArgumentNullException.
        try { Parse(list); return null; }
        catch (FormatException e) { return e.Message; }
    }

    public static IReadOnlyList<CalendarEvent> Parse(string list)
    {
        ArgumentNullException.ThrowIfNull(list);
        var events = new List<CalendarEvent>();
        var lineNumber = 0;
        // Splitting on '\n' and trimming each line also handles CRLF text. Blank and comment lines
        // still count, so the number in the message matches the line in the editor.
        foreach (var raw in list.Split('\n'))
        {
            lineNumber++;
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;

            // Only spaces separate the fields; a tab leaves a single part, so such a line is
            // rejected.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !DateOnly.TryParseExact(parts[1], "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                throw new FormatException($"Riga {lineNumber} dell'elenco delle banche centrali non valida: «{line}». Scrivi per esempio «FED 2026-12-09».");

            // The bank name is case-insensitive, and ECB is accepted as an alias for BCE.
            var (title, currency, when) = parts[0].ToUpperInvariant() switch
            {
                "FED" => ("Decisione sui tassi della Fed", "USD", Zones.At(date, new TimeOnly(14, 0), Zones.NewYork)),
                "BCE" or "ECB" => ("Decisione sui tassi della BCE", "EUR", Zones.At(date, new TimeOnly(14, 15), Zones.Frankfurt)),
                _ => throw new FormatException($"Riga {lineNumber}: banca «{parts[0]}» sconosciuta, usa FED o BCE."),
            };

            // Duplicate lines are not removed: two lines for the same bank and date give two
            // events with the same key.
            events.Add(new CalendarEvent(
                Kind: "central_bank",
                Title: title,
                OccursAt: when,
                TimeKnown: true,
                Source: Source,
                SourceKey: $"cb:{currency}:{date:yyyy-MM-dd}")
            {
                Currency = currency,
                Impact = "High",
            });
        }
        return events;
    }
}
