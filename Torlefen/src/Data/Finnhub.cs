using System.Globalization;
using System.Text.Json;

namespace Torlefen.Data;

/// <summary>
/// Trimestrali, dal calendario degli utili di Finnhub.
/// </summary>
public static class Finnhub
{
    public const string Source = "finnhub";

    /// <summary>
    /// Calendario degli utili fra from e to; la chiave va nella query come token.
    /// </summary>
    public static Uri Earnings(DateOnly from, DateOnly to, string apiKey)
        => new($"https://finnhub.io/api/v1/calendar/earnings?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&token={Uri.EscapeDataString(apiKey)}");

    /// <summary>
    /// bmo = prima dell'apertura, 8:00 ET; amc = dopo la chiusura, 16:05 ET; dmh = durante la
    /// seduta, 12:00 ET. Senza indicazione si usa la mezzanotte e l'evento non è esatto.
    /// Con symbols si tengono solo quei titoli.
    /// </summary>
    public static IReadOnlyList<CalendarEvent> Parse(string json, IReadOnlySet<string>? symbols = null)
    {
        using var doc = JsonDocument.Parse(json);
        var events = new List<CalendarEvent>();
        // GetProperty throws if the reply has no earningsCalendar array.
        foreach (var item in doc.RootElement.GetProperty("earningsCalendar").EnumerateArray())
        {
            var symbol = ForexFactory.Text(item, "symbol");
            // A null set keeps every symbol; otherwise matching uses the set's own comparer.
            if (symbols is not null && !symbols.Contains(symbol)) continue;

            var date = DateOnly.ParseExact(ForexFactory.Text(item, "date"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None);
            var hour = ForexFactory.Text(item, "hour");
            // Any other value, including "" for a missing hour, gives null: midnight New York time
            // and an event that is not exact.
            TimeOnly? at = hour switch
            {
                "bmo" => new TimeOnly(8, 0),
                "amc" => new TimeOnly(16, 5),
                "dmh" => new TimeOnly(12, 0),
                _ => null,
            };

            // The key leaves out the hour, so one symbol on one date always maps to the same key,
            // whatever timing the feed gives.
            events.Add(new CalendarEvent(
                Kind: "earnings",
                Title: $"Trimestrale {symbol}",
                OccursAt: Zones.At(date, at ?? TimeOnly.MinValue, Zones.NewYork),
                TimeKnown: at is not null,
                Source: Source,
                SourceKey: $"finnhub:{symbol}:{date:yyyy-MM-dd}")
            {
                Symbol = symbol,
                Currency = "USD",
                TimeHint = hour.Length == 0 ? null : hour,
                Impact = "High",
            });
        }
        return events;
    }
}
