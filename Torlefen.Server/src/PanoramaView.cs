using System.Globalization;
using System.Text;
using System.Linq;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Risk;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary>The company at a glance: everything the left rail and the panorama show.</summary>
internal sealed record PanoramaView(
    AccountsView Accounts,
    IReadOnlyDictionary<Guid, AccountTrend> Trends,
    IReadOnlyList<PanoramaLimit> Limits,
    bool LimitsKept,
    IReadOnlyList<PanoramaStrategy> Strategies,
    bool AnyLive,
    SystemView System,
    IReadOnlyList<NextMove> DemoMoves,
    IReadOnlyList<LastAction> DemoLast,
    string NextDecision,
    IReadOnlyList<PanoramaNews> News,
    PanoramaLearning? Learning,
    DateTimeOffset? FractionStops)
{
    static readonly CultureInfo _it = CultureInfo.InvariantCulture;

    // The page's wording is Italian; strategy names are shown as they are.
    //
    // Reads the risk, accounts, strategies and system views, then the aggregated
    // document for the moves, the last actions, the news and the learning status.
    // Without that document those stay empty and the next decision comes from
    // the overview.
    public static async Task<PanoramaView> LoadAsync(TorlefenHost host, ShellData shell,
        Overview overview, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(overview);

        AppServices services = host.Services;
        var clock = host.Clock;
        // The limits come from the risk view: each protection's current reading,
        // its threshold and how much of it is used.
        RiskView risk = await RiskView.LoadAsync(services, clock, shell.Zone, cancellationToken).ConfigureAwait(false);
        AccountsView accounts = await AccountsView.LoadAsync(services, clock, shell.Zone, cancellationToken).ConfigureAwait(false);
        StrategiesView strategies = await StrategiesView.LoadAsync(services, clock, liveAllowed: false, cancellationToken).ConfigureAwait(false);
        SystemView system = await SystemView.LoadAsync(host, shell, cancellationToken).ConfigureAwait(false);

        // Each account's month result and equity curve, read from its stored marks.
        var trends = await TrendsAsync(services, accounts, shell.Now, shell.Zone, cancellationToken)
            .ConfigureAwait(false);

        // ToDictionary throws on a repeated key, and each lookup below throws if its protection is
        // missing from the risk rows.
        var byKey = risk.Rows.ToDictionary(r => r.Key);
        LimitRow top = byKey[RiskSettings.DailyLoss.Key];
        LimitRow total = byKey[RiskSettings.MaxInvested.Key];
        LimitRow biggest = byKey[RiskSettings.MaxPosition.Key];
        // Usage is the drawdown's share of the stop. A -0.03 drawdown against a 0.10 stop is 0.3,
        // clamped to 0..1, and a stop of zero or less reads as 0.
        decimal drawdown = risk.Risk.Measures.Drawdown;             // negative fraction, 0 at a peak
        decimal? deepest = risk.Drawdown.Count > 0 ? risk.Drawdown.Min(d => d.Drawdown) : null;
        decimal drawdownStop = risk.Limits.DrawdownStop;
        var limits = new List<PanoramaLimit>
        {
            new("Perdita di oggi", top.Now, top.Threshold, top.Usage ?? 0m),
            new("Calo dal massimo", Format.Percent(drawdown * 100, 2),
                Format.Percent(-drawdownStop * 100, 2),
                drawdownStop <= 0m ? 0m : Math.Clamp(-drawdown / drawdownStop, 0m, 1m),
                deepest is { } p && drawdownStop > 0 ? Math.Clamp(-p / drawdownStop, 0m, 1m) : null),
            new("Capitale investito", total.Now, total.Threshold, total.Usage ?? 0m),
            new("Posizione più grande" + (biggest.Detail is { } of ? $" ({of.Split('/')[0]})" : ""),
                biggest.Now, biggest.Threshold, biggest.Usage ?? 0m),
        };
        // A row with no usage counts as kept. Any block, or any usage at 1 or above, breaks the
        // flag.
        bool limitsKept = !risk.AnyBlock && risk.Rows.All(r => r.Usage is null or < 1m);

        // The strategies: each result, its size against the largest result, the
        // stage toward its next threshold and the trades it holds and has closed.
        decimal best = strategies.Cards.Select(c => Math.Abs(c.ResultEur)).DefaultIfEmpty(0m).Max();
        var cards = strategies.Cards.Select(c => new PanoramaStrategy(c.Name, c.Color, c.ResultEur,
            best == 0m ? 0m : Math.Abs(c.ResultEur) / best,
            Stage(c), Trades(c))).ToList();
        bool anyLive = strategies.Cards.Any(c => StrategyStages.IsLive(c.Stage.Stage));

        // While the market is closed: the moment after the next open when orders go out.
        DateTimeOffset? planned = accounts.MarketOpen
            ? null
            : accounts.MarketNext + (services.Trading?.Engine.Options.OrdersAfterOpen ?? new LiveEngineOptions().OrdersAfterOpen);

        // The aggregated document's readings - what stands to do, the last
        // actions, the next decision.
        using JsonDocument? document = shell.Aggregates();
        // Without the aggregated document the moves, last actions, news and learning are null, and
        // the decision is phrased from the overview.
        if (document is null)
            return new PanoramaView(accounts, trends, limits, limitsKept, cards, anyLive,
                system, null, null, Decision(overview.NextDecision, shell.Now, shell.Zone), null, null, planned);

        JsonElement root = document.RootElement;
        // GetProperty throws if a key is missing, so the document must carry every field read
        // here.
        JsonElement panoramica = root.GetProperty("panoramica");
        List<NextMove> moves = panoramica.GetProperty("mosse").EnumerateArray().Select(m => new NextMove(
            m.GetProperty("ora").GetString()!, m.GetProperty("testo").GetString()!,
            m.TryGetProperty("dove", out JsonElement dove) ? dove.GetString() : null,
            m.GetProperty("calendario").GetBoolean())).ToList();
        List<LastAction> last = panoramica.GetProperty("ultime_azioni").EnumerateArray().Select(a => new LastAction(
            a.GetProperty("quando").GetString()!, a.GetProperty("testo").GetString()!)).ToList();
        // The news: when, what it concerns, the headline, its effect, and whether
        // it is still in progress.
        List<PanoramaNews> news = root.GetProperty("notizie").GetProperty("panoramica").EnumerateArray().Select(n =>
            new PanoramaNews(n.GetProperty("quando").GetString()!, n.GetProperty("riguarda").GetString()!,
                n.GetProperty("titolo").GetString()!, n.GetProperty("effetto").GetString()!,
                n.GetProperty("in_corso").GetBoolean())).ToList();
        JsonElement learning = root.GetProperty("apprendimento");
        JsonElement segnali = learning.GetProperty("segnali");
        int signals = segnali.GetInt32();
        JsonElement necessari = learning.GetProperty("necessari");
        int needed = necessari.GetInt32();
        JsonElement precisione = learning.GetProperty("precisione_pct");
        int accuracy = precisione.GetInt32();
        JsonElement ultimo = learning.GetProperty("ultimo_addestramento");
        string? lastTraining = ultimo.GetString();
        JsonElement prossima = learning.GetProperty("prossima_verifica");
        var panoramaLearning = new PanoramaLearning(signals, needed, accuracy,
            lastTraining, prossima.GetString()!);
        // The 1M column: the thirty-day result per account, parsed from strings
        // with the invariant culture; an account the document does not name keeps
        // the figure read from its marks.
        JsonElement conti = root.GetProperty("conti");
        // A repeated account name throws, and each thirty-day figure must parse with a dot decimal
        // separator.
        var month = conti.EnumerateArray()
            .ToDictionary(c => c.GetProperty("nome").GetString()!,
                c => decimal.Parse(c.GetProperty("trenta_giorni").GetString()!, _it),
                StringComparer.Ordinal);
        // The document's month overrides the one from marks, and the curve always comes from
        // marks. An account with no marks gets an empty curve.
        var db = accounts.Accounts.ToDictionary(a => a.Id, a => new AccountTrend(
            month.GetValueOrDefault(a.Name, trends.GetValueOrDefault(a.Id)?.Month ?? 0m),
            trends.GetValueOrDefault(a.Id)?.Points ?? []));
        return new PanoramaView(accounts, db, limits, limitsKept, cards, anyLive,
            system, moves, last,
            panoramica.GetProperty("prossima_decisione").GetString()!, news, panoramaLearning,
            planned);
    }

    // Every shown account's marks of the last 32 days, one per local day (the
    // day's last): the month's result runs from the last mark at least thirty
    // days before the latest - or the first mark when there is none - to the
    // latest, and the curve is equity less flows over that same span.
    static async Task<Dictionary<Guid, AccountTrend>> TrendsAsync(
        AppServices services, AccountsView accounts,
        DateTimeOffset now, TimeZoneInfo zone, CancellationToken cancellationToken)
    {
        Dictionary<Guid, AccountTrend> trends = [];
        var shown = accounts.Accounts.ToDictionary(a => a.Id);
        // If any shown account is real, only real marks are read. Otherwise only simulated marks
        // are read.
        string world = accounts.Accounts.Any(a => TradingEnvironments.World(a.Environment) == "real")
            ? "real" : "simulated";
        // The query reaches 32 days back so that a mark thirty days before the latest one can be
        // found.
        var marks = await services.Db.ReadAsync(s => s.QueryAsync(
            "SELECT taken_at, account_id, currency, equity, flows FROM equity_snapshots "
            + "WHERE scope = 'account' AND world = @w AND taken_at >= @f ORDER BY taken_at, id",
            (Torlefen.Db.DbRow r) => (
                TakenAt: r.Moment("taken_at"),
                AccountId: r.IdOrNull("account_id"),
                Currency: r.TextOrNull("currency"),
                Equity: r.Money("equity"),
                Flows: r.MoneyOrNull("flows") ?? 0m),
            ("w", world), ("f", now.AddDays(-32))), cancellationToken).ConfigureAwait(false);
        // Marks without an account, or for an account not shown, are dropped.
        foreach (var group in marks.Where(m => m.AccountId is { } id && shown.ContainsKey(id))
            .GroupBy(m => m.AccountId!.Value))
        {
            AccountCard account = shown[group.Key];
            // Dollar marks go through the account's conversion, and any other currency, null
            // included, is taken as euro.
            decimal Eur(decimal amount, string? currency) =>
                currency == "USD" ? account.Eur(amount) : amount; // dollar marks convert to euro
            // GroupBy keeps keys in first-seen order and the rows come sorted by taken_at then id,
            // so each local day's Last() is its latest mark and the points stay in time order.
            List<(DateTimeOffset TakenAt, Guid? AccountId, string? Currency, decimal Equity, decimal Flows)>
                points = group.GroupBy(m => DateOnly.FromDateTime(
                    TimeZoneInfo.ConvertTime(m.TakenAt, zone).DateTime))
                .Select(g => g.Last()).ToList();
            // The group is never empty, so the points list has at least one entry.
            DateOnly latestDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(points[^1].TakenAt, zone).DateTime);
            // The window's start: the last mark at least thirty days before the
            // latest, or the very first mark when the account has none that old.
            var start = points.LastOrDefault(p => DateOnly
                .FromDateTime(TimeZoneInfo.ConvertTime(p.TakenAt, zone).DateTime) <= latestDay.AddDays(-30));
            // LastOrDefault yields an all-default tuple when no mark is old enough, so a tuple
            // with every field at its default is read as "none" and the window starts at the first
            // mark instead.
            start = start.TakenAt == default && start.AccountId is null && start.Currency is null
                && start.Equity == 0m && start.Flows == 0m ? points[0] : start;
            // The month is the change in equity less the change in flows, in euro. For example, a
            // start at 10,000 equity and 0 flows against a latest of 10,800 and 500 gives 300.
            decimal month = Eur(points[^1].Equity, points[^1].Currency) - Eur(start.Equity, start.Currency)
                - (Eur(points[^1].Flows, points[^1].Currency) - Eur(start.Flows, start.Currency));
            // Equity minus flows keeps deposits and withdrawals from showing as gains or losses on
            // the curve. The curve covers only the points from the window's start onward.
            IReadOnlyList<decimal> curve = [.. points.Where(p => p.TakenAt >= start.TakenAt)
                .Select(p => Eur(p.Equity - p.Flows, p.Currency))];
            trends[group.Key] = new AccountTrend(month, curve);
        }
        return trends;
    }

    // Parses a whole count out of a requirement's wording, however it is dressed.
    internal static int? Number(string text)
    {
        // All ASCII digits are joined into one number, so "12 giorni" gives 12. With
        // NumberStyles.None no sign or spaces are accepted, and text without digits or a count
        // past int's range gives null.
        string digits = new(text.Where(char.IsAsciiDigit).ToArray());
        return int.TryParse(digits, NumberStyles.None, _it, out int n) ? n : null;
    }

    static string Stage(StrategyCard card)
    {
        switch (card.Stage.Stage)
        {
            case "observation": return "In osservazione";
            case "real": return "Con soldi veri";
        }
        string demo = card.Stage.Stage == "reduced" ? "In reale ridotto" : "In simulazione";
        // The unmet requirement furthest from its target: days of the plan, or
        // trades to promote.
        var next = card.Requirements
            .Where(r => !r.Met && r.Key is "days" or "trades")
            .Select(r => new { r.Key, Value = Number(r.Value), Target = Number(r.Target) })
            .Where(r => r.Value is not null && r.Target is > 0)
            .OrderBy(r => (decimal)r.Value!.Value / r.Target!.Value)
            .FirstOrDefault();
        return next is null ? demo
            : next.Key == "days" ? $"{demo}, giorno {next.Value} di {next.Target}"
            : $"{demo}, {next.Value} operazioni su {next.Target}";
    }

    // The two at-a-glance numbers under a strategy's result: what it holds and how
    // its record stands.
    static string Trades(StrategyCard card)
    {
        // Distinct counts a repeated open entry once.
        int open = card.Open.Distinct().Count();
        string now = open switch
        {
            0 => "Nessuna posizione aperta",
            1 => "1 posizione aperta",
            _ => $"{open} posizioni aperte",
        };
        string record = card.Closed switch
        {
            0 => "nessuna operazione chiusa",
            1 => "1 operazione chiusa (" + (card.Winners == 1 ? "in guadagno" : "in perdita") + ")",
            _ => $"{card.Closed} operazioni chiuse ({card.Winners} in guadagno)",
        };
        return now + ", " + record;
    }

    // "Prossima decisione tra un'ora e 3 minuti, alle 10:46" - a relative
    // phrase beside the clock time, when one stands.
    static string? Decision(DateTimeOffset? due, DateTimeOffset now, TimeZoneInfo zone)
    {
        // A missing or past decision gives no phrase.
        if (due is not { } d || d <= now) return null;
        TimeSpan left = d - now;
        // Hours are whole hours, truncated, and minutes are what is left after them. For example,
        // 63 minutes gives "un'ora e 3 minuti", and anything under two minutes reads "un minuto".
        int hours = (int)left.TotalHours, minutes = left.Minutes;
        string span = (hours, minutes) switch
        {
            (0, <= 1) => "un minuto",
            (0, _) => $"{minutes} minuti",
            (1, 0) => "un'ora",
            (_, 0) => $"{hours} ore",
            (1, _) => $"un'ora e {minutes} minuti",
            _ => $"{hours} ore e {minutes} minuti",
        };
        string clock = TimeZoneInfo.ConvertTime(d, zone).ToString("HH:mm", _it);
        // A decision a day or more away names its date instead.
        return left >= TimeSpan.FromHours(24)
            ? "Prossima decisione " + Format.ShortDate(d, now, zone).ToLowerInvariant() + "."
            : $"Prossima decisione tra {span}, alle {clock}.";
    }
}
