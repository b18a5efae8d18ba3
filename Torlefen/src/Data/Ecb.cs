using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace Torlefen.Data;

/// <summary>
/// Cambi ufficiali della BCE: un euro in valuta estera, giorno per giorno. Fonti: XML
/// giornaliero, XML degli ultimi 90 giorni, zip con il CSV dell'intera serie.
/// </summary>
public static class Ecb
{
    public const string Source = "ecb";

    public static readonly Uri Daily = new("https://www.ecb.europa.eu/stats/eurofxref/eurofxref-daily.xml");
    public static readonly Uri Last90Days = new("https://www.ecb.europa.eu/stats/eurofxref/eurofxref-hist-90d.xml");
    public static readonly Uri History = new("https://www.ecb.europa.eu/stats/eurofxref/eurofxref-hist.zip");

    /// <summary>
    /// Every element in the ECB XML is in this namespace, so a bare name passed to Descendants or
    /// Elements would match nothing.
    /// </summary>
    static readonly XNamespace _ns = "http://www.ecb.int/vocabulary/2002-08-01/eurofxref";

    /// <summary>
    /// Legge l'XML e tiene soltanto le valute richieste. La data è il giorno del cambio,
    /// non quello della raccolta.
    /// </summary>
    public static IReadOnlyList<FxRate> ParseXml(string xml, IReadOnlyCollection<string> currencies)
        => (from day in XDocument.Parse(xml).Descendants(_ns + "Cube")
            where day.Attribute("time") is not null
            from rate in day.Elements(_ns + "Cube")
            where currencies.Contains((string?)rate.Attribute("currency") ?? "")
            select new FxRate("EUR",
                (string)rate.Attribute("currency")!,
                DateOnly.ParseExact((string)day.Attribute("time")!, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                decimal.Parse((string)rate.Attribute("rate")!, NumberStyles.Float, CultureInfo.InvariantCulture),
                Source))
            .OrderBy(r => r.Date)
            .ToList();

    /// <summary>
    /// Il file storico ha una valuta per colonna, come una tabella: data, poi un valore per
    /// valuta. Le colonne che non si chiedono e le celle senza un numero si lasciano fuori.
    /// </summary>
    public static IReadOnlyList<FxRate> ParseHistoryCsv(string csv, IReadOnlyCollection<string> currencies)
    {
        ArgumentNullException.ThrowIfNull(csv);
        // TrimEntries also strips the '\r' of CRLF line ends, which would otherwise stay on the
        // last column and make its number fail to parse.
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var columns = lines[0].Split(',');
        var rates = new List<FxRate>();

        foreach (var line in lines.Skip(1))
        {
            var cells = line.Split(',');
            var day = DateOnly.ParseExact(cells[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Stopping at the shorter of header and row means a short row, or a row with an extra
            // trailing cell, never indexes past either array.
            for (var i = 1; i < Math.Min(columns.Length, cells.Length); i++)
            {
                // A cell that is not a number is dropped on its own rather than failing the whole
                // file.
                if (currencies.Contains(columns[i])
                    && decimal.TryParse(cells[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    rates.Add(new FxRate("EUR", columns[i], day, value, Source));
            }
        }
        // OrderBy is stable, so rates for the same day keep the column order of the file.
        return rates.OrderBy(r => r.Date).ToList();
    }

    /// <summary>
    /// Lo zip porta un solo file .csv, e si legge quello.
    /// </summary>
    public static string ExtractHistoryCsv(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        // Single throws if the archive holds no .csv entry or more than one.
        var entry = archive.Entries.Single(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }
}
