using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlefen.Data;

/// <summary>
/// The manifest a CSV can be imported against. Every field has a default, which is the shape of
/// Binance's kline dump: seven columns in exchange order, epoch time, dot decimals, UTC — `import BTCUSDT`
/// needs no file at all.
/// </summary>
/// <remarks>
/// <para>
/// <c>symbol</c> empty means "take it from the file name" (`BTCUSDT-1m-2024.csv` → `BTCUSDT`):
/// that is how packaged dumps are consumed one by one. <c>time_format</c> is <c>auto</c> or
/// `unix_s`/`unix_ms`/`unix_us`, or an exact <see cref="DateTime"/> format read in <c>time_zone</c>.
/// <c>decimal_separator</c> is `.` or `,`; in the Italian-comma case the delimiter must not be a comma too.
/// </para>
/// <para>
/// <c>continuous</c>, true by default: a minute missing between two present ones is a hole in the file (a
/// Binance outage has happened) and the import says so, with its span, before it writes a bar.
/// </para>
/// </remarks>
public sealed record CsvMapping
{
    public string Symbol { get; init; } = "";      // filename when empty
    public string Venue { get; init; } = "import";
    public string Timeframe { get; init; } = "1m";
    public string Delimiter { get; init; } = ",";
    public bool HasHeader { get; init; } = true;
    public string Time { get; init; } = "0";       // column name or 0-based index
    public string TimeFormat { get; init; } = "auto";
    public string TimeZone { get; init; } = "UTC";
    public string Open { get; init; } = "1";
    public string High { get; init; } = "2";
    public string Low { get; init; } = "3";
    public string Close { get; init; } = "4";
    public string Volume { get; init; } = "5";
    public string QuoteVolume { get; init; } = "";
    public string DecimalSeparator { get; init; } = ".";
    public bool Continuous { get; init; } = true;

    /// <summary>
    /// The snake_case policy maps "time_format" to TimeFormat.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// Ingests a CSV file — downloaded, converted, or produced by the operator's own tooling — into the
/// research store under one instrument key, through <b>the same write path Binance does</b>: a file that
/// arrives someone else's way still becomes POINTS, M1, M5, M15, H1, D1, once.
/// </summary>
public sealed class CsvImporter
{
    private readonly ResearchStore store;
    public CsvImporter(ResearchStore store) => this.store = store;

    /// <summary>The five error lines kept per import — the operator fixes faster than scrolling.</summary>
    public const int MaxReportedErrors = 5;

    /// <summary>
    /// The sidecar that rules for a file is its <c>.mapping.json</c> on the same path, or a
    /// <c>mapping.json</c> in its folder; anything else is Binance's shape.
    /// </summary>
    public static CsvMapping MappingFor(string csvPath)
    {
        ArgumentNullException.ThrowIfNull(csvPath);
        // "BTCUSDT-1m.csv" looks for "BTCUSDT-1m.mapping.json" first. The folder file is used only
        // when that is absent, and a JSON null falls back to defaults.
        var sidecar = Path.ChangeExtension(csvPath, ".mapping.json");
        var folder = Path.Combine(Path.GetDirectoryName(csvPath) ?? ".", "mapping.json");
        var found = File.Exists(sidecar) ? sidecar : File.Exists(folder) ? folder : null;
        return found is null
            ? new()
            : JsonSerializer.Deserialize<CsvMapping>(File.ReadAllText(found), CsvMapping.Json) ?? new();
    }

    /// <summary>
    /// Reads the whole file into memory — a year of one instrument is well under a hundred megabytes of
    /// text — sorts by opening time, flags holes, and writes the aggregates once.
    /// </summary>
    /// <remarks>
    /// Throw only before writing: a malformed line is skipped and counted, a timestamp that will not
    /// parse is counted the same way — one bad row does not undo four hundred thousand good ones, and
    /// five samples tell the operator what the rest look like.
    /// </remarks>
    public async Task<ImportResult> ImportAsync(string csvPath, CsvMapping mapping,
                                                CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        // "btc_usdt.csv" gives "BTC": the symbol is the text before the first '-' or '_',
        // uppercased.
        var symbol = string.IsNullOrWhiteSpace(mapping.Symbol)
            ? Path.GetFileNameWithoutExtension(csvPath).Split('-', '_')[0].ToUpperInvariant()
            : mapping.Symbol;
        // An unknown time zone id throws here, before any row is read or anything is written.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(mapping.TimeZone);
        // The group separator is always the other mark. With "," decimals, AllowThousands lets
        // "1.234,56" read as 1234.56. With "." decimals, a comma in a number fails the row.
        var numbers = new NumberFormatInfo
        {
            NumberDecimalSeparator = mapping.DecimalSeparator,
            NumberGroupSeparator = mapping.DecimalSeparator == "," ? "." : ",",
        };
        var style = mapping.DecimalSeparator == "," ? NumberStyles.Float | NumberStyles.AllowThousands
                                                    : NumberStyles.Float;

        var bars = new List<ResearchBar>();
        var errors = new List<string>();
        var skipped = 0;
        string[]? header = null;
        var line = 0;
        foreach (var raw in await File.ReadAllLinesAsync(csvPath, cancellationToken).ConfigureAwait(false))
        {
            ++line;
            // Blank lines are skipped uncounted, but line still advances, so reported row numbers
            // match the file.
            if (raw.Length == 0) continue;
            var fields = raw.Split(mapping.Delimiter);
            // The header is the first non-blank line and is read once. With HasHeader false it
            // stays null.
            if (header is null && mapping.HasHeader)
            {
                header = fields.Select(f => f.Trim().Trim('"')).ToArray();
                continue;
            }
            try
            {
                var time = ParseTime(Field(mapping.Time), mapping.TimeFormat, zone);
                bars.Add(new ResearchBar(time,
                    Number(mapping.Open), Number(mapping.High), Number(mapping.Low), Number(mapping.Close),
                    Number(mapping.Volume))
                    {
                        QuoteVolume = mapping.QuoteVolume is { Length: > 0 } q ? Number(q) : null,
                    });
            }
            catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException
                                                 or OverflowException or ArgumentException)
            {
                ++skipped;
                if (errors.Count < MaxReportedErrors) errors.Add($"riga {line}: {exception.Message}");
            }

            string Field(string column) => fields[Index(column, header)].Trim().Trim('"');
            decimal Number(string column) => decimal.Parse(Field(column), style, numbers);
        }
        // This count is appended after the samples, so it shows even when five samples were kept.
        // line includes the header and blank lines.
        if (skipped > 0) errors.Add($"{skipped} righe non lette su {line}");

        var sorted = bars.OrderBy(b => b.OpensAt).ToList();
        // Holes are flagged before the write, where the caller sees them: a file with a missing day
        // should not go through silently.
        IReadOnlyList<QualityFinding> findings = Array.Empty<QualityFinding>();
        // Only "1m" gets the minute check. Every other timeframe is checked as daily bars keyed by
        // their UTC date.
        if (sorted.Count > 0 && mapping.Timeframe == "1m")
            findings = QualityChecks.CheckMinutes(sorted.Select(b => b.ToBar()).ToList(),
                mapping.Continuous ? QualityChecks.EveryMinute(sorted[0].OpensAt, sorted[^1].OpensAt.AddMinutes(1)) : null);
        else if (sorted.Count > 0)
        {
            var daily = sorted.Select(b => new DailyBar(DateOnly.FromDateTime(b.OpensAt.UtcDateTime),
                                       (double)b.Open, (double)b.High, (double)b.Low, (double)b.Close, (double)b.Volume)).ToList();
            findings = QualityChecks.CheckDaily(daily, mapping.Continuous ? QualityChecks.EveryDay(daily[0].Day, daily[^1].Day) : null);
        }
        // At most five findings are kept, so errors can hold up to eleven lines.
        errors.AddRange(findings.Take(MaxReportedErrors).Select(i => $"{i.Kind} {i.StartsAt:yyyy-MM-dd HH:mm}: {i.Detail}"));

        // Bars go to the store in file order. The sorted copy only feeds the checks and the
        // reported first and last opening. The write happens whatever the findings are.
        await store.WriteAsync(mapping.Venue, symbol, mapping.Timeframe, bars, cancellationToken).ConfigureAwait(false);
        return new(mapping.Venue, symbol, mapping.Timeframe, bars.Count, sorted.FirstOrDefault()?.OpensAt, sorted.LastOrDefault()?.OpensAt, errors);
    }

    /// <summary>
    /// A purely numeric column is always an index, even if the header has a column named that
    /// digit. NumberStyles.None sends "-1" or " 2" to the header lookup instead. Names match
    /// case-insensitively. A missing column throws ArgumentException, which the row loop counts as
    /// a skipped row, so every row fails if HasHeader is false and columns are named.
    /// </summary>
    private static int Index(string column, string[]? header) =>
        int.TryParse(column, NumberStyles.None, CultureInfo.InvariantCulture, out var i)
            ? i
            : header is not null && Array.FindIndex(header, h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)) is var j and >= 0
                ? j
                : throw new ArgumentException($"colonna «{column}» assente");

    /// <summary>A catalogued timestamp is always UTC; only an operator mapping for a file produced elsewhere converts.</summary>
    private static DateTimeOffset ParseTime(string text, string format, TimeZoneInfo zone) => format switch
    {
        "unix_s" => DateTimeOffset.FromUnixTimeSeconds(long.Parse(text, CultureInfo.InvariantCulture)),
        "unix_ms" => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(text, CultureInfo.InvariantCulture)),
        "unix_us" => DateTimeOffset.UnixEpoch.AddTicks(long.Parse(text, CultureInfo.InvariantCulture) * 10),
        "auto" when long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            => number >= 100000000000 ? BinanceArchive.FromEpoch(number)
                                      : DateTimeOffset.FromUnixTimeSeconds(number),
        "auto" => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture,
                                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        _ => FromZone(DateTime.ParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None), zone),
    };

    /// <summary>
    /// The parsed DateTime is unspecified-kind wall time in the zone. Its offset for that instant
    /// is applied, then it is converted to UTC.
    /// </summary>
    private static DateTimeOffset FromZone(DateTime local, TimeZoneInfo zone) =>
        new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
}
