using System.Globalization;
using System.Text.Json;

namespace Torlefen.Data;

/// <summary>
/// Calendario economico della settimana corrente, da un solo indirizzo.
/// </summary>
public static class ForexFactory
{
    public const string Source = "forexfactory";
    public static readonly Uri ThisWeek = new("https://nfs.faireconomy.media/ff_calendar_thisweek.json");

    /// <summary>
    /// Le date si portano in UTC; la chiave unisce paese, ora e titolo per non ripetere la
    /// stessa notizia. Le festività non hanno impatto né ora esatta.
    /// </summary>
    public static IReadOnlyList<CalendarEvent> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var events = new List<CalendarEvent>();

        foreach (var item in doc.RootElement.EnumerateArray())
        {
            var title = Text(item, "title");
            var code = Text(item, "country");
            // Text gives "" for a missing date, and then Parse throws, failing the whole week.
            // Converting to UTC keeps the key's minute the same whatever offset the feed uses.
            var when = DateTimeOffset.Parse(Text(item, "date"), CultureInfo.InvariantCulture).ToUniversalTime();
            var impact = Text(item, "impact");
            // Compared case-sensitively; any other impact text counts as an economic event.
            var holiday = impact == "Holiday";

            // The key has minute precision in UTC, so two items with the same country, minute and
            // title get the same key.
            events.Add(new CalendarEvent(
                Kind: holiday ? "holiday" : "economic",
                Title: title,
                OccursAt: when,
                TimeKnown: !holiday,
                Source: Source,
                SourceKey: $"ff:{code}:{when:yyyy-MM-ddTHH:mm}:{title}")
            {
                Currency = code == "All" ? null : code,
                Impact = holiday ? null : impact,
                Forecast = Empty(Text(item, "forecast")),
                Previous = Empty(Text(item, "previous")),
            });
        }
        return events;
    }

    /// <summary>
    /// Text returns "" for a property that is absent or not a JSON string, so both cases end up as
    /// null here.
    /// </summary>
    static string? Empty(string text) => text.Length == 0 ? null : text;

    // internal, non private: lo usano anche Fred, Finnhub e FearGreed
    internal static string Text(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";
}
