using System.Globalization;
using Torlefen.Access;
using Torlefen.Backtest;
using Torlefen.Core;
using System.Security.Claims;
using Torlefen.Platform;
using Microsoft.Extensions.Logging.Abstractions;

namespace Torlefen.Server;

/// <summary>The few writes that look like the store they replace: a plain <c>form</c>
/// posted to a page of the dashboard. The password never reaches the address bar,
/// and a wrong answer comes back to the page being used, clearly worded, instead of
/// a blank screen in a format that is not meant to be read. Everything else in
/// <see cref="Endpoints"/> keeps speaking JSON, because the robot and the page's own
/// scripts do.</summary>
internal static partial class Forms
{
    /// <summary>The form posts under <c>/azioni</c>: signing in, the first run and the
    /// error page's choices are open, everything else needs a session.</summary>
    public static void Map(WebApplication app)
    {
        var open = app.MapGroup("/azioni").AllowAnonymous();
        open.MapPost("/accesso", SignInAsync);
        open.MapPost("/primo-avvio/prova", TestDatabaseAsync);
        open.MapPost("/primo-avvio", FirstRunAsync);
        open.MapPost("/servizio/{choice}", ServiceChoiceAsync);

        // This group has the same prefix as the open one and only the policy differs. A new form
        // route is protected only if it is mapped here and not above.
        var signedIn = app.MapGroup("/azioni").RequireAuthorization();
        signedIn.MapPost("/esci", SignOutAsync);
        // First access passes the startup password to compare with and goes home when done. The
        // settings page passes nothing to compare with.
        signedIn.MapPost("/primo-accesso", (IFormCollection form, TorlefenHost host, StartupConfig config,
            HttpContext context, CancellationToken ct) =>
            ChangePasswordAsync(form, host, context, config.AdminPassword, "/primo-accesso", "/", ct));
        signedIn.MapPost("/password", (IFormCollection form, TorlefenHost host, HttpContext context,
            CancellationToken ct) =>
            ChangePasswordAsync(form, host, context, null, "/impostazioni", "/impostazioni", ct));
        signedIn.MapPost("/due-fattori/attiva", EnableSecondFactorAsync);
        signedIn.MapPost("/due-fattori/disattiva", DisableSecondFactorAsync);
        signedIn.MapPost("/impostazioni/{key}", SetSettingAsync);
        signedIn.MapPost("/bot/{command}", BotAsync);
        signedIn.MapPost("/salvataggio", BackupAsync);
        // The guid constraint turns any other id into a 404 before the handler runs.
        signedIn.MapPost("/conti/{id:guid}/{choice}", ResolveAccountAsync);
        signedIn.MapPost("/chiavi/{broker}", SaveKeysAsync);
        signedIn.MapPost("/chiavi/{broker}/togli", RemoveKeysAsync);
        signedIn.MapPost("/capitale/{broker}", SetCapitalAsync);
        signedIn.MapPost("/telegram", SaveTelegramAsync);
        signedIn.MapPost("/telegram/prova", TestTelegramAsync);
        signedIn.MapPost("/telegram/togli", RemoveTelegramAsync);
        signedIn.MapPost("/segnale-di-vita", SaveHeartbeatAsync);
        signedIn.MapPost("/segnale-di-vita/togli", RemoveHeartbeatAsync);
        signedIn.MapPost("/assenza/{id:guid}/vista", AbsenceSeenAsync);
        signedIn.MapPost("/laboratorio", PlanTrialAsync);
        signedIn.MapPost("/strategie/{strategy}/{choice}", StrategyStageAsync);
        signedIn.MapPost("/rischio/limiti", SetLimitsAsync);
        // In ASP.NET Core routing a literal segment outranks a parameter whatever the order of
        // mapping. So "/rischio/limiti" always reaches SetLimitsAsync and never
        // SetRiskSettingAsync with key "limiti".
        signedIn.MapPost("/rischio/{key}", SetRiskSettingAsync);
    }

    // For the page: in the demo, or with no services yet, there is nothing to
    // acknowledge.
    private static async Task<IResult> AbsenceSeenAsync(Guid id, TorlefenHost host, CancellationToken ct)
    {
        // In the demo or with no services nothing is written, yet the redirect is the same.
        if (!host.IsDemo && host.Services is { } services)
            await new Torlefen.Trading.AbsenceBook(services.Db, host.Clock).AcknowledgeAsync(id, ct)
                .ConfigureAwait(false);
        return TypedResults.Redirect("/");
    }

    // Where a choice came from, so that going back puts the user back where they were.
    // Relative, and from this page's own host, or it is ignored: nothing posted here
    // can send the browser off-site.
    private static string Back(IFormCollection form, string fallback)
    {
        var value = form["ritorno"].ToString();
        // An empty value, an absolute address, one starting with "//" (another host, same scheme),
        // or one with a backslash, which browsers may read as a slash, all fall back.
        return IsLocalPath(value) ? value : fallback;
    }

    /// <summary>A relative path of this host: one leading slash, not two, and no
    /// backslash or control character anywhere in it.</summary>
    internal static bool IsLocalPath(string path) =>
        path.StartsWith('/') && !path.StartsWith("//", StringComparison.Ordinal)
        && !path.Any(c => char.IsControl(c) || c == '\\');

    /// <summary>
    /// Adds one query pair and keeps any fragment last, where a browser expects it. Only the value
    /// is escaped, not the key. Example: With("/impostazioni#conti", "errore", "x") gives
    /// "/impostazioni?errore=x#conti", and a second call with "minuti" and "3" gives
    /// "/impostazioni?errore=x&amp;minuti=3#conti".
    /// </summary>
    private static string With(string path, string key, string value)
    {
        var fragment = path.IndexOf('#', StringComparison.Ordinal);
        var page = fragment >= 0 ? path[fragment..] : "";
        var before = fragment >= 0 ? path[..fragment] : path;
        var separator = before.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        return before + separator + key + "=" + Uri.EscapeDataString(value) + page;
    }

    /// <summary>Letting another browser in. The limiter makes a peer wait after wrong
    /// passwords, and the page says for how many minutes; a refusal keeps the place
    /// the sign-in was asked from.</summary>
    private static async Task<IResult> SignInAsync(IFormCollection form,
        TorlefenHost host, LoginLimiter limiter, HttpContext context, CancellationToken ct)
    {
        if (host.Services is not { } services) return TypedResults.Redirect("/");
        // Every peer with no known address shares the single limiter entry "sconosciuto".
        var address = context.Connection.RemoteIpAddress?.ToString() ?? "sconosciuto";
        var back = Back(form, "/");

        // The wait is asked for before the password is read, so a peer that still has to wait
        // learns nothing about the password.
        var wait = limiter.Begin(address);
        if (wait > TimeSpan.Zero)
        {
            // The wait is rounded up and never shown as less than one minute. A wait of 61 seconds
            // shows 2 minutes, one of 5 seconds shows 1, so the page never says zero.
            var minutes = Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes));
            return TypedResults.Redirect(With(With("/accesso", "errore", "attesa"),
                "minuti", minutes.ToString(CultureInfo.InvariantCulture)));
        }

        // A second factor typed together with the wrong password is still the wrong
        // password, and has to be read as one: telling the two apart here would say
        // which of the two is right when one of them is.
        var code = form["codice"].ToString();
        var (result, token) = await services.Access.SignInAsync(
            form["password"].ToString(), code,
            context.Request.Headers.UserAgent.ToString(), address, ct)
            .ConfigureAwait(false);
        switch (result)
        {
            case LoginResult.Ok:
                // The peer's count is cleared only once the sign-in is complete. A wrong code
                // (SecondFactorInvalid) is neither forgiven nor cleared.
                limiter.Succeeded(address);
                SessionAuthentication.WriteCookie(context, token);
                // Back where the sign-in was asked from.
                return TypedResults.Redirect(back);
            case LoginResult.SecondFactorNeeded:
                // Right password: asking for the code is not counted against the peer.
                limiter.Forgive(address);
                // The place to return to rides along in "ritorno", so the code form can still send
                // the browser back there. Back checks it again on the next post.
                return TypedResults.Redirect(With(With("/accesso", "fattore", "1"), "ritorno", back));
            case LoginResult.WrongSecondFactor:
                return TypedResults.Redirect(With(With(With("/accesso", "fattore", "1"),
                    "errore", "codice"), "ritorno", back));
            default:
                // Every other result, not only a wrong password, shows "password" on the page.
                return TypedResults.Redirect(With(With("/accesso", "errore", "password"), "ritorno", back));
        }
    }

    private static async Task<IResult> SignOutAsync(IFormCollection form, TorlefenHost host,
        HttpContext context, CancellationToken ct)
    {
        // The cookie is cleared even with no cookie sent or no services yet, so signing out always
        // ends on the sign-in page.
        if (context.Request.Cookies.TryGetValue("torlefen_session", out var raw)
            && host.Services is { } services)
            await services.Access.SignOutAsync(raw, ct).ConfigureAwait(false);
        SessionAuthentication.ClearCookie(context);
        return TypedResults.Redirect("/accesso");
    }

    private static async Task<IResult> ChangePasswordAsync(IFormCollection form, TorlefenHost host,
        HttpContext context, string? initial, string page, string done, CancellationToken ct)
    {
        if (host.IsDemo) return TypedResults.Redirect(With(page, "errore", "demo"));
        var next = form["nuova"].ToString();
        if (next != form["conferma"].ToString())
            return TypedResults.Redirect(With(page, "errore", "diverse"));
        if (Passwords.Problem(next, initial) is not null)
            return TypedResults.Redirect(With(page, "errore", next.Length < Passwords.MinimumLength ? "corta" : "uguale"));
        var changed = await host.Services!.Access.ChangePasswordAsync(
            CurrentUser.Id(context.User), form["attuale"].ToString(), next,
            CurrentUser.Session(context.User), ct).ConfigureAwait(false);
        return TypedResults.Redirect(changed
            ? With(done, "ok", "password")
            : With(page, "errore", "attuale"));
    }

    /// <summary>Switching the second factor on. The secret being verified here is the
    /// one the page was showing, and the choice is read back from the draft rather
    /// than the form: typing someone else's secret over the one generated, and
    /// guaranteeing one's own phone, is the whole point of checking it.</summary>
    private static async Task<IResult> EnableSecondFactorAsync(IFormCollection form,
        TorlefenHost host, SecondFactorDrafts drafts, HttpContext context, CancellationToken ct)
    {
        // Removed only once the code is accepted: a mistyped code can be tried again.
        var session = CurrentUser.Session(context.User);
        byte[]? pending;
        // In the demo the draft is never read. A missing draft gives the same "segreto" refusal.
        if (host.IsDemo || (pending = drafts.Peek(session)) is null)
            return TypedResults.Redirect("/impostazioni?errore=segreto#sicurezza");
        var enabled = await host.Services!.Access.EnableSecondFactorAsync(
            CurrentUser.Id(context.User), pending, form["codice"].ToString(), ct)
            .ConfigureAwait(false);
        if (enabled) drafts.Remove(session);
        return TypedResults.Redirect(enabled
            ? "/impostazioni?ok=due-fattori#sicurezza"
            : "/impostazioni?errore=codice#sicurezza");
    }

    /// <summary>Switching it off, with the password or with a code of the second
    /// factor itself: whoever mislaid the phone is not locked out by losing it.</summary>
    private static async Task<IResult> DisableSecondFactorAsync(IFormCollection form,
        TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        // In the demo no service is called, and the page shows the same refusal as a wrong
        // password or code.
        var disabled = !host.IsDemo && await host.Services!.Access.DisableSecondFactorAsync(
                CurrentUser.Id(context.User), form["password"].ToString(),
                form["codice"].ToString(), ct).ConfigureAwait(false);
        return TypedResults.Redirect(disabled
            ? "/impostazioni?ok=due-fattori-tolti#sicurezza"
            : "/impostazioni?errore=attuale#sicurezza");
    }

    private static async Task<IResult> SetSettingAsync(string key, IFormCollection form,
        TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        var back = Back(form, "/impostazioni");
        // Only these four keys are taken from this form; any other is refused before the store is
        // asked.
        if (key != SettingsStore.Theme.Key
            && key != SettingsStore.Currency.Key
            && key != SettingsStore.CentralBankMeetings.Key
            && key != SettingsStore.TelegramStatus.Key)
            return TypedResults.Redirect(With(back, "errore", "impostazione"));

        // Its own refusal, plainly: meeting dates that do not check out.
        if (key == SettingsStore.CentralBankMeetings.Key
            && Torlefen.Data.CentralBanks.Check(form["valore"].ToString()) is not null)
            return TypedResults.Redirect(With(back, "errore", "riunioni"));

        var result = await Endpoints.SetSettingAsync(host, key, form["valore"].ToString(),
            context, ct).ConfigureAwait(false);
        // Success is only the 204 from Endpoints.SetSettingAsync. Any other result, including
        // another 2xx, is reported as a refusal.
        return TypedResults.Redirect(result is IStatusCodeHttpResult { StatusCode: StatusCodes.Status204NoContent }
            ? back
            : With(back, "errore", "impostazione"));
    }

    private static async Task<IResult> BotAsync(string command, IFormCollection form,
        TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        var back = Back(form, "/");
        var (ok, text) = await Endpoints.BotCommandAsync(host, command,
            context.User.Identity?.Name ?? "utente", ct).ConfigureAwait(false);
        // What the bot answered, kept only as far as choosing the message decides.
        return TypedResults.Redirect(ok
            ? back
            : With(back, "errore", text.Contains("STOP", StringComparison.Ordinal)
                ? "file-stop" : "bot"));
    }

    private static async Task<IResult> ResolveAccountAsync(Guid id, string choice,
        IFormCollection form, TorlefenHost host, IClock clock, HttpContext context, CancellationToken ct)
    {
        // Both choices are checked before the engine is touched, so an unknown choice reads no
        // state.
        if (choice != "allinea" && choice != "escludi")
            return TypedResults.Redirect("/conti?errore=scelta");
        if (host.IsDemo || host.Services?.Trading is not { } trading
            || trading.ManagerOf(id) is not { } manager)
            return TypedResults.Redirect("/conti?errore=motore");
        // The account's state is read again here, not taken from the page: a key that
        // can withdraw, or a grace period not yet over, still refuses the choice.
        var account = await trading.Reconciler.StateAsync(id, ct).ConfigureAwait(false);
        if (account.ModeReason == "key_can_withdraw")
            return TypedResults.Redirect("/conti?errore=chiave");
        if (!account.WaitsForUser(clock.UtcNow, trading.Reconciler.Grace))
            return TypedResults.Redirect("/conti?errore=presto");
        await trading.Reconciler.ResolveAsync(manager,
            choice == "allinea" ? Torlefen.Trading.ReconcileChoice.RealignTracking : Torlefen.Trading.ReconcileChoice.ExcludeHoldings,
            context.User.Identity?.Name ?? "utente", ct).ConfigureAwait(false);
        return TypedResults.Redirect("/conti?ok=" + choice);
    }

    // Key by key: each field in its own input. None is written while any of them
    // comes from the environment: writing over a value the next start ignores would
    // say "saved" of something that is not. The keys are tried at the broker first,
    // and refused if they can withdraw or cannot trade.
    private static async Task<IResult> SaveKeysAsync(string broker, IFormCollection form,
        TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        if (broker is not ("okx" or "alpaca"))
            return TypedResults.Redirect("/impostazioni?errore=conto#conti");
        if (host.IsDemo || host.Services?.Trading is not { } trading)
            return TypedResults.Redirect("/impostazioni?errore=motore#conti");
        var fields = Torlefen.Trading.TradingService.KeyFields(broker);
        // Every field is checked for the environment before any value is read or tried. Keys only
        // partly set from the environment are refused whole.
        foreach (var (name, _) in fields)
            if ((await host.Services.Secrets.StatusAsync(name, ct).ConfigureAwait(false)).FromEnvironment)
                return TypedResults.Redirect("/impostazioni?errore=ambiente#conti");
        // The values keep the order of the fields, and the save loop relies on it: values[i] is
        // written under fields[i].
        List<string> values = [.. fields.Select(f => form[f.Name].ToString().Trim())];
        // Each trimmed value must hold 1 to 512 characters, and one failing field refuses all of
        // them.
        if (values.Any(v => v.Length == 0 || v.Length > 512))
            return TypedResults.Redirect("/impostazioni?errore=chiavi-vuote#conti");

        Torlefen.Trading.KeyPermissions rights;
        try { rights = await trading.TestKeysAsync(broker, values, ct).ConfigureAwait(false); }
        catch (Torlefen.Trading.BrokerException)
        {
            return TypedResults.Redirect("/impostazioni?errore=chiavi-rifiutate#conti");
        }
        // Withdrawal is checked before trading, so keys that can do both are refused as
        // "prelievo".
        if (rights.CanWithdraw)
            return TypedResults.Redirect("/impostazioni?errore=prelievo#conti");
        if (!rights.CanTrade)
            return TypedResults.Redirect("/impostazioni?errore=sola-lettura#conti");

        var user = context.User.Identity?.Name ?? "utente";
        for (var i = 0; i < fields.Count; i++)
            await host.Services.Secrets.SetAsync(fields[i].Name, values[i], user, ct)
                .ConfigureAwait(false);
        // Restarted so that the trading services start with the new keys.
        await host.RestartServicesAsync(ct).ConfigureAwait(false);
        // Past ten seconds the redirect goes out anyway; the settings page shows the host's state.
        await WaitBrieflyAsync(host).ConfigureAwait(false);
        return TypedResults.Redirect("/impostazioni?ok=chiavi#conti");
    }

    // Token and chat together, and tried before they are saved: the bot is asked to
    // reach the chat first. Nothing is written while either comes from the
    // environment, which the next start would read instead.
    private static async Task<IResult> SaveTelegramAsync(IFormCollection form, TorlefenHost host,
        HttpContext context, CancellationToken ct)
    {
        if (host.IsDemo || host.Services is not { } services || services.Telegram is not { } telegram)
            return TypedResults.Redirect("/impostazioni?errore=motore#telegram");

        // Both names are checked before the form is read, as with the broker keys.
        if ((await services.Secrets.StatusAsync("TELEGRAM_BOT_TOKEN", ct).ConfigureAwait(false)).FromEnvironment
            || (await services.Secrets.StatusAsync("TELEGRAM_CHAT_ID", ct).ConfigureAwait(false)).FromEnvironment)
            return TypedResults.Redirect("/impostazioni?errore=telegram-ambiente#telegram");
        var token = form["token"].ToString().Trim();
        var chat = form["chat"].ToString().Trim();
        // A token far longer than Telegram's own, an id longer than a real chat's,
        // or either left empty.
        if (token.Length is > 200 or 0 || chat.Length is > 40 or 0)
            return TypedResults.Redirect("/impostazioni?errore=telegram-vuoto#telegram");

        // A null answer means the message went through. Anything else refuses, and nothing is
        // saved.
        if (await telegram.TestAsync(new(token, chat), ct).ConfigureAwait(false) is not null)
            return TypedResults.Redirect("/impostazioni?errore=telegram-rifiutato#telegram");
        var user = context.User.Identity?.Name ?? "utente";
        // Token first, then chat, and both only after the test passed with this same pair.
        await services.Secrets.SetAsync("TELEGRAM_BOT_TOKEN", token, user, ct).ConfigureAwait(false);
        await services.Secrets.SetAsync("TELEGRAM_CHAT_ID", chat, user, ct).ConfigureAwait(false);
        return TypedResults.Redirect("/impostazioni?ok=telegram#telegram");
    }

    // Same bot, same group as Save above: the only way to check them before
    // trusting alarms to them, without waiting for something to go wrong for real.
    // It tries what is saved - asking for token and chat again would let Save and
    // Test disagree about what is being configured.
    private static async Task<IResult> TestTelegramAsync(IFormCollection form, TorlefenHost host,
        CancellationToken ct)
    {
        // A missing configuration reads as "telegram-vuoto", the same word Save uses for an empty
        // form.
        if (host.IsDemo || host.Services is not { } services || services.Telegram is not { } telegram
            || await telegram.ReadAsync(ct).ConfigureAwait(false) is not { } configured)
            return TypedResults.Redirect("/impostazioni?errore=telegram-vuoto#telegram");
        return TypedResults.Redirect(await telegram.TestAsync(configured, ct).ConfigureAwait(false) is null
            ? "/impostazioni?ok=telegram-prova#telegram"
            : "/impostazioni?errore=telegram-prova#telegram");
    }

    private static async Task<IResult> RemoveTelegramAsync(IFormCollection form, TorlefenHost host,
        HttpContext context, CancellationToken ct)
    {
        if (host.IsDemo || host.Services is not { } services)
            return TypedResults.Redirect("/impostazioni?errore=motore#telegram");
        var user = context.User.Identity?.Name ?? "utente";
        await services.Secrets.RemoveAsync("TELEGRAM_BOT_TOKEN", user, ct).ConfigureAwait(false);
        await services.Secrets.RemoveAsync("TELEGRAM_CHAT_ID", user, ct).ConfigureAwait(false);
        return TypedResults.Redirect("/impostazioni?ok=telegram-tolto#telegram");
    }

    // Tested before anything is saved, like Telegram's bot: an address that
    // answers nothing would heartbeat into silence from then on, which is exactly
    // what this exists to prevent. Binds HEARTBEAT_URL unless the server end
    // chose one already.
    private static async Task<IResult> SaveHeartbeatAsync(IFormCollection form,
        TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        // When the server end has chosen the heartbeat address itself, this form is refused as
        // "motore" and nothing is written.
        if (host.IsDemo || host.Services is not { } services || services.Telegram is not { } telegram
            || telegram.ConfiguredHeartbeat is not null)
            return TypedResults.Redirect("/impostazioni?errore=motore#telegram");

        // Its own field, and its own refusal: a token's length says nothing about
        // whether this address is an http(s) one a watch can fetch at all.
        var address = form["indirizzo"].ToString().Trim();
        // The address must be 1 to 500 characters after trimming and pass Heartbeat.Check; either
        // failure gives the same "segnale" refusal.
        if (address.Length is > 500 or 0
            || Torlefen.Notifications.Heartbeat.Check(address) is not null)
            return TypedResults.Redirect("/impostazioni?errore=segnale#telegram");

        // A Heartbeat built only for this check, aimed at the typed address and with no logger.
        // The beat sent here does not use the saved address.
        var test = new Torlefen.Notifications.Heartbeat(telegram.Http, host.Clock,
            _ => Task.FromResult(new Uri(address)), NullLogger.Instance);
        // A false answer refuses, and nothing is saved.
        if (!await test.BeatAsync(ct).ConfigureAwait(false))
            return TypedResults.Redirect("/impostazioni?errore=segnale-fallito#telegram");

        await services.Secrets.SetAsync("HEARTBEAT_URL", address,
            context.User.Identity?.Name ?? "utente", ct).ConfigureAwait(false);
        await telegram.Heartbeat.BeatAsync(ct).ConfigureAwait(false); // Reads the row again at once.
        return TypedResults.Redirect("/impostazioni?ok=segnale#telegram");
    }

    private static async Task<IResult> RemoveHeartbeatAsync(IFormCollection form,
        TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        if (host.IsDemo || host.Services is not { } services)
            return TypedResults.Redirect("/impostazioni?errore=motore#telegram");
        await services.Secrets.RemoveAsync("HEARTBEAT_URL",
            context.User.Identity?.Name ?? "utente", ct).ConfigureAwait(false);
        return TypedResults.Redirect("/impostazioni?ok=segnale-tolto#telegram");
    }

    // Every key of the broker, then a restart so that the trading services stop
    // using them.
    private static async Task<IResult> RemoveKeysAsync(string broker, IFormCollection form,
        TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        // Broker, demo and services form one check here, and all of them are refused as "conto".
        if (broker is not ("okx" or "alpaca") || host.IsDemo || host.Services is not { } services)
            return TypedResults.Redirect("/impostazioni?errore=conto#conti");
        var user = context.User.Identity?.Name ?? "utente";
        foreach (var (name, _) in Torlefen.Trading.TradingService.KeyFields(broker))
            await services.Secrets.RemoveAsync(name, user, ct).ConfigureAwait(false);
        await host.RestartServicesAsync(ct).ConfigureAwait(false);
        await WaitBrieflyAsync(host).ConfigureAwait(false);
        return TypedResults.Redirect("/impostazioni?ok=chiavi-tolte#conti");
    }

    // Its own endpoint, not the store behind SetSetting: the sum the bot may use is
    // the decision with the widest reach in the program, so raising it above what is
    // entrusted now asks for the same confirmation as any other raise; lowering it
    // goes through.
    private static async Task<IResult> SetCapitalAsync(string broker, IFormCollection form,
        TorlefenHost host, IClock clock, HttpContext context, CancellationToken ct)
    {
        if (broker is not ("okx" or "alpaca"))
            return TypedResults.Redirect("/impostazioni?errore=conto#conti");
        if (host.IsDemo || host.Services?.Trading is not { } trading)
            return TypedResults.Redirect("/impostazioni?errore=motore#conti");
        var parsed = ParseEuro(form["euro"].ToString());
        // After ParseEuro the accepted range is 0 to 100,000,000 euro. An unreadable amount gets
        // the same refusal.
        if (parsed is null || parsed < 0 || parsed > 100_000_000m)
            return TypedResults.Redirect("/impostazioni?errore=importo#conti");

        var current = await trading.Capital.EntrustedAsync(broker, ct).ConfigureAwait(false);
        string? refusal = null;
        // Confirmation is asked only when an amount is already entrusted and the new one is above
        // it. From 5,000 to 5,000.01 asks; from 5,000 to 4,000 does not, and neither does a first
        // amount.
        if (current?.AmountEur is { } ceiling && parsed > ceiling)
            refusal = await RaiseRefusalAsync(host.Services, clock, broker, form, ct).ConfigureAwait(false);
        if (refusal is not null)
            return TypedResults.Redirect("/impostazioni?errore=" + refusal + "#conti");

        // The filtered catch must stay above the general one. It picks out the missing exchange
        // rate by the message's opening words, so any change to that text lands in "capitale".
        try
        {
            await trading.SetCapitalAsync(broker, parsed.Value,
                context.User.Identity?.Name ?? "utente", ct).ConfigureAwait(false);
        }
        catch (Torlefen.Trading.CapitalException ex) when (ex.Message.StartsWith("Manca il cambio", StringComparison.Ordinal))
        {
            // No exchange rate on record: refuse plainly instead of saving a figure
            // that cannot be converted.
            return TypedResults.Redirect("/impostazioni?errore=cambio#conti");
        }
        catch (Torlefen.Trading.CapitalException)
        {
            return TypedResults.Redirect("/impostazioni?errore=capitale#conti");
        }
        return TypedResults.Redirect("/impostazioni?ok=capitale#conti");
    }

    // A strategy's stage, through StageBook and nothing else: going back to
    // observation revokes a live stage first, simulation needs a passed
    // qualification, and going live is confirmed here with phrase, password and
    // code - asked again, not carried over from the page that was showing it.
    private static async Task<IResult> StrategyStageAsync(string strategy, string choice,
        IFormCollection form, TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        // The name must be one of the base strategies; any other is refused before the engine is
        // asked.
        if (host.IsDemo || host.Services is not { } services
            || !Torlefen.Trading.StrategyNames.Base.Any(b => b.Strategy == strategy))
            return TypedResults.Redirect("/strategie?errore=scelta");
        if (services.Trading?.Stages is not { } stages)
            return TypedResults.Redirect("/strategie?errore=motore");
        var user = context.User.Identity?.Name ?? "utente";
        try
        {
            switch (choice)
            {
                case "osservazione":
                    // A live strategy is only revoked here, not moved in the same request, and the
                    // page is told "simulazione". Any other stage, or none, moves to observation.
                    var current = await stages.GetAsync(strategy, ct).ConfigureAwait(false);
                    if (current is not null && Torlefen.Trading.StrategyStages.IsLive(current.Stage))
                    {
                        await stages.RevokeAsync(strategy, user, "user", ct).ConfigureAwait(false);
                        return TypedResults.Redirect("/strategie?ok=simulazione");
                    }
                    await stages.MoveAsync(strategy, "observation",
                        "user", user, ct).ConfigureAwait(false);
                    return TypedResults.Redirect("/strategie?ok=osservazione");
                case "simulazione":
                    var state = await stages.GetAsync(strategy, ct).ConfigureAwait(false);
                    // A missing state and a qualification not passed both refuse as "backtest".
                    if (state?.Qualification is not { Passed: true })
                        return TypedResults.Redirect("/strategie?errore=backtest");
                    await stages.MoveAsync(strategy, "simulation",
                        "user", user, ct).ConfigureAwait(false);
                    return TypedResults.Redirect("/strategie?ok=simulazione");
                // Without a readable account id this case does not match and the choice falls to
                // default, "scelta".
                case "reale" when Guid.TryParse(form["conto"].ToString(), out var accountId):
                    // A blank code becomes null and any other code is trimmed, as in
                    // RaiseRefusalAsync.
                    var code = form["codice"].ToString();
                    await stages.ConfirmLiveAsync(new(strategy, accountId, form["frase"].ToString(),
                        form["password"].ToString(), string.IsNullOrWhiteSpace(code) ? null : code.Trim(), user), ct)
                        .ConfigureAwait(false);
                    return TypedResults.Redirect("/strategie?ok=reale");
                default:
                    return TypedResults.Redirect("/strategie?errore=scelta");
            }
        }
        catch (Torlefen.Trading.LiveConfirmationException ex)
        {
            // Codes not listed read as "scelta". A new code from the confirmation needs its own
            // word here before the page can tell it apart.
            var key = ex.Code switch
            {
                "phrase" => "frase",
                "password" => "password",
                "requirements" => "requisiti",
                "backtest" => "backtest",
                "observation" => "osservazione-giorni",
                "account" => "conto",
                "live_not_allowed" => "consenso",
                _ => "scelta",
            };
            return TypedResults.Redirect("/strategie?errore=" + key);
        }
    }

    // The watchdog's limits, written all together or not at all, each checked by its
    // own definition. A field left blank keeps the value it has now: asking for the
    // whole form again just to change one number is what this replaces. Half the
    // drawdown must stay below the stop, and the daily loss within the weekly one.
    // Raising any limit asks for the same confirmation as raising the capital (see
    // RaiseRefusalAsync); lowering one only tightens, and goes through.
    private static async Task<IResult> SetLimitsAsync(IFormCollection form, TorlefenHost host,
        IClock clock, HttpContext context, CancellationToken ct)
    {
        if (host.IsDemo || host.Services is not { } services)
            return TypedResults.Redirect("/impostazioni?errore=motore#rischio");

        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var definition in Torlefen.Risk.RiskSettings.Limits)
        {
            current[definition.Key] = (await services.Settings.GetAsync(definition.Key, ct)
                .ConfigureAwait(false)).Value;
            // A decimal comma is read as a point, so "2,5" is checked and stored as "2.5". A blank
            // field keeps the current value.
            var entered = form[definition.Key].ToString().Trim().Replace(',', '.');
            if (entered.Length == 0)
            {
                next[definition.Key] = current[definition.Key];
                continue;
            }
            // Check may be absent, and then any text passes. A non-null answer refuses the whole
            // form before anything is written.
            if (definition.Check?.Invoke(entered) is not null)
                return TypedResults.Redirect("/impostazioni?errore=limite#rischio");
            next[definition.Key] = entered;
        }
        // Built from the merged values, so the order rules also see the limits left blank.
        var proposed = Torlefen.Risk.RiskSettings.From(k => next[k]);
        // The two rules are strict in opposite senses. A half drawdown equal to the stop is
        // refused, while a daily loss equal to the weekly one is allowed.
        if (proposed.DrawdownHalf >= proposed.DrawdownStop
            || proposed.DailyLoss > proposed.WeeklyLoss)
            return TypedResults.Redirect("/impostazioni?errore=ordine-limiti#rischio");
        // Confirmation is asked only when the current set is raised by the proposed one. Broker is
        // null because the limits belong to no broker.
        if (Torlefen.Risk.RiskSettings.From(k => current[k]).RaisedBy(proposed)
            && await RaiseRefusalAsync(services, clock, null, form, ct).ConfigureAwait(false) is { } blocked)
            return TypedResults.Redirect("/impostazioni?errore=" + blocked + "#rischio");

        var user = context.User.Identity?.Name ?? "utente";
        // Only what differs from the value the page was showing: typing the same
        // number rewrites nothing, and does not read as a change made.
        foreach (var (key, value) in next.Where(n => n.Value != current[n.Key]))
            await services.Settings.SetAsync(key, value, user, ct).ConfigureAwait(false);
        return TypedResults.Redirect("/impostazioni?ok=limiti#rischio");
    }

    // Only the PDT guard and the scenarios are set here, through the same store as
    // every other setting; any other key is refused.
    private static async Task<IResult> SetRiskSettingAsync(string key, IFormCollection form,
        TorlefenHost host, HttpContext context, CancellationToken ct)
    {
        if (key != Torlefen.Risk.RiskSettings.PdtGuard.Key
            && key != Torlefen.Risk.Scenarios.Setting.Key)
            return TypedResults.Redirect("/impostazioni?errore=impostazione#rischio");
        var result = await Endpoints.SetSettingAsync(host, key, form["valore"].ToString(),
            context, ct).ConfigureAwait(false);
        return TypedResults.Redirect(result is IStatusCodeHttpResult { StatusCode: StatusCodes.Status204NoContent }
            ? "/impostazioni?ok=rischio#rischio"
            : "/impostazioni?errore=scenari#rischio");
    }

    /// <summary>Confirming a raise with phrase, password and code: <c>null</c> once it
    /// is accepted, otherwise the word the page shows for the refusal. Without a
    /// trading service a stage book with no consent is asked instead.</summary>
    private static async Task<string?> RaiseRefusalAsync(AppServices services, IClock clock,
        string? broker, IFormCollection form, CancellationToken ct)
    {
        // Without a trading service, a StageBook with TradingConsent.None and a callback that
        // always answers false is built here. This way a raise still goes through
        // ConfirmRaiseAsync.
        var stages = services.Trading?.Stages ?? new Torlefen.Trading.StageBook(services.Db, clock,
            Torlefen.Trading.TradingConsent.None, (_, _, _) => Task.FromResult(false));
        try
        {
            // Same rule as promotion: the 2FA code travels in its own field (see
            // LiveConfirmation), and spaces around it are dropped.
            var code = form["codice"].ToString();
            await stages.ConfirmRaiseAsync(broker, form["frase"].ToString(),
                form["password"].ToString(), string.IsNullOrWhiteSpace(code) ? null : code.Trim(), ct).ConfigureAwait(false);
            return null;
        }
        catch (Torlefen.Trading.LiveConfirmationException ex)
        {
            // Any code other than these two reads as "password-rischio".
            return ex.Code switch
            {
                "phrase" => "frase-rischio",
                "demotion" => "retrocessione-rischio",
                _ => "password-rischio",
            };
        }
    }

    // One more trial planned in the laboratory. Every refusal goes back to the form
    // of the family that was chosen, with the reason.
    private static async Task<IResult> PlanTrialAsync(IFormCollection form, TorlefenHost host,
        CancellationToken ct)
    {
        // The family is looked up first, so even the engine refusal goes back to the chosen
        // family's card. An unknown family gives null and the top of the list.
        var family = Torlefen.Strategies.StrategyCatalog.Find(form["strategia"].ToString());
        if (host.IsDemo || host.Services?.Lab is not { } lab)
            return TypedResults.Redirect(ErrorPage("motore", family));
        if (family is null)
            return TypedResults.Redirect(ErrorPage("strategia", family));

        // Research data comes from Binance; the database offers only the two
        // brokers' markets.
        var source = form["origine"].ToString();
        // Research always means Binance, whatever market the form sent.
        var market = source == "research"
            ? "binance"
            : form["mercato"].ToString();
        if (source == "database"
            && market is not ("okx" or "alpaca"))
            return TypedResults.Redirect(ErrorPage("origine", family));

        if (ParseDay(form["dal"].ToString()) is not { } from || ParseDay(form["al"].ToString()) is not { } to)
            return TypedResults.Redirect(ErrorPage("date", family));
        // The budget follows ParseEuro's reading, so "1.000" is one thousand.
        if (ParseEuro(form["capitale"].ToString()) is not { } budget)
            return TypedResults.Redirect(ErrorPage("capitale", family));

        var grid = new Dictionary<string, IReadOnlyList<decimal>>(StringComparer.Ordinal);
        foreach (var parameter in family.Parameters)
        {
            var text = form["griglia_" + parameter.Name].ToString();
            // A blank grid field leaves the parameter out of the grid; a filled one must parse in
            // full.
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (ParseList(text) is not { } values)
                return TypedResults.Redirect(ErrorPage("griglia", family));
            grid[parameter.Name] = values;
        }

        // The instruments, split on commas, semicolons and whitespace, in upper case.
        var chosen = form["strumenti"].ToString()
            .Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToUpperInvariant())
            .ToList();
        try
        {
            var trial = await lab.PlanAsync(new(family.Id, source, market, chosen, from, to, budget, grid), ct)
                .ConfigureAwait(false);
            return TypedResults.Redirect("/laboratorio/" + trial.Id.ToString("D"));
        }
        catch (TrialRequestException exception)
        {
            // The exception's Code is used as the page's error word just as it comes.
            return TypedResults.Redirect(ErrorPage(exception.Code, family));
        }
    }

    // The laboratory's own drawing board is the only place that can name a family's
    // parameters, so a refusal that came from one of them is sent back to that
    // card's own link, not to the top of the list.
    private static string ErrorPage(string code, Torlefen.Strategies.IStrategyFamily? family) =>
        "/laboratorio?errore=" + code
        + (family is null ? "" : "&strategia=" + Uri.EscapeDataString(family.Id))
        + "#nuovo";

    /// <summary>
    /// Only the exact "yyyy-MM-dd" form is read, the one an HTML date input posts; a single-digit
    /// month or day is refused.
    /// </summary>
    private static DateOnly? ParseDay(string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day : null;

    // Up to twenty plain numbers, separated by commas, semicolons or spaces: no
    // sign and nothing that is not a number, or the whole list is refused.
    internal static IReadOnlyList<decimal>? ParseList(string? text)
    {
        var values = new List<decimal>();
        foreach (var piece in (text ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // AllowDecimalPoint alone means "-1", "+1", "1e3" and thousands separators fail and
            // refuse the whole list, while "0.5" passes.
            if (!decimal.TryParse(piece, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)) return null;
            values.Add(value);
        }
        // An empty list, or one with more than twenty values, gives null, so the field is refused
        // instead of cut short.
        return values.Count is > 0 and <= 20 ? values : null;
    }

    // Spaces and the euro sign are ignored. With a comma, dots are thousands and the
    // comma is the decimal point ("1.000,50"); without one, a last dot followed by
    // exactly three digits is a thousands dot ("1.000" is one thousand), any other
    // dot is a decimal point ("1.5" stays 1.5). The result is cut to the cent,
    // toward zero.
    internal static decimal? ParseEuro(string? text)
    {
        var normalized = (text ?? "").Replace(" ", "", StringComparison.Ordinal).Replace("€", "", StringComparison.Ordinal);
        // When a comma is present every dot goes: "1.000,50" becomes "1000.50".
        if (normalized.Contains(',', StringComparison.Ordinal))
            normalized = normalized.Replace(".", "", StringComparison.Ordinal).Replace(',', '.');
        else
        {
            var lastDot = normalized.LastIndexOf('.');
            // Only the digits after the last dot are counted. "12.345.678" loses every dot and
            // reads as 12345678, while "1.50" stays 1.50.
            if (lastDot >= 0 && normalized.Length - lastDot - 1 == 3) normalized = normalized.Replace(".", "", StringComparison.Ordinal);
        }
        // The amount is truncated, not rounded: "1,239" gives 1.23. Only a decimal point is
        // allowed, so a sign makes the text unreadable and the result is null.
        return decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var sum)
            ? Math.Round(sum, 2, MidpointRounding.ToZero) : null;
    }

    private static async Task<IResult> BackupAsync(IFormCollection form, TorlefenHost host,
        Microsoft.Extensions.Logging.ILogger<TorlefenHost> logger, CancellationToken ct)
    {
        var services = host.Services!;
        try
        {
            await services.Backups.TakeAsync(services.Db, "a-mano", ct).ConfigureAwait(false);
        }
        // The documented failures - storage, permissions, a database not ready - are
        // logged and told on the page. Anything else is a bug and is let through.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            LogBackupFailed(logger, ex);
            return TypedResults.Redirect("/impostazioni?errore=salvataggio#sistema");
        }
        // Back to the system section, where it was asked for.
        return TypedResults.Redirect("/impostazioni?ok=salvataggio#sistema");
    }

    /// <summary>The database chosen in the wizard: SQLite in the data folder, or a
    /// PostgreSQL server, with port, name and user falling back to the usual ones
    /// when left blank.</summary>
    private static DbSettings ReadDatabase(IFormCollection form, StartupConfig config)
    {
        // Anything but "postgres" means SQLite at the data folder's file, and the form's other
        // fields are then ignored.
        if (form["motore"].ToString() != "postgres")
            return new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = config.Data.SqliteFile };

        // The port falls back to 5432 when it is not a number or lies outside 1 to 65535. A blank
        // name or user becomes "torlefen". The password is not trimmed, so leading and trailing
        // spaces are kept.
        return new DbSettings
        {
            Engine = DbEngine.Postgres,
            Host = form["host"].ToString().Trim(),
            Port = int.TryParse(form["porta"].ToString(), out var port) && port is > 0 and < 65536 ? port : 5432,
            Database = !string.IsNullOrWhiteSpace(form["nome"]) ? form["nome"].ToString().Trim() : "torlefen",
            User = !string.IsNullOrWhiteSpace(form["utente"]) ? form["utente"].ToString().Trim() : "torlefen",
            Password = form["dbpassword"].ToString(),
        };
    }

    /// <summary>Tries a real connection, with a deadline of its own: the first run is
    /// when a firewall is most likely to be dropping a packet rather than refusing,
    /// and a refusal that takes a minute to arrive reads as a broken page rather
    /// than a wrong password. The password is registered with the redactor first,
    /// so that no error message shows it.</summary>
    private static async Task<string?> TryConnectAsync(DbSettings settings, CancellationToken ct)
    {
        // Checked before the redactor and any connection, so an empty host never reaches the
        // driver.
        if (settings.Engine == DbEngine.Postgres && string.IsNullOrWhiteSpace(settings.Host))
            return "Manca l'indirizzo del server PostgreSQL.";
        // Registered before the open, so messages from the open as well as from the ping are
        // redacted.
        Torlefen.Core.Redactor.Register(settings.Password);
        try
        {
            await using var database = Torlefen.Db.Database.Open(settings,
                settings.Engine == DbEngine.Sqlite);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Eight seconds from here, linked to the request. When the deadline runs out the catch
            // below turns it into a message, while the request's own cancellation propagates.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            await database.PingAsync(deadline.Token).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return Torlefen.Core.Redactor.Redact(ex.Message);
        }
    }

    /// <summary>
    /// All three are required: first-run mode, the desktop platform and a request from the local
    /// computer.
    /// </summary>
    private static bool WizardAllowed(TorlefenHost host, HttpContext context) =>
        host.Status.Mode == HostMode.FirstRun
        && host.Config.Platform == PlatformKind.Desktop
        && CurrentUser.IsLocal(context);

    private static async Task<IResult> TestDatabaseAsync(IFormCollection form, TorlefenHost host,
        HttpContext context, CancellationToken ct)
    {
        if (!WizardAllowed(host, context))
            return Endpoints.Error(403, "non_ammesso",
                "La procedura guidata si usa solo dal computer su cui gira Torlefen, al primo avvio.");
        var error = await TryConnectAsync(ReadDatabase(form, host.Config), ct).ConfigureAwait(false);
        // An allowed request always gets 200; ok and message tell success from failure.
        return TypedResults.Json(new { ok = error is null, message = error ?? "Connessione riuscita." });
    }

    /// <summary>The wizard's write: the database is tried with a real connection
    /// before anything is written down, then the host starts with the new password
    /// and the owner is signed in.</summary>
    private static async Task<IResult> FirstRunAsync(IFormCollection form, TorlefenHost host,
        HttpContext context, Microsoft.Extensions.Logging.ILogger<TorlefenHost> logger, CancellationToken ct)
    {
        if (!WizardAllowed(host, context)) return TypedResults.Redirect("/");
        var password = form["password"].ToString();
        if (password != form["conferma"].ToString())
            return TypedResults.Redirect("/primo-avvio?errore=diverse");
        if (Passwords.Problem(password, null) is not null)
            return TypedResults.Redirect("/primo-avvio?errore=corta");

        var config = host.Config;
        // With a configuration already complete the database is neither tried nor written again,
        // and only the password goes on.
        if (!config.IsComplete)
        {
            var settings = ReadDatabase(form, config);
            if (await TryConnectAsync(settings, ct).ConfigureAwait(false) is not null)
                return TypedResults.Redirect("/primo-avvio?errore=database");
            // Written only after the connection test passed, so a database that fails leaves no
            // configuration behind.
            DesktopPlatform.WriteConfig(config.Data, ProtectedSecretKey.DefaultStore(config.Data), settings,
                config.Port, false);
        }

        // The password is handed to the host, which starts with it.
        host.PendingPassword = password;
        host.Wake();
        try { await host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(60)).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            LogFirstRunSlow(logger);
            // On timeout the owner is sent home without a session.
            return TypedResults.Redirect("/");
        }

        // Signed in here, on the same gesture that created the password, so the owner lands
        // in the installation rather than facing a form they have just written the answer to.
        var (result, token) = await host.Services!.Access.SignInAsync(password, null,
            context.Request.Headers.UserAgent.ToString(),
            context.Connection.RemoteIpAddress?.ToString(), ct).ConfigureAwait(false);
        // Any other result leaves no cookie.
        if (result == LoginResult.Ok) SessionAuthentication.WriteCookie(context, token);
        return TypedResults.Redirect("/");
    }

    /// <summary>The error page's choices when the installation's identity is in doubt:
    /// restore a backup, import an archive, start over, or keep this database. On a
    /// generic host they need the startup password; on the desktop, the computer
    /// running Torlefen.</summary>
    private static async Task<IResult> ServiceChoiceAsync(string choice, IFormCollection form,
        TorlefenHost host, IClock clock, LoginLimiter limiter, HttpContext context,
        Microsoft.Extensions.Logging.ILogger<TorlefenHost> logger, CancellationToken ct)
    {
        var config = host.Config;
        // On a generic host the startup password is asked, behind the same limiter as sign-in. On
        // the desktop only a request from the local computer passes, and no password is asked.
        if (config.Platform == PlatformKind.Docker)
        {
            var address = context.Connection.RemoteIpAddress?.ToString() ?? "sconosciuto";
            if (limiter.Begin(address) > TimeSpan.Zero)
                return TypedResults.Redirect("/?errore=attesa");
            if (!Endpoints.SameSecret(form["password"].ToString(), config.AdminPassword))
            {
                LogChoiceRefused(logger, choice);
                return TypedResults.Redirect("/?errore=password");
            }
            // Reached only with the right password; a wrong one returns before this and its count
            // is not cleared.
            limiter.Succeeded(address);
        }
        else if (!CurrentUser.IsLocal(context)) return TypedResults.Redirect("/?errore=password");

        // The lock is taken before the state is read, so the check below and the chosen action see
        // the same state.
        using var exclusive = await host.ExclusiveAsync(ct).ConfigureAwait(false);
        var state = host.Status;
        // Any mode other than IdentityProblem, or a missing identity or database, sends the
        // browser home without acting.
        if (state.Mode != HostMode.IdentityProblem || state.Identity is null || host.Database is not { } database)
            return TypedResults.Redirect("/");
        var verdict = state.Identity.Verdict;

        try
        {
            switch (choice)
            {
                // Each choice is tied to one verdict by its guard. A choice posted under another
                // verdict falls to default and is refused.
                case "ripristina" when verdict == IdentityVerdict.EmptyDatabase:
                    // The backup is taken only from Backups.List, matched by exact name, so no
                    // folder path is built from the form.
                    if (new Torlefen.Db.Backups(config.Data, clock).List()
                            .FirstOrDefault(b => b.Name == form["salvataggio"].ToString()) is not { } backup)
                        return TypedResults.Redirect("/?errore=scelta");
                    // Imports the "archivio" folder inside the chosen backup, then calls
                    // Installation.RenewAsync with false, as the import below does. Keeping this
                    // database passes true.
                    await Torlefen.Db.Archive.ImportAsync(database,
                        Path.Combine(backup.Folder, "archivio"), clock, ct).ConfigureAwait(false);
                    await Installation.RenewAsync(database, config.Data, clock, false, ct)
                        .ConfigureAwait(false);
                    break;

                // Only a copy found in one of the places ImportFolders searches, chosen
                // by name: no path is typed.
                case "importa" when verdict == IdentityVerdict.EmptyDatabase:
                    if (ServiceChoices.ImportFolders(config.Data)
                        .FirstOrDefault(f => Path.GetFileName(f) == form["archivio"].ToString()) is not { } import)
                        return TypedResults.Redirect("/?errore=scelta");
                    await Torlefen.Db.Archive.ImportAsync(database, import, clock, ct).ConfigureAwait(false);
                    await Installation.RenewAsync(database, config.Data, clock, false, ct)
                        .ConfigureAwait(false);
                    break;

                case "da-capo" when verdict == IdentityVerdict.EmptyDatabase:
                    Installation.StartOver(config.Data, clock);
                    break;

                case "usa-questo" when verdict is IdentityVerdict.DifferentInstallation or IdentityVerdict.StaleDatabase:
                    await Installation.RenewAsync(database, config.Data, clock, true, ct).ConfigureAwait(false);
                    break;

                default:
                    return TypedResults.Redirect("/?errore=scelta");
            }
        }
        catch (Exception ex) when (IsArchiveProblem(ex))
        {
            // Only the failures IsArchiveProblem names are logged and shown as "importazione"; any
            // other exception leaves the handler.
            LogChoiceFailed(logger, ex, choice);
            return TypedResults.Redirect("/?errore=importazione");
        }

        LogChoice(logger, choice);
        await host.ResetAsync().ConfigureAwait(false);
        // Reset has already run under the lock. The lock is let go before the ten-second wait
        // instead of being held through it, and the using declaration disposes it again when the
        // method returns.
        exclusive.Dispose();
        await WaitBrieflyAsync(host).ConfigureAwait(false);
        return TypedResults.Redirect("/");
    }

    /// <summary>The same answer <see cref="Endpoints"/> gives: a copy of the wrong
    /// build, a file that has been edited, storage that has just filled up. Anything
    /// not in the list is a bug rather than a bad file, and is allowed to show an
    /// exception page - hiding it as "importation failed" would hide every new one.</summary>
    internal static bool IsArchiveProblem(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or InvalidOperationException
        or InvalidDataException or FormatException or OverflowException
        or Torlefen.Db.SchemaException
        or System.Text.Json.JsonException
        or System.Data.Common.DbException;

    /// <summary>
    /// Only the timeout from WaitForAsync is swallowed; any other exception still propagates.
    /// </summary>
    private static async Task WaitBrieflyAsync(TorlefenHost host)
    {
        // A host that is not ready after ten seconds is not helped by an exception
        // page: the page the user comes back to shows its state.
        try { await host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Error,
        Message = "Backup on request failed")]
    private static partial void LogBackupFailed(Microsoft.Extensions.Logging.ILogger logger, Exception exception);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "First run: the application is not ready after 60 seconds")]
    private static partial void LogFirstRunSlow(Microsoft.Extensions.Logging.ILogger logger);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Error page choice {Choice} confirmed")]
    private static partial void LogChoice(Microsoft.Extensions.Logging.ILogger logger, string choice);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Error page choice {Choice} refused: wrong startup password")]
    private static partial void LogChoiceRefused(Microsoft.Extensions.Logging.ILogger logger, string choice);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Error,
        Message = "Error page choice {Choice} failed")]
    private static partial void LogChoiceFailed(Microsoft.Extensions.Logging.ILogger logger, Exception exception, string choice);
}
