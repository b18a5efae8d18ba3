using System.Globalization;

namespace Torlefen.Data;

/// <summary>
/// Controlli deterministici della serie, senza effetti collaterali e senza rete: prendono le
/// barre già lette e restituiscono le anomalie. Separarli dall'aggiornamento li rende provabili
/// e fa dipendere lo stato di un titolo da un giudizio riproducibile, non dall'ordine con cui
/// è stata salvata la lettura più recente.
/// </summary>
public static class QualityChecks
{
    /// <summary>
    /// Deviazioni standard oltre le quali un rendimento è un salto anomalo: abbastanza da non
    /// segnalare le giornate eccezionali ma reali del mercato, rispetto ai rendimenti del periodo prima.
    /// </summary>
    public const double JumpSigmas = 8.0;
    /// <summary>Giorni precedenti usati per giudicare se un rendimento è un salto anomalo.</summary>
    public const int JumpWindow = 60;
    /// <summary>Rendimenti minimi sotto ai quali il giudizio non viene dato.</summary>
    public const int JumpMinimum = 20;

    /// <summary>Controlla la serie dei giorni, opzionalmente contro una lista di giorni attesi.</summary>
    public static IReadOnlyList<QualityFinding> CheckDaily(
        IReadOnlyList<DailyBar> bars, IEnumerable<DateOnly>? expectedDays = null)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var findings = new List<QualityFinding>();

        foreach (var group in bars.GroupBy(b => b.Day).Where(g => g.Count() > 1))
        {
            var at = Midnight(group.Key);
            var distinct = group.Select(b => b.Prices).Distinct().Count();
            findings.Add(new QualityFinding(IssueKinds.Duplicate, at, at,
                $"{group.Count()} barre per lo stesso giorno{(distinct > 1 ? ", con valori diversi" : ", identiche")}"));
        }

        // Duplicates are reported first. Later checks keep only the first bar per day in input
        // order, so each day is judged once.
        var ordered = bars.DistinctBy(b => b.Day).OrderBy(b => b.Day).ToList();
        foreach (var bar in ordered)
            CheckPrices(Midnight(bar.Day), bar.Open, bar.High, bar.Low, bar.Close, findings);

        foreach (var (index, detail) in Jumps(ordered.Select(b => b.Adjusted?.Close ?? b.Close).ToList()))
        {
            var at = Midnight(ordered[index].Day);
            findings.Add(new QualityFinding(IssueKinds.Jump, at, at, detail));
        }

        // Gaps are sought only between the first and last bar present. Missing data before or
        // after them is never reported, and an empty series reports none.
        if (expectedDays is not null && ordered.Count > 0)
        {
            var present = ordered.Select(b => Midnight(b.Day)).ToHashSet();
            foreach (var (from, to, count) in MissingRuns(
                         expectedDays.Select(Midnight), present, Midnight(ordered[0].Day), Midnight(ordered[^1].Day)))
                findings.Add(new QualityFinding(IssueKinds.Gap, from, to,
                    count == 1 ? "Manca la barra di un giorno" : $"Mancano le barre di {count} giorni"));
        }

        return findings;
    }

    /// <summary>Controlla la serie dei minuti, opzionalmente contro una lista di minuti attesi.</summary>
    public static IReadOnlyList<QualityFinding> CheckMinutes(
        IReadOnlyList<Bar> bars, IEnumerable<DateTimeOffset>? expected = null)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var findings = new List<QualityFinding>();

        foreach (var group in bars.GroupBy(b => b.OpensAt).Where(g => g.Count() > 1))
            findings.Add(new QualityFinding(IssueKinds.Duplicate, group.Key, group.Key,
                $"{group.Count()} barre per lo stesso minuto"));

        var ordered = bars.DistinctBy(b => b.OpensAt).OrderBy(b => b.OpensAt).ToList();
        foreach (var bar in ordered)
            CheckPrices(bar.OpensAt, bar.Open, bar.High, bar.Low, bar.Close, findings);

        foreach (var (index, detail) in Jumps(ordered.Select(b => b.Close).ToList()))
            findings.Add(new QualityFinding(IssueKinds.Jump, ordered[index].OpensAt, ordered[index].OpensAt, detail));

        if (expected is not null && ordered.Count > 0)
        {
            // DateTimeOffset equality compares UTC instants, so expected minutes must match
            // OpensAt exactly, seconds included.
            var present = ordered.Select(b => b.OpensAt).ToHashSet();
            foreach (var (from, to, count) in MissingRuns(expected, present, ordered[0].OpensAt, ordered[^1].OpensAt))
                findings.Add(new QualityFinding(IssueKinds.Gap, from, to,
                    count == 1 ? "Manca la barra di un minuto" : $"Mancano {count} minuti"));
        }

        return findings;
    }

    /// <summary>Ogni minuto nell'intervallo, con l'estremo finale escluso.</summary>
    public static IEnumerable<DateTimeOffset> EveryMinute(DateTimeOffset from, DateTimeOffset to)
    {
        for (var t = from; t < to; t = t.AddMinutes(1))
            yield return t;
    }

    /// <summary>Ogni giorno dell'intervallo, estremi inclusi.</summary>
    public static IEnumerable<DateOnly> EveryDay(DateOnly from, DateOnly to)
    {
        for (var d = from; d <= to; d = d.AddDays(1))
            yield return d;
    }

    /// <summary>Mezzanotte UTC del giorno, a cui il progetto ancora i giorni della serie di prezzi.</summary>
    public static DateTimeOffset Midnight(DateOnly day) =>
        new(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

    /// <summary>Controlla che i prezzi siano positivi, finiti e coerenti fra loro.</summary>
    private static void CheckPrices(
        DateTimeOffset at, double open, double high, double low, double close, List<QualityFinding> findings)
    {
        // NaN fails every <= 0 test, so the sum catches NaN and infinities. The early return stops
        // an invalid bar from also being reported as inconsistent.
        if (open <= 0 || high <= 0 || low <= 0 || close <= 0 || !double.IsFinite(open + high + low + close))
        {
            findings.Add(new QualityFinding(IssueKinds.NonPositive, at, at, "Prezzo nullo, negativo o non valido"));
            return;
        }

        // Required ordering: low ≤ min(open, close) ≤ max(open, close) ≤ high.
        if (high < low || high < Math.Max(open, close) || low > Math.Min(open, close))
            findings.Add(new QualityFinding(IssueKinds.HighBelowLow, at, at,
                string.Create(CultureInfo.InvariantCulture,
                    $"Massimo {high} e minimo {low} incoerenti con apertura {open} e chiusura {close}")));
    }

    /// <summary>
    /// Rendimenti anomali rispetto a quelli dei giorni immediatamente precedenti, sul logaritmo
    /// del rapporto fra chiusure. Una chiusura nulla o negativa non entra nel giudizio: è già
    /// segnalata dal controllo dei prezzi e non può darne uno sensato qui.
    /// </summary>
    private static IEnumerable<(int Index, string Detail)> Jumps(List<double> closes)
    {
        var returns = new double[closes.Count];
        for (var i = 1; i < closes.Count; i++)
            returns[i] = closes[i] > 0 && closes[i - 1] > 0 ? Math.Log(closes[i] / closes[i - 1]) : double.NaN;

        // Starting at 21 guarantees at least 20 earlier returns (indices 1 to 20), since
        // returns[0] is never computed; fewer finite ones still skip below.
        for (var i = 21; i < closes.Count; i++)
        {
            // The window holds up to the 60 returns before i and never returns[i] itself, so a
            // jump cannot inflate its own sigma. For i = 100 it spans returns 40 to 99. NaN
            // returns from non-positive closes are dropped.
            var window = returns.Skip(Math.Max(1, i - JumpWindow)).Take(i - Math.Max(1, i - JumpWindow))
                .Where(double.IsFinite)
                .ToList();
            if (window.Count < JumpMinimum || !double.IsFinite(returns[i]))
                continue;

            var mean = window.Average();
            // This is the sample deviation (n − 1). The window has at least 20 values here, so the
            // divisor is never zero.
            var sigma = Math.Sqrt(window.Sum(r => (r - mean) * (r - mean)) / (window.Count - 1));
            // A perfectly flat window gives sigma 0, and any move would then count as infinitely
            // many sigmas, so flat history never yields a jump.
            if (sigma <= 0 || Math.Abs(returns[i] - mean) <= JumpSigmas * sigma)
                continue;

            // The log return is turned back into a simple percentage, so a log return of 0.1 shows
            // about 10.52%.
            yield return (i, string.Create(CultureInfo.InvariantCulture,
                $"Variazione del {(Math.Exp(returns[i]) - 1) * 100:0.##}% pari a {Math.Abs(returns[i] - mean) / sigma:0.#} deviazioni standard"));
        }
    }

    /// <summary>Tratti continui di valori attesi e non presenti, per segnalare lacune grandi senza centinaia di righe.</summary>
    private static List<(DateTimeOffset From, DateTimeOffset To, int Count)> MissingRuns(
        IEnumerable<DateTimeOffset> expected, HashSet<DateTimeOffset> have, DateTimeOffset first, DateTimeOffset last)
    {
        var runs = new List<(DateTimeOffset, DateTimeOffset, int)>();
        (DateTimeOffset, DateTimeOffset, int)? current = null;

        // Expected values are clipped, deduplicated and sorted, so the caller's order and repeats
        // don't matter.
        foreach (var t in expected.Where(t => t >= first && t <= last).Distinct().Order())
        {
            // A present value closes the open run. With expected 1–5 and present 1 and 5, one run
            // 2–4 with count 3 results.
            if (have.Contains(t)) { if (current is { } c) { runs.Add(c); current = null; } continue; }
            current = current is { } r ? (r.Item1, t, r.Item3 + 1) : (t, t, 1);
        }

        // Closes a run still open when the expected values run out.
        if (current is { } last_) runs.Add(last_);
        return runs;
    }
}
