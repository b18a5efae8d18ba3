/*
 * Parses the nasdaqtraded.txt symbol directory into listed securities, then uses that list plus a
 * name pattern to flag instruments as funds. Builds Binance Data Vision kline archive URLs, checks
 * zip bytes against the SHA-256 token in a CHECKSUM file, and parses the archive's CSV into
 * research bars. Converts a local market date and time to UTC through named time zones. Verify and
 * ReadZip take the same zip bytes independently, so ReadZip never checks the hash itself.
 */
namespace Torlefen.Data;

// ---- nasdaq è un filtro, non un ingresso -----------------------------------

/// <summary>
/// Elenco dei titoli quotati letto da nasdaqtraded.txt.
/// </summary>
public static partial class NasdaqTraded
{
    public const string Source = "nasdaqtrader";
    public static readonly Uri File = new("https://www.nasdaqtrader.com/dynamic/SymDir/nasdaqtraded.txt");

    /// <summary>Exchange code cablati dalla pagina.</summary>
    public static readonly IReadOnlyDictionary<string, string> Exchanges =
        new Dictionary<string, string>
        {
            ["Q"] = "NASDAQ", ["N"] = "NYSE", ["A"] = "AMEX", ["P"] = "ARCA",
            ["Z"] = "BATS", ["V"] = "IEX", ["F"] = "TXSE", ["M"] = "NYSETX",
        };

    /// <summary>
    /// Segna come fondo lo strumento già marcato, quello escluso dall'elenco
    /// o quello il cui nome indica un'emissione non ordinaria (euristica sul nome).
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<InstrumentSpec> MarkFunds(
        System.Collections.Generic.IEnumerable<InstrumentSpec> specs,
        System.Collections.Generic.IReadOnlyList<ListedSecurity> listed)
    {
        System.ArgumentNullException.ThrowIfNull(specs);
        System.ArgumentNullException.ThrowIfNull(listed);
        // Grouping keeps only the first row for each symbol, so a repeated symbol does not make
        // ToDictionary throw. A later duplicate's exclusion flag is ignored.
        var bySymbol = listed.GroupBy(l => l.Symbol, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return specs.Select(s =>
        {
            // The tests short-circuit in order: an existing true flag, an exclusion in the
            // listing, then the name pattern. For example, "Acme Corp Warrants" matches on
            // "Warrants" even when its symbol is absent from the listing. A null or false flag
            // with no match becomes false.
            var fund = s.IsFund == true
                    || bySymbol.TryGetValue(s.Symbol, out var l) && l.IsExcluded
                    || NotCommonPattern().IsMatch(s.Name);
            // The with-expression returns a copy carrying the computed flag, so the input specs
            // are left unchanged.
            return s with { IsFund = fund };
        }).ToList();
    }

    /// <summary>Gruppo "emissione non-ordinaria".</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\b(ETF|ETN|ETNs|Exchange[- ]Traded|Fund|Funds|Trust Units?|Warrants?|Rights?|Units?|Preferred|Notes?|Debentures?|Depositary Shares? representing a fraction|Closed[- ]End|Income Shares|Beneficial Interest|Index|Leveraged|Inverse|SPAC)\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    internal static partial System.Text.RegularExpressions.Regex NotCommonPattern();

    public static IReadOnlyList<ListedSecurity> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Splitting on '\n' with TrimEntries also strips the '\r' of CRLF files and drops blank
        // lines. The first remaining line is taken as the header.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty or whitespace-only text leaves no lines, so this index throws
        // IndexOutOfRangeException.
        var header = lines[0].Split('|');
        int Column(string name)
        {
            var i = Array.IndexOf(header, name);
            return i >= 0 ? i : throw new FormatException($"nasdaqtraded.txt: manca la colonna {name}");
        }
        // Columns are found by header name, so column order may vary. A missing column throws
        // FormatException before any row is read.
        var symbol = Column("Symbol");
        var security = Column("Security Name");
        var exchange = Column("Listing Exchange");
        var etf = Column("ETF");
        var test = Column("Test Issue");
        var status = Column("Financial Status");

        var rows = new List<ListedSecurity>();
        foreach (var line in lines.Skip(1))
        {
            // Skips the trailer line, which does not follow the column layout.
            if (line.StartsWith("File Creation Time", StringComparison.Ordinal)) continue;
            var fields = line.Split('|');
            // Rows with fewer fields than the header are dropped silently, while extra fields are
            // tolerated.
            if (fields.Length < header.Length) continue;
            rows.Add(new ListedSecurity(
                Symbol: fields[symbol], Name: fields[security],
                Exchange: Exchanges.GetValueOrDefault(fields[exchange], fields[exchange]),
                IsEtf: fields[etf] == "Y", IsTest: fields[test] == "Y",
                FinancialStatus: fields[status]));
        }
        return rows;
    }
}

// ---- Download Data Vision ---------------------------------------------------

/// <summary>
/// Archivio fisso sotto data.binance.vision, verificato col CHECKSUM.
/// </summary>
public static class BinanceArchive
{
    public const string Host = "https://data.binance.vision";

    public static Uri Monthly(string symbol, string interval, int year, int month)
        => new($"{Host}/data/spot/monthly/klines/{symbol}/{interval}/{symbol}-{interval}-{year:D4}-{month:D2}.zip");

    public static Uri Daily(string symbol, string interval, DateOnly day)
        => new($"{Host}/data/spot/daily/klines/{symbol}/{interval}/{symbol}-{interval}-{day:yyyy-MM-dd}.zip");

    /// <summary>
    /// Appends the suffix to the full zip URI, so "...-03.zip" becomes "...-03.zip.CHECKSUM".
    /// </summary>
    public static Uri ChecksumOf(Uri zip) => new(zip + ".CHECKSUM");

    /// <summary>Hash sha256 e contenuto corrispondono; il dato non è verificato finché è falso.</summary>
    public static bool Verify(byte[] zip, string checksumFile)
    {
        ArgumentNullException.ThrowIfNull(checksumFile);
        // The expected hash is the first space-separated token, with the file name after it
        // ignored. A blank checksum file leaves no tokens, so the [0] index throws.
        var expected = checksumFile.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        var actual = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(zip));
        // The comparison ignores case, so an upper-case hex digest in the file also matches.
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<ResearchBar> ReadZip(byte[] zip)
    {
        using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zip),
            System.IO.Compression.ZipArchiveMode.Read);
        // Single throws InvalidOperationException when the archive holds no .csv entry or more
        // than one.
        using var reader = new StreamReader(archive.Entries.Single(e =>
            e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).Open());
        return ParseCsv(reader.ReadToEnd());
    }

    public static IReadOnlyList<ResearchBar> ParseCsv(string csv)
    {
        ArgumentNullException.ThrowIfNull(csv);
        var rows = new List<ResearchBar>();
        foreach (var line in csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var f = line.Split(',');
            // NumberStyles.None accepts only bare digits, so header lines and lines with under
            // nine fields are skipped. Field 6 is never read.
            if (f.Length < 9 || !long.TryParse(f[0], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out _)) continue; // intestazione
            // FromEpoch treats 1_700_000_000_000 as milliseconds. It treats 1_700_000_000_000_000
            // as microseconds, because it is at or above the 10^14 threshold, and multiplies it by
            // 10 to get ticks.
            rows.Add(new ResearchBar(FromEpoch(long.Parse(f[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture)), Number(f[1]), Number(f[2]),
                Number(f[3]), Number(f[4]), Number(f[5]))
            {
                // Skipped lines are only those failing the check above. A data row with a
                // malformed number throws FormatException and aborts the whole parse.
                QuoteVolume = Number(f[7]),
                Trades = long.Parse(f[8], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture),
            });
        }
        return rows;
    }

    /// <summary>
    /// Epoca in millisecondi o in microsecondi: dalla soglia in su il valore
    /// è in µs e diventa tick moltiplicandolo per 10.
    /// </summary>
    public static DateTimeOffset FromEpoch(long value) => value >= 100_000_000_000_000
        ? DateTimeOffset.UnixEpoch.AddTicks(value * 10)
        : DateTimeOffset.FromUnixTimeMilliseconds(value);

    /// <summary>
    /// Float style with the invariant culture accepts a '.' decimal point, a sign and an exponent
    /// such as "1E-05", but not thousands separators.
    /// </summary>
    private static decimal Number(string text) => decimal.Parse(text,
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
}

// ---- Fusi orari -------------------------------------------------------------

/// <summary>
/// Conversione di un orario locale di mercato in UTC.
/// </summary>
public static class Zones
{
    /// <summary>Zone chiamate per nome IANA.</summary>
    public static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    /// <summary>
    /// IANA ids resolve on platforms with IANA data. A missing zone fails static initialization, so
    /// the first use of Zones throws TypeInitializationException.
    /// </summary>
    public static readonly TimeZoneInfo Frankfurt = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
    public static readonly TimeZoneInfo Rome = TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome");

    public static DateTimeOffset At(DateOnly day, TimeOnly time, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // The result has Unspecified kind, so GetUtcOffset reads it as wall-clock time in the
        // given zone. For example, 09:30 on a New York summer day gets offset −04:00 and yields
        // 13:30 UTC.
        var local = day.ToDateTime(time);
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }
}

// ---- Freschezza dei dati ----------------------------------------------------

/// <summary>Cambio di freschezza dei dati di uno strumento.</summary>
public sealed record FreshnessChanged(Guid InstrumentId, string Symbol, bool Fresh,
    DateTimeOffset? LastDataAt, DateTimeOffset At);
