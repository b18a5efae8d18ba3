using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Torlefen.Data;
using Torlefen.Strategies;
using Torlefen.Trading;

namespace Torlefen.Backtest;

/// <summary>
/// Protocollo di qualifica di crypto_trend: uno studio su due universi, il secondo che tiene
/// conto delle prove del primo, i costi stimati per coppia e l'esito che il bot legge
/// all'avvio.
/// </summary>
public static class CryptoTrendProtocol
{
    /// <summary>La strategia del protocollo.</summary>
    public const string Strategy = "crypto_trend";

    /// <summary>Il nome del protocollo sulla riga di comando: <c>torlefen backtest base</c>.</summary>
    public const string ProtocolId = "base";

    /// <summary>Il rapporto dove va a stare la tabella degli universi.</summary>
    public const string ReportPath = "docs/backtests/crypto_trend.md";

    /// <summary>Inizio comune degli studi.</summary>
    public static readonly DateOnly From = new(2019, 1, 1);

    /// <summary>Capitale simulato dei confronti.</summary>
    public const decimal Capital = 10000m;

    /// <summary>L'universo stretto del protocollo.</summary>
    public static readonly IReadOnlyList<string> Narrow = ["BTCEUR", "ETHEUR", "SOLEUR"];

    /// <summary>
    /// Le coppie degli archivi storici pubblici di Binance, anche quelle poi chiuse.
    /// </summary>
    public static readonly IReadOnlyList<string> Archives =
    [
        "BTCUSDT","ETHUSDT","BNBUSDT","XRPUSDT","ADAUSDT","SOLUSDT","DOGEUSDT","LTCUSDT",
        "BCCUSDT","BCHABCUSDT","BCHUSDT","BCHSVUSDT","EOSUSDT","TRXUSDT","ETCUSDT",
        "LINKUSDT","DOTUSDT","MATICUSDT","POLUSDT","AVAXUSDT","LUNAUSDT","FTTUSDT",
        "SHIBUSDT","FILUSDT","ATOMUSDT","UNIUSDT","NEOUSDT","XLMUSDT","VENUSDT",
        "VETUSDT","SANDUSDT","APEUSDT","GMTUSDT","NEARUSDT","PEPEUSDT","WIFUSDT",
        "SUIUSDT","ARBUSDT","OPUSDT","ORDIUSDT","ONTUSDT","IOTAUSDT","QTUMUSDT",
        "ICXUSDT","XMRUSDT","DASHUSDT","ZECUSDT","TONUSDT","TRUMPUSDT",
    ];

    /// <summary>
    /// L'intero studio: universo ampio (tutte le coppie giornaliere in euro del magazzino con
    /// storico nel periodo, anche quelle poi scomparse) e BTC, ETH, SOL.
    /// </summary>
    public static async Task<ProtocolOutcome> RunAsync(string researchRoot, DateOnly to, DateTimeOffset now, Action<string>? progress, CancellationToken cancellationToken)
    {
        var store = new ResearchStore(researchRoot);
        var broad = new List<string>();
        foreach (var (_, symbol, _) in store.Series().Where(s => s.Item1 == "binance_eur" && s.Item3 == "1d"))
        {
            // A pair counts if it has any daily bar in the period, so pairs delisted later stay in
            // the broad universe.
            if (await HasBarsAsync(store, symbol, to, cancellationToken).ConfigureAwait(false))
                broad.Add(symbol);
        }
        // Both studies need the three narrow pairs, so this is checked before any long run starts.
        if (Narrow.Any(s => !broad.Contains(s)))
            throw new InvalidOperationException("Mancano gli storici di BTC, ETH o SOL in euro: scarica prima gli archivi Binance e il cambio BCE.");

        var family = StrategyCatalog.Find(Strategy)
            ?? throw new InvalidOperationException("crypto_trend non è nel catalogo.");
        var first = await RunOneAsync(family, "Universo ampio", "Le 10 monete con più scambi, scelte ogni mese tra " + broad.Count + " coppie (anche quelle poi chiuse).",
            broad, to, now, researchRoot, PriorTrials.None, progress, cancellationToken).ConfigureAwait(false);
        // The narrow study is told about the broad study's trials (one prior study, its variant
        // count and their Sharpe ratios), so the broad study has to run first.
        var prior = new PriorTrials(1, first.Report.Variants.Count, first.Report.Variants.Select(v => v.Sharpe).ToArray());
        var second = await RunOneAsync(family, "BTC, ETH e SOL", "Solo le tre coppie in euro con la liquidità migliore.",
            Narrow, to, now, researchRoot, prior, progress, cancellationToken).ConfigureAwait(false);
        var runs = new List<ProtocolRun> { first, second };
        return new ProtocolOutcome(QualificationOf(runs), runs);
    }

    /// <summary>
    /// L'esito della qualifica letto dalle tabelle: superato solo se lo superano tutti gli
    /// universi, con la motivazione che dice quanto lontano si è dalle soglie su ciascuno.
    /// </summary>
    public static Qualification QualificationOf(IReadOnlyList<ProtocolRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Chosen parameters, drawdown, path, slippage and cost always come from the first run, so
        // the order of the list matters. An empty list throws here.
        var anchor = runs[0]; // la strategia che si avvia resta quella dell'universo ampio
        var passed = runs.All(r => r.Report.Passed);
        var culture = CultureInfo.GetCultureInfo("it-IT");
        var verdict = passed
            ? "Protocollo superato su entrambi gli universi: parte in simulazione."
            : "Protocollo non superato. " + string.Join(". ", runs.Where(r => !r.Report.Passed)
                .Select(r => r.Name + ": " + string.Join("; ", r.Report.Checks.Where(c => c.Passed == false).Select(c => Describe(c, culture))))) + ". Resta in osservazione.";
        // Quota di taker Okx del simulatore.
        var taker = PaperOptions.Okx("EUR").TakerFee;
        return new Qualification
        {
            Passed = passed,
            Verdict = verdict,
            Report = ReportPath,
            PlanHash = TrialPlan.Hash(anchor.Plan.ToJson()),
            Parameters = anchor.Report.Variants.FirstOrDefault(v => v.Chosen)?.Parameters,
            MaxDrawdown = Math.Round((decimal)anchor.Report.Metrics.MaxDrawdown, 4),
            ExpectedPathP5 = PathBootstrap.Percentile(anchor.DailyReturns, PathDays, 0.05, PathBootstrap.Paths, PathBootstrap.Block, PathBootstrap.Seed).Select(x => Math.Round(x, 4)).ToArray(),
            ExpectedSlippageBp = anchor.ExpectedSlippageBp,
            RoundTripCost = Math.Round(2m * (taker + anchor.ExpectedSlippageBp / 10000m), 6),
        };
    }

    /// <summary>Orizzonte del percorso atteso: un anno.</summary>
    public const int PathDays = 365;

    /// <summary>Una riga della tabella con il controllo e da quanto manca.</summary>
    public static string Describe(ReportCheck check, IFormatProvider culture)
    {
        ArgumentNullException.ThrowIfNull(check);
        // A null value prints as not computable. In it-IT, 0.153 as percent reads "15,3%" and
        // 12345.6 as money reads "12.345,60 €".
        var value = check.Value is { } number ? check.Unit switch
        {
            "percent" => string.Create(culture, $"{number * 100:0.0}%"),
            "money" => string.Create(culture, $"{number:#,0.00} €"),
            "count" => string.Create(culture, $"{number:0}"),
            _ => string.Create(culture, $"{number:0.000}"),
        } : "non calcolabile";
        // Percent thresholds lose their decimals, so 0.25 reads "25%".
        var threshold = check.Unit == "percent" ? string.Create(culture, $"{check.Threshold * 100:0}%") : string.Create(culture, $"{check.Threshold:0.00}");
        return $"{check.Name.ToLower(CultureInfo.GetCultureInfo("it-IT"))} {value}, serve {check.Comparison} {threshold}";
    }

    private static async Task<ProtocolRun> RunOneAsync(IStrategyFamily family, string name, string description,
        IReadOnlyList<string> symbols, DateOnly to, DateTimeOffset now, string researchRoot, PriorTrials prior,
        Action<string>? progress, CancellationToken cancellationToken)
    {
        var (plan, _) = Laboratory.BuildPlan(new TrialRequest(family.Id, "research", "binance_eur", symbols, From, to, Capital, null), now);
        var planText = plan.ToJson();
        var planHash = TrialPlan.Hash(planText);
        var dataset = await Laboratory.LoadResearchAsync(researchRoot, plan.Data, cancellationToken).ConfigureAwait(false);
        var (report, summary) = TrialRunner.Run(SeedFor(planHash), plan, planHash, family, dataset, prior, now,
            text => progress?.Invoke(name + ": " + text), cancellationToken);
        // This reruns the chosen variant alone to get its trades and daily returns. First throws
        // if no grid variant prints as report.Chosen.
        var variant = ParameterGrid.Of(family, plan.Grid).First(v => v.ToString() == report.Chosen);
        var options = StrategyPipeline.For(family.Id, dataset, new BacktestOptions { InitialCapital = plan.InitialCapital, From = plan.Data.From, To = plan.Data.To }, plan.ReferenceShare);
        var run = BacktestEngine.Run(family.Create(variant.Parameters), dataset, options, null);
        var trades = run.Trades;
        var specs = dataset.Instruments.ToDictionary(i => i.Symbol, i => i.Spec, StringComparer.Ordinal);
        var invested = trades.Sum(t => t.Invested);
        // Attrito stimato: lo slittamento per coppia del broker simulato, pesato per il capitale
        // investito in quella coppia.
        var slippage = invested > 0m
            ? Math.Round(trades.Sum(t => t.Invested * PaperBroker.SlippageBp(specs.GetValueOrDefault(t.Symbol))) / invested, 2)
            : PaperBroker.SlippageBp(null);
        return new ProtocolRun(name, description, plan, report, run.DailyReturns(), slippage);
    }

    /// <summary>
    /// Vero se la coppia ha almeno una barra giornaliera fra l'inizio comune e la fine dello
    /// studio.
    /// </summary>
    private static async Task<bool> HasBarsAsync(ResearchStore store, string symbol, DateOnly to, CancellationToken cancellationToken)
    {
        var start = new DateTimeOffset(From.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        // This is midnight UTC after `to`, so the whole last day is covered.
        var end = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        // The first bar is enough; the rest of the series is not read.
        await foreach (var bar in store.ReadAsync("binance_eur", symbol, "1d", start, end, cancellationToken).ConfigureAwait(false))
            return true;
        return false;
    }

    /// <summary>
    /// The seed is the first 16 bytes of the SHA-256 of the plan hash, so the same plan always gets
    /// the same seed and the study can be repeated.
    /// </summary>
    private static Guid SeedFor(string planHash) => new(SHA256.HashData(Encoding.UTF8.GetBytes(planHash)).AsSpan(0, 16));
}
