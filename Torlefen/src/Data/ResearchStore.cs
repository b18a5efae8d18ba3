/*
 * Stores price bars as gzip-compressed CSV files, one file per venue, symbol, timeframe and UTC
 * year, under Root, with each path segment passed through Safe. WriteAsync groups incoming bars by
 * year and merges them with any existing file, keyed on opening time, so incoming bars replace
 * stored ones. It then rewrites each file in timestamp order by way of a temporary file. ReadAsync
 * lists the stored years with Years, streams each file through ReadFileAsync and filters the bars
 * to a half-open time range. Series scans the whole tree for the distinct series that are stored.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Torlefen.Data;

/// <summary>Permanent Torlefen research corpus.</summary>
public sealed class ResearchStore
{
    /// <summary>
    /// ReadFileAsync rejects any file whose first line differs from this text, so changing it makes
    /// existing files unreadable.
    /// </summary>
    public const string Header = "opens_at,open,high,low,close,volume,quote_volume,trades";
    private const string MomentFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public ResearchStore(string root) => Root = root;

    public string Root { get; }

    public string PathFor(string venue, string symbol, string timeframe, int year)
        => Path.Combine(Root, Safe(venue), Safe(symbol), Safe(timeframe), year.ToString(CultureInfo.InvariantCulture) + ".csv.gz");

    public async Task<int> WriteAsync(
        string venue,
        string symbol,
        string timeframe,
        IEnumerable<ResearchBar> bars,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var total = 0;
        // Bars are grouped by UTC year, matching the UTC keys used below, so a bar opening at
        // 23:30 on 31 December at offset -01:00 goes into the next year's file.
        foreach (var year in bars.GroupBy(b => b.OpensAt.UtcDateTime.Year))
        {
            var path = PathFor(venue, symbol, timeframe, year.Key);
            var merged = new SortedDictionary<DateTimeOffset, ResearchBar>();
            // Existing bars are loaded before the incoming ones, so an incoming bar with the same
            // opening time overwrites the stored bar.
            if (File.Exists(path))
                await foreach (var bar in ReadFileAsync(path, cancellationToken).ConfigureAwait(false))
                    merged[bar.OpensAt] = bar;
            foreach (var bar in year)
                merged[bar.OpensAt.ToUniversalTime()] = bar with { OpensAt = bar.OpensAt.ToUniversalTime() };

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The move happens only after the writer, gzip and file streams are disposed, so a
            // failure or cancellation during writing leaves the previous file in place.
            var temp = path + ".tmp";
            await using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            await using (var gzip = new GZipStream(file, CompressionLevel.Optimal))
            await using (var writer = new StreamWriter(gzip, new UTF8Encoding(false)) { NewLine = "\n" })
            {
                await writer.WriteLineAsync(Header).ConfigureAwait(false);
                foreach (var bar in merged.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await writer.WriteLineAsync(Format(bar)).ConfigureAwait(false);
                }
            }
            File.Move(temp, path, true);
            // This counts every bar in each rewritten file, including bars that were already
            // stored, not only the bars passed in.
            total += merged.Count;
        }
        return total;
    }

    public IReadOnlyList<int> Years(string venue, string symbol, string timeframe)
    {
        var directory = Path.Combine(Root, Safe(venue), Safe(symbol), Safe(timeframe));
        if (!Directory.Exists(directory)) return [];
        return Directory.EnumerateFiles(directory, "*.csv.gz")
            .Select(f => Path.GetFileName(f)[..^".csv.gz".Length])
            .Select(n => int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var y) ? y : 0)
            .Where(y => y > 0)
            .Order()
            .ToList();
    }

    public async IAsyncEnumerable<ResearchBar> ReadAsync(
        string venue,
        string symbol,
        string timeframe,
        DateTimeOffset from,
        DateTimeOffset to,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Year selection includes both end years, while the per-bar check keeps from and excludes
        // to. For example, a to of 1 January 2025 00:00 UTC still opens 2025.csv.gz but yields
        // none of its bars.
        foreach (var year in Years(venue, symbol, timeframe).Where(y => y >= from.UtcDateTime.Year && y <= to.UtcDateTime.Year))
            await foreach (var bar in ReadFileAsync(PathFor(venue, symbol, timeframe, year), cancellationToken).ConfigureAwait(false))
                if (bar.OpensAt >= from && bar.OpensAt < to)
                    yield return bar;
    }

    public IReadOnlyList<(string Venue, string Symbol, string Timeframe)> Series()
    {
        if (!Directory.Exists(Root)) return [];
        return Directory.EnumerateFiles(Root, "*.csv.gz", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(Root, f)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .Where(p => p.Length == 4)
            .Select(p => (p[0], p[1], p[2]))
            .Distinct()
            .Order()
            .ToList();
    }

    private static string Format(ResearchBar bar)
    {
        const char d = ',';
        return string.Join(d, [
            bar.OpensAt.UtcDateTime.ToString(MomentFormat, CultureInfo.InvariantCulture),
            Text(bar.Open), Text(bar.High), Text(bar.Low), Text(bar.Close), Text(bar.Volume),
            bar.QuoteVolume is null ? "" : Text(bar.QuoteVolume.Value),
            bar.Trades?.ToString(CultureInfo.InvariantCulture) ?? ""
        ]);
    }

    private static ResearchBar Parse(string line, string path)
    {
        var f = line.Split(',');
        if (f.Length != 8) throw new InvalidDataException($"Bad line in {path}: {line}");
        // Timestamps are parsed as UTC with zero offset, so keys read back match the keys that
        // WriteAsync normalizes.
        return new(DateTimeOffset.ParseExact(f[0], MomentFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            Number(f[1]), Number(f[2]), Number(f[3]), Number(f[4]), Number(f[5]))
        {
            QuoteVolume = f[6].Length == 0 ? null : Number(f[6]),
            Trades = f[7].Length == 0 ? null : long.Parse(f[7], NumberStyles.None, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Dividing by one at 28 decimal places drops trailing zeros, so 1.500m is written as "1.5" and
    /// 100m as "100".
    /// </summary>
    private static string Text(decimal value) => (value / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Exponent notation and thousands separators are rejected, which matches what Text produces.
    /// </summary>
    private static decimal Number(string text) => decimal.Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);

    public static string Safe(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Every character other than an ASCII letter, digit, '-' or '_' becomes '_', so "BTC/USDT"
        // and "BTC:USDT" both map to "BTC_USDT".
        var safe = new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        return safe is "." or ".." ? "_" : safe;
    }

    private static async IAsyncEnumerable<ResearchBar> ReadFileAsync(
        string path,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        await using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        var header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (header != Header)
            throw new InvalidDataException($"Unexpected header in {path}: {header}");
        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is not null)
            if (line.Length > 0)
                yield return Parse(line, path);
    }
}
