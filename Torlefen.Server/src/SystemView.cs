/*
 * Builds the status snapshot of the running program: a list of parts with a detailed line each,
 * matching short tiles, the next planned jobs, the machine's resources and a one-line running
 * summary. LoadAsync picks the source: if the shell supplies demo aggregates, Demo reads every
 * value from that JSON, otherwise RealAsync asks the host's services one by one. Each part carries
 * a PartState, and AllWell looks only at Warn. The remaining helpers turn sizes, times and market
 * hours into the Italian text shown; CpuSampler keeps one shared sample between calls, so the
 * processor figure depends on when it was last asked.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Notifications;
using Torlefen.Platform;
using Torlefen.Trading;
using Microsoft.Extensions.Hosting;

namespace Torlefen.Server;

/// <summary>Lo stato del programma: le sue parti, i lavori in arrivo e le
/// risorse della macchina su cui gira.</summary>
internal sealed record SystemView(
    IReadOnlyList<SystemPart> Parts,
    IReadOnlyList<SystemPart> Tiles,
    IReadOnlyList<PlannedJob> Jobs,
    IReadOnlyList<HostResource> Resources,
    string Running)
{
    /// <summary>
    /// Invariant culture keeps digits and the HH:mm pattern fixed whatever culture the machine runs
    /// under.
    /// </summary>
    static readonly CultureInfo _it = CultureInfo.InvariantCulture;

    /// <summary>Abbreviazioni dei giorni della settimana, da domenica.</summary>
    static readonly string[] _days = ["Dom", "Lun", "Mar", "Mer", "Gio", "Ven", "Sab"];

    /// <summary>In minuscolo: si legge dopo una virgola, «dal 20 maggio».</summary>
    static readonly string[] _months =
    [
        "gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno",
        "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre"
    ];

    /// <summary>
    /// Off counts as well here: only a Warn part turns this false, and an empty list gives true.
    /// Tiles are not checked.
    /// </summary>
    public bool AllWell => Parts.All(p => p.State != PartState.Warn);

    /// <summary>A che punto è il processo: la fotografia dimostrativa, se c'è,
    /// o lo stato reale del programma.</summary>
    public static async Task<SystemView> LoadAsync(TorlefenHost host, ShellData shell,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(shell);

        // The JSON elements are valid only while this document lives; Demo reads them
        // synchronously and turns them into strings and numbers before the using ends, so nothing
        // in the result points back into it.
        using var aggregates = shell.Aggregates();
        return aggregates is not null
            ? Demo(aggregates.RootElement, shell)
            : await RealAsync(host, shell, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>La fotografia dimostrativa, letta dagli aggregati.</summary>
    static SystemView Demo(JsonElement root, ShellData shell)
    {
        // Every GetProperty throws if the key is missing, so the aggregates must carry all the
        // keys read below.
        var system = root.GetProperty("sistema");
        // The first two entries are read by position, the first as the OKX response time and the
        // second as Alpaca's, so at least two are required.
        var probes = root.GetProperty("conti").EnumerateArray().ToList();
        var micaMs = probes[0].GetProperty("risposta_ms").GetInt32();
        var alpacaMs = probes[1].GetProperty("risposta_ms").GetInt32();
        var databaseName = root.GetProperty("database").GetString()!;
        // Dec parses a number stored as a JSON string; Format.Number then gives it one decimal, so
        // "3.25" becomes roughly "3.3 GB".
        var databaseSize = Format.Number(Dec(system, "database_gb"), 1) + " GB";
        var telegram = system.GetProperty("telegram_ultimo").GetString()!;

        // Every demo part is Ok, so AllWell is always true for the demo snapshot.
        var parts = new List<SystemPart>
        {
            new("Motore di trading", "attivo, un controllo ogni " +
                system.GetProperty("controllo_secondi").GetInt32() + " secondi", PartState.Ok),
            new("Prezzi da OKX Europe", $"in diretta, risposta in {micaMs} ms", PartState.Ok),
            new("Prezzi da Alpaca", "collegato, " + Market(shell), PartState.Ok),
            new("Lettura delle notizie", $"{system.GetProperty("notizie_fonti").GetInt32()} fonti, ultima lettura alle " +
                system.GetProperty("notizie_ultima").GetString(), PartState.Ok),
            new($"Database {databaseName}", $"{databaseSize}, ultimo salvataggio alle " +
                system.GetProperty("ultimo_salvataggio").GetString(), PartState.Ok),
            new("Telegram", "collegato, ultimo messaggio alle " + telegram, PartState.Ok),
        };

        var tiles = new List<SystemPart>
        {
            new("OKX Europe", $"connesso, {micaMs} ms", PartState.Ok),
            new("Alpaca", $"connesso, {alpacaMs} ms", PartState.Ok),
            new("Prezzi di mercato",
                $"aggiornati {root.GetProperty("dati_aggiornati_secondi").GetInt32()} s fa", PartState.Ok),
            new("Notizie", $"{root.GetProperty("notizie").GetProperty("lette_24h").GetInt32()} lette in 24 ore", PartState.Ok),
            new("Database", databaseName + ", " + databaseSize, PartState.Ok),
            new("Telegram", "ultimo messaggio alle " + telegram, PartState.Ok),
        };

        // Demo jobs are taken as written, time text included; JobTime is not applied.
        IReadOnlyList<PlannedJob> demoJobs = system.GetProperty("lavori").EnumerateArray()
            .Select(j => new PlannedJob(j.GetProperty("ora").GetString()!, j.GetProperty("testo").GetString()!))
            .ToList();
        // The totals must not be zero: decimal division by zero throws DivideByZeroException.
        var used = Dec(system, "memoria_gb"); var total = system.GetProperty("memoria_totale_gb").GetDecimal();
        var diskUsed = Dec(system, "disco_gb"); var diskTotal = system.GetProperty("disco_totale_gb").GetDecimal();
        IReadOnlyList<HostResource> resources =
        [
            new("Processore", system.GetProperty("cpu_pct").GetInt32().ToString(_it) + "%", null, system.GetProperty("cpu_pct").GetDecimal() / 100),
            new("Memoria", Format.Number(used, 1) + " GB", Format.Number(total, 0), used / total),
            new("Spazio per i dati", Format.Number(diskUsed, 1) + " GB", Format.Number(diskTotal, 0), diskUsed / diskTotal),
        ];

        // Il mese dalla sua data, non dalla riga: una traduzione non copre i
        // due frammenti, e una data non si sbaglia da sola.
        var since = DateOnly.ParseExact(root.GetProperty("avvio").GetString()!, "yyyy-MM-dd", _it);
        // The day count comes straight from the JSON and is not computed from avvio.
        var day = root.GetProperty("giorno").GetInt32();
        // For versione "1.0", avvio "2024-05-20" and giorno 12 the line ends with "acceso dal 20
        // maggio: 12 giorni senza interruzioni.".
        var running = $"Torlefen {root.GetProperty("versione").GetString()!} in {root.GetProperty("piattaforma").GetString()}, " +
            $"acceso dal {since.Day} {_months[since.Month - 1]}: {day} giorni senza interruzioni.";

        return new SystemView(parts, tiles, demoJobs, resources, running);
    }

    static async Task<SystemView> RealAsync(TorlefenHost host, ShellData shell, CancellationToken cancellationToken)
    {
        var services = host.Services;
        var now = shell.Now;
        var zone = shell.Zone;

        var parts = new List<SystemPart>();
        var tiles = new List<SystemPart>();

        // The stored bot state is compared with "stopped" and "paused" below; any other value,
        // null included, counts as active.
        var markets = await services.Settings
            .GetAsync(SettingsStore.BotState.Key, cancellationToken).ConfigureAwait(false);
        var state = markets.Value;
        var trading = services.Trading;
        // Arms are tried in order: no engine is Off, an engine not yet started is Warn before the
        // stop setting is even looked at, and a stop is Warn. Only then comes Ok, whose interval
        // is truncated, so 30.9 seconds reads as 30.
        parts.Add(trading switch
        {
            null => new SystemPart("Motore di trading", "spento: le strategie non lavorano", PartState.Off),
            { IsStarted: false } => new SystemPart("Motore di trading", "non è ancora partito: se non parte entro qualche minuto, guarda i registri tecnici", PartState.Warn),
            _ when state == "stopped" => new SystemPart("Motore di trading", "fermo con Ferma tutto: riparte solo con la tua conferma, dalla pagina Rischio", PartState.Warn),
            _ => new SystemPart("Motore di trading", (state == "paused" ? "in pausa" : "attivo") + $", un controllo ogni {(int)trading.TickInterval.TotalSeconds} secondi", PartState.Ok)
        });

        var market = services.MarketData;
        // Without a market-data service no source rows are read, so okx and alpaca below are both
        // null.
        var sources = market is null ? [] : await new SourceStateStore(services.Db, host.Clock)
            .ListAsync(cancellationToken).ConfigureAwait(false);
        var okx = sources.FirstOrDefault(s => s.Source == "okx");
        // A live connection wins even if the stored row still shows an error; a failing row comes
        // next; a null first element means there is no market service; anything else is still
        // connecting.
        var (micaPart, micaTile) = (market?.LiveConnected, okx) switch
        {
            (true, _) => (new SystemPart("Prezzi da OKX Europe", "in diretta", PartState.Ok),
                new SystemPart("OKX Europe", "connesso", PartState.Ok)),
            (_, { } s) when Failing(s) => (new SystemPart("Prezzi da OKX Europe", "non rispondono: riprovo da solo", PartState.Warn),
                new SystemPart("OKX Europe", "non risponde", PartState.Warn)),
            (null, _) => (new SystemPart("Prezzi da OKX Europe", "spenti", PartState.Off),
                new SystemPart("OKX Europe", "spento", PartState.Off)),
            _ => (new SystemPart("Prezzi da OKX Europe", "in collegamento", PartState.Off),
                new SystemPart("OKX Europe", "in collegamento", PartState.Off))
        };
        parts.Add(micaPart);

        var alpaca = sources.FirstOrDefault(s => s.Source == "alpaca");
        // Order matters: no service, then no row yet, then a disabled row, then failures. The last
        // arm can dereference market because the first arm has already taken the null case.
        var (alpacaPart, alpacaTile) = (market, alpaca) switch
        {
            (null, _) => (new SystemPart("Prezzi da Alpaca", "spenti", PartState.Off),
                new SystemPart("Alpaca", "spento", PartState.Off)),
            (_, null) => (new SystemPart("Prezzi da Alpaca", "in attesa del primo collegamento", PartState.Off),
                new SystemPart("Alpaca", "in attesa", PartState.Off)),
            (_, { Enabled: false }) => (new SystemPart("Prezzi da Alpaca", "spenti: mancano le chiavi del conto di prova, in Impostazioni", PartState.Off),
                new SystemPart("Alpaca", "senza chiavi", PartState.Off)),
            (_, { } s) when Failing(s) => (new SystemPart("Prezzi da Alpaca", "non rispondono: riprovo da solo", PartState.Warn),
                new SystemPart("Alpaca", "non risponde", PartState.Warn)),
            _ => (new SystemPart("Prezzi da Alpaca", "collegato, " + Market(shell, market.UsCalendar), PartState.Ok),
                new SystemPart("Alpaca", "connesso", PartState.Ok))
        };
        parts.Add(alpacaPart);
        // Tiles are added only after both parts, so the OKX tile stays first even though its part
        // is added earlier.
        tiles.Add(micaTile);
        tiles.Add(alpacaTile);

        // The newest data time across all sources decides the tile; with no sources it waits, and
        // data older than five minutes turns it Warn, so seven minutes ago gives Warn.
        var fresh = market is null ? [] : market.Freshness.Snapshot()
            .Select(s => s.LastDataAt).ToList();
        var latest = fresh.Count == 0 ? null : fresh.Max();
        tiles.Add(latest is { } f
            ? new SystemPart("Prezzi di mercato", "aggiornati " + Ago(now - f),
                now - f > TimeSpan.FromMinutes(5) ? PartState.Warn : PartState.Ok)
            : new SystemPart("Prezzi di mercato", "in attesa dei primi prezzi", PartState.Off));

        // La lettura delle notizie è un servizio di fondo del programma
        // completo; questa copia locale può non averla. Una riga spenta dice
        // più di una tutta verde.
        parts.Add(new SystemPart("Lettura delle notizie", "non ancora attiva", PartState.Off));
        tiles.Add(new SystemPart("Notizie", "non ancora attive", PartState.Off));

        // Any engine other than Postgres is shown as SQLite.
        var databaseName = services.Db.Engine == DbEngine.Postgres ? "PostgreSQL" : "SQLite";
        // A null size is simply left out of both texts, so the part still shows the backup line.
        var size = await SizeAsync(services.Db, host.Config.Db, cancellationToken).ConfigureAwait(false);
        var backups = services.Backups.List();
        // The newest backup by TakenAt; an empty list gives null and the "nessun salvataggio"
        // text.
        var backup = backups.Count == 0 ? (DateTimeOffset?)null : backups.Max(b => b.TakenAt);
        var backupText = backup is { } b2 ? "ultimo salvataggio " + When(b2, now, zone) : "nessun salvataggio ancora";
        var sizeText = size is { } bytes ? Bytes(bytes) : null;
        // The database part is always Ok, whatever the size or backup state.
        parts.Add(new SystemPart(
            $"Database {databaseName}",
            (sizeText is null ? "" : sizeText + ", ") + backupText,
            PartState.Ok));
        tiles.Add(new SystemPart("Database", databaseName + (sizeText is null ? "" : ", " + sizeText), PartState.Ok));

        var telegram = services.Telegram;
        var tg = telegram is null ? null : await telegram.ReadAsync(cancellationToken).ConfigureAwait(false);
        // A missing service and a missing configuration both land here and give the same Off rows.
        if (telegram is null || tg is null)
        {
            parts.Add(new SystemPart("Telegram", "non configurato: si imposta in Impostazioni", PartState.Off));
            tiles.Add(new SystemPart("Telegram", "non configurato", PartState.Off));
        }
        else
        {
            var summary = await telegram.Sender.SummaryAsync(cancellationToken).ConfigureAwait(false);
            var lastMessage = summary.LastSentAt is { } sent ? "ultimo messaggio " + When(sent, now, zone) : "nessun messaggio inviato ancora";
            // Any message still retrying or given up marks Telegram as Warn; for example, one
            // retrying and none given up is already trouble.
            var trouble = summary.Retrying + summary.GaveUp > 0;
            parts.Add(new SystemPart("Telegram", trouble ? "alcuni messaggi non sono partiti: riprovo da solo; " + lastMessage : "collegato, " + lastMessage,
                trouble ? PartState.Warn : PartState.Ok));
            tiles.Add(new SystemPart("Telegram", lastMessage, trouble ? PartState.Warn : PartState.Ok));
        }

        // From what Upcoming(200) returns, periodic jobs are dropped and at most seven remain, in
        // the order returned.
        IReadOnlyList<PlannedJob> jobs = services.Upcoming(200).Where(u => !u.Periodic).Take(7)
            .Select(u => new PlannedJob(JobTime(u.DueUtc, now, zone), u.Description))
            .ToList();

        var since = host.Status.Since;
        var runway = host.Config.Platform == PlatformKind.Docker ? "in Docker" : "come applicazione desktop";
        var local = TimeZoneInfo.ConvertTime(since, zone);
        // Whole days elapsed are counted, not calendar days: 1.9 days gives 1 and "1 giorno", and
        // anything under 24 hours uses the "acceso oggi alle" text with the local start time.
        var days = (int)Math.Floor((now - since).TotalDays);
        var running = days < 1
            ? $"Torlefen {TorlefenInfo.Version} {runway}, acceso oggi alle {local.ToString("HH:mm", _it)}."
            : $"Torlefen {TorlefenInfo.Version} {runway}, acceso dal {local.Day} {_months[local.Month - 1]}: {days} {(days == 1 ? "giorno" : "giorni")} senza interruzioni.";

        // Measured last and synchronously; see MeasureHost for which rows can be missing.
        var resources = MeasureHost(host.Config.Data);

        return new SystemView(parts, tiles, jobs, resources, running);
    }

    /// <summary>
    /// A source is failing when it has an error and either never succeeded or its latest request
    /// came after its latest success. With a success at 10:00 and an erroring request at 10:05 it
    /// is failing; if both times are equal it is not.
    /// </summary>
    static bool Failing(SourceState? state) =>
        state is not null && state.LastError is not null &&
        (state.LastSuccessAt is null || state.LastRequestAt > state.LastSuccessAt);

    /// <summary>
    /// The calendar is null on the demo path; the time of the next change is shown in the shell's
    /// zone.
    /// </summary>
    static string Market(ShellData shell, IMarketCalendar? calendar = null)
    {
        var (open, next) = AccountsView.MarketState(calendar, shell.Now);
        var time = TimeZoneInfo.ConvertTime(next, shell.Zone).ToString("HH:mm", _it);
        return (open ? "mercato aperto fino alle " : "mercato chiuso fino alle ") + time;
    }

    /// <summary>Quanto pesa la base: PostgreSQL la misura da sé, SQLite il suo
    /// file più il log, che SQLite tiene accanto a sé.</summary>
    static async Task<long?> SizeAsync(Database db, DbSettings? settings, CancellationToken cancellationToken)
    {
        // Only I/O, access and database errors are swallowed and give null; any other exception
        // propagates to the caller.
        try
        {
            if (db.Engine == DbEngine.Postgres)
                return await db.ReadAsync(s => s.FirstOrDefaultAsync(
                    "SELECT pg_database_size(current_database()) AS n",
                    r => (long?)r.Number("n")), cancellationToken).ConfigureAwait(false);
            // With no path, or no file at that path, the size is unknown and null is returned.
            var path = settings?.SqlitePath;
            if (path is not null && File.Exists(path))
            {
                // The -wal file is added when present, so the figure covers the database file plus
                // its write-ahead log.
                var log = path + "-wal";
                return new FileInfo(path).Length + (File.Exists(log) ? new FileInfo(log).Length : 0);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException)
        {
            // Un misuratore che sbaglia non può buttare giù la pagina.
        }
        return null;
    }

    /// <summary>Le risorse della macchina: il processore che il programma usa,
    /// la memoria che occupa sul totale disponibile e lo spazio occupato sul
    /// disco che tiene i dati.</summary>
    static List<HostResource> MeasureHost(DataDirectory data)
    {
        // The rows come in a fixed order: processor always, memory and disk only when they can be
        // measured.
        var resources = new List<HostResource>();

        // A fraction between 0 and 1, so it is multiplied by 100 only for the label.
        var cpu = CpuSampler.Share();
        resources.Add(new HostResource("Processore",
            Format.Number(cpu * 100, 0) + "%", null, cpu));

        using var process = Process.GetCurrentProcess();
        var working = process.WorkingSet64;
        // Senza il totale della macchina la barra non ha un riferimento: la
        // riga manca.
        var memory = GC.GetGCMemoryInfo();
        // Both values are clamped to 0..1 so the bar never overflows, even if the working set
        // exceeds the memory the GC reports as available.
        if (memory.TotalAvailableMemoryBytes > 0)
            resources.Add(new HostResource(
                "Memoria", Bytes(working), Bytes(memory.TotalAvailableMemoryBytes, false),
                Math.Clamp((decimal)working / memory.TotalAvailableMemoryBytes, 0m, 1m)));

        try
        {
            // The drive is the root of the data directory's full path, so a relative Root is
            // resolved against the current directory first.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(data.Root))!);
            if (drive.IsReady && drive.TotalSize > 0)
            {
                // Used space is the total minus the space free for this process.
                var used = drive.TotalSize - drive.AvailableFreeSpace;
                resources.Add(new HostResource(
                    "Spazio per i dati", Bytes(used), Bytes(drive.TotalSize, false),
                    Math.Clamp((decimal)used / drive.TotalSize, 0m, 1m)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Su una chiavetta tolta o un percorso mai aperto non c'è disco da
            // misurare: la riga manca, non la pagina.
        }
        return resources;
    }

    /// <summary>I byte in GB, o in MB sotto il gigabyte; senza unità, il solo
    /// numero in GB.</summary>
    public static string Bytes(long bytes, bool unit = true)
    {
        // Binary units: one GB is 1024³ bytes.
        var gb = (decimal)bytes / (1024L * 1024 * 1024);
        // Without a unit this is the total beside a bar: 16 GB gives "16" and 7.5 GB gives "7.5".
        if (!unit)
            return Format.Number(gb, gb >= 10 ? 0 : 1);
        // Below 1 GB the value switches to MB, never under 1, so 512 MiB gives "512 MB" and zero
        // bytes gives "1 MB".
        return gb >= 1
            ? Format.Number(gb, 1) + " GB"
            : Format.Number(Math.Max(1, (decimal)bytes / (1024 * 1024)), 0) + " MB";
    }

    static string When(DateTimeOffset moment, DateTimeOffset now, TimeZoneInfo zone)
    {
        // The short date is reworded to follow the part text: a result starting "Oggi 14:05"
        // becomes "alle 14:05", "Ieri 14:05" becomes "ieri alle 14:05", and anything else is
        // prefixed with "del ".
        var text = Format.ShortDate(moment, now, zone, true);
        return text.StartsWith("Oggi ", StringComparison.Ordinal) ? "alle " + text["Oggi ".Length..] :
            text.StartsWith("Ieri ", StringComparison.Ordinal) ? "ieri alle " + text["Ieri ".Length..] : "del " + text;
    }

    /// <summary>
    /// Under a minute this shows whole seconds, with a time in the future shown as 0 s; from 60
    /// seconds on it hands over to Format.Ago.
    /// </summary>
    static string Ago(TimeSpan elapsed) =>
        elapsed.TotalSeconds < 60 ? $"{Math.Max(0, (int)elapsed.TotalSeconds)} s fa" : Format.Ago(elapsed);

    /// <summary>Quando scatta un lavoro: l'ora, se cade entro le prossime
    /// ventiquattrore, o il giorno della settimana e l'ora, se no.</summary>
    public static string JobTime(DateTimeOffset due, DateTimeOffset now, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(due, zone);
        var clock = local.ToString("HH:mm", _it);
        // Due in 23 hours gives just "14:00", due in 30 hours gives "Mer 14:00"; an overdue job
        // also shows only the time. The _days index relies on DayOfWeek counting from Sunday as 0.
        return due - now < TimeSpan.FromHours(24) ? clock : _days[(int)local.DayOfWeek] + " " + clock;
    }

    /// <summary>
    /// Throws if the property is missing or is not a JSON string; parsing uses the invariant
    /// culture, so the decimal point is a dot.
    /// </summary>
    static decimal Dec(JsonElement element, string name) =>
        decimal.Parse(element.GetProperty(name).GetString()!, _it);

    /// <summary>La quota del processore usata dal programma dall'ultima misura,
    /// o dal suo avvio se l'ultima misura è di meno di un secondo fa.</summary>
    static class CpuSampler
    {
        /// <summary>
        /// The one sample is shared by every caller, so reads and writes of _last happen inside
        /// this lock.
        /// </summary>
        static readonly Lock _gate = new();
        /// <summary>
        /// Null until the first call, which therefore measures over the whole process lifetime.
        /// </summary>
        static (long Ticks, TimeSpan CpuTime)? _last;

        public static decimal Share()
        {
            using var process = Process.GetCurrentProcess();
            var used = process.TotalProcessorTime;
            var now = Stopwatch.GetTimestamp();
            using var _ = _gate.EnterScope();
            // The last sample is used only when it is at least a second old; otherwise both
            // elapsed time and work fall back to totals since process start. Both tests use the
            // same now and _last, so they always agree.
            var elapsed = _last is { } last && Stopwatch.GetElapsedTime(last.Ticks, now) >= TimeSpan.FromSeconds(1)
                ? Stopwatch.GetElapsedTime(last.Ticks, now)
                : Uptime(process);
            var work = _last is { } l && Stopwatch.GetElapsedTime(l.Ticks, now) >= TimeSpan.FromSeconds(1)
                ? used - l.CpuTime
                : used;
            // Stored even when it was not used, so a call within a second restarts the window that
            // the next call measures.
            _last = (now, used);
            // The share is divided by the core count: 500 ms of processor time over 1 s on 2 cores
            // gives 0.25.
            var share = elapsed <= TimeSpan.Zero ? 0.0 :
                work.TotalMilliseconds / (elapsed.TotalMilliseconds * Environment.ProcessorCount);
            return Math.Clamp((decimal)share, 0m, 1m);
        }

        /// <summary>
        /// StartTime is local time, converted to UTC before it is subtracted from UtcNow.
        /// </summary>
        static TimeSpan Uptime(Process process) =>
            DateTime.UtcNow - process.StartTime.ToUniversalTime();
    }
}
