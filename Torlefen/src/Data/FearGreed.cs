using System.Globalization;
using System.Text.Json;

namespace Torlefen.Data;

/// <summary>
/// Indice di paura e avidità sul mercato cripto. Fornito gratuitamente da
/// <c>alternative.me</c> (Fear &amp; Greed Index). Va reso visibile nell'interfaccia con
/// quell'attribuzione.
/// </summary>
public static class FearGreed
{
    /// <summary>
    /// Source also makes up the Attribution text, so changing it changes the attribution shown on
    /// the page.
    /// </summary>
    public const string Source = "alternative.me";

    /// <summary>Attribuzione obbligatoria da mostrare in pagina insieme all'indice.</summary>
    public const string Attribution = "Indice di paura e avidità: " + Source;

    /// <summary>Gli ultimi days valori, in JSON.</summary>
    public static Uri Latest(int days)
        => new("https://api.alternative.me/fng/?limit=" + days.ToString(CultureInfo.InvariantCulture) + "&format=json");

    public static IReadOnlyList<MoodReading> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);

        // GetProperty throws if the reply has no data array. Readings come out oldest first,
        // whatever order the feed uses.
        return doc.RootElement.GetProperty("data").EnumerateArray()
            .Select(item =>
            {
                // The value must arrive as a JSON string; a bare number makes Text return "", and
                // double.Parse then throws.
                var value = double.Parse(ForexFactory.Text(item, "value"), CultureInfo.InvariantCulture);
                // The timestamp is Unix seconds in a string, so AsOf has a zero offset.
                var asOf = DateTimeOffset.FromUnixTimeSeconds(
                    long.Parse(ForexFactory.Text(item, "timestamp"), CultureInfo.InvariantCulture));
                return new MoodReading("fear_greed", asOf, value, MoodLabels.FearGreed(value), Source);
            })
            .OrderBy(m => m.AsOf)
            .ToList();
    }
}

/// <summary>
/// Chiusure storiche del VIX dal CBOE, dalla data from in poi.
/// </summary>
public static class VixHistory
{
    public const string Source = "cboe";
    public static readonly Uri Csv = new("https://cdn.cboe.com/api/global/us_indices/daily_prices/VIX_History.csv");

    public static IReadOnlyList<MoodReading> Parse(string csv, DateOnly from)
    {
        ArgumentNullException.ThrowIfNull(csv);
        var readings = new List<MoodReading>();
        // Skip(1) drops the header row, and TrimEntries removes the '\r' of CRLF files.
        foreach (var line in csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1))
        {
            var cells = line.Split(',');
            // The date is parsed before the length check, so a row with a bad date throws even
            // when it would be skipped.
            var date = DateOnly.ParseExact(cells[0], "MM/dd/yyyy", CultureInfo.InvariantCulture);
            // from is inclusive. Rows with fewer than five cells are skipped because the fifth
            // cell is read as the close.
            if (date < from || cells.Length < 5) continue;

            var close = double.Parse(cells[4], CultureInfo.InvariantCulture);
            readings.Add(new MoodReading("vix", QualityChecks.Midnight(date), close, MoodLabels.Vix(close), Source));
        }
        // Rows keep the order of the file; nothing here sorts them.
        return readings;
    }
}
