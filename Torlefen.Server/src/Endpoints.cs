/*
 * Maps the server's HTTP surface: anonymous health and embedded-file routes, an authenticated /api
 * group, an authenticated /ws status socket, and the routes that Forms.Map adds. Every /api route
 * passes through CsrfFilterAsync, which lets GET and HEAD through and checks the antiforgery token
 * on any other method; pages fetch that token from /api/antiforgery. The bot endpoint hands
 * commands to BotCommandAsync, which reads the stored bot state, picks a target state, and then
 * either delegates stop, close and restart to the risk component or writes the state setting and
 * notes the change in the diary. The socket sends a shell snapshot at once and again after each
 * SettingChanged or HostChanged event it receives.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Risk;
using Microsoft.AspNetCore.Antiforgery;
using Torlefen.Trading;
using Torlefen.Data;
using Microsoft.AspNetCore.Builder;

namespace Torlefen.Server;

/// <summary>
/// Gli endpoint minimal di Torlefen: salute, marchio, stato, impostazioni, esportazioni,
/// fonti dei dati, comandi al bot e lavori pianificati.
/// </summary>
internal static partial class Endpoints
{
    /// <summary>Il nome con cui le pagine ricevono e rimandano il gettone contro l'inganno tra siti.</summary>
    public const string CsrfHeader = "X-Torlefen-Csrf";

    /// <summary>
    /// Shared Web defaults (camelCase names, case-insensitive reading), passed to every JSON result
    /// here so field names match across endpoints.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>Registra tutti gli endpoint sull'applicazione.</summary>
    public static void Map(WebApplication app)
    {
        // Anonymous, so a probe can check health without logging in.
        app.MapGet("/health", HealthAsync).AllowAnonymous();

        // Brand and asset files are served from resources embedded in this assembly, not from
        // disk.
        app.MapGet("/brand/{file}", Brand).AllowAnonymous();
        app.MapGet("/assets/{file}", Asset).AllowAnonymous();
        app.MapGet("/favicon.ico", () => Brand("torlefen.ico")).AllowAnonymous();

        MapApi(app);
        // Outside the /api group, so the socket needs a login but skips the CSRF filter.
        app.Map("/ws", StatusSocketAsync).RequireAuthorization();
        Forms.Map(app);
    }

    // ------------------------------------------------------------------ controllo e salute

    private static async Task<IResult> HealthAsync(
        TorlefenHost host, CancellationToken cancellationToken)
    {
        var status = host.Status;
        var checks = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mode"] = status.Mode.ToString(),
        };
        // Health starts true only in Ready mode; the database and scheduler checks below can only
        // lower it, never raise it.
        var healthy = status.Mode == HostMode.Ready;

        var services = host.Services;
        // With no services, only the mode is reported, so the response is healthy exactly when the
        // mode is Ready.
        if (services is not null)
        {
            // The filter catches any failure, including the 5-second timeout's cancellation, but
            // lets the exception through when the caller's own token was cancelled.
            try
            {
                // Linked to the request token, so either the caller giving up or the 5-second cap
                // ends the ping.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await services.Db.PingAsync(timeout.Token).ConfigureAwait(false);
                checks["database"] = "ok";
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                checks["database"] = "non risponde";
                healthy = false;
            }

            checks["scheduler"] = host.SchedulerRunning ? "ok" : "fermo";
            // A stopped scheduler turns the whole response unhealthy even when the database
            // answers.
            healthy &= host.SchedulerRunning;
        }

        // Unhealthy answers use 503 but still carry the checks; for example Ready with a stopped
        // scheduler gives status "unavailable", scheduler "fermo", code 503.
        return Results.Json(new HealthResponse(
            Status: healthy ? "ok" : "unavailable",
            App: "Torlefen",
            Version: TorlefenInfo.Version,
            Mode: status.Mode.ToString(),
            Checks: checks),
            _json,
            statusCode: healthy ? 200 : 503);
    }

    // ------------------------------------------------------------------ marchio e carattere

    private static IResult Brand(string file) =>
        Embedded($"Torlefen.Server.Brand.{file}", file);

    private static IResult Asset(string file) =>
        Embedded($"Torlefen.Server.Assets.{file}", file);

    /// <summary>
    /// The resource name is the namespace prefix plus the file exactly as requested; any name not
    /// in the manifest gives 404.
    /// </summary>
    private static IResult Embedded(string resource, string file)
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        if (stream is null) { return Results.NotFound(); }

        // The match on the extension is case-sensitive, so "logo.PNG" falls to
        // application/octet-stream.
        var type = Path.GetExtension(file) switch
        {
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".ico" => "image/x-icon",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".ttf" => "font/ttf",
            ".txt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream",
        };
        return Results.Stream(stream, type);
    }

    // ------------------------------------------------------------------ la /api vera

    private static void MapApi(WebApplication app)
    {
        // Authorization and the CSRF filter apply to every route registered on this group.
        var api = app.MapGroup("/api").RequireAuthorization().AddEndpointFilter(CsrfFilterAsync);

        // Il gettone contro l'inganno tra siti: lo pesca ogni pagina al caricamento.
        api.MapGet("/antiforgery", (HttpContext context, Microsoft.AspNetCore.Antiforgery.IAntiforgery antiforgery) =>
        {
            // Stores the cookie half of the token pair and returns the request half, which the
            // page must echo in the CsrfHeader header on later non-GET calls.
            var tokens = antiforgery.GetAndStoreTokens(context);
            return Results.Json(new { header = CsrfHeader, token = tokens.RequestToken }, _json);
        });

        api.MapGet("/status", async (TorlefenHost host, ShellData shell, CancellationToken ct) =>
            Results.Json(await shell.SnapshotAsync(ct).ConfigureAwait(false), _json));

        // Both flags come from the signed-in user's claims; no database read is made.
        api.MapGet("/me", (HttpContext context) => Results.Json(new
        {
            username = context.User.Identity?.Name,
            mustChangePassword = CurrentUser.MustChangePassword(context.User),
            hasSecondFactor = CurrentUser.HasSecondFactor(context.User),
        }, _json));

        // Impostazioni: solo le definizioni di SettingsStore.
        api.MapGet("/settings", async (TorlefenHost host, CancellationToken ct) =>
        {
            var services = host.Services!;
            var values = new List<SettingValue>();
            // One sequential read per definition, in the order of SettingsStore.All, so the list
            // follows that order.
            foreach (var definition in SettingsStore.All)
            {
                values.Add(await services.Settings.GetAsync(definition.Key, ct).ConfigureAwait(false));
            }
            return Results.Json(values, _json);
        });

        api.MapPut("/settings/{key}", async (string key, SettingBody body, TorlefenHost host, HttpContext context, CancellationToken ct) =>
        {
            // The bot state is refused here so that every change goes through BotCommandAsync,
            // which also runs the risk actions and writes the diary.
            if (string.Equals(key, SettingsStore.BotState.Key, StringComparison.Ordinal))
            {
                return Error(400, "usa_i_comandi", "Lo stato del bot si cambia con pausa, ripresa e Ferma tutto.");
            }

            // Any key that is also a risk setting is refused with 400; only the remaining keys
            // reach SetSettingAsync.
            if (Torlefen.Risk.RiskSettings.All.Any(definition => definition.Key == key))
            {
                return Error(400, "usa_le_impostazioni", "I limiti di rischio si cambiano da Impostazioni, con la conferma quando servono soldi veri.");
            }

            return await SetSettingAsync(host, key, body.Value, context, ct).ConfigureAwait(false);
        });

        // Chi ha mosso cosa, e quando.
        api.MapGet("/settings/history", async (TorlefenHost host, CancellationToken ct) =>
            Results.Json(await host.Services!.Settings.HistoryAsync(null, 100, ct).ConfigureAwait(false), _json));

        // The window defaults to 7 days and is clamped to 1..3650, so days=0 gives 1 day and
        // days=5000 gives 3650; format "md" returns Markdown, any other value JSON.
        api.MapGet("/data/quality", async (TorlefenHost host, IClock clock, int? days, string? format, CancellationToken ct) =>
        {
            var report = await QualityReport.BuildAsync(
                host.Services!.Db, clock, TimeSpan.FromDays(Math.Clamp(days ?? 7, 1, 3650)), ct).ConfigureAwait(false);
            return format == "md"
                ? Results.Text(report.ToMarkdown(), "text/markdown; charset=utf-8")
                : Results.Json(report, _json);
        });

        // The file name carries today's date in the shell's time zone, not in UTC.
        api.MapGet("/conti/posizioni.csv", async (TorlefenHost host, ShellData shell, IClock clock, string? conto, CancellationToken ct) =>
        {
            var view = await AccountsView.LoadAsync(host.Services!, clock, shell.Zone, ct).ConfigureAwait(false);
            // Only "okx" and "alpaca" pass through; any other value, including none, becomes null
            // before reaching view.Csv.
            var account = conto is "okx" or "alpaca" ? conto : null;
            var today = TimeZoneInfo.ConvertTime(clock.UtcNow, shell.Zone)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A UTF-8 byte-order mark is placed before the CSV text so programs that open the file
            // read it as UTF-8.
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(view.Csv(account))).ToArray();
            return Results.File(bytes, "text/csv; charset=utf-8", $"torlefen-posizioni-{today}.csv");
        });

        api.MapGet("/operazioni.csv", async (TorlefenHost host, ShellData shell, IClock clock, string? cerca, string? conto, string? strategia, string? esito, string? periodo, CancellationToken ct) =>
        {
            // The trade filter is built from the same query names as the trades page, so the
            // export follows the filter shown there.
            var filter = TradeFilter.Parse(cerca, conto, strategia, esito, periodo, null);
            var view = await TradesView.LoadAsync(host.Services!, clock, filter, int.MaxValue, ct).ConfigureAwait(false);
            var today = TimeZoneInfo.ConvertTime(clock.UtcNow, shell.Zone)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(view.Csv())).ToArray();
            return Results.File(bytes, "text/csv; charset=utf-8", $"torlefen-operazioni-{today}.csv");
        });

        // Runs synchronously: the whole archive is built in memory before any byte is sent.
        api.MapGet("/registri.zip", (TorlefenHost host, ShellData shell, IClock clock) =>
        {
            var folder = host.Config.Data.Logs;
            var today = TimeZoneInfo.ConvertTime(clock.UtcNow, shell.Zone)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return Results.File(LogArchive(folder), "application/zip", $"torlefen-registri-{today}.zip");
        });

        // The optional ore value is passed on unchanged; the stamp adds hours and minutes so two
        // exports on the same day get different names.
        api.MapGet("/diagnostica.md", async (TorlefenHost host, ShellData shell, IClock clock, double? ore, CancellationToken ct) =>
        {
            var now = clock.UtcNow;
            var report = await DiagnosticsExport.BuildAsync(
                host.Services!.Db, host.Config, DiagnosticsExport.ProcessEnvironment(), now, ore, null, null, ct).ConfigureAwait(false);
            var stamp = TimeZoneInfo.ConvertTime(now, shell.Zone)
                .ToString("yyyy-MM-dd-HHmm", CultureInfo.InvariantCulture);
            return Results.File(Encoding.UTF8.GetBytes(report), "text/markdown; charset=utf-8", $"torlefen-diagnostica-{stamp}.md");
        });

        // Without market data, enabled and live are false, lastHistoryRun is null and freshness is
        // an empty array, while sources are still read from the database.
        api.MapGet("/data/sources", async (TorlefenHost host, IClock clock, CancellationToken ct) =>
        {
            var services = host.Services!;
            var market = services.MarketData;
            var enabled = market is not null;
            var live = market?.LiveConnected ?? false;
            var lastHistoryRun = market?.LastHistoryRun;
            var sources = await new SourceStateStore(services.Db, clock).ListAsync(ct).ConfigureAwait(false);
            return Results.Json(new
            {
                enabled,
                live,
                lastHistoryRun,
                sources,
                freshness = market?.Freshness.Snapshot() ?? Array.Empty<FreshnessMonitor.Status>(),
            }, _json);
        });

        api.MapGet("/secrets/{name}", async (string name, TorlefenHost host, CancellationToken ct) =>
            Results.Json(await host.Services!.Secrets.StatusAsync(name, ct).ConfigureAwait(false), _json));

        // A refused command answers 409 with the reason; an accepted one returns the resulting
        // state, such as "paused".
        api.MapPost("/bot/{command}", async (string command, TorlefenHost host, HttpContext context, CancellationToken ct) =>
        {
            var (allowed, message) = await BotCommandAsync(
                host, command, context.User.Identity?.Name ?? "utente", ct).ConfigureAwait(false);
            return allowed
                ? Results.Json(new { state = message }, _json)
                : Error(409, "comando_non_ammesso", message);
        });

        // Past runs come from the jobs table ordered by name; the next 20 due runs come from
        // services.Upcoming.
        api.MapGet("/jobs", async (TorlefenHost host, CancellationToken ct) =>
        {
            var services = host.Services!;
            var last = await services.Db.ReadAsync(session => session.QueryAsync(
                    "SELECT name, description, last_due_at, last_finished_at, last_outcome, last_error FROM jobs ORDER BY name",
                    row => new
                    {
                        name = row.Text("name"),
                        description = row.Text("description"),
                        lastDue = row.MomentOrNull("last_due_at"),
                        lastFinished = row.MomentOrNull("last_finished_at"),
                        outcome = row.TextOrNull("last_outcome"),
                        error = row.TextOrNull("last_error"),
                    }), ct)
                .ConfigureAwait(false);
            return Results.Json(new { upcoming = services.Upcoming(20), last }, _json);
        });
    }

    /// <summary>
    /// Every error in this API has the same shape: a short code for the page and a readable
    /// message.
    /// </summary>
    internal static IResult Error(int status, string code, string message) =>
        Results.Json(new ApiError(code, message), _json, statusCode: status);

    /// <summary>I registri della cartella in un archivio zip, dal più recente; quelli che non si aprono restano fuori.</summary>
    internal static byte[] LogArchive(string folder)
    {
        // leaveOpen keeps the buffer alive after the zip is disposed; the zip must be disposed, at
        // the end of its block, before ToArray, or the archive lacks its central directory.
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            // A missing folder gives an empty but valid archive; files are ordered by descending
            // ordinal comparison of their full paths.
            var files = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "torlefen-*.log").OrderDescending(StringComparer.Ordinal).ToList()
                : new List<string>();
            foreach (var path in files)
            {
                // An IOException, such as a file deleted between listing and opening, skips that
                // file; other exceptions, for example UnauthorizedAccessException, are not caught.
                try
                {
                    // Sharing ReadWrite and Delete lets a log be read while the logger still
                    // writes to it or removes it.
                    using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    var entry = zip.CreateEntry(Path.GetFileName(path), CompressionLevel.Optimal);
                    using var target = entry.Open();
                    source.CopyTo(target);
                }
                catch (IOException)
                {
                }
            }
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Le richieste che cambiano qualcosa devono portare il gettone contro l'inganno tra siti.
    /// </summary>
    private static async ValueTask<object?> CsrfFilterAsync(
        EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var request = context.HttpContext;
        // GET and HEAD are exempt; every other method, for example PUT /settings/{key} or POST
        // /bot/{command}, must carry a valid token.
        if (!HttpMethods.IsGet(request.Request.Method) && !HttpMethods.IsHead(request.Request.Method))
        {
            var antiforgery = request.RequestServices.GetRequiredService<IAntiforgery>();
            if (!await antiforgery.IsRequestValidAsync(request).ConfigureAwait(false))
            {
                // The endpoint handler is never invoked when the token check fails.
                return Error(400, "csrf", "Richiesta senza il gettone di sicurezza: ricarica la pagina e riprova.");
            }
        }

        return await next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// Cambia un'impostazione ordinaria, e spiega invece di esplodere quando è di sola lettura o il valore non è ammesso.
    /// </summary>
    internal static async Task<IResult> SetSettingAsync(
        TorlefenHost host, string key, string? value, HttpContext context, CancellationToken ct)
    {
        // Success answers 204; a read-only key gives 409 and a rejected value 400, each with the
        // store's own message.
        try
        {
            await host.Services!.Settings.SetAsync(key, value, context.User.Identity?.Name ?? "utente", ct).ConfigureAwait(false);
            return Results.NoContent();
        }
        catch (ReadOnlySettingException exception)
        {
            return Error(409, "sola_lettura", exception.Message);
        }
        catch (ArgumentException exception)
        {
            return Error(400, "valore_non_valido", exception.Message);
        }
    }

    /// <summary>
    /// Esegue un comando al bot: dice se è ammesso, con il nuovo stato o il motivo del rifiuto.
    /// </summary>
    internal static async Task<(bool Allowed, string Message)> BotCommandAsync(
        TorlefenHost host, string command, string by, CancellationToken ct)
    {
        var settings = host.Services!.Settings;
        // The stored bot state, for example "active", "paused" or "stopped", decides which
        // commands are allowed.
        var costo = await settings.GetAsync(SettingsStore.BotState.Key, ct).ConfigureAwait(false);
        var current = costo.Value;

        var rischio = host.Services.Trading?.Risk;
        // True only when a risk component exists and reports a tripped limit; without trading it
        // stays false.
        bool tripped = rischio is not null && await rischio.AnyTrippedAsync(ct).ConfigureAwait(false);
        // English and Italian aliases map to the same target, and the first matching arm wins; for
        // example "pause" while active gives "paused", "pause" while already paused gives null,
        // and "stop" or "close" give "stopped" from any state. "restart" while stopped gives
        // "active" even when a limit is tripped; when not stopped it keeps the current state only
        // if a limit is tripped.
        var target = command switch
        {
            "pause" or "pausa" when current == "active" => "paused",
            "resume" or "riprendi" when current == "paused" => "active",
            "ferma" or "stop" => "stopped",
            "close" or "chiudi" => "stopped",
            "riattiva" or "restart" when current == "stopped" => "active",
            "riattiva" or "restart" when tripped => current,
            _ => null,
        };
        // A null target means refusal; after a stop the message points to the Risk page, for
        // example on "resume" while stopped.
        if (target is null)
        {
            if (current == "stopped")
            {
                return (false, "Dopo \"Ferma tutto\" il bot non riprende da solo: riattivalo dalla pagina Rischio.");
            }

            return (false, "Comando non ammesso nello stato attuale del bot.");
        }

        var trading = host.Services?.Trading;
        var risk = trading?.Risk;
        // With trading present, stop, close and restart are handed to the risk component and
        // return here without writing the setting below; pause and resume fall through. A restart
        // that the risk component rejects with InvalidOperationException becomes a refusal
        // carrying its message.
        if (trading is not null && risk is not null)
        {
            switch (command)
            {
                case "stop" or "ferma":
                    await risk.StopAllAsync(trading.Managers, by, "manual_stop", "Ferma tutto dall'interfaccia: annullo gli ordini in attesa e non apro posizioni. Gli stop restano.", ct).ConfigureAwait(false);
                    return (true, target);
                case "close" or "chiudi":
                    await risk.CloseAllAsync(trading.Managers, by, ct).ConfigureAwait(false);
                    return (true, target);
                case "restart" or "riattiva":
                    try
                    {
                        await risk.RestartAsync(by, ct).ConfigureAwait(false);
                        await NotifyBotAsync(host, "bot_restarted", $"Il bot è ripartito dopo «Ferma tutto» (da {by}).", ct).ConfigureAwait(false);
                        return (true, target);
                    }
                    catch (InvalidOperationException exception)
                    {
                        return (false, exception.Message);
                    }
            }
        }

        // Reached for pause and resume, and for every command when trading is absent; the state is
        // written even when the target equals the current state.
        await settings.SetAsync(SettingsStore.BotState.Key, target, by, ct).ConfigureAwait(false);
        // The diary is written only on a real change, with a code such as "bot_paused" built from
        // the target.
        if (target != current)
        {
            var message = target switch
            {
                "paused" => $"Bot in pausa (da {by}): niente nuovi acquisti, stop e uscite proseguono.",
                "active" => $"Bot ripartito dalla pausa (da {by}).",
                "stopped" => $"«Ferma tutto» (da {by}): niente nuove posizioni, gli stop restano. Si riparte solo dall'interfaccia.",
                _ => $"Stato del bot: {target} (da {by}).",
            };
            await NotifyBotAsync(host, $"bot_{target}", message, ct).ConfigureAwait(false);
        }

        return (true, target);
    }

    /// <summary>Un avviso sullo stato del bot scritto nel diario.</summary>
    private static Task NotifyBotAsync(TorlefenHost host, string code, string message, CancellationToken ct) =>
        host.Services!.Db.WriteAsync(session => Diary.NotifyAsync(session, host.Clock, code, message, ct), ct);

    /// <summary>
    /// The live status at <c>/ws</c>: the shell's snapshot at once, then again after each change of
    /// a setting or of the host's mode, until the page closes the socket.
    /// </summary>
    private static async Task StatusSocketAsync(HttpContext context, EventBus bus, ShellData shell)
    {
        // A plain HTTP request to /ws gets 400 and no socket.
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        // Subscribed before the first snapshot, so a change made meanwhile still sends another.
        using var settings = bus.Subscribe<SettingChanged>();
        using var modes = bus.Subscribe<HostChanged>();
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        // Linked to the request abort; the finally block cancels it so the drain loop and pending
        // waits end before the subscriptions and socket are disposed.
        using var closing = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        // Reading incoming frames is how a close from the page is noticed; the send loop never
        // reads.
        var drain = DrainAsync(socket, closing.Token);
        var setting = Next(settings, closing.Token);
        var mode = Next(modes, closing.Token);
        // A cancelled request or a broken socket ends the loop quietly, without reaching the
        // caller.
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var snapshot = await shell.SnapshotAsync(closing.Token).ConfigureAwait(false);
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(snapshot, _json),
                    WebSocketMessageType.Text, true, closing.Token).ConfigureAwait(false);
                // Waits for a setting change, a mode change or the end of draining; only the last
                // one ends the loop. Each wait consumes one event, so three queued changes can
                // cause up to three snapshots.
                if (await Task.WhenAny(setting, mode, drain).ConfigureAwait(false) == drain) break;
                // Only the finished wait is renewed, so each subscription keeps a single reader.
                if (setting.IsCompleted) setting = Next(settings, closing.Token);
                if (mode.IsCompleted) mode = Next(modes, closing.Token);
            }
            // Open or CloseReceived: in the second case the page has already sent its close frame
            // and this completes the handshake.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, closing.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            await closing.CancelAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Completes when the first event arrives or when the sequence ends; the event itself is
    /// discarded, since only the fact of a change is used.
    /// </summary>
    private static async Task Next<T>(EventSubscription<T> subscription, CancellationToken cancellationToken)
    {
        await foreach (var change in subscription.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            return;
        }
    }

    private static async Task DrainAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        // Incoming data is discarded; messages longer than 1024 bytes are simply read in several
        // pieces.
        var buffer = new byte[1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                // A close frame ends this task, which wakes Task.WhenAny in the send loop and
                // stops the updates.
                if (received.MessageType == WebSocketMessageType.Close) { return; }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException)
        {
        }
    }

    /// <summary>
    /// Confronta due segreti in tempo costante, anche quando hanno lunghezze diverse.
    /// </summary>
    internal static bool SameSecret(string? given, string? expected)
    {
        // Either value null means no match, even when both are null.
        if (given is null || expected is null) { return false; }

        // Hashing gives both sides 32 bytes, so FixedTimeEquals always compares equal lengths and
        // the timing does not reveal how long the expected secret is.
        var a = SHA256.HashData(Encoding.UTF8.GetBytes(given));
        var b = SHA256.HashData(Encoding.UTF8.GetBytes(expected));
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
