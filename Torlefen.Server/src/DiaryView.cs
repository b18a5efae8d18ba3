using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Torlefen.Server;

/// <summary>
/// Il diario leggibile: le voci del registro raggruppate per giornata, la più recente
/// per prima, e per ciascuna la frase intera. Si può filtrare per tipo, cercare nel
/// testo e scegliere l'ampiezza in giorni.
/// </summary>
internal sealed partial record DiaryView(
    IReadOnlyList<DiaryDay> Days,
    string Filter,
    string? Search,
    int Range,
    bool HasOlder,
    bool Truncated)
{
    /// <summary>I filtri del nastro, in ordine; la prima voce è «tutto».</summary>
    public static readonly IReadOnlyList<(string Key, string Label, string? Kind)> Filters =
    [
        ("tutto", "Tutto", null),
        ("decisioni", "Decisioni", "Decisioni"),
        ("ordini", "Ordini", "Ordini"),
        ("notizie", "Notizie", "Notizie"),
        ("rischio", "Rischio", "Rischio"),
        ("apprendimento", "Apprendimento", "Apprendimento"),
        ("sistema", "Sistema", "Sistema"),
    ];

    /// <summary>Codici di rischio antichi (prima che il cruscotto li fissasse nella tabella).</summary>
    private static readonly string[] _riskCodes =
    [
        "order_rejected", "stop_rejected", "key_can_withdraw", "account_prudent",
        "guard_intervention", "clock_gap", "sell_not_filled",
    ];

    private static readonly string[] _daysLong =
        ["domenica", "lunedì", "martedì", "mercoledì", "giovedì", "venerdì", "sabato"];

    private static readonly string[] _monthsLong =
    [
        "gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno",
        "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre",
    ];

    private static readonly CompareInfo _compare = CultureInfo.GetCultureInfo("it-IT").CompareInfo;

    /// <summary>
    /// This list repeats _riskCodes. The two must stay equal, or the Rischio filter and the shield
    /// relabelling disagree, and entries could vanish from every filter or show under two.
    /// </summary>
    private const string RiskCondition =
        "(code IN (SELECT kind FROM risk_events) OR code IN "
        + "('order_rejected', 'stop_rejected', 'key_can_withdraw', 'account_prudent', "
        + "'guard_intervention', 'clock_gap', 'sell_not_filled'))";

    /// <summary>Il filtro «Rischio»: codici scritti dal cruscotto o legacy.</summary>
    public const string RiskKind = "Rischio";

    /// <summary>Ampiezza in giorni della lista per data.</summary>
    public const int DefaultRange = 2;

    /// <summary>Tetto della lista di ricerca (la più recente).</summary>
    public const int MaxSearchResults = 200;

    /// <summary>Nessuna giornata da mostrare.</summary>
    public bool IsEmpty => Days.Count == 0;

    /// <summary>
    /// L'indirizzo del diario con filtro, ricerca e ampiezza; i valori predefiniti
    /// restano fuori dall'indirizzo.
    /// </summary>
    public string Link(string? filter = null, int? range = null)
    {
        List<string> query = [];
        var key = filter ?? Filter;
        // Default values are left out, so the default view is just "/diario". For example,
        // «ordini» with 7 days gives "/diario?tipo=ordini&giorni=7".
        if (key != "tutto")
        {
            query.Add("tipo=" + Uri.EscapeDataString(key));
        }
        if (!string.IsNullOrEmpty(Search))
        {
            query.Add("cerca=" + Uri.EscapeDataString(Search));
        }
        var span = range ?? Range;
        if (span != DefaultRange)
        {
            query.Add("giorni=" + span.ToString(CultureInfo.InvariantCulture));
        }
        return "/diario" + (query.Count == 0 ? "" : "?" + string.Join('&', query));
    }

    /// <summary>
    /// Carica il diario leggibile. Con ricerca: le ultime corrispondenze entro il
    /// filtro scelto. Senza ricerca: la lista per data, con filtro.
    /// <paramref name="days"/> è l'ampiezza in giorni, ricondotta tra 1 e 3650.
    /// L'ora locale si legge dal fuso indicato dall'operatore, non
    /// dall'apparecchio che conserva l'orario tecnico.
    /// </summary>
    public static async Task<DiaryView> LoadAsync(
        Torlefen.Db.Database db,
        string? filter,
        string? search,
        string? days,
        DateTimeOffset now,
        TimeZoneInfo zone,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // An unknown or null filter becomes «tutto», which is always in Filters, so First cannot
        // throw.
        var key = Filters.Any(f => f.Key == filter) ? filter! : "tutto";
        var kind = Filters.First(f => f.Key == key).Kind;
        var text = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        if (text is { Length: > 100 })
        {
            text = text[..100];
        }
        // NumberStyles.None rejects signs and spaces. "-5", "", text or an overflow fall back to
        // DefaultRange, and 0 is clamped to 1.
        var range = int.TryParse(days, NumberStyles.None, CultureInfo.InvariantCulture, out var asked)
            ? Math.Clamp(asked, 1, 3650)
            : DefaultRange;

        // Il filtro Rischio prende i codici di rischio; gli altri tipi li escludono.
        var (where, parameters) = kind switch
        {
            RiskKind => (RiskCondition, Array.Empty<(string, object?)>()),
            null => ("1 = 1", Array.Empty<(string, object?)>()),
            _ => ("kind = @k AND NOT " + RiskCondition,
                new (string, object?)[] { ("k", kind) }),
        };

        const string pick =
            "SELECT occurred_at, kind, code, message FROM journal WHERE ";
        var (rows, older, truncated) = await db.ReadAsync<(List<(DateTimeOffset At, string Kind, string Code, string Message)> Rows, bool Older, bool Truncated)>(async s =>
        {
            if (text is not null)
            {
                // Search reads only the 5000 newest rows that pass the filter, then matches in
                // memory with Italian comparison, ignoring case and accents. Older matches are
                // never found, and reaching the 5000 cap does not set the truncation flag; only
                // more than 200 matches does.
                var all = await s.QueryAsync(pick + where + " ORDER BY occurred_at DESC LIMIT 5000",
                    Row, parameters).ConfigureAwait(false);
                var matched = all
                    .Where(r => _compare.IndexOf(r.Message, text, CompareOptions.IgnoreCase
                        | CompareOptions.IgnoreNonSpace) >= 0)
                    .ToList();
                return (matched.Take(MaxSearchResults).ToList(), false,
                    matched.Count > MaxSearchResults);
            }

            // This is null when no row passes the filter, giving an empty view without an older
            // link.
            var newest = await s.FirstOrDefaultAsync("SELECT MAX(occurred_at) AS at FROM journal"
                + " WHERE " + where, r => r.MomentOrNull("at"), parameters).ConfigureAwait(false);
            if (newest is null)
            {
                return (new List<(DateTimeOffset At, string Kind, string Code, string Message)>(), false, false);
            }
            var today = LocalDay(now, zone);
            var newestLocal = LocalDay(newest.Value, zone);
            // The window ends on the newest entry's day when that day is before today, so a quiet
            // stretch still shows the last active days. For example, with today the 10th, the
            // newest entry on the 7th and range 2, the list starts at midnight of the 6th.
            var last = newestLocal < today ? newestLocal : today;
            // Range 1 starts at the last day itself, and range 2 starts one day earlier.
            var from = Start(last.AddDays(1 - range), zone);
            var withFrom = parameters.Append(("from", (object?)from)).ToArray();
            var fresh = await s.QueryAsync(pick + where + " AND occurred_at >= @from"
                + " ORDER BY occurred_at DESC LIMIT 2000",
                Row, withFrom).ConfigureAwait(false);
            var hasOlder = await s.CountAsync("SELECT COUNT(*) FROM journal WHERE " + where
                + " AND occurred_at < @from", withFrom).ConfigureAwait(false) > 0;
            // The flag is also set at exactly 2000 rows, since a full page cannot be told apart
            // from a cut one.
            return (fresh.ToList(), hasOlder, fresh.Count >= 2000);
        }, cancellationToken).ConfigureAwait(false);

        // Le voci di rischio si riconoscono per scelta di codice: quelle scritte
        // dal cruscotto entrano da sole, quelle antiche per la lista conosciuta.
        var risky = rows.Count == 0 ? new HashSet<string>(StringComparer.Ordinal)
            : (await db.ReadAsync(s => s.QueryAsync("SELECT DISTINCT kind FROM risk_events",
                r => r.Text("kind")), cancellationToken).ConfigureAwait(false))
                .Concat(_riskCodes).ToHashSet(StringComparer.Ordinal);

        var localToday = LocalDay(now, zone);
        // GroupBy keeps the order in which each key first appears. Because rows arrive newest
        // first, days and the entries within them stay newest first.
        var diaryDays = rows
            .GroupBy(r => LocalDay(r.At, zone))
            .Select(g => new DiaryDay(
                g.Key,
                Heading(g.Key, localToday),
                [.. g.Select(r => Entry(r.At, risky.Contains(r.Code) ? RiskKind : r.Kind,
                    r.Code, r.Message))]))
            .ToList();
        return new DiaryView(diaryDays, key, text, range, older, truncated);
    }

    /// <summary>Il titolo della giornata: «Oggi», «Ieri», altrimenti la data.</summary>
    public static string Heading(DateOnly day, DateOnly today)
    {
        // DayOfWeek numbers Sunday as 0, matching the order of _daysLong. The year appears only
        // when it differs from today's.
        var name = $"{_daysLong[(int)day.DayOfWeek]} {day.Day.ToString(CultureInfo.InvariantCulture)}"
            + $" {_monthsLong[day.Month - 1]}"
            + (day.Year == today.Year ? "" : " " + day.Year.ToString(CultureInfo.InvariantCulture));
        if (day == today)
        {
            return "Oggi, " + name;
        }
        if (day == today.AddDays(-1))
        {
            return "Ieri, " + name;
        }
        // Capitalised only here, because «Oggi, » and «Ieri, » already open the other headings.
        return char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Una voce in parole: l'icona e, se la riga conserva «Motivo: …»,
    /// il motivo separato sotto.
    /// </summary>
    public static DiaryEntry Entry(DateTimeOffset at, string kind, string code, string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var cleaned = DemoLink().Replace(message, string.Empty).Trim();
        var body = cleaned;
        string? reason = null;
        string? title = null;
        var split = cleaned.IndexOf(" Motivo: ", StringComparison.Ordinal);
        if (split > 0)
        {
            // Skipping the leading space keeps «Motivo: …» as the reason. For example, "Comprato
            // X. Motivo: segnale" gives the body "Comprato X." and the reason "Motivo: segnale".
            reason = cleaned[(split + 1)..];
            var sentence = cleaned[..split];
            var colon = sentence.IndexOf(':', StringComparison.Ordinal);
            if (colon > 0)
            {
                // «Titolo: …»: il titoletto prima dei due punti resta a parte.
                title = sentence[..(colon + 1)];
                sentence = sentence[(colon + 1)..];
            }
            body = sentence;
        }
        else if (cleaned.Length > 80)
        {
            var second = SentenceEnd().Match(cleaned);
            if (second is { Success: true })
            {
                reason = cleaned[(second.Index + second.Length)..];
                body = cleaned[..second.Index];
            }
        }

        string? symbol = null;
        if (kind == "Ordini")
        {
            // The match runs on the whole cleaned line, not the split body. A pair such as
            // "BTC/EUR" yields "BTC".
            var sold = Sale().Match(cleaned);
            if (sold is { Success: true })
            {
                symbol = sold.Groups["symbol"].Value.Split('/')[0];
            }
        }

        return new DiaryEntry(at, kind, IconOf(kind), title, Pieces(body), reason,
            split > 0, symbol);
    }

    /// <summary>Scompone una frase attorno agli importi firmati, colore compreso.</summary>
    private static List<DiaryPiece> Pieces(string text)
    {
        List<DiaryPiece> pieces = [];
        var at = 0;
        foreach (Match hit in SignedAmount().Matches(text))
        {
            if (hit.Index > at)
            {
                pieces.Add(new DiaryPiece(text[at..hit.Index], null));
            }
            // Only '+' and the Unicode minus '−' count as signs, so an ASCII hyphen amount stays
            // uncoloured.
            pieces.Add(new DiaryPiece(hit.Value, hit.Value[0] == '+' ? "gain" : "loss"));
            at = hit.Index + hit.Length;
        }
        if (at < text.Length)
        {
            pieces.Add(new DiaryPiece(text[at..], null));
        }
        return pieces;
    }

    /// <summary>L'icona del tipo di voce.</summary>
    private static string IconOf(string kind) => kind switch
    {
        "Ordini" => "arrows",
        "Decisioni" => "layers",
        "Notizie" => "news",
        "Apprendimento" => "network",
        RiskKind => "shield",
        _ => "sliders",
    };

    /// <summary>Una riga del registro: istante, tipo, codice e messaggio.</summary>
    private static (DateTimeOffset At, string Kind, string Code, string Message) Row(Torlefen.Db.DbRow r)
        => (r.Moment("occurred_at"), r.Text("kind"), r.Text("code"), r.Text("message"));

    /// <summary>Il giorno civile di un istante letto nel fuso dell'operatore.</summary>
    private static DateOnly LocalDay(DateTimeOffset moment, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(moment, zone).DateTime);

    /// <summary>L'inizio di una giornata civile, come istante, nel fuso dell'operatore.</summary>
    private static DateTimeOffset Start(DateOnly day, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(TimeOnly.MinValue);
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }

    /// <summary>Il riferimento «(con il collegamento "…")» dentro la riga del registro.</summary>
    [GeneratedRegex(@"\s*\(con il collegamento ""[^""]*""\)")]
    private static partial Regex DemoLink();

    /// <summary>La frase successiva deve cominciare con una maiuscola o una cifra: le abbreviazioni nel mezzo non contano.</summary>
    [GeneratedRegex(@"(?<=[.!?])\s+(?=[A-ZÀ-Ý0-9])")]
    private static partial Regex SentenceEnd();

    /// <summary>La riga di una vendita, con il simbolo del titolo.</summary>
    [GeneratedRegex(@"^Vendut[oaie] \S+ (?<symbol>\S+) a [^:]+: [+−]")]
    private static partial Regex Sale();

    /// <summary>Un importo firmato nella frase, con la valuta.</summary>
    [GeneratedRegex(@"(?<![\w])[+−]\d[\d.,]*\s?[€$]")]
    private static partial Regex SignedAmount();
}
