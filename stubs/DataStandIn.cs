// Stand-in for the public data sources Torlefen reads: ECB reference rates, FRED release dates,
// Finnhub earnings, Forex Factory's week, alternative.me's Fear & Greed index, Cboe's VIX history,
// Nasdaq's symbol directory and Binance's kline archive. None of them: every value is computed here.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Torlefen.Stubs;

public static partial class DataStandIn
{
    public static readonly string[] Hosts =
    [
        "www.ecb.europa.eu", "api.stlouisfed.org", "finnhub.io", "nfs.faireconomy.media", "api.alternative.me",
        "cdn.cboe.com", "www.nasdaqtrader.com", "data.binance.vision",
    ];

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static void Map(WebApplication app, StandInState state)
    {
        var ecb = app.MapGroup("/stats/eurofxref").RequireHost("www.ecb.europa.eu");
        ecb.MapGet("/eurofxref-daily.xml", () => Results.Text(EcbXml(EcbDays(state.Now()).TakeLast(1)), "text/xml"));
        ecb.MapGet("/eurofxref-hist-90d.xml", () => Results.Text(EcbXml(EcbDays(state.Now()).Where(d => d > Today(state).AddDays(-90))), "text/xml"));
        ecb.MapGet("/eurofxref-hist.zip", () => Results.File(Zip("eurofxref-hist.csv", EcbCsv(state.Now()), new DateTime(2000, 1, 1)), "application/zip"));

        app.MapGet("/fred/release/dates", (HttpRequest r) => FredDates(r)).RequireHost("api.stlouisfed.org");
        app.MapGet("/api/v1/calendar/earnings", (HttpRequest r) => Earnings(r, state.Now())).RequireHost("finnhub.io");
        app.MapGet("/ff_calendar_thisweek.json", () => Json.Reply(ThisWeek(state.Now()))).RequireHost("nfs.faireconomy.media");
        app.MapGet("/fng/", (HttpRequest r) => FearGreed(r, state.Now())).RequireHost("api.alternative.me");
        app.MapGet("/api/global/us_indices/daily_prices/VIX_History.csv", () => Results.Text(Vix(state.Now()), "text/csv")).RequireHost("cdn.cboe.com");
        app.MapGet("/dynamic/SymDir/nasdaqtraded.txt", () => Results.Text(NasdaqTraded(state.Now()), "text/plain")).RequireHost("www.nasdaqtrader.com");
        app.MapGet("/data/spot/{period}/klines/{symbol}/{interval}/{file}", (string period, string symbol, string interval, string file) =>
            Binance(period, symbol, interval, file, state.Now())).RequireHost("data.binance.vision");
    }

    private static DateOnly Today(StandInState state) => DateOnly.FromDateTime(state.Now().UtcDateTime);

    // ----- ECB ----------------------------------------------------------------------------------

    /// <summary>Days with a published reference rate: TARGET days from 1999, today's once 16:00 in Frankfurt has passed.</summary>
    private static IEnumerable<DateOnly> EcbDays(DateTimeOffset now)
    {
        var today = Calendars.Day(now, Calendars.Frankfurt);
        var last = now >= Calendars.At(today, 16, 0, Calendars.Frankfurt) ? today : today.AddDays(-1);
        for (var day = new DateOnly(1999, 1, 4); day <= last; day = day.AddDays(1))
            if (Calendars.TargetDay(day)) yield return day;
    }

    /// <summary>One euro in the currency, as fixed at 14:15 in Frankfurt.</summary>
    private static decimal EcbRate(string currency, DateOnly day)
    {
        var rate = Prices.Of("EUR", currency, Calendars.At(day, 14, 15, Calendars.Frankfurt));
        return Math.Round((decimal)rate, currency == "JPY" ? 2 : 4);
    }

    private static string EcbXml(IEnumerable<DateOnly> days)
    {
        XNamespace gesmes = "http://www.gesmes.org/xml/2002-08-01", ns = "http://www.ecb.int/vocabulary/2002-08-01/eurofxref";
        var cube = new XElement(ns + "Cube", days.Reverse().Select(day => new XElement(ns + "Cube",
            new XAttribute("time", day.ToString("yyyy-MM-dd", Invariant)),
            Prices.EcbCurrencies.Select(c => new XElement(ns + "Cube", new XAttribute("currency", c),
                new XAttribute("rate", EcbRate(c, day).ToString(Invariant)))))));
        var document = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(gesmes + "Envelope",
            new XAttribute(XNamespace.Xmlns + "gesmes", gesmes), new XAttribute("xmlns", ns.NamespaceName),
            new XElement(gesmes + "subject", "Reference rates"),
            new XElement(gesmes + "Sender", new XElement(gesmes + "name", "European Central Bank")), cube));
        return document.Declaration + "\n" + document.ToString();
    }

    private static string EcbCsv(DateTimeOffset now)
    {
        var text = new StringBuilder("Date," + string.Join(',', Prices.EcbCurrencies) + ",\n");
        foreach (var day in EcbDays(now).Reverse())
            text.Append(day.ToString("yyyy-MM-dd", Invariant)).Append(',')
                .Append(string.Join(',', Prices.EcbCurrencies.Select(c => EcbRate(c, day).ToString(Invariant)))).Append(",\n");
        return text.ToString();
    }

    /// <summary>A zip of one file, the same bytes for the same content.</summary>
    private static byte[] Zip(string name, string content, DateTime stamp)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            entry.LastWriteTime = stamp;
            using var stream = entry.Open();
            stream.Write(Encoding.UTF8.GetBytes(content));
        }
        return buffer.ToArray();
    }

    // ----- calendars ----------------------------------------------------------------------------

    [GeneratedRegex("^[a-z0-9]{32}$")]
    private static partial Regex FredKey();

    [GeneratedRegex("^[a-z0-9]{20}$")]
    private static partial Regex FinnhubToken();

    /// <summary>
    /// Release dates by the usual rule of each release: CPI mid-month, employment the first Friday,
    /// GDP the last Thursday, personal income the last Friday; any other release the 15th.
    /// </summary>
    private static IResult FredDates(HttpRequest r)
    {
        // Only the key's shape is checked. FRED also rejects a well-formed key it never issued.
        if (!FredKey().IsMatch(r.Query("api_key")))
            return Json.Reply(new { error_code = 400, error_message = "Bad Request.  The value for variable api_key is not a 32 character alpha-numeric lower-case string.  Read https://fred.stlouisfed.org/docs/api/api_key.html for more information." }, 400);
        if (!int.TryParse(r.Query("release_id"), out var release))
            return Json.Reply(new { error_code = 400, error_message = "Bad Request.  Variable release_id is not set." }, 400);
        var from = DateOnly.TryParse(r.Query("realtime_start"), Invariant, out var f) ? f : new DateOnly(1776, 7, 4);
        var dates = new List<DateOnly>();
        for (var month = new DateOnly(Math.Max(from.Year, 1990), from.Month, 1); month.Year <= from.Year + 1; month = month.AddMonths(1))
        {
            var day = release switch
            {
                10 => Business(month.AddDays(9)),
                50 => First(month, DayOfWeek.Friday),
                53 => Last(month, DayOfWeek.Thursday),
                54 => Last(month, DayOfWeek.Friday),
                _ => Business(month.AddDays(14)),
            };
            if (day >= from) dates.Add(day);
        }
        if (r.Query("sort_order") == "desc") dates.Reverse();
        // The reply is always JSON with offset 0 and limit 10000, whatever file_type, limit or
        // offset the query gives. FRED answers in XML unless file_type=json is asked for, and it
        // honours limit and offset.
        return Json.Reply(new
        {
            realtime_start = from.ToString("yyyy-MM-dd", Invariant), realtime_end = "9999-12-31", order_by = "release_date",
            sort_order = r.Query("sort_order") == "desc" ? "desc" : "asc", count = dates.Count, offset = 0, limit = 10000,
            release_dates = dates.Select(d => new { release_id = release, date = d.ToString("yyyy-MM-dd", Invariant) }).ToList(),
        });
    }

    private static DateOnly Business(DateOnly day)
    {
        while (!Calendars.UsTradingDay(day)) day = day.AddDays(1);
        return day;
    }

    private static DateOnly First(DateOnly month, DayOfWeek weekday)
    {
        while (month.DayOfWeek != weekday) month = month.AddDays(1);
        return month;
    }

    private static DateOnly Last(DateOnly month, DayOfWeek weekday)
    {
        var day = month.AddMonths(1).AddDays(-1);
        while (day.DayOfWeek != weekday) day = day.AddDays(-1);
        return day;
    }

    /// <summary>Each listed stock reports once a quarter, on a day and at an hour fixed by its symbol.</summary>
    private static IResult Earnings(HttpRequest r, DateTimeOffset now)
    {
        // Only the token's shape is checked. Finnhub also rejects a well-formed token it never
        // issued.
        if (!FinnhubToken().IsMatch(r.Query("token"))) return Json.Reply(new { error = "Invalid API key" }, 401);
        if (!DateOnly.TryParse(r.Query("from"), Invariant, out var from) || !DateOnly.TryParse(r.Query("to"), Invariant, out var to))
            return Json.Reply(new { error = "Wrong date format" }, 422);
        var rows = new List<object>();
        // A symbol query value is ignored, so every listed non-ETF stock comes back. Finnhub
        // narrows the calendar to the requested symbol.
        foreach (var (symbol, _, _, etf) in AlpacaStandIn.Assets.Where(a => !a.Etf))
            for (var quarter = new DateOnly(from.Year - 1, 1, 1); quarter <= to; quarter = quarter.AddMonths(3))
            {
                // The quarter just ended is reported two to six weeks into the next one.
                var day = Business(quarter.AddDays(12 + (int)(30 * Prices.Unit(symbol, 16, 0))));
                if (day < from || day > to) continue;
                var estimate = Math.Round((decimal)(0.5 + 3 * Prices.Unit(symbol, 17, quarter.DayNumber)), 2);
                var reported = day < DateOnly.FromDateTime(now.UtcDateTime);
                rows.Add(new
                {
                    date = day.ToString("yyyy-MM-dd", Invariant), symbol, hour = new[] { "bmo", "amc", "dmh", "" }[(int)(4 * Prices.Unit(symbol, 18, 0))],
                    quarter = (quarter.AddMonths(-3).Month + 2) / 3, year = quarter.AddMonths(-3).Year, epsEstimate = estimate,
                    epsActual = reported ? Math.Round(estimate * (decimal)(0.8 + 0.4 * Prices.Unit(symbol, 19, quarter.DayNumber)), 2) : (decimal?)null,
                    revenueEstimate = (long)(1e9 * (1 + 50 * Prices.Unit(symbol, 20, 0))), revenueActual = (long?)null,
                });
            }
        return Json.Reply(new { earningsCalendar = rows });
    }

    private static readonly (string Title, string Country, string Impact, int Hour, int Minute)[] Releases =
    [
        ("CPI m/m", "USD", "High", 8, 30), ("Non-Farm Employment Change", "USD", "High", 8, 30), ("Unemployment Claims", "USD", "Medium", 8, 30),
        ("ISM Manufacturing PMI", "USD", "High", 10, 0), ("Retail Sales m/m", "USD", "High", 8, 30), ("Crude Oil Inventories", "USD", "Low", 10, 30),
        ("German ZEW Economic Sentiment", "EUR", "Medium", 5, 0), ("CPI Flash Estimate y/y", "EUR", "High", 5, 0),
        ("German Ifo Business Climate", "EUR", "Medium", 4, 0), ("GDP m/m", "GBP", "High", 2, 0), ("BOJ Core CPI y/y", "JPY", "Low", 1, 0),
        ("Employment Change", "CAD", "High", 8, 30), ("Cash Rate", "AUD", "High", 23, 30), ("Bank Holiday", "GBP", "Holiday", 3, 0),
    ];

    /// <summary>The week from Sunday to Saturday (New York time) holding now, its events drawn from the week's number.</summary>
    private static List<object> ThisWeek(DateTimeOffset now)
    {
        var today = Calendars.Day(now, Calendars.NewYork);
        var sunday = today.AddDays(-(int)today.DayOfWeek);
        var events = new List<object>();
        for (var i = 0; i < 16; i++)
        {
            var release = Releases[(int)(Releases.Length * Prices.Unit("ff", sunday.DayNumber, i))];
            var day = sunday.AddDays(1 + (int)(5 * Prices.Unit("ff-day", sunday.DayNumber, i)));
            var local = day.ToDateTime(new TimeOnly(release.Hour, release.Minute));
            var at = new DateTimeOffset(local, Calendars.NewYork.GetUtcOffset(local));
            var level = Math.Round(5 * Prices.Unit("ff-value", sunday.DayNumber, i) - 1, 1);
            events.Add(new
            {
                title = release.Title, country = release.Country, date = at.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Invariant),
                impact = release.Impact, forecast = release.Impact == "Holiday" ? "" : level.ToString("0.0", Invariant) + "%",
                previous = release.Impact == "Holiday" ? "" : (level + 0.1).ToString("0.0", Invariant) + "%",
            });
        }
        return events;
    }

    // ----- mood ---------------------------------------------------------------------------------

    /// <summary>The index of a day, 0 to 100, from bitcoin's computed month: a rise is greed, a fall fear.</summary>
    private static int FearGreedOf(DateOnly day)
    {
        var at = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var change = Math.Log(Prices.Usd("BTC", at) / Prices.Usd("BTC", at.AddDays(-30)));
        return (int)Math.Round(Math.Clamp(50 + 50 * Math.Tanh(change * 4) + 6 * (Prices.Unit("fng", day.DayNumber, 0) - 0.5), 0, 100));
    }

    private static string Classify(int value) => value switch
    {
        < 25 => "Extreme Fear", < 47 => "Fear", < 54 => "Neutral", < 76 => "Greed", _ => "Extreme Greed",
    };

    private static IResult FearGreed(HttpRequest r, DateTimeOffset now)
    {
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        var first = new DateOnly(2018, 2, 1);
        var limit = int.TryParse(r.Query("limit"), out var l) ? l : 1;
        var count = limit <= 0 ? today.DayNumber - first.DayNumber + 1 : Math.Min(limit, today.DayNumber - first.DayNumber + 1);
        var tomorrow = new DateTimeOffset(today.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var data = Enumerable.Range(0, count).Select(i =>
        {
            var day = today.AddDays(-i);
            var value = FearGreedOf(day);
            var item = new Dictionary<string, string>
            {
                ["value"] = value.ToString(Invariant), ["value_classification"] = Classify(value),
                ["timestamp"] = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeSeconds().ToString(Invariant),
            };
            if (i == 0) item["time_until_update"] = ((long)(tomorrow - now).TotalSeconds).ToString(Invariant);
            return item;
        }).ToList();
        // The format and date_format query values are ignored, so the reply is always JSON with
        // Unix timestamps. alternative.me honours both.
        return Json.Reply(new { name = "Fear and Greed Index", data, metadata = new { error = (string?)null } });
    }

    /// <summary>Daily VIX values from 1990 to the last closed US session, dates as MM/dd/yyyy.</summary>
    private static string Vix(DateTimeOffset now)
    {
        var text = new StringBuilder("DATE,OPEN,HIGH,LOW,CLOSE\n");
        for (var day = new DateOnly(1990, 1, 2); day <= Calendars.Day(now, Calendars.NewYork); day = day.AddDays(1))
        {
            if (Calendars.UsSession(day) is not { } session || session.Close > now) continue;
            var bar = Prices.Bar("VIX", "USD", session.Open, session.Close - session.Open);
            static string F(decimal v) => Math.Clamp(v, 9m, 80m).ToString("0.000000", Invariant);
            text.Append(day.ToString("MM/dd/yyyy", Invariant)).Append(',').Append(F(bar.Open)).Append(',').Append(F(bar.High))
                .Append(',').Append(F(bar.Low)).Append(',').Append(F(bar.Close)).Append('\n');
        }
        return text.ToString();
    }

    // ----- listings -----------------------------------------------------------------------------

    /// <summary>The Alpaca stand-in's securities, a warrant, and Nasdaq's own test issue.</summary>
    private static string NasdaqTraded(DateTimeOffset now)
    {
        var text = new StringBuilder("Nasdaq Traded|Symbol|Security Name|Listing Exchange|Market Category|ETF|Round Lot Size|Test Issue|Financial Status|CQS Symbol|NASDAQ Symbol|NextShares\n");
        IEnumerable<(string Symbol, string Name, string Code, bool Etf, bool Test)> rows = AlpacaStandIn.Assets
            .Select(a => (a.Symbol, a.Name, a.Exchange switch { "NASDAQ" => "Q", "NYSE" => "N", _ => "P" }, a.Etf, false))
            .Append(("SPCEW", "Stand-in Acquisition Corp. - Warrants", "Q", false, false))
            .Append(("ZVZZT", "NASDAQ TEST STOCK", "Q", false, true));
        foreach (var (symbol, name, code, etf, test) in rows.OrderBy(x => x.Symbol, StringComparer.Ordinal))
            text.Append("Y|").Append(symbol).Append('|').Append(name).Append('|').Append(code).Append('|')
                .Append(code == "Q" ? "Q" : " ").Append('|').Append(etf ? 'Y' : 'N').Append("|100|").Append(test ? 'Y' : 'N')
                .Append(code == "Q" ? "|N|" : "| |").Append(code == "Q" ? "" : symbol).Append('|').Append(symbol).Append("|N\n");
        var stamp = TimeZoneInfo.ConvertTime(now, Calendars.NewYork).ToString("MMddyyyyHH:mm", Invariant);
        return text.Append("File Creation Time: ").Append(stamp).Append("|||||||||||\n").ToString();
    }

    // ----- Binance archive ----------------------------------------------------------------------

    private static readonly ConcurrentDictionary<string, byte[]> Archives = new(StringComparer.Ordinal);
    private static readonly string[] QuoteAssets = ["USDT", "FDUSD", "USDC", "EUR", "BTC", "ETH", "BNB"];

    [GeneratedRegex("^[A-Z0-9]{2,20}$")]
    private static partial Regex SymbolShape();

    private static TimeSpan? KlineLength(string interval) => interval switch
    {
        "1m" => TimeSpan.FromMinutes(1), "3m" => TimeSpan.FromMinutes(3), "5m" => TimeSpan.FromMinutes(5),
        "15m" => TimeSpan.FromMinutes(15), "30m" => TimeSpan.FromMinutes(30), "1h" => TimeSpan.FromHours(1),
        "2h" => TimeSpan.FromHours(2), "4h" => TimeSpan.FromHours(4), "6h" => TimeSpan.FromHours(6),
        "8h" => TimeSpan.FromHours(8), "12h" => TimeSpan.FromHours(12), "1d" => TimeSpan.FromDays(1), _ => null,
    };

    /// <summary>The first month a pair traded: the older majors from August 2017, others from a month fixed by the name.</summary>
    private static DateOnly Listed(string symbol)
        => symbol is "BTCUSDT" or "ETHUSDT" or "BNBUSDT" ? new DateOnly(2017, 8, 17)
            : new DateOnly(2017, 9, 1).AddMonths((int)(80 * Prices.Unit(symbol, 21, 0))).AddDays((int)(27 * Prices.Unit(symbol, 22, 0)));

    /// <summary>
    /// Monthly and daily kline zips and their .CHECKSUM. A month appears once it has ended, a day
    /// the day after; from 2025 the times are in microseconds, as the archive has them.
    /// </summary>
    private static IResult Binance(string period, string symbol, string interval, string file, DateTimeOffset now)
    {
        var quote = QuoteAssets.FirstOrDefault(q => symbol.EndsWith(q, StringComparison.Ordinal) && symbol.Length > q.Length);
        var checksum = file.EndsWith(".CHECKSUM", StringComparison.Ordinal);
        var zipName = checksum ? file[..^".CHECKSUM".Length] : file;
        if (quote is null || !SymbolShape().IsMatch(symbol) || KlineLength(interval) is not { } length
            || !zipName.StartsWith($"{symbol}-{interval}-", StringComparison.Ordinal) || !zipName.EndsWith(".zip", StringComparison.Ordinal))
            return NotFound();
        var stamp = zipName[(symbol.Length + interval.Length + 2)..^4];
        DateOnly first, last;
        if (period == "monthly" && DateOnly.TryParseExact(stamp + "-01", "yyyy-MM-dd", Invariant, DateTimeStyles.None, out first))
            last = first.AddMonths(1).AddDays(-1);
        else if (period == "daily" && DateOnly.TryParseExact(stamp, "yyyy-MM-dd", Invariant, DateTimeStyles.None, out first))
            last = first;
        else
            return NotFound();
        var listed = Listed(symbol);
        if (last < listed || last >= DateOnly.FromDateTime(now.UtcDateTime)) return NotFound();
        var zip = Archives.GetOrAdd($"{period}/{zipName}", _ =>
        {
            if (Archives.Count > 64) Archives.Clear();
            return Zip(zipName[..^4] + ".csv", Klines(symbol[..^quote.Length], quote, first < listed ? listed : first, last, length),
                first.ToDateTime(TimeOnly.MinValue));
        });
        return checksum
            ? Results.Text($"{Convert.ToHexStringLower(SHA256.HashData(zip))}  {zipName}\n", "text/plain")
            : Results.File(zip, "application/zip");
    }

    private static IResult NotFound()
        => Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>NoSuchKey</Code><Message>The specified key does not exist.</Message></Error>", "application/xml", statusCode: 404);

    private static string Klines(string asset, string quote, DateOnly first, DateOnly last, TimeSpan length)
    {
        var text = new StringBuilder();
        var end = new DateTimeOffset(last.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var micro = first.Year >= 2025;
        string Stamp(DateTimeOffset at) => micro ? (at.ToUnixTimeMilliseconds() * 1000).ToString(Invariant) : at.ToUnixTimeMilliseconds().ToString(Invariant);
        var stable = quote is "USDT" or "FDUSD" or "USDC" ? "USD" : quote;
        for (var t = new DateTimeOffset(first.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero); t < end; t += length)
        {
            var bar = Prices.Bar(asset, stable, t, length);
            var quoteVolume = Math.Round(bar.Volume * (bar.Open + bar.Close) / 2, 8);
            var closeTime = ((t + length).ToUnixTimeMilliseconds() * (micro ? 1000 : 1) - 1).ToString(Invariant);
            text.Append(Stamp(t)).Append(',').Append(Prices.Text(bar.Open)).Append(',').Append(Prices.Text(bar.High)).Append(',')
                .Append(Prices.Text(bar.Low)).Append(',').Append(Prices.Text(bar.Close)).Append(',').Append(Prices.Text(bar.Volume)).Append(',')
                .Append(closeTime).Append(',').Append(Prices.Text(quoteVolume)).Append(',').Append(bar.Trades.ToString(Invariant)).Append(',')
                .Append(Prices.Text(Math.Round(bar.Volume / 2, 8))).Append(',').Append(Prices.Text(Math.Round(quoteVolume / 2, 8))).Append(",0\n");
        }
        return text.ToString();
    }
}
