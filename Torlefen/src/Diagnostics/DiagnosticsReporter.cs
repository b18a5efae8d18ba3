/*
 * Gathers what is known about a period into one Markdown-style text report. BuildAsync first reads
 * the soak checks, then samples, job runs, absences and the engine version in a single database
 * read session, plus the log files when a folder is given. It then hands those lists to the
 * section builders in a fixed order. Each builder returns its section's text and also appends
 * short alerts to one shared findings list, which is printed at the top under "In breve". The
 * whole text is normalised to "\n" line endings, masked and then cut to MaxBytes.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Supervision;

namespace Torlefen.Diagnostics;

/// <summary>
/// Builds the diagnostics report: everything the samples, the run journal and the logs
/// know over a period, in a form a person or a deep-thinking model can read and reason
/// about (memory slopes, failing queues, time jumps, jobs missed by event). Plain text
/// whose length is capped so it can be pasted whole.
/// </summary>
public static partial class DiagnosticsReporter
{
    /// <summary>
    /// Cap on the finished report in UTF-8 bytes, not characters; Fit enforces it after masking.
    /// </summary>
    public const int MaxBytes = 60 * 1024;
    /// <summary>
    /// A step between two samples of the same process longer than this counts as a silence, so
    /// ordinary jitter in the sampling interval never does.
    /// </summary>
    private static readonly TimeSpan Silence = DiagnosticSampler.Interval * 2 + TimeSpan.FromMinutes(1);
    /// <summary>
    /// Candidate row spacings for the resource table, shortest first; the first one that gives at
    /// most 48 rows for the period is used.
    /// </summary>
    private static readonly TimeSpan[] Steps =
    [
        TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1),
        TimeSpan.FromHours(2), TimeSpan.FromHours(3), TimeSpan.FromHours(6),
        TimeSpan.FromHours(12), TimeSpan.FromDays(1)
    ];
    /// <summary>
    /// Only this many log groups get a table row; the rest are only counted.
    /// </summary>
    private const int MaxLogGroups = 40;
    /// <summary>
    /// Read budget across all log files together, measured as characters plus one per newline (256
    /// MiB).
    /// </summary>
    private const long MaxLogBytes = 256L * 1024 * 1024;

    /// <summary>
    /// The report for the period. Redacted before it returns (paths, tokens, URLs,
    /// e-mail, and the account name under the folders it mentions).
    /// </summary>
    public static async Task<string> BuildAsync(Database db, DiagnosticsRequest request,
                                                CancellationToken cancellationToken = default)
    {
        // Both arguments are dereferenced right away, so null fails here with a clear parameter
        // name.
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(request);
        // An empty or reversed period would give zero or negative spans, and the slope, rate and
        // step arithmetic would divide by them.
        if (request.To <= request.From)
            throw new ArgumentException("La fine del periodo deve venire dopo l'inizio.", nameof(request));
        var zone = request.Zone;

        // Shared by every section builder below: each one appends its alerts here while its text
        // is built.
        var findings = new List<string>();
        // The soak checks cover the whole period as one window, which is why the window length
        // passed is To - From.
        var soak = await SoakReporter.BuildAsync(
            db, request.From, request.To, request.To - request.From, zone, cancellationToken).ConfigureAwait(false);

        // All four queries run inside one read session, and the tuple returned at the end carries
        // their results out.
        var raw = await db.ReadAsync(async session =>
        {
            // Both bounds are inclusive in every query that uses this window.
            var window = new (string, object)[] { ("from", request.From), ("to", request.To) };
            // The version query differs by engine: SQLite exposes sqlite_version(), and the other
            // engine is asked through version().
            var engine = await session.FirstOrDefaultAsync(
                session.Engine == DbEngine.Sqlite
                    ? "SELECT 'SQLite ' || sqlite_version() AS v"
                    : "SELECT version() AS v",
                r => r.Text("v")).ConfigureAwait(false);
            // Samples come back already in time order. Setup, Starts, Resources and Processes rely
            // on that when they take the first or last sample carrying a value.
            var samples = await session.QueryAsync(
                "SELECT * FROM diagnostic_samples WHERE taken_at >= @from AND taken_at <= @to ORDER BY taken_at",
                ReadSample, window).ConfigureAwait(false);
            // Runs are selected by when they started, so a run that was due before From but
            // started inside the period is included.
            var runs = await session.QueryAsync(
                "SELECT job, due_at, started_at, finished_at, outcome, missed, error FROM job_runs WHERE started_at >= @from AND started_at <= @to",
                r => new Run(r.Text("job"), r.Moment("due_at"), r.Moment("started_at"),
                             r.Moment("finished_at"), r.Text("outcome"), r.Bool("missed"), r.TextOrNull("error")),
                window).ConfigureAwait(false);
            // Spans that overlap the period, not only ones that start in it: an outage
            // that began the day before and ran into it has to count.
            var absences = await session.QueryAsync(
                "SELECT started_at, ended_at FROM absences WHERE ended_at >= @from AND started_at <= @to ORDER BY started_at",
                r => (Started: r.Moment("started_at"), Ended: r.Moment("ended_at")),
                window).ConfigureAwait(false);
            return (engine, samples, runs, absences);
        }, cancellationToken).ConfigureAwait(false);

        // Logs are read from disk outside the database session. With no folder given, the Logs
        // section says the folder is unavailable and no log finding is added.
        LogSummary? logs = request.LogsFolder is { } folder ? ReadLogs(folder, request.From, request.To) : null;

        // The collection initializer calls the builders in the order listed, so the findings
        // appear in this order: soak checks, starts, jobs, calls, logs, resources.
        var sections = new List<string>
        {
            Setup(request, raw.engine, raw.samples),
            Soak(soak, findings),
            Starts(raw.samples, raw.absences, zone, findings),
            Jobs(raw.runs, findings),
            Calls(raw.samples, findings),
            Logs(logs, zone, findings),
            Resources(raw.samples, request, findings)
        };

        // The header and the findings are written only after every section has been built, because
        // the sections are what fill the findings list.
        var sb = new StringBuilder()
            .AppendLine("# Torlefen · dati per l'analisi")
            .AppendLine()
            .AppendLine(CultureInfo.InvariantCulture,
                $"Versione {TorlefenInfo.Version} (commit {TorlefenInfo.Commit ?? "non noto"}). Dal {SoakReport.Moment(request.From, zone)} al {SoakReport.Moment(request.To, zone)} ({SoakReport.Hours(request.To - request.From)}), ora di {zone.Id}. Fatto il {SoakReport.Moment(request.GeneratedAt, zone)}.")
            .AppendLine()
            .AppendLine("## In breve")
            .AppendLine();
        // An empty findings list still produces one bullet, so the summary is never blank.
        foreach (var finding in findings.Count == 0 ? ["Nessun segnale di problema nei dati raccolti."] : findings)
            sb.AppendLine("- " + finding);
        foreach (var section in sections)
            sb.AppendLine().Append(section);

        // Line endings are unified first, so masking and the size cap see the same text that is
        // returned. The cap is applied last, so it measures the text after masking.
        return Fit(Mask(sb.ToString().ReplaceLineEndings("\n")));
    }

    /// <summary>
    /// Paths to the folder names the account name sits under, so the account's folder never
    /// appears, before the name itself is removed. The name is removed only where it
    /// appears as a folder: taking out the word wherever it occurs (say, inside another
    /// word, or as a process name) would leave text that says nothing.
    /// </summary>
    internal static string Mask(string text)
    {
        // The whole profile path is replaced before the bare account name. Otherwise the name
        // inside it would already be gone and the longer path would no longer match.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Very short results, such as a bare drive root, are skipped so every path on that drive
        // is not rewritten.
        if (home.Length > 3)
            text = text.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        var user = Environment.UserName;
        // Names of one or two letters are left alone; replacing them between separators would also
        // hit unrelated short folder names.
        if (user.Length >= 3)
            text = text
                .Replace("\\" + user + "\\", "\\‹utente›\\", StringComparison.OrdinalIgnoreCase)
                .Replace("/" + user + "/", "/‹utente›/", StringComparison.OrdinalIgnoreCase);
        // The remaining redaction of tokens, URLs and e-mail addresses is handed to Redactor once
        // the folder names are masked.
        return Redactor.Redact(text);
    }

    internal static string Fit(string text)
    {
        // A report under the cap is returned unchanged, with no notice appended.
        if (Encoding.UTF8.GetByteCount(text) <= MaxBytes) return text;
        // The notice's own bytes are reserved, so text plus notice still fits in MaxBytes.
        var budget = MaxBytes - Encoding.UTF8.GetByteCount("\n\n_Rapporto tagliato a 60 KB: le righe più vecchie delle risorse mancano._\n");
        // The cut walks back one newline at a time until the prefix fits, so only whole lines are
        // dropped, and they come from the end. The resource table is the last section, so it loses
        // rows first.
        var cut = text.Length;
        while (cut > 0 && Encoding.UTF8.GetByteCount(text.AsSpan(0, cut)) > budget)
            cut = text.LastIndexOf('\n', cut - 1);
        return text[..Math.Max(0, cut)]
               + "\n\n_Rapporto tagliato a 60 KB: le righe più vecchie delle risorse mancano._\n";
    }

    // =====================  sections  =====================

    private static string Setup(DiagnosticsRequest request, string? engine,
                                List<ProcessSample> samples)
    {
        // Describes the machine the report is built on, not the one that wrote the samples.
        var sb = new StringBuilder("## Installazione\n\n");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- Sistema: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), {Environment.ProcessorCount} processori");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- Runtime: {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- Motore del database: {engine ?? "non noto"}");
        // The size shown is taken from the newest sample that recorded one, because samples may
        // lack it.
        var latest = samples.LastOrDefault(s => s.DbBytes is not null);
        if (latest?.DbBytes is { } bytes)
            sb.AppendLine(CultureInfo.InvariantCulture, $"- Dimensione del database: {Mb(bytes)} MB");
        // Extra key/value lines supplied by the caller, written in the order the request gives
        // them.
        foreach (var (key, value) in request.Setup)
            sb.AppendLine(CultureInfo.InvariantCulture, $"- {key}: {value}");
        return sb.ToString();
    }

    /// <summary>
    /// Lists every check with a tick or a cross, then the soak facts. Only failed checks become a
    /// finding, and all failures share one finding with their count.
    /// </summary>
    private static string Soak(SoakReport soak, List<string> findings)
    {
        var failed = soak.Checks.Where(c => !c.Ok).ToList();
        if (failed.Count > 0)
            findings.Add($"Controlli del lavoro da guardare: {failed.Count} (sezione «Controlli del lavoro»).");
        var sb = new StringBuilder("## Controlli del lavoro\n\n");
        foreach (var check in soak.Checks)
            sb.AppendLine(CultureInfo.InvariantCulture, $"- {(check.Ok ? "✓" : "✗")} {check.Text}");
        foreach (var fact in soak.Facts)
            sb.AppendLine("- " + fact);
        return sb.ToString();
    }

    /// <summary>
    /// Reports process starts, recorded outages and silences inside a running process. Processes
    /// are the sample groups sharing one ProcessStartedAt.
    /// </summary>
    private static string Starts(List<ProcessSample> samples, List<(DateTimeOffset Started, DateTimeOffset Ended)> absences,
        TimeZoneInfo zone, List<string> findings)
    {
        var sb = new StringBuilder("## Avvii, spegnimenti e silenzi\n\n");
        var processes = Processes(samples);
        // No samples at all is itself a finding, and the rest of the section is skipped.
        if (processes.Count == 0)
        {
            findings.Add("Nessun campione nel periodo: la raccolta dei dati non ha girato (versione senza raccolta, o bot spento).");
            return sb.AppendLine("Nessun campione nel periodo.").ToString();
        }
        // One row per process, using its first sample for start time and version and its last
        // sample for the end of its coverage.
        sb.AppendLine("| Avviato | Versione | Primo campione | Ultimo campione | Campioni |")
          .AppendLine("|---|---|---|---|---|");
        foreach (var p in processes)
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {SoakReport.Moment(p[0].ProcessStartedAt, zone)} | {p[0].Version} | {SoakReport.Moment(p[0].TakenAt, zone)} | {SoakReport.Moment(p[^1].TakenAt, zone)} | {p.Count} |");
        // N processes in the period mean N-1 restarts.
        if (processes.Count > 1)
            findings.Add($"Il bot è ripartito {processes.Count - 1} volte nel periodo.");

        sb.AppendLine();
        if (absences.Count > 0)
        {
            // Outage lengths come from the absences table as they are stored, so a span that began
            // before From counts in full.
            var lost = absences.Aggregate(TimeSpan.Zero, (sum, a) => sum + (a.Ended - a.Started));
            findings.Add($"Spento {absences.Count} volte, in tutto {Duration(lost)}.");
            sb.AppendLine("Spento: " + string.Join(", ", absences.Select(a => "dal " + SoakReport.Moment(a.Started, zone) + " per " + Duration(a.Ended - a.Started))) + ".");
        }
        else sb.AppendLine("Nessuno spegnimento registrato.");

        // Pairs are formed only within a process, so the gap between one process's last sample and
        // the next one's first is not a silence; the absences above cover that. Example: with
        // Silence at 11 minutes, a 40-minute step between two samples of one process is one
        // 40-minute silence.
        var gaps = processes.SelectMany(p => p.Zip(p.Skip(1), (a, b) => (Before: a, After: b))
                                             .Where(x => x.After.TakenAt - x.Before.TakenAt > Silence)).ToList();
        if (gaps.Count > 0)
        {
            var lost = gaps.Aggregate(TimeSpan.Zero, (sum, x) => sum + (x.After.TakenAt - x.Before.TakenAt));
            findings.Add($"Silenzi a processo acceso: {gaps.Count}, in tutto {Duration(lost)} (computer in sospensione, o lavori bloccati).");
            // Only the first 30 silences are listed; the rest are counted in the trailing "e
            // altri" clause.
            sb.AppendLine().AppendLine("Silenzi a processo acceso (nessun campione per più di 11 minuti): "
                + string.Join(", ", gaps.Take(30).Select(x => "dal " + SoakReport.Moment(x.Before.TakenAt, zone) + " per " + Duration(x.After.TakenAt - x.Before.TakenAt)))
                + (gaps.Count > 30 ? $" e altri {gaps.Count - 30}" : "") + ".");
        }
        return sb.ToString();
    }

    /// <summary>
    /// One table row per job, with job names grouped and sorted by ordinal comparison, plus a
    /// finding per job for failures and for skips.
    /// </summary>
    private static string Jobs(List<Run> runs, List<string> findings)
    {
        var sb = new StringBuilder("## Lavori pianificati\n\n");
        if (runs.Count == 0) return sb.AppendLine("Nessuna esecuzione registrata nel periodo.").ToString();
        sb.AppendLine("| Lavoro | Esecuzioni | Fallite | Saltate | Recuperate | Ritardo medio · massimo | Durata mediana · 95% · massima | Ultimo errore |")
          .AppendLine("|---|---|---|---|---|---|---|---|");
        foreach (var group in runs.GroupBy(r => r.Job, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Sorting by start time makes LastOrDefault below pick the most recent error.
            var all = group.OrderBy(r => r.Started).ToList();
            var failed = all.Count(r => r.Outcome == "failed");
            var skipped = all.Count(r => r.Outcome == "skipped");
            // Delay is start minus due time, leaving out skipped runs and runs flagged as missed.
            // DefaultIfEmpty(0) keeps Average and Max from throwing when every run was excluded.
            var delays = all.Where(r => r.Outcome != "skipped" && !r.Missed)
                            .Select(r => (r.Started - r.Due).TotalSeconds).DefaultIfEmpty(0).ToList();
            // Durations are sorted so Rank can index them and LastOrDefault gives the longest.
            // Skipped runs are left out.
            var durations = all.Where(r => r.Outcome != "skipped").Select(r => (r.Finished - r.Started).TotalSeconds).Order().ToList();
            var lastError = all.LastOrDefault(r => r.Error is not null)?.Error;
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {group.Key} | {all.Count} | {failed} | {skipped} | {all.Count(r => r.Missed)} | {Seconds(delays.Average())} · {Seconds(delays.Max())} | {Seconds(Rank(durations, 0.5))} · {Seconds(Rank(durations, 0.95))} · {Seconds(durations.LastOrDefault())} | {Cell(lastError, 160)} |");
            if (failed > 0) findings.Add($"Il lavoro «{group.Key}» è fallito {failed} volte su {all.Count}.");
            if (skipped > 0) findings.Add($"Il lavoro «{group.Key}» è stato saltato {skipped} volte (troppo in ritardo).");
        }
        return sb.ToString();
    }

    /// <summary>
    /// HttpCallStats.Merge combines the per-sample call statistics into one entry per destination
    /// before the table is written.
    /// </summary>
    private static string Calls(List<ProcessSample> samples, List<string> findings)
    {
        var calls = HttpCallStats.Merge(samples.SelectMany(s => s.Calls));
        var sb = new StringBuilder("## Chiamate esterne\n\n");
        if (calls.Count == 0) return sb.AppendLine("Nessuna chiamata registrata nel periodo.").ToString();
        sb.AppendLine("| Destinazione | Chiamate | Fallite | Esiti | Media ms | 50% ms | 95% ms | Massimo ms |")
          .AppendLine("|---|---|---|---|---|---|---|---|");
        foreach (var call in calls)
        {
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {Cell(call.Host, 80)} | {call.Calls} | {call.Failures} | {Cell(string.Join(", ", call.Outcomes.Select(o => o.Key + "×" + o.Value)), 160)} | {Ms(call.AverageMs)} | {Ms(call.Percentile(0.5))} | {Ms(call.Percentile(0.95))} | {Ms(call.MaxMs)} |");
            // Both alerts need at least 20 calls. Failures * 20 > Calls means a failure rate above
            // 5%: 6 failures in 100 calls gives 120 > 100 and is reported, 5 in 100 is not.
            if (call.Calls >= 20 && call.Failures * 20 > call.Calls)
                findings.Add($"Le chiamate a {call.Host} falliscono spesso: {call.Failures} su {call.Calls}.");
            // Slow means the 95th percentile is at least 5000 ms.
            if (call.Calls >= 20 && call.Percentile(0.95) >= 5000)
                findings.Add($"Le chiamate a {call.Host} sono lente: il 95% sta sotto {Ms(call.Percentile(0.95))} ms.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Summarises the log scan and lists message groups; an unread folder gives a single line.
    /// </summary>
    private static string Logs(LogSummary? logs, TimeZoneInfo zone, List<string> findings)
    {
        var sb = new StringBuilder("## Registri tecnici: avvisi ed errori\n\n");
        if (logs is null) return sb.AppendLine("Cartella dei registri non disponibile.").ToString();
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"Letti {logs.Files} file, {logs.Lines} righe nel periodo: {logs.Warnings} avvisi e {logs.Errors} errori{(logs.Truncated ? " (lettura fermata a 256 MB)" : "")}.")
          .AppendLine();
        // Error groups are counted as every group that is not a warning, so critical groups are
        // included.
        if (logs.Errors > 0)
            findings.Add($"Errori nei registri tecnici: {logs.Errors}, di {logs.Groups.Count(g => g.Level != "warning")} tipi.");
        if (logs.Groups.Count == 0) return sb.ToString();
        sb.AppendLine("| Livello | Volte | Prima | Ultima | Origine | Messaggio |")
          .AppendLine("|---|---|---|---|---|---|");
        // Ordering by the boolean puts error and critical groups (false) before warnings, then the
        // most frequent groups first, up to MaxLogGroups.
        foreach (var g in logs.Groups.OrderBy(g => g.Level == "warning").ThenByDescending(g => g.Count).Take(MaxLogGroups))
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {g.Level} | {g.Count} | {SoakReport.Moment(g.First, zone)} | {SoakReport.Moment(g.Last, zone)} | {Cell(g.Category, 60)} | {Cell(g.Error is null ? g.Sample : g.Sample + " — " + g.Error, 300)} |");
        if (logs.Groups.Count > MaxLogGroups)
            sb.AppendLine().AppendLine(CultureInfo.InvariantCulture, $"Altri {logs.Groups.Count - MaxLogGroups} tipi di messaggio non mostrati.");
        return sb.ToString();
    }

    /// <summary>
    /// Per process it gives start and end values, leak slopes and an exception rate. Then it gives
    /// the database growth rate and a time table with one row per Steps interval.
    /// </summary>
    private static string Resources(List<ProcessSample> samples, DiagnosticsRequest request, List<string> findings)
    {
        var sb = new StringBuilder("## Risorse nel tempo\n\n");
        var processes = Processes(samples);
        if (processes.Count == 0) return sb.AppendLine("Nessun campione.").ToString();
        foreach (var process in processes)
        {
            // Samples from the first 30 minutes after start are left out, so warm-up growth does
            // not read as a leak.
            var rising = process.Where(s => s.TakenAt - s.ProcessStartedAt >= TimeSpan.FromMinutes(30)).ToList();
            var line = $"Processo avviato il {SoakReport.Moment(process[0].ProcessStartedAt, request.Zone)}: memoria da {Mb(process[0].WorkingSet)} a {Mb(process[^1].WorkingSet)} MB, "
                + $"memoria gestita da {Mb(process[0].ManagedHeap)} a {Mb(process[^1].ManagedHeap)} MB, handle da {process[0].Handles} a {process[^1].Handles}, thread da {process[0].Threads} a {process[^1].Threads}";
            // Samples run at random instants, so the steepest step between two of them is
            // slightly longer than the sampling interval; a slope over less than three
            // hours says more about the spacing than about the process.
            if (rising.Count >= 12 && rising[^1].TakenAt - rising[0].TakenAt >= TimeSpan.FromHours(3))
            {
                // Slopes are per hour: working set and GC committed memory in MB (1048576 bytes),
                // handles and threads as counts.
                var memory = Slope(rising, s => s.WorkingSet / 1048576.0);
                var managed = Slope(rising, s => s.GcCommitted / 1048576.0);
                var handles = Slope(rising, s => s.Handles);
                var threads = Slope(rising, s => s.Threads);
                line += $"; pendenza dopo la prima mezz'ora: memoria {Signed(memory)} MB/ora, memoria del GC {Signed(managed)} MB/ora, handle {Signed(handles)}/ora, thread {Signed(threads)}/ora";
                var hours = (rising[^1].TakenAt - rising[0].TakenAt).TotalHours;
                // A leak needs more than 2 MB/h and total growth above 20% of the first kept
                // working set. Example: starting at 200 MB, 3 MB/h over 20 h is 60 MB > 40 MB and
                // is reported.
                if (memory > 2 && memory * hours > rising[0].WorkingSet / 1048576.0 * 0.2)
                    findings.Add($"La memoria cresce di {Signed(memory)} MB l'ora da {Duration(TimeSpan.FromHours(hours))}: possibile perdita.");
                // Handles follow the same rule with more than 10 per hour and 20% of the first
                // count; threads below use more than 1 per hour and 30%.
                if (handles > 10 && handles * hours > rising[0].Handles * 0.2)
                    findings.Add($"Gli handle crescono di {Signed(handles)} l'ora: possibile perdita di connessioni o file.");
                if (threads > 1 && threads * hours > rising[0].Threads * 0.3)
                    findings.Add($"I thread crescono di {Signed(threads)} l'ora.");
            }
            // The last sample's exception count is treated as running from process start, so
            // dividing by uptime gives an hourly rate. The check waits for an hour of uptime so a
            // short run cannot inflate it.
            var uptime = process[^1].TakenAt - process[0].ProcessStartedAt;
            var uptimeHours = uptime.TotalHours;
            if (uptimeHours >= 1 && process[^1].Exceptions / uptimeHours > 2000)
                findings.Add($"Molte eccezioni: {Format.Number((decimal)(process[^1].Exceptions / uptimeHours))} l'ora nel processo avviato il {SoakReport.Moment(process[0].ProcessStartedAt, request.Zone)}.");
            sb.AppendLine(line + ".");
        }

        // Database growth uses the first and last samples carrying a size, whatever process wrote
        // them, and is reported only when they are at least 6 hours apart.
        var first = samples.FirstOrDefault(s => s.DbBytes is not null);
        var last = samples.LastOrDefault(s => s.DbBytes is not null);
        if (first?.DbBytes is { } fb && last?.DbBytes is { } lb && last.TakenAt - first.TakenAt >= TimeSpan.FromHours(6))
        {
            // The rate is bytes per day before division by 1048576: growing 30 MB over 12 hours
            // gives 60 MB al giorno.
            var rate = (lb - fb) / (last.TakenAt - first.TakenAt).TotalDays;
            sb.AppendLine(CultureInfo.InvariantCulture, $"Il database è passato da {Mb(fb)} a {Mb(lb)} MB ({Signed(rate / 1048576)} MB al giorno).");
        }

        // The resolution follows the period: a week at 15 minutes would be 670 rows that
        // nobody reads line by line and that steal the space the summary needs. The row
        // count does not depend on the length of the window.
        var span = request.To - request.From;
        // Example: a 7-day period is 168 hours. That gives 672 rows at 15 minutes and 56 at 3
        // hours, so the first step with at most 48 rows is 6 hours (28 rows). A 1-day period gets
        // 30 minutes (48 rows). Periods needing more than a day per row still use 1 day.
        var step = Steps.FirstOrDefault(s => span / s <= 48, Steps[^1]);
        sb.AppendLine().AppendLine(CultureInfo.InvariantCulture,
            $"Un campione ogni {Duration(step)}; i conteggi sono dal campione della riga prima. Memorie in MB, CPU in % di un processore.");
        // <= 150 columns: wide columns get a short label.
        sb.AppendLine()
          .AppendLine("| Ora | Memoria | Gestita | GC | Thread | Handle | Coda | CPU % | GC2 | Pause ms | Eccezioni | Avvisi | Errori | DB | |")
          .AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|---|---|---|");
        // A step with no samples is a gap (a computer asleep), not a blank line meaning
        // zero: the row is skipped and the next one counts from the last sample before it.
        var buckets = samples.GroupBy(s => s.TakenAt.UtcTicks / step.Ticks).OrderBy(g => g.Key);
        // Holds the previous row's sample, so counter columns can be differenced between rows.
        ProcessSample? previous = null;
        foreach (var bucket in buckets)
        {
            // Gauges come from the newest sample in the bucket, while the warning and error
            // columns sum the whole bucket.
            var sample = bucket.Last();
            // Counters restart with each process, so they are differenced only against a sample
            // from the same process. After a restart they count from zero and from the process
            // start time.
            var sameProcess = previous is not null && previous.ProcessStartedAt == sample.ProcessStartedAt;
            var prev = sameProcess ? previous : null;
            var elapsed = (sample.TakenAt - (prev?.TakenAt ?? sample.ProcessStartedAt)).TotalMilliseconds;
            // CPU time divided by wall time between rows, as a percentage of one processor: 18,000
            // ms of CPU over a 30-minute row (1,800,000 ms) shows 1.0.
            var cpu = elapsed <= 0 ? 0 : (sample.CpuMs - (prev?.CpuMs ?? 0)) / elapsed * 100;
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {SoakReport.Moment(sample.TakenAt, request.Zone)} | {Mb(sample.WorkingSet)} | {Mb(sample.ManagedHeap)} | {Mb(sample.GcCommitted)} | {sample.Threads} | {sample.Handles} | {sample.PoolPending} | {Format.Number((decimal)cpu, 1)} | {sample.Gen2 - (prev?.Gen2 ?? 0)} | {Format.Number((decimal)(sample.GcPauseMs - (prev?.GcPauseMs ?? 0)))} | {sample.Exceptions - (prev?.Exceptions ?? 0)} | {bucket.Sum(s => s.Warnings)} | {bucket.Sum(s => s.Errors)} | {(sample.DbBytes is { } b ? Mb(b) : "")} | {(previous is not null && !sameProcess ? "riavvio" : "")} |");
            // Rows are emitted only for buckets that hold samples, so an empty bucket never moves
            // this reference.
            previous = sample;
        }
        return sb.ToString();
    }

    // =====================  reading  =====================

    /// <summary>Samples grouped by the process that wrote them, each group in time order.</summary>
    private static List<List<ProcessSample>> Processes(List<ProcessSample> samples) =>
        samples.GroupBy(s => s.ProcessStartedAt)
               .Select(g => g.OrderBy(s => s.TakenAt).ToList())
               .OrderBy(p => p[0].TakenAt)
               .ToList();

    /// <summary>
    /// One diagnostic_samples row mapped to a sample. A null calls column becomes an empty list,
    /// and so does a JSON null.
    /// </summary>
    private static ProcessSample ReadSample(DbRow r) => new()
    {
        TakenAt = r.Moment("taken_at"),
        ProcessStartedAt = r.Moment("process_started_at"),
        Kind = r.Text("kind"),
        Version = r.Text("version"),
        WorkingSet = r.Number("working_set"),
        PrivateBytes = r.Number("private_bytes"),
        ManagedHeap = r.Number("managed_heap"),
        GcCommitted = r.Number("gc_committed"),
        Gen0 = r.Number("gc_gen0"),
        Gen1 = r.Number("gc_gen1"),
        Gen2 = r.Number("gc_gen2"),
        GcPauseMs = r.Measure("gc_pause_ms"),
        Threads = (int)r.Number("threads"),
        Handles = (int)r.Number("handles"),
        CpuMs = r.Measure("cpu_ms"),
        PoolThreads = (int)r.Number("pool_threads"),
        PoolPending = r.Number("pool_pending"),
        LockContentions = r.Number("lock_contentions"),
        Exceptions = r.Number("exceptions"),
        DbBytes = r.IsNull("db_bytes") ? null : r.Number("db_bytes"),
        Warnings = (int)r.Number("warnings"),
        Errors = (int)r.Number("errors"),
        Calls = r.TextOrNull("calls") is { } calls
            ? JsonSerializer.Deserialize<List<HttpCallStats>>(calls, DiagnosticSampler.Json) ?? []
            : []
    };

    /// <summary>
    /// One job_runs row; Missed comes from the stored flag, and Outcome is compared against
    /// "failed" and "skipped".
    /// </summary>
    private sealed record Run(string Job, DateTimeOffset Due, DateTimeOffset Started, DateTimeOffset Finished,
                              string Outcome, bool Missed, string? Error);

    /// <summary>
    /// Totals of a log scan: files opened, entries inside the period at any level, warnings, errors
    /// (error and critical together), whether the byte budget stopped reading, and the groups.
    /// </summary>
    internal sealed record LogSummary(int Files, long Lines, int Warnings, int Errors, bool Truncated,
                                      IReadOnlyList<LogGroup> Groups);

    /// <summary>
    /// Sample is the first message seen for the group, Error the first non-null error. First is the
    /// first matching entry in read order, and Last the latest timestamp.
    /// </summary>
    internal sealed record LogGroup(string Level, string Category, string Sample, string? Error,
                                    int Count, DateTimeOffset First, DateTimeOffset Last);

    /// <summary>
    /// Warnings and errors in the technical logs of the period, grouped by what kind of
    /// message they were. Numbers (ids, timings, attempt counters) are blanked out so
    /// one recurring cause is one group, however many times it repeated.
    /// </summary>
    internal static LogSummary ReadLogs(string folder, DateTimeOffset from, DateTimeOffset to)
    {
        // Keyed by level, short category and normalised message, so repeats of one cause merge
        // into one entry.
        var groups = new Dictionary<string, LogGroup>(StringComparer.Ordinal);
        int files = 0, warnings = 0, errors = 0;
        long lines = 0, bytes = 0;
        var truncated = false;
        // A missing folder yields an empty summary rather than an exception, and the section still
        // prints zero counts.
        if (!Directory.Exists(folder))
            return new LogSummary(0, 0, 0, 0, false, []);
        // the rolling files are named by the day they cover; UTC, like the logger's
        var first = DateOnly.FromDateTime(from.UtcDateTime).AddDays(-1);
        // One extra day on each side, so a file whose day only partly overlaps the period is still
        // opened. Entries are filtered by their own timestamp below.
        var last = DateOnly.FromDateTime(to.UtcDateTime).AddDays(1);
        // Ordinal order of yyyyMMdd names is date order, so when the budget runs out the latest
        // files are the ones left unread.
        foreach (var file in Directory.EnumerateFiles(folder, "torlefen-*.log").Order(StringComparer.Ordinal))
        {
            // Files whose name does not parse as a date, or whose date falls outside the widened
            // range, are skipped without counting.
            if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(file)["torlefen-".Length..],
                    "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                || day < first || day > last)
                continue;
            // Checked before opening the next file, so a file is never counted once the budget is
            // already spent.
            if (bytes >= MaxLogBytes) { truncated = true; break; }
            files++;
            try
            {
                // Sharing read, write and delete lets the scan run while the logger is still
                // writing or rotating the file.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    // The budget counts characters plus one for the newline, not encoded bytes.
                    bytes += line.Length + 1;
                    if (bytes > MaxLogBytes) { truncated = true; break; }
                    // Lines that are not a JSON object with a readable "at" are skipped without
                    // counting.
                    if (!TryParse(line, out var entry)) continue;
                    if (entry.At < from || entry.At > to) continue;
                    lines++;
                    if (entry.Level is not ("warning" or "error" or "critical")) continue;
                    if (entry.Level == "warning") warnings++; else errors++;
                    // Only the last dotted segment is kept, so "Torlefen.Jobs.Scheduler" becomes
                    // "Scheduler". With no dot, the whole name stays.
                    var category = entry.Category[(entry.Category.LastIndexOf('.') + 1)..];
                    // Example: "retry 3 after 1.5 s" and "retry 7 after 12 s" both normalise to
                    // "retry # after # s" and join one group.
                    var key = entry.Level + "|" + category + "|" + Normalize(entry.Message);
                    if (groups.TryGetValue(key, out var group))
                        groups[key] = group with
                        {
                            Count = group.Count + 1,
                            Last = entry.At > group.Last ? entry.At : group.Last,
                            Error = group.Error ?? entry.Error
                        };
                    else
                        groups[key] = new LogGroup(entry.Level, category, entry.Message, entry.Error, 1, entry.At, entry.At);
                }
            }
            catch (IOException) { }               // a file that cannot be read; the rest still counts
            catch (UnauthorizedAccessException) { }
        }
        // The groups are returned in dictionary order; the Logs section sorts them itself.
        return new LogSummary(files, lines, warnings, errors, truncated, groups.Values.ToArray());
    }

    /// <summary>
    /// Reads one JSON log line. Only "at" is required, and timestamps without an offset are taken
    /// as UTC. Missing level, category or message become empty strings, and a missing error stays
    /// null.
    /// </summary>
    private static bool TryParse(string line, out (DateTimeOffset At, string Level, string Category, string Message, string? Error) entry)
    {
        entry = default;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var e = doc.RootElement;
            if (!e.TryGetProperty("at", out var at) || !DateTimeOffset.TryParse(at.GetString(),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var created))
                return false;
            entry = (created,
                e.TryGetProperty("level", out var l) ? l.GetString() ?? "" : "",
                e.TryGetProperty("category", out var c) ? c.GetString() ?? "" : "",
                e.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "",
                e.TryGetProperty("error", out var err) ? err.GetString() : null);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// GUIDs are replaced first. If numbers went first, the digit runs inside a GUID would each
    /// become "#", leaving a hex pattern that differs between messages.
    /// </summary>
    internal static string Normalize(string message) =>
        Numbers().Replace(Guids().Replace(message, "‹id›"), "#");

    [GeneratedRegex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b")]
    private static partial Regex Guids();

    /// <summary>
    /// A digit run may carry '.', ',' or ':' separators, so "12:04:05" and "1,234.5" each collapse
    /// to a single "#".
    /// </summary>
    [GeneratedRegex(@"\d+(?:[.,:]\d+)*")]
    private static partial Regex Numbers();

    // =====================  formatting  =====================

    /// <summary>Least squares slope: how much <paramref name="value"/> grows per hour.</summary>
    private static double Slope(List<ProcessSample> samples, Func<ProcessSample, double> value)
    {
        var origin = samples[0].TakenAt;
        var x = samples.Select(s => (s.TakenAt - origin).TotalHours).ToList();
        var y = samples.Select(value).ToList();
        var mx = x.Average();
        var my = y.Average();
        var denominator = x.Sum(t => (t - mx) * (t - mx));
        return denominator == 0 ? 0 : x.Zip(y, (t, v) => (t - mx) * (v - my)).Sum() / denominator;
    }

    /// <summary>
    /// Nearest-rank percentile on a sorted list: with 10 values, q = 0.95 gives ceil(9.5) - 1 =
    /// index 9 (the largest), and q = 0.5 gives index 4. An empty list yields 0.
    /// </summary>
    private static double Rank(List<double> sorted, double q) =>
        sorted.Count == 0 ? 0 : sorted[Math.Clamp((int)Math.Ceiling(q * sorted.Count) - 1, 0, sorted.Count - 1)];

    /// <summary>
    /// Bytes to MB using 1048576 bytes per MB, with one decimal.
    /// </summary>
    private static string Mb(long bytes) => Format.Number((decimal)Math.Round(bytes / 1048576.0, 1), 1);
    private static string Ms(double ms) => Format.Number((decimal)Math.Round(ms), 0);
    /// <summary>
    /// Under 10 seconds two decimals are kept, so sub-second delays are still visible; longer
    /// values are whole seconds.
    /// </summary>
    private static string Seconds(double seconds) => seconds < 10
        ? Format.Number((decimal)Math.Round(seconds, 2), 2) + " s"
        : Format.Number((decimal)Math.Round(seconds), 0) + " s";
    private static string Signed(double value) => Format.Number((decimal)Math.Round(value, 2), 2, true);

    /// <summary>
    /// Under 90 minutes the text is in minutes, under 48 hours in hours to one decimal, and beyond
    /// that in days to one decimal. For example, 95 minutes reads as about 1.6 hours.
    /// </summary>
    private static string Duration(TimeSpan span) =>
        span.TotalMinutes < 90 ? Format.Number((decimal)Math.Round(span.TotalMinutes)) + " minuti"
        : span.TotalHours < 48 ? SoakReport.Hours(TimeSpan.FromHours(Math.Round(span.TotalHours, 1)))
        : Format.Number((decimal)Math.Round(span.TotalDays, 1), 1) + " giorni";

    /// <summary>One table cell: no newlines, no pipes, capped so one runaway message does not flood the report.</summary>
    private static string Cell(string? text, int max)
    {
        // Pipes are escaped and line breaks become spaces, so the text cannot split a table row or
        // add columns. A cell over max characters is cut at max with an ellipsis appended.
        if (string.IsNullOrEmpty(text)) return "";
        var clean = text.ReplaceLineEndings(" ").Replace("|", "\\|", StringComparison.Ordinal);
        return clean.Length <= max ? clean : clean[..max] + "…";
    }
}
