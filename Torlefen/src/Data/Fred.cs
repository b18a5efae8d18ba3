using System.Globalization;
using System.Text.Json;

namespace Torlefen.Data;

/// <summary>
/// Date di pubblicazione ufficiali dal FRED per alcuni annunci USA: CPI, occupazione, PIL,
/// PCE. Una richiesta per indicatore.
/// </summary>
public static class Fred
{
    public const string Source = "fred";

    /// <summary>
    /// The ids go into the request URL and, through release_id, into the event key; the titles are
    /// only what is shown.
    /// </summary>
    public static readonly IReadOnlyList<(int Id, string Title)> Releases =
    [
        (10, "CPI (inflazione USA)"),
        (50, "Employment Situation (occupazione USA)"),
        (53, "PIL USA"),
        (54, "Personal Income and Outlays (PCE)"),
    ];

    /// <summary>
    /// Solo le date da from in poi. include_release_dates_with_no_data serve perché il
    /// predefinito esclude le date senza dati, e quindi gli annunci ancora da uscire.
    /// </summary>
    public static Uri ReleaseDates(int releaseId, string apiKey, DateOnly from)
        => new("https://api.stlouisfed.org/fred/release/dates?release_id="
            + releaseId.ToString(CultureInfo.InvariantCulture)
            + "&api_key=" + Uri.EscapeDataString(apiKey)
            + "&file_type=json&include_release_dates_with_no_data=true&sort_order=asc"
            + "&realtime_start=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// Ora fissa alle 8:30 di New York, quella abituale di questi annunci. Le date prima di
    /// from si saltano.
    /// </summary>
    public static IReadOnlyList<CalendarEvent> Parse(string json, string title, DateOnly from)
    {
        using var doc = JsonDocument.Parse(json);
        var events = new List<CalendarEvent>();
        // GetProperty throws if the reply has no release_dates, as with an error body.
        foreach (var item in doc.RootElement.GetProperty("release_dates").EnumerateArray())
        {
            var date = DateOnly.ParseExact(ForexFactory.Text(item, "date"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None);
            // from is inclusive: a date equal to from is kept.
            if (date < from) continue;

            // The id in the key comes from each item, not from the request, and GetInt32 throws if
            // it is missing or not an integer.
            var release = item.GetProperty("release_id").GetInt32();
            events.Add(new CalendarEvent(
                Kind: "economic",
                Title: title,
                OccursAt: Zones.At(date, new TimeOnly(8, 30), Zones.NewYork),
                TimeKnown: true,
                Source: Source,
                SourceKey: $"fred:{release}:{date:yyyy-MM-dd}")
            {
                // All four releases are US data, so currency and impact are fixed rather than read
                // from the reply.
                Currency = "USD",
                Impact = "High",
            });
        }
        return events;
    }
}
