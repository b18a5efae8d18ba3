/*
 * Renders the settings page as a server-side Blazor component whose markup is built directly with
 * RenderTreeBuilder calls. Every change is made through a plain HTML form posted, with an
 * antiforgery token, to an /azioni/... endpoint rather than through a component event. LoadAsync
 * gathers everything the page shows into private fields: settings values, change history, source
 * states, risk limits, live-money status, backups, secret statuses, the notification queue,
 * per-broker key and capital state, and the second-factor draft. BuildRenderTree then reads those
 * fields, together with Shell, Host and static setting definitions, to emit a notice area and
 * eight anchored sections in a fixed order. Demo mode and values that come from environment
 * variables replace the editing forms with explanatory hints.
 */
using Torlefen.Access;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Notifications;
using Torlefen.Platform;
using Torlefen.Risk;
using Torlefen.Trading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Le impostazioni: aspetto, conti e chiavi, rischio, Telegram, dati, sicurezza, sistema e registro
/// delle modifiche.
/// </summary>
[Route("/impostazioni")]
public class Impostazioni : LoadedComponent
{
    /// <summary>
    /// Comes from the cascade and may be null. LoadAsync takes its RequestAborted token for every
    /// query, falling back to CancellationToken.None when it is absent, and reads its User to
    /// decide the second-factor state.
    /// </summary>
    [CascadingParameter]
    public HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Outcome code read from the ok query-string value. RenderNotices turns any non-null value
    /// into a green status line, including an empty or unknown one, which shows the generic
    /// "Fatto.".
    /// </summary>
    [SupplyParameterFromQuery(Name = "ok")]
    public string? Ok { get; set; }

    /// <summary>
    /// Raw error code from the errore query-string value. It is never printed as is: ErrorText
    /// translates it first, and RenderNotices shows the alert only when that translation is
    /// non-null.
    /// </summary>
    [SupplyParameterFromQuery(Name = "errore")]
    public string? Errore { get; set; }

    /// <summary>
    /// Theme and display-currency settings, in the order LoadAsync adds them. Each one becomes its
    /// own small form. Like _limits and _brokers, this list is only appended to and never cleared,
    /// so it holds one copy of each entry only as long as LoadAsync runs once per component
    /// instance.
    /// </summary>
    private readonly List<SettingValue> _appearance = [];

    /// <summary>
    /// Collection state of each data source. The Fonti table is drawn only when this list has at
    /// least one entry.
    /// </summary>
    private IReadOnlyList<SourceState> _sources = [];

    /// <summary>
    /// One entry per broker, in the fixed order of the broker table inside LoadAsync.
    /// RenderAccounts emits one block per entry.
    /// </summary>
    private readonly List<BrokerSetup> _brokers = [];

    /// <summary>
    /// Broker is the short code used in form actions and element ids, Title is the heading, and
    /// Short is the name used inside sentences and the confirm text. State stays null when no demo
    /// account row exists for the broker, which hides the permissions row. A null Entrusted shows
    /// the "no capital" sentence and leaves the capital input empty.
    /// </summary>
    private sealed record BrokerSetup(
        string Broker, string Title, string Short,
        IReadOnlyList<BrokerKey> Keys,
        AccountState? State, EntrustedCapital? Entrusted,
        IReadOnlyList<StrategyCapital> Strategies);

    /// <summary>
    /// Name serves both as the secret name passed to the secret store and as the name of the posted
    /// input, so the form fields line up with the secrets they set. Label is the visible text.
    /// </summary>
    private sealed record BrokerKey(string Name, string Label, SecretStatus Status);

    /// <summary>
    /// Stored PDT guard value. The select only offers "off" and "on". If the stored value is
    /// anything else, neither option is marked selected, and a single-choice select then displays
    /// its first option, Spenta.
    /// </summary>
    private string _pdt = "off";
    /// <summary>
    /// Stored scenario text, shown verbatim inside the textarea so that saving it unchanged posts
    /// the same text back.
    /// </summary>
    private string _scenarios = "";
    /// <summary>
    /// Default value so the meetings textarea has something to read before LoadAsync replaces it
    /// with the stored setting. Its empty value renders an empty, editable box.
    /// </summary>
    private SettingValue _meetings = new(SettingsStore.CentralBankMeetings.Key, "", false, null);

    /// <summary>
    /// One entry per definition in RiskSettings.Limits, keeping that order, with the stored value
    /// and whether the setting is fixed elsewhere.
    /// </summary>
    private readonly List<LimitField> _limits = [];

    /// <summary>
    /// Key doubles as the name of the posted input. ReadOnly maps to the HTML readonly attribute; a
    /// readonly input is still submitted with the form, unlike a disabled one.
    /// </summary>
    private sealed record LimitField(string Key, string Label, string Value, bool ReadOnly);

    /// <summary>
    /// The most recent setting changes, capped at 50 by the HistoryAsync call in LoadAsync.
    /// </summary>
    private List<SettingChange> _history = [];

    /// <summary>
    /// Backups as returned by the backup service. The table under Salvataggi appears only when the
    /// list is non-empty.
    /// </summary>
    private IReadOnlyList<BackupInfo> _backups = [];
    /// <summary>
    /// Placeholder statuses that LoadAsync overwrites by asking the secret store about these same
    /// three names. Until then the Telegram and heartbeat rows render from these defaults.
    /// </summary>
    private SecretStatus _telegramToken = new("TELEGRAM_BOT_TOKEN", false, false, null);
    private SecretStatus _telegramChat = new("TELEGRAM_CHAT_ID", false, false, null);
    private SecretStatus _heartbeat = new("HEARTBEAT_URL", false, false, null);
    /// <summary>
    /// Placeholder for the periodic-status setting until LoadAsync reads the stored one.
    /// </summary>
    private SettingValue _telegramStatus = new(SettingsStore.TelegramStatus.Key, "never", false, null);

    /// <summary>
    /// Delivery summary of the Telegram sender. It stays null when no Telegram service exists,
    /// which makes the page show "Nessuno" for the last message and hides the queue and error rows.
    /// </summary>
    private NotificationSummary? _queue;

    /// <summary>
    /// Clock handed to every store and service object that LoadAsync builds for this request.
    /// </summary>
    [Inject]
    private IClock Clock { get; set; } = null!;

    /// <summary>
    /// Holds the not-yet-confirmed second-factor secret for each session. LoadAsync asks it for the
    /// current session's secret.
    /// </summary>
    [Inject]
    private SecondFactorDrafts Drafts { get; set; } = null!;

    /// <summary>
    /// Supplies Now and Zone, which every date on the page is formatted against, and IsDemo, which
    /// switches most sections to read-only hints.
    /// </summary>
    [Inject]
    private ShellData Shell { get; set; } = null!;

    /// <summary>
    /// Gives access to the running services and the startup configuration. Several services
    /// (Telegram, MarketData, Trading) can be null, and each null selects a different branch in the
    /// render methods.
    /// </summary>
    [Inject]
    private TorlefenHost Host { get; set; } = null!;

    /// <summary>
    /// Sequence numbers keep rising across all the helper methods so every call site has its own
    /// constant. Blazor's diffing matches frames by these numbers, so when editing, keep each
    /// number unique and leave existing ones unchanged.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The PageTitle component sets the browser tab title from its child content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Impostazioni · Torlefen")));
        builder.CloseComponent();

        RenderNotices(builder);
        // Each link targets a fragment that one section method sets as its id (aspetto, conti,
        // rischio, telegram, dati, sicurezza, sistema, modifiche). Renaming either side breaks the
        // jump, and the hidden ritorno fields repeat some of these fragments too.
        builder.AddMarkupContent(17, "<nav class=\"tabs\" aria-label=\"Sezioni delle impostazioni\"><a href=\"#aspetto\">Aspetto</a><a href=\"#conti\">Conti</a><a href=\"#rischio\">Rischio</a><a href=\"#telegram\">Telegram</a><a href=\"#dati\">Dati</a><a href=\"#sicurezza\">Sicurezza</a><a href=\"#sistema\">Sistema</a><a href=\"#modifiche\">Modifiche</a></nav>\r\n\r\n");
        // The sections follow the same order as the links above, with a markup-only line break
        // between each pair.
        RenderAppearance(builder);
        builder.AddMarkupContent(48, "\r\n\r\n");
        RenderAccounts(builder);
        builder.AddMarkupContent(153, "\r\n\r\n");
        RenderRisk(builder);
        builder.AddMarkupContent(231, "\r\n\r\n");
        RenderTelegram(builder);
        builder.AddMarkupContent(338, "\r\n\r\n");
        RenderData(builder);
        builder.AddMarkupContent(393, "\r\n\r\n");
        RenderSecurity(builder);
        builder.AddMarkupContent(474, "\r\n\r\n");
        RenderSystem(builder);
        builder.AddMarkupContent(544, "\r\n\r\n");
        RenderHistory(builder);
    }

    /// <summary>
    /// Emits up to two notices, and both appear when both query values are present. The success
    /// line carries role status and the error line role alert, so assistive technology announces
    /// the error more urgently.
    /// </summary>
    private void RenderNotices(RenderTreeBuilder builder)
    {
        if (Ok is { } ok)
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "notice notice-gain");
            builder.AddAttribute(5, "role", "status");
            builder.OpenComponent<Icon>(6);
            builder.AddComponentParameter(7, "Name", "check");
            builder.AddComponentParameter(8, "Size", 16);
            builder.CloseComponent();
            // Known codes map to fixed sentences. Any other string falls to the default arm, so a
            // new outcome code still produces a generic confirmation until a sentence is added
            // here.
            builder.AddContent(9, ok switch
            {
                "password" => "Password cambiata. Le altre sessioni sono state chiuse.",
                "due-fattori" => "Secondo fattore attivato.",
                "due-fattori-tolti" => "Secondo fattore disattivato.",
                "salvataggio" => "Salvataggio fatto.",
                "chiavi" => "Chiavi verificate e salvate: possono fare ordini e non possono prelevare. Il motore è ripartito e le usa.",
                "chiavi-tolte" => "Chiavi tolte: quel conto torna al simulatore interno per le strategie che non hanno ancora storia sul conto di prova.",
                "capitale" => "Capitale affidato aggiornato e diviso tra le strategie.",
                "limiti" => "Limiti di rischio salvati.",
                "rischio" => "Impostazione del rischio salvata.",
                "telegram" => "Telegram funziona: ti ho mandato un messaggio di prova e ho salvato token e chat.",
                "telegram-prova" => "Messaggio di prova partito: controlla il telefono.",
                "telegram-tolto" => "Telegram tolto: non ti scrivo più finché non lo rimetti.",
                "segnale" => "Segnale di vita salvato: la prima chiamata è andata bene, da adesso lo chiamo ogni minuto.",
                "segnale-tolto" => "Segnale di vita tolto.",
                _ => "Fatto.",
            });
            builder.CloseElement();
        }

        // ErrorText is null only when no arm produces text. That includes the case where Errore is
        // null and PasswordMessages.For returns null for it, so the alert appears only for a
        // recognised or password-related code.
        if (ErrorText is { } error)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "notice notice-loss");
            builder.AddAttribute(12, "role", "alert");
            builder.OpenComponent<Icon>(13);
            builder.AddComponentParameter(14, "Name", "alert");
            builder.AddComponentParameter(15, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(16, error);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// For each loaded setting, SettingsStore.Definition supplies the label and the list of allowed
    /// values. Each setting gets its own form posting a single field, valore, to
    /// /azioni/impostazioni/{key}.
    /// </summary>
    private void RenderAppearance(RenderTreeBuilder builder)
    {
        builder.OpenElement(18, "section");
        builder.AddAttribute(19, "class", "panel");
        builder.AddAttribute(20, "id", "aspetto");
        builder.AddMarkupContent(21, "<h2>Aspetto</h2>");
        foreach (var setting in _appearance)
        {
            var definition = SettingsStore.Definition(setting.Key);
            builder.OpenElement(22, "form");
            builder.AddAttribute(23, "method", "post");
            builder.AddAttribute(24, "action", "/azioni/impostazioni/" + setting.Key);
            builder.AddAttribute(25, "class", "form-inline");
            builder.OpenComponent<AntiforgeryToken>(26);
            builder.CloseComponent();
            // The hidden ritorno field posts this page's path with the #aspetto fragment along
            // with the chosen value.
            builder.AddMarkupContent(27, "\r\n            <input type=\"hidden\" name=\"ritorno\" value=\"/impostazioni#aspetto\">\r\n            ");
            builder.OpenElement(28, "label");
            builder.AddAttribute(29, "for", setting.Key);
            builder.AddContent(30, definition.Label);
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n            ");
            builder.OpenElement(32, "select");
            builder.AddAttribute(33, "id", setting.Key);
            builder.AddAttribute(34, "name", "valore");
            // A bool attribute is left out when false. When the setting is read-only, the select
            // is disabled, the browser then does not submit it, and the Salva button below is
            // replaced by a hint naming the setting's Source.
            builder.AddAttribute(35, "disabled", setting.ReadOnly);
            builder.AddAttribute(36, "data-autosubmit");
            foreach (var option in definition.Allowed)
            {
                builder.OpenElement(37, "option");
                builder.AddAttribute(38, "value", option);
                // Only the option equal to the stored value is marked selected. A stored value
                // missing from Allowed leaves none marked, and the browser shows the first option.
                builder.AddAttribute(39, "selected", option == setting.Value);
                // Label turns codes such as auto, light, dark, EUR and USD into Italian text.
                // Other values pass through with surrounding quotes removed.
                builder.AddContent(40, Label(option));
                builder.CloseElement();
            }

            builder.CloseElement();
            if (setting.ReadOnly)
            {
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "hint");
                builder.AddContent(43, "Fissato da ");
                builder.AddContent(44, setting.Source);
                builder.AddMarkupContent(45, ": si cambia lì.");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(46, "<button class=\"btn btn-small\" type=\"submit\">Salva</button>");
            }

            builder.CloseElement();
        }

        builder.AddMarkupContent(47, "<p class=\"hint\">Gli importi in dollari usano il cambio del giorno, che arriva con i dati di mercato. Fino ad allora restano in euro.</p>");
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one block per broker in _brokers: key status rows, an optional permissions row, a key
    /// form or a hint explaining why there is none, then the entrusted capital, its split among
    /// strategies, and the capital form.
    /// </summary>
    private void RenderAccounts(RenderTreeBuilder builder)
    {
        builder.OpenElement(49, "section");
        builder.AddAttribute(50, "class", "panel");
        builder.AddAttribute(51, "id", "conti");
        builder.AddMarkupContent(52, "<h2>Conti e chiavi</h2>\r\n    ");
        builder.AddMarkupContent(53, "<p class=\"hint\">In questa fase uso solo denaro finto: il simulatore interno è sempre acceso e, con le chiavi dei conti di prova, le strategie passano ai conti di prova dei broker. Le chiavi di conti veri non servono e non vanno inserite.</p>");
        foreach (var setup in _brokers)
        {
            builder.OpenElement(54, "h3");
            builder.AddContent(55, setup.Title);
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n        ");
            builder.OpenElement(57, "dl");
            builder.AddAttribute(58, "class", "facts");
            foreach (var key in setup.Keys)
            {
                builder.OpenElement(59, "dt");
                builder.AddContent(60, key.Label);
                builder.CloseElement();
                builder.OpenElement(61, "dd");
                // KeyState reports each secret as not set, coming from environment variables, or
                // set, followed by a lowercased date when one is known.
                builder.AddContent(62, KeyState(key.Status));
                builder.CloseElement();
            }

            // The property pattern checks in one step that State is non-null and that KeyCheckedAt
            // has a value, binding both. An account that has never had its key checked gets no
            // permissions row.
            if (setup.State is { KeyCheckedAt: { } checkedAt } state)
            {
                // KeyCanWithdraw is nullable, so comparing it to true treats an unknown answer as
                // "no withdrawals". Withdrawal wins over trading: true shows the red replacement
                // warning whatever KeyCanTrade says; otherwise KeyCanTrade true gives trade
                // without withdrawal, and false or null gives read-only.
                var canWithdraw = state.KeyCanWithdraw == true;
                builder.AddMarkupContent(63, "<dt>Permessi</dt>\r\n                ");
                builder.OpenElement(64, "dd");
                // A null value omits the class attribute entirely, so only the withdrawal warning
                // gets the loss styling.
                builder.AddAttribute(65, "class", canWithdraw ? "loss" : null);
                builder.AddContent(66, canWithdraw
                    ? "Permette i prelievi: va sostituita, intanto niente nuovi acquisti"
                    : state.KeyCanTrade == true ? "Legge e fa ordini, nessun prelievo" : "Solo lettura");
                builder.AddContent(67, " (verificati ");
                // Inline lowercases the first letter of the formatted date so it reads naturally
                // after "verificati" inside the parentheses.
                builder.AddContent(68, Inline(Format.ShortDate(checkedAt, Shell.Now, Shell.Zone, true)));
                builder.AddContent(69, ")");
                builder.CloseElement();
            }

            builder.CloseElement();
            // Three exclusive cases decide what follows the facts list: demo mode shows a hint,
            // any key from the environment shows another hint, and only otherwise is the key form
            // rendered.
            if (Shell.IsDemo)
            {
                builder.AddMarkupContent(70, "<p class=\"hint\">Nella modalità dimostrativa chiavi e capitale non si cambiano.</p>");
            }
            else if (setup.Keys.Any(k => k.Status.FromEnvironment))
            {
                builder.AddMarkupContent(71, "<p class=\"hint\">Le chiavi arrivano dalle variabili d'ambiente e valgono più di quelle salvate qui: si cambiano nella configurazione del container.</p>");
            }
            else
            {
                builder.OpenElement(72, "form");
                builder.AddAttribute(73, "method", "post");
                builder.AddAttribute(74, "action", "/azioni/chiavi/" + setup.Broker);
                builder.AddAttribute(75, "class", "form");
                builder.AddAttribute(76, "autocomplete", "off");
                builder.OpenComponent<AntiforgeryToken>(77);
                builder.CloseComponent();
                // One password-type input per key field, all marked required, so the browser
                // refuses to post a partial set. maxlength caps each at 512 characters on the
                // browser side.
                foreach (var key in setup.Keys)
                {
                    builder.OpenElement(78, "label");
                    builder.AddAttribute(79, "for", "k-" + key.Name);
                    builder.AddContent(80, key.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(81, "\r\n                    ");
                    builder.OpenElement(82, "input");
                    builder.AddAttribute(83, "id", "k-" + key.Name);
                    builder.AddAttribute(84, "name", key.Name);
                    builder.AddAttribute(85, "type", "password");
                    builder.AddAttribute(86, "autocomplete", "off");
                    builder.AddAttribute(87, "spellcheck", "false");
                    builder.AddAttribute(88, "maxlength", "512");
                    builder.AddAttribute(89, "required");
                    builder.CloseElement();
                }

                builder.AddMarkupContent(90, "<button class=\"btn\" type=\"submit\">Verifica e salva</button>");
                builder.CloseElement();
                builder.AddMarkupContent(91, "\r\n            ");
                builder.AddMarkupContent(92, "<p class=\"hint\">Non le rimostro mai. Prima di salvarle chiedo al broker cosa possono fare: una chiave che permette i prelievi la rifiuto. Dopo il salvataggio il motore riparte da solo, in pochi secondi.</p>");
                // The remove form appears only when at least one of this broker's keys reports
                // IsSet. In this branch none of them comes from the environment.
                if (setup.Keys.Any(k => k.Status.IsSet))
                {
                    builder.OpenElement(93, "form");
                    builder.AddAttribute(94, "method", "post");
                    builder.AddAttribute(95, "action", "/azioni/chiavi/" + setup.Broker + "/togli");
                    builder.AddAttribute(96, "class", "form-inline");
                    builder.OpenComponent<AntiforgeryToken>(97);
                    builder.CloseComponent();
                    builder.OpenElement(98, "button");
                    builder.AddAttribute(99, "class", "btn btn-small");
                    builder.AddAttribute(100, "type", "submit");
                    // The data-confirm text names the broker through Short, so the prompt reads
                    // for example "Tolgo le chiavi di OKX?".
                    builder.AddAttribute(101, "data-confirm", "Tolgo le chiavi di " + setup.Short + "? Le posizioni sul conto di prova restano lì, ma il bot non le segue più finché non le rimetti.");
                    builder.AddContent(102, "Togli le chiavi");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.OpenElement(103, "h4");
            builder.AddContent(104, "Capitale affidato a ");
            builder.AddContent(105, setup.Short);
            builder.CloseElement();
            // The amount is always shown in euro. When the entrusted currency is not EUR, the
            // original-currency amount and the rate are appended; for a USD entry the line reads
            // "<euro amount>, cioè <dollar amount> al cambio di <rate>, deciso ...".
            if (setup.Entrusted is { } entrusted)
            {
                builder.OpenElement(106, "p");
                builder.AddContent(107, Format.Money(entrusted.AmountEur, "EUR", false, 2));
                builder.AddContent(108, entrusted.Currency == "EUR"
                    ? ""
                    : ", cioè " + Format.Money(entrusted.Amount, entrusted.Currency, false, 2) + " al cambio di " + Format.Quantity(entrusted.FxRate));
                builder.AddContent(109, ", deciso ");
                builder.AddContent(110, Inline(Format.ShortDate(entrusted.At, Shell.Now, Shell.Zone, true)));
                builder.AddContent(111, " da ");
                builder.AddContent(112, entrusted.ChangedBy);
                builder.AddContent(113, ".");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(114, "p");
                builder.AddContent(115, "Nessun capitale affidato: le strategie di ");
                builder.AddContent(116, setup.Short);
                builder.AddContent(117, " osservano soltanto.");
                builder.CloseElement();
            }

            // The list is skipped when no strategy is tied to the broker, so an empty ul is never
            // emitted.
            if (setup.Strategies.Count > 0)
            {
                builder.OpenElement(118, "ul");
                builder.AddAttribute(119, "class", "plain");
                foreach (var strategy in setup.Strategies)
                {
                    builder.OpenElement(120, "li");
                    builder.AddContent(121, StrategyNames.Label(strategy.Strategy, true));
                    builder.AddContent(122, ": quota ");
                    // Share is multiplied by 100 before formatting with zero decimals, so a share
                    // of 0.25 is passed as 25 and shown as a whole percentage.
                    builder.AddContent(123, Format.Percent(strategy.Share * 100m, 0, false));
                    builder.AddContent(124, ", capitale ");
                    builder.AddContent(125, Format.Money(strategy.Capital, strategy.Currency, false, 2));
                    builder.AddMarkupContent(126, ", liquidità ");
                    builder.AddContent(127, Format.Money(strategy.Cash, strategy.Currency, false, 2));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Only outside demo mode can the capital be changed. The form posts a single euro
            // field to /azioni/capitale/{broker}.
            if (!Shell.IsDemo)
            {
                builder.OpenElement(128, "form");
                builder.AddAttribute(129, "method", "post");
                builder.AddAttribute(130, "action", "/azioni/capitale/" + setup.Broker);
                builder.AddAttribute(131, "class", "form-inline");
                builder.OpenComponent<AntiforgeryToken>(132);
                builder.CloseComponent();
                builder.AddMarkupContent(133, "\r\n                ");
                builder.OpenElement(134, "label");
                builder.AddAttribute(135, "for", "euro-" + setup.Broker);
                builder.AddContent(136, "Nuovo importo in euro");
                builder.CloseElement();
                builder.AddMarkupContent(137, "\r\n                ");
                builder.OpenElement(138, "input");
                builder.AddAttribute(139, "id", "euro-" + setup.Broker);
                builder.AddAttribute(140, "name", "euro");
                builder.AddAttribute(141, "inputmode", "decimal");
                builder.AddAttribute(142, "autocomplete", "off");
                // The input is prefilled with the current euro amount when capital exists and left
                // empty otherwise. Because it is required, an empty box cannot be posted from the
                // browser.
                builder.AddAttribute(143, "value", setup.Entrusted is { } current ? Format.Quantity(current.AmountEur) : "");
                builder.AddAttribute(144, "required");
                builder.CloseElement();
                // With real money in play a raise is confirmed as for the limits (Forms.RaiseRefusalAsync).
                if (_anyLive)
                    builder.AddMarkupContent(145, "<label>Per alzarlo scrivi: <code>confermo più rischio con soldi veri</code><input name=\"frase\" autocomplete=\"off\"></label><label>Password<input name=\"password\" type=\"password\" autocomplete=\"current-password\"></label><label>Codice a sei cifre (se attivo)<input name=\"codice\" inputmode=\"numeric\" autocomplete=\"one-time-code\"></label>");
                builder.AddMarkupContent(145, "\r\n                ");
                builder.AddMarkupContent(146, "<button class=\"btn btn-small\" type=\"submit\">Salva</button>");
                builder.CloseElement();
                builder.AddMarkupContent(147, "\r\n            ");
                builder.OpenElement(148, "p");
                builder.AddAttribute(149, "class", "hint");
                builder.AddContent(150, "Si divide tra le strategie del conto secondo le quote");
                // Only the alpaca block mentions conversion to dollars at the daily ECB rate; for
                // any other broker the clause is empty.
                builder.AddContent(151, setup.Broker == "alpaca" ? ", in dollari al cambio BCE del giorno" : "");
                builder.AddMarkupContent(152, ". Ridurlo non vende nulla: se una strategia ha investito più di quanto le resterebbe, aspetto che venda.");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the rules for changing limits. Outside demo mode it renders the limits form, the PDT
    /// switch and the scenarios editor; in demo mode it renders a plain read-only list of the
    /// limits.
    /// </summary>
    private void RenderRisk(RenderTreeBuilder builder)
    {
        builder.OpenElement(154, "section");
        builder.AddAttribute(155, "class", "panel");
        builder.AddAttribute(156, "id", "rischio");
        builder.AddMarkupContent(157, "<h2>Rischio</h2>\r\n    ");
        builder.OpenElement(158, "p");
        builder.AddAttribute(159, "class", "note");
        builder.AddMarkupContent(160, "I limiti valgono per tutte le strategie insieme. Abbassarli è sempre possibile. ");
        // The second sentence depends on _anyLive, which LoadAsync sets from whether any strategy
        // is at the live stage.
        builder.AddContent(161, _anyLive
            ? "Una strategia usa soldi veri: per alzarne uno servono la frase e la password."
            : "Finché nessuna strategia usa soldi veri, puoi anche alzarli.");
        builder.CloseElement();
        if (!Shell.IsDemo)
        {
            builder.OpenElement(162, "form");
            builder.AddAttribute(163, "method", "post");
            builder.AddAttribute(164, "action", "/azioni/rischio/limiti");
            builder.AddAttribute(165, "class", "form-grid limits-form");
            builder.OpenComponent<AntiforgeryToken>(166);
            builder.CloseComponent();
            // Every limit becomes an input named by its key, so the single form posts all limits
            // together to /azioni/rischio/limiti. Read-only ones are still sent because readonly
            // inputs are submitted.
            foreach (var limit in _limits)
            {
                builder.OpenElement(167, "label");
                builder.AddContent(168, limit.Label);
                builder.OpenElement(169, "input");
                builder.AddAttribute(170, "name", limit.Key);
                builder.AddAttribute(171, "value", limit.Value);
                builder.AddAttribute(172, "inputmode", "decimal");
                builder.AddAttribute(173, "autocomplete", "off");
                builder.AddAttribute(174, "readonly", limit.ReadOnly);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The confirmation phrase, password and optional six-digit code fields are added only
            // when some strategy uses real money. Without live strategies, the form posts just the
            // limit values.
            if (_anyLive)
            {
                builder.OpenElement(175, "label");
                builder.AddContent(176, "Per alzare un limite scrivi: ");
                builder.OpenElement(177, "code");
                builder.AddContent(178, "confermo più rischio con soldi veri");
                builder.CloseElement();
                builder.AddMarkupContent(179, "<input name=\"frase\" autocomplete=\"off\">");
                builder.CloseElement();
                builder.AddMarkupContent(180, "\r\n                ");
                builder.AddMarkupContent(181, "<label>Password<input name=\"password\" type=\"password\" autocomplete=\"current-password\"></label>\r\n                ");
                builder.AddMarkupContent(182, "<label>Codice a sei cifre (se attivo)<input name=\"codice\" inputmode=\"numeric\" autocomplete=\"one-time-code\"></label>");
            }

            builder.AddMarkupContent(183, "<button class=\"btn\" type=\"submit\">Salva i limiti</button>");
            builder.CloseElement();
            builder.AddMarkupContent(184, "\r\n        ");
            builder.AddMarkupContent(185, "<h3>Protezione day trade</h3>\r\n        ");
            builder.OpenElement(186, "form");
            builder.AddAttribute(187, "method", "post");
            // The PDT guard has its own form posting valore to /azioni/rischio/ followed by the
            // guard's setting key.
            builder.AddAttribute(188, "action", "/azioni/rischio/" + RiskSettings.PdtGuard.Key);
            builder.AddAttribute(189, "class", "form-inline");
            builder.OpenComponent<AntiforgeryToken>(190);
            builder.CloseComponent();
            builder.AddMarkupContent(191, "\r\n            ");
            builder.AddMarkupContent(192, "<label for=\"pdt\">Per un conto Alpaca sotto i 25.000 $: al massimo 3 operazioni aperte e chiuse in giornata ogni 5 sedute.</label>\r\n            ");
            builder.OpenElement(193, "select");
            builder.AddAttribute(194, "id", "pdt");
            builder.AddAttribute(195, "name", "valore");
            builder.AddAttribute(196, "data-autosubmit");
            builder.OpenElement(197, "option");
            builder.AddAttribute(198, "value", "off");
            builder.AddAttribute(199, "selected", _pdt == "off");
            builder.AddContent(200, "Spenta");
            builder.CloseElement();
            builder.AddMarkupContent(201, "\r\n                ");
            builder.OpenElement(202, "option");
            builder.AddAttribute(203, "value", "on");
            builder.AddAttribute(204, "selected", _pdt == "on");
            builder.AddContent(205, "Accesa");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(206, "\r\n            ");
            // The Salva button sits inside noscript, so it shows only when scripting is off. With
            // scripting on, submitting relies on whatever handles the data-autosubmit attribute on
            // the select.
            builder.AddMarkupContent(207, "<noscript><button class=\"btn btn-small\" type=\"submit\">Salva</button></noscript>");
            builder.CloseElement();
            builder.AddMarkupContent(208, "\r\n        ");
            builder.AddMarkupContent(209, "<h3>Scenari «Se succedesse domani»</h3>\r\n        ");
            builder.OpenElement(210, "form");
            builder.AddAttribute(211, "method", "post");
            // Scenarios post their whole text as one valore field to /azioni/rischio/ followed by
            // the scenarios setting key.
            builder.AddAttribute(212, "action", "/azioni/rischio/" + Scenarios.Setting.Key);
            builder.AddAttribute(213, "class", "form");
            builder.OpenComponent<AntiforgeryToken>(214);
            builder.CloseComponent();
            builder.AddMarkupContent(215, "\r\n            ");
            // Each line is description; crypto change %; US stocks change %; dollar-against-euro
            // change %, separated by semicolons. The example "-20; 0; 0" means crypto down 20%
            // with the other two unchanged.
            builder.AddMarkupContent(216, "<label for=\"scenari\">Uno per riga: descrizione; variazione delle crypto %; delle azioni USA %; del dollaro sull'euro %. Per esempio «Le crypto perdono il 20% in un giorno; -20; 0; 0».</label>\r\n            ");
            builder.OpenElement(217, "textarea");
            builder.AddAttribute(218, "id", "scenari");
            builder.AddAttribute(219, "name", "valore");
            builder.AddAttribute(220, "rows", "5");
            builder.AddAttribute(221, "spellcheck", "false");
            builder.AddContent(222, _scenarios);
            builder.CloseElement();
            builder.AddMarkupContent(223, "\r\n            ");
            builder.AddMarkupContent(224, "<button class=\"btn\" type=\"submit\">Salva gli scenari</button>");
            builder.CloseElement();
        }
        else
        {
            // Demo branch: labels and stored values as a definition list, with no inputs at all.
            builder.OpenElement(225, "dl");
            builder.AddAttribute(226, "class", "facts");
            foreach (var limit in _limits)
            {
                builder.OpenElement(227, "dt");
                builder.AddContent(228, limit.Label);
                builder.CloseElement();
                builder.OpenElement(229, "dd");
                builder.AddContent(230, limit.Value);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows Telegram token and chat status, delivery state of the notification queue, setup or
    /// removal forms depending on demo mode and environment configuration, the periodic-status
    /// choice, and the heartbeat address with its last results.
    /// </summary>
    private void RenderTelegram(RenderTreeBuilder builder)
    {
        builder.OpenElement(232, "section");
        builder.AddAttribute(233, "class", "panel");
        builder.AddAttribute(234, "id", "telegram");
        builder.AddMarkupContent(235, "<h2>Telegram e segnale di vita</h2>\r\n    ");
        builder.AddMarkupContent(236, "<p class=\"hint\">Su Telegram ti scrivo il riepilogo del mattino, ogni acquisto e vendita con il risultato, gli avvisi di rischio, i blocchi e gli errori. Dalla stessa chat accetto /stato, /posizioni, /oggi, /pausa, /riprendi, /ferma (con conferma) e /aiuto; da altre chat nessun comando. Soldi veri, limiti e chiavi non si cambiano da Telegram.</p>\r\n    ");
        builder.OpenElement(237, "dl");
        builder.AddAttribute(238, "class", "facts");
        builder.AddMarkupContent(239, "<dt>Token del bot</dt>");
        builder.OpenElement(240, "dd");
        builder.AddContent(241, KeyState(_telegramToken));
        builder.CloseElement();
        builder.AddMarkupContent(242, "\r\n        ");
        builder.AddMarkupContent(243, "<dt>Chat</dt>");
        builder.OpenElement(244, "dd");
        builder.AddContent(245, KeyState(_telegramChat));
        builder.CloseElement();
        builder.AddMarkupContent(246, "\r\n        ");
        builder.AddMarkupContent(247, "<dt>Ultimo messaggio partito</dt>");
        builder.OpenElement(248, "dd");
        // The null-conditional chain makes a missing summary and a summary without any sent
        // message both show "Nessuno".
        builder.AddContent(249, _queue?.LastSentAt is { } sentAt
            ? Format.ShortDate(sentAt, Shell.Now, Shell.Zone, true)
            : "Nessuno");
        builder.CloseElement();
        // The waiting row appears when any of the three counters is positive. Pending is always
        // printed inside it, so Pending 0 and Retrying 2 reads "0 in coda, 2 da ritentare".
        if (_queue is { } queue && (queue.Pending > 0 || queue.Retrying > 0 || queue.GaveUp > 0))
        {
            builder.AddMarkupContent(250, "<dt>In attesa</dt>");
            builder.OpenElement(251, "dd");
            builder.AddContent(252, queue.Pending);
            builder.AddContent(253, " in coda");
            builder.AddContent(254, queue.Retrying > 0 ? $", {queue.Retrying} da ritentare" : "");
            builder.AddContent(255, queue.GaveUp > 0 ? $", {queue.GaveUp} non partiti" : "");
            builder.CloseElement();
        }

        if (_queue?.LastError is { } lastError)
        {
            builder.AddMarkupContent(256, "<dt>Ultimo errore</dt>");
            builder.OpenElement(257, "dd");
            builder.AddAttribute(258, "class", "loss");
            builder.AddContent(259, lastError);
            builder.CloseElement();
        }

        builder.CloseElement();
        // As with broker keys, demo mode shows a hint. Either value coming from the environment
        // replaces the form with a hint. Only otherwise are the token and chat inputs offered.
        if (Shell.IsDemo)
        {
            builder.AddMarkupContent(260, "<p class=\"hint\">Nella modalità dimostrativa Telegram non si usa.</p>");
        }
        else if (_telegramToken.FromEnvironment || _telegramChat.FromEnvironment)
        {
            builder.AddMarkupContent(261, "<p class=\"hint\">Token e chat arrivano dalle variabili d'ambiente: si cambiano nella configurazione del container.</p>");
        }
        else
        {
            builder.OpenElement(262, "form");
            builder.AddAttribute(263, "method", "post");
            builder.AddAttribute(264, "action", "/azioni/telegram");
            builder.AddAttribute(265, "class", "form");
            builder.AddAttribute(266, "autocomplete", "off");
            builder.OpenComponent<AntiforgeryToken>(267);
            builder.CloseComponent();
            builder.AddMarkupContent(268, "\r\n            ");
            builder.AddMarkupContent(269, "<label for=\"tg-token\">Token del bot (da @BotFather)</label>\r\n            <input id=\"tg-token\" name=\"token\" type=\"password\" autocomplete=\"off\" spellcheck=\"false\" maxlength=\"200\" required>\r\n            ");
            builder.AddMarkupContent(270, "<label for=\"tg-chat\">Numero della chat</label>\r\n            <input id=\"tg-chat\" name=\"chat\" inputmode=\"numeric\" autocomplete=\"off\" spellcheck=\"false\" maxlength=\"40\" required>\r\n            ");
            builder.AddMarkupContent(271, "<button class=\"btn\" type=\"submit\">Prova e salva</button>");
            builder.CloseElement();
            builder.AddMarkupContent(272, "\r\n        ");
            builder.AddMarkupContent(273, "<p class=\"hint\">Prima di salvarli mando un messaggio di prova: se non parte, non salvo nulla. Il token non lo rimostro mai.</p>");
        }

        // The test-message form needs both token and chat set and is hidden in demo mode. It can
        // appear even when the values come from the environment.
        if (!Shell.IsDemo && _telegramToken.IsSet && _telegramChat.IsSet)
        {
            builder.OpenElement(274, "form");
            builder.AddAttribute(275, "method", "post");
            builder.AddAttribute(276, "action", "/azioni/telegram/prova");
            builder.AddAttribute(277, "class", "form-inline");
            builder.OpenComponent<AntiforgeryToken>(278);
            builder.CloseComponent();
            builder.AddMarkupContent(279, "<button class=\"btn btn-small\" type=\"submit\">Manda un messaggio di prova</button>");
            builder.CloseElement();
            // Removal is offered only when neither value comes from the environment, since
            // removing stored values would not affect environment-supplied ones.
            if (!_telegramToken.FromEnvironment && !_telegramChat.FromEnvironment)
            {
                builder.OpenElement(280, "form");
                builder.AddAttribute(281, "method", "post");
                builder.AddAttribute(282, "action", "/azioni/telegram/togli");
                builder.AddAttribute(283, "class", "form-inline");
                builder.OpenComponent<AntiforgeryToken>(284);
                builder.CloseComponent();
                builder.AddMarkupContent(285, "<button class=\"btn btn-small\" type=\"submit\" data-confirm=\"Tolgo token e chat? Non ti scrivo più su Telegram finché non li rimetti.\">Togli Telegram</button>");
                builder.CloseElement();
            }
        }

        builder.AddMarkupContent(286, "<h3>Stato periodico</h3>\r\n    ");
        builder.OpenElement(287, "form");
        builder.AddAttribute(288, "method", "post");
        // The periodic status uses the generic settings endpoint, like the appearance forms, with
        // ritorno pointing back at the #telegram fragment.
        builder.AddAttribute(289, "action", "/azioni/impostazioni/" + SettingsStore.TelegramStatus.Key);
        builder.AddAttribute(290, "class", "form-inline");
        builder.OpenComponent<AntiforgeryToken>(291);
        builder.CloseComponent();
        builder.AddMarkupContent(292, "\r\n        <input type=\"hidden\" name=\"ritorno\" value=\"/impostazioni#telegram\">\r\n        ");
        builder.OpenElement(293, "label");
        builder.AddAttribute(294, "for", "tg-status");
        builder.AddContent(295, SettingsStore.TelegramStatus.Label);
        builder.CloseElement();
        builder.AddMarkupContent(296, "\r\n        ");
        builder.OpenElement(297, "select");
        builder.AddAttribute(298, "id", "tg-status");
        builder.AddAttribute(299, "name", "valore");
        // Disabled when the setting is fixed elsewhere or in demo mode. A disabled select does not
        // submit its valore field.
        builder.AddAttribute(300, "disabled", _telegramStatus.ReadOnly || Shell.IsDemo);
        builder.AddAttribute(301, "data-autosubmit");
        foreach (var option in SettingsStore.TelegramStatus.Allowed)
        {
            builder.OpenElement(302, "option");
            builder.AddAttribute(303, "value", option);
            builder.AddAttribute(304, "selected", option == _telegramStatus.Value);
            // hourly and daily get their own text. Every other allowed value, including the
            // default "never", is labelled Mai.
            builder.AddContent(305, option switch
            {
                "hourly" => "Ogni ora",
                "daily" => "Ogni sera alle 20:00",
                _ => "Mai",
            });
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(306, "\r\n        ");
        builder.AddMarkupContent(307, "<button class=\"btn btn-small\" type=\"submit\">Salva</button>");
        builder.CloseElement();
        builder.AddMarkupContent(308, "\r\n\r\n    ");
        builder.AddMarkupContent(309, "<h3>Segnale di vita</h3>\r\n    ");
        builder.AddMarkupContent(310, "<p class=\"hint\">Facoltativo. Se metti l'indirizzo di un servizio di controllo esterno (per esempio healthchecks.io), lo chiamo ogni minuto. Quando le chiamate si fermano è quel servizio ad avvisarti: è l'unico modo per sapere che il bot è spento quando è spento.</p>\r\n    ");
        builder.OpenElement(311, "dl");
        builder.AddAttribute(312, "class", "facts");
        builder.AddMarkupContent(313, "<dt>Indirizzo</dt>");
        builder.OpenElement(314, "dd");
        // When the Telegram service reports a heartbeat from the startup configuration, that
        // source is named. Otherwise the stored HEARTBEAT_URL secret status is shown. A null
        // Telegram service also takes the second path.
        builder.AddContent(315, Host.Services.Telegram?.ConfiguredHeartbeat != null
            ? "Dalla configurazione d'avvio (TORLEFEN_HEARTBEAT_URL)"
            : KeyState(_heartbeat));
        builder.CloseElement();
        // Last successful call and last error come from the live Telegram service, so both rows
        // disappear when the service is absent. The "since start" wording reflects that LastOk is
        // null until the first success.
        if (Host.Services.Telegram is { } telegram)
        {
            builder.AddMarkupContent(316, "<dt>Ultima chiamata riuscita</dt>");
            builder.OpenElement(317, "dd");
            builder.AddContent(318, telegram.Heartbeat.LastOk is { } lastOk
                ? Format.ShortDate(lastOk, Shell.Now, Shell.Zone, true)
                : "Nessuna da quando il bot è partito");
            builder.CloseElement();
            if (telegram.Heartbeat.LastError is { } heartbeatError)
            {
                builder.AddMarkupContent(319, "<dt>Ultimo errore</dt>");
                builder.OpenElement(320, "dd");
                builder.AddAttribute(321, "class", "loss");
                builder.AddContent(322, heartbeatError);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        // The property pattern is false when the Telegram service is null, so the address form
        // appears only when that service exists, the page is not in demo mode, and no address came
        // from the startup configuration.
        if (!Shell.IsDemo && Host.Services.Telegram is { ConfiguredHeartbeat: null })
        {
            builder.OpenElement(323, "form");
            builder.AddAttribute(324, "method", "post");
            builder.AddAttribute(325, "action", "/azioni/segnale-di-vita");
            builder.AddAttribute(326, "class", "form-inline");
            builder.AddAttribute(327, "autocomplete", "off");
            builder.OpenComponent<AntiforgeryToken>(328);
            builder.CloseComponent();
            builder.AddMarkupContent(329, "\r\n            ");
            builder.AddMarkupContent(330, "<label for=\"hb-url\">Indirizzo</label>\r\n            <input id=\"hb-url\" name=\"indirizzo\" type=\"url\" autocomplete=\"off\" spellcheck=\"false\" maxlength=\"500\" placeholder=\"https://hc-ping.com/…\" required>\r\n            ");
            builder.AddMarkupContent(331, "<button class=\"btn btn-small\" type=\"submit\">Prova e salva</button>");
            builder.CloseElement();
            // The remove form is shown only when a stored address exists.
            if (_heartbeat.IsSet)
            {
                builder.OpenElement(332, "form");
                builder.AddAttribute(333, "method", "post");
                builder.AddAttribute(334, "action", "/azioni/segnale-di-vita/togli");
                builder.AddAttribute(335, "class", "form-inline");
                builder.OpenComponent<AntiforgeryToken>(336);
                builder.CloseComponent();
                builder.AddMarkupContent(337, "<button class=\"btn btn-small\" type=\"submit\">Togli il segnale di vita</button>");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the market-data collector state or why it is off, a table of source states, a link to
    /// the data-quality report, and the editor for central-bank meeting dates.
    /// </summary>
    private void RenderData(RenderTreeBuilder builder)
    {
        builder.OpenElement(339, "section");
        builder.AddAttribute(340, "class", "panel");
        builder.AddAttribute(341, "id", "dati");
        builder.AddMarkupContent(342, "<h2>Dati</h2>");
        var marketData = Host.Services.MarketData;
        // A null MarketData service selects between two explanations: demo mode, or collection
        // switched off by configuration.
        if (marketData is null)
        {
            builder.OpenElement(343, "p");
            builder.AddAttribute(344, "class", "note");
            builder.AddContent(345, Shell.IsDemo
                ? "Nella modalità dimostrativa i dati di mercato non si scaricano."
                : "La raccolta dei dati di mercato è spenta (TORLEFEN_MARKET_DATA).");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(346, "dl");
            builder.AddAttribute(347, "class", "facts");
            builder.AddMarkupContent(348, "<dt>Prezzi crypto in diretta</dt>");
            builder.OpenElement(349, "dd");
            builder.AddContent(350, marketData.LiveConnected ? "collegati" : "non collegati");
            builder.CloseElement();
            builder.AddMarkupContent(351, "\r\n            ");
            builder.AddMarkupContent(352, "<dt>Ultimo giro dello storico</dt>");
            builder.OpenElement(353, "dd");
            // A null LastHistoryRun is shown as "in progress or not done yet", since this code
            // cannot tell those two apart.
            builder.AddContent(354, marketData.LastHistoryRun is { } lastRun
                ? Format.ShortDate(lastRun, Shell.Now, Shell.Zone, true)
                : "in corso o non ancora fatto");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_sources.Count > 0)
        {
            builder.AddMarkupContent(355, "<h3>Fonti</h3>\r\n        ");
            builder.OpenElement(356, "div");
            builder.AddAttribute(357, "class", "table-wrap");
            builder.OpenElement(358, "table");
            builder.AddAttribute(359, "class", "table");
            builder.AddMarkupContent(360, "<thead><tr><th scope=\"col\">Fonte</th><th scope=\"col\">Stato</th><th scope=\"col\">Ultima risposta</th><th scope=\"col\">Note</th></tr></thead>\r\n                ");
            builder.OpenElement(361, "tbody");
            foreach (var source in _sources)
            {
                builder.OpenElement(362, "tr");
                builder.OpenElement(363, "td");
                builder.AddContent(364, SourceName(source.Source));
                builder.CloseElement();
                builder.AddMarkupContent(365, "\r\n                            ");
                builder.OpenElement(366, "td");
                // Status is decided in order: a disabled source is "spenta" whatever its error, an
                // enabled one without error is "attiva", and otherwise it is "in errore".
                builder.AddContent(367, !source.Enabled ? "spenta" : source.LastError == null ? "attiva" : "in errore");
                builder.CloseElement();
                builder.AddMarkupContent(368, "\r\n                            ");
                builder.OpenElement(369, "td");
                builder.AddAttribute(370, "class", "nowrap");
                builder.AddContent(371, source.LastSuccessAt is { } lastSuccess
                    ? Format.ShortDate(lastSuccess, Shell.Now, Shell.Zone, true)
                    : "—");
                builder.CloseElement();
                builder.AddMarkupContent(372, "\r\n                            ");
                builder.OpenElement(373, "td");
                // The notes cell prefers the last error over the plain note, so an erroring source
                // hides its note until the error clears.
                builder.AddContent(374, source.LastError ?? source.Note);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Inside raw markup the ampersand must be written as &amp; to keep the query string
        // days=30 intact in the href.
        builder.AddMarkupContent(375, "<p class=\"hint\"><a href=\"/api/data/quality?format=md&amp;days=30\">Rapporto sulla qualità dei dati degli ultimi 30 giorni</a></p>\r\n\r\n    ");
        builder.AddMarkupContent(376, "<h3>Riunioni di Fed e BCE</h3>\r\n    ");
        builder.OpenElement(377, "form");
        builder.AddAttribute(378, "method", "post");
        builder.AddAttribute(379, "action", "/azioni/impostazioni/" + SettingsStore.CentralBankMeetings.Key);
        builder.AddAttribute(380, "class", "form");
        builder.OpenComponent<AntiforgeryToken>(381);
        builder.CloseComponent();
        builder.AddMarkupContent(382, "\r\n        <input type=\"hidden\" name=\"ritorno\" value=\"/impostazioni#dati\">\r\n        ");
        builder.AddMarkupContent(383, "<label for=\"riunioni\">Un giorno di decisione per riga, per esempio «FED 2027-01-27» o «BCE 2027-02-04». Aggiungi le date del nuovo anno quando le banche le pubblicano.</label>\r\n        ");
        builder.OpenElement(384, "textarea");
        builder.AddAttribute(385, "id", "riunioni");
        builder.AddAttribute(386, "name", "valore");
        builder.AddAttribute(387, "rows", "8");
        builder.AddAttribute(388, "spellcheck", "false");
        // A readonly textarea is still submitted, so the form still posts the stored text when the
        // setting is fixed elsewhere.
        builder.AddAttribute(389, "readonly", _meetings.ReadOnly);
        builder.AddContent(390, _meetings.Value);
        builder.CloseElement();
        builder.AddMarkupContent(391, "\r\n        ");
        builder.AddMarkupContent(392, "<button class=\"btn\" type=\"submit\">Salva l'elenco</button>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Demo mode shows only a hint. Otherwise the section has the password change form, either the
    /// form to turn off the second factor or the steps to turn it on, and the logout form.
    /// </summary>
    private void RenderSecurity(RenderTreeBuilder builder)
    {
        builder.OpenElement(394, "section");
        builder.AddAttribute(395, "class", "panel");
        builder.AddAttribute(396, "id", "sicurezza");
        builder.AddMarkupContent(397, "<h2>Sicurezza</h2>");
        if (Shell.IsDemo)
        {
            builder.AddMarkupContent(398, "<p class=\"hint\">Nella modalità dimostrativa password e secondo fattore non si cambiano.</p>");
        }
        else
        {
            builder.AddMarkupContent(399, "<h3>Password</h3>\r\n        ");
            builder.OpenElement(400, "form");
            builder.AddAttribute(401, "method", "post");
            builder.AddAttribute(402, "action", "/azioni/password");
            builder.AddAttribute(403, "class", "form");
            builder.OpenComponent<AntiforgeryToken>(404);
            builder.CloseComponent();
            builder.AddMarkupContent(405, "\r\n            ");
            builder.AddMarkupContent(406, "<label for=\"attuale\">Password attuale</label>\r\n            <input id=\"attuale\" name=\"attuale\" type=\"password\" autocomplete=\"current-password\" required>\r\n            ");
            builder.AddMarkupContent(407, "<label for=\"nuova\">Nuova password</label>\r\n            ");
            builder.OpenElement(408, "input");
            builder.AddAttribute(409, "id", "nuova");
            builder.AddAttribute(410, "name", "nuova");
            builder.AddAttribute(411, "type", "password");
            builder.AddAttribute(412, "autocomplete", "new-password");
            // minlength only makes the browser refuse shorter input before posting. Both
            // new-password fields share the same minimum from Passwords.MinimumLength.
            builder.AddAttribute(413, "minlength", Passwords.MinimumLength);
            builder.AddAttribute(414, "required");
            builder.CloseElement();
            builder.AddMarkupContent(415, "\r\n            ");
            builder.AddMarkupContent(416, "<label for=\"conferma\">Scrivila di nuovo</label>\r\n            ");
            builder.OpenElement(417, "input");
            builder.AddAttribute(418, "id", "conferma");
            builder.AddAttribute(419, "name", "conferma");
            builder.AddAttribute(420, "type", "password");
            builder.AddAttribute(421, "autocomplete", "new-password");
            builder.AddAttribute(422, "minlength", Passwords.MinimumLength);
            builder.AddAttribute(423, "required");
            builder.CloseElement();
            builder.AddMarkupContent(424, "\r\n            ");
            builder.AddMarkupContent(425, "<button class=\"btn\" type=\"submit\">Cambia password</button>");
            builder.CloseElement();
            builder.AddMarkupContent(426, "<h3>Secondo fattore</h3>");
            // _hasSecondFactor comes from the signed-in user's claims in LoadAsync. Turning it off
            // asks for both the password and a current six-digit code.
            if (_hasSecondFactor)
            {
                builder.AddMarkupContent(427, "<p>Attivo: all'accesso chiedo anche il codice dell'app. Servirà anche per attivare i soldi veri.</p>\r\n            ");
                builder.OpenElement(428, "form");
                builder.AddAttribute(429, "method", "post");
                builder.AddAttribute(430, "action", "/azioni/due-fattori/disattiva");
                builder.AddAttribute(431, "class", "form");
                builder.OpenComponent<AntiforgeryToken>(432);
                builder.CloseComponent();
                builder.AddMarkupContent(433, "\r\n                ");
                builder.AddMarkupContent(434, "<label for=\"password-2fa\">Per disattivarlo: password</label>\r\n                <input id=\"password-2fa\" name=\"password\" type=\"password\" autocomplete=\"current-password\" required>\r\n                ");
                // pattern and maxlength together limit the code to exactly six digits on the
                // browser side.
                builder.AddMarkupContent(435, "<label for=\"codice-2fa\">Codice dell'app</label>\r\n                <input id=\"codice-2fa\" name=\"codice\" inputmode=\"numeric\" autocomplete=\"one-time-code\" pattern=\"[0-9]{6}\" maxlength=\"6\" required>\r\n                ");
                builder.AddMarkupContent(436, "<button class=\"btn\" type=\"submit\">Disattiva il secondo fattore</button>");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(437, "<p>Facoltativo: un codice di sei cifre da un'app di autenticazione (per esempio quella del tuo gestore di password), oltre alla password.</p>\r\n            ");
                builder.OpenElement(438, "ol");
                builder.AddAttribute(439, "class", "steps");
                builder.OpenElement(440, "li");
                builder.AddContent(441, "Nell'app scegli \"aggiungi con chiave\" e scrivi questa chiave: ");
                builder.OpenElement(442, "code");
                builder.AddAttribute(443, "class", "secret");
                // _draft and _draftUri are filled in LoadAsync only when the user has no second
                // factor and the page is not in demo mode, which is exactly when this branch runs.
                builder.AddContent(444, _draft);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(445, "\r\n                ");
                builder.OpenElement(446, "li");
                builder.AddContent(447, "Oppure, se l'app accetta un indirizzo, usa: ");
                builder.OpenElement(448, "code");
                builder.AddAttribute(449, "class", "secret");
                builder.AddContent(450, _draftUri);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(451, "\r\n                ");
                builder.AddMarkupContent(452, "<li>Scrivi qui il codice che l'app mostra.</li>");
                builder.CloseElement();
                builder.AddMarkupContent(453, "\r\n            ");
                builder.OpenElement(454, "form");
                builder.AddAttribute(455, "method", "post");
                builder.AddAttribute(456, "action", "/azioni/due-fattori/attiva");
                builder.AddAttribute(457, "class", "form");
                builder.OpenComponent<AntiforgeryToken>(458);
                builder.CloseComponent();
                builder.AddMarkupContent(459, "\r\n                ");
                builder.AddMarkupContent(460, "<label for=\"codice\">Codice</label>\r\n                <input id=\"codice\" name=\"codice\" inputmode=\"numeric\" autocomplete=\"one-time-code\" pattern=\"[0-9]{6}\" maxlength=\"6\" required>\r\n                ");
                builder.AddMarkupContent(461, "<button class=\"btn\" type=\"submit\">Attiva il secondo fattore</button>");
                builder.CloseElement();
            }

            // Logout is an antiforgery-protected POST to /azioni/esci rather than a link, so
            // following a plain link cannot sign the user out.
            builder.OpenElement(462, "form");
            builder.AddAttribute(463, "method", "post");
            builder.AddAttribute(464, "action", "/azioni/esci");
            builder.AddAttribute(465, "class", "form-inline");
            builder.OpenComponent<AntiforgeryToken>(466);
            builder.CloseComponent();
            builder.OpenElement(467, "button");
            builder.AddAttribute(468, "class", "btn");
            builder.AddAttribute(469, "type", "submit");
            builder.OpenComponent<Icon>(470);
            builder.AddComponentParameter(471, "Name", "logout");
            builder.AddComponentParameter(472, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(473, "Esci");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Lists the platform, database description, data folder, secret-key description, time zone id
    /// and version, with a hint on where database settings change, followed by the backup schedule,
    /// a manual backup button and the backup list.
    /// </summary>
    private void RenderSystem(RenderTreeBuilder builder)
    {
        // Any platform other than Docker is labelled "Desktop (Windows)" and gets the config.toml
        // hint below.
        var isDocker = Host.Config.Platform == PlatformKind.Docker;
        builder.OpenElement(475, "section");
        builder.AddAttribute(476, "class", "panel");
        builder.AddAttribute(477, "id", "sistema");
        builder.AddMarkupContent(478, "<h2>Sistema</h2>\r\n    ");
        builder.OpenElement(479, "dl");
        builder.AddAttribute(480, "class", "facts");
        builder.AddMarkupContent(481, "<dt>Piattaforma</dt>");
        builder.OpenElement(482, "dd");
        builder.AddContent(483, isDocker ? "Docker" : "Desktop (Windows)");
        builder.CloseElement();
        builder.AddMarkupContent(484, "\r\n        ");
        builder.AddMarkupContent(485, "<dt>Database</dt>");
        builder.OpenElement(486, "dd");
        // When no database configuration exists, the null-conditional yields null and AddContent
        // renders nothing in that cell.
        builder.AddContent(487, Host.Config.Db?.Describe());
        builder.CloseElement();
        builder.AddMarkupContent(488, "\r\n        ");
        builder.AddMarkupContent(489, "<dt>Cartella dei dati</dt>");
        builder.OpenElement(490, "dd");
        builder.AddContent(491, Host.Config.Data.Root);
        builder.CloseElement();
        builder.AddMarkupContent(492, "\r\n        ");
        builder.AddMarkupContent(493, "<dt>Chiave dei segreti</dt>");
        builder.OpenElement(494, "dd");
        builder.AddContent(495, Host.Config.SecretKey.Description);
        builder.CloseElement();
        builder.AddMarkupContent(496, "\r\n        ");
        builder.AddMarkupContent(497, "<dt>Fuso orario</dt>");
        builder.OpenElement(498, "dd");
        builder.AddContent(499, Host.Config.TimeZone.Id);
        builder.CloseElement();
        builder.AddMarkupContent(500, "\r\n        ");
        builder.AddMarkupContent(501, "<dt>Versione</dt>");
        builder.OpenElement(502, "dd");
        builder.AddContent(503, TorlefenInfo.Version);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(504, "\r\n    ");
        builder.OpenElement(505, "p");
        builder.AddAttribute(506, "class", "hint");
        if (isDocker)
        {
            builder.AddMarkupContent(507, "Motore e connessione del database si cambiano solo nella configurazione del container.\r\n");
        }
        else
        {
            builder.AddMarkupContent(508, "Motore e connessione del database stanno in config.toml, nella cartella dei dati. Lo spostamento su un altro database arriva con l'applicazione desktop.\r\n");
        }

        builder.CloseElement();
        builder.AddMarkupContent(509, "\r\n\r\n    ");
        builder.AddMarkupContent(510, "<h3>Salvataggi</h3>\r\n    ");
        builder.OpenElement(511, "p");
        builder.AddAttribute(512, "class", "hint");
        builder.AddContent(513, "Ogni notte alle 03:30 e prima di ogni aggiornamento dello schema. Tengo gli ultimi ");
        builder.AddContent(514, 14);
        builder.AddContent(515, ".");
        builder.CloseElement();
        builder.AddMarkupContent(516, "\r\n    ");
        builder.OpenElement(517, "form");
        builder.AddAttribute(518, "method", "post");
        builder.AddAttribute(519, "action", "/azioni/salvataggio");
        builder.AddAttribute(520, "class", "form-inline");
        builder.OpenComponent<AntiforgeryToken>(521);
        builder.CloseComponent();
        builder.OpenElement(522, "button");
        builder.AddAttribute(523, "class", "btn");
        builder.AddAttribute(524, "type", "submit");
        builder.OpenComponent<Icon>(525);
        builder.AddComponentParameter(526, "Name", "database");
        builder.AddComponentParameter(527, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(528, "Salva adesso");
        builder.CloseElement();
        builder.CloseElement();
        // Each backup row shows when it was taken, its reason text, and its name in a code
        // element.
        if (_backups.Count > 0)
        {
            builder.OpenElement(529, "div");
            builder.AddAttribute(530, "class", "table-wrap");
            builder.OpenElement(531, "table");
            builder.AddAttribute(532, "class", "table");
            builder.AddMarkupContent(533, "<thead><tr><th scope=\"col\">Quando</th><th scope=\"col\">Perché</th><th scope=\"col\">Cartella</th></tr></thead>\r\n                ");
            builder.OpenElement(534, "tbody");
            foreach (var backup in _backups)
            {
                builder.OpenElement(535, "tr");
                builder.OpenElement(536, "td");
                builder.AddAttribute(537, "class", "nowrap");
                builder.AddContent(538, Format.ShortDate(backup.TakenAt, Shell.Now, Shell.Zone, true));
                builder.CloseElement();
                builder.OpenElement(539, "td");
                builder.AddContent(540, backup.Reason);
                builder.CloseElement();
                builder.OpenElement(541, "td");
                builder.OpenElement(542, "code");
                builder.AddContent(543, backup.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows up to the 50 loaded changes, or a note when there are none. The key is shown raw,
    /// while old and new values go through Label.
    /// </summary>
    private void RenderHistory(RenderTreeBuilder builder)
    {
        builder.OpenElement(545, "section");
        builder.AddAttribute(546, "class", "panel");
        builder.AddAttribute(547, "id", "modifiche");
        builder.AddMarkupContent(548, "<h2>Registro delle modifiche</h2>");
        if (_history.Count == 0)
        {
            builder.AddMarkupContent(549, "<p class=\"note\">Nessuna modifica finora.</p>");
        }
        else
        {
            builder.OpenElement(550, "div");
            builder.AddAttribute(551, "class", "table-wrap");
            builder.OpenElement(552, "table");
            builder.AddAttribute(553, "class", "table");
            builder.AddMarkupContent(554, "<thead><tr><th scope=\"col\">Quando</th><th scope=\"col\">Voce</th><th scope=\"col\">Prima</th><th scope=\"col\">Dopo</th><th scope=\"col\">Chi</th></tr></thead>\r\n                ");
            builder.OpenElement(555, "tbody");
            foreach (var change in _history)
            {
                builder.OpenElement(556, "tr");
                builder.OpenElement(557, "td");
                builder.AddAttribute(558, "class", "nowrap");
                builder.AddContent(559, Format.ShortDate(change.At, Shell.Now, Shell.Zone, true));
                builder.CloseElement();
                builder.OpenElement(560, "td");
                builder.AddContent(561, change.Key);
                builder.CloseElement();
                builder.OpenElement(562, "td");
                // Label shows a null old value, such as for a setting's first change, as a dash.
                builder.AddContent(563, Label(change.OldValue));
                builder.CloseElement();
                builder.OpenElement(564, "td");
                builder.AddContent(565, Label(change.NewValue));
                builder.CloseElement();
                builder.OpenElement(566, "td");
                builder.AddContent(567, change.ChangedBy);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Overrides the base component's load hook and fills every field the render methods read. The
    /// lists here are appended to, so the method is meant to run once per instance. Most awaits run
    /// one after another against the same cancellation token.
    /// </summary>
    protected override async Task LoadAsync()
    {
        // Tying queries to RequestAborted lets a dropped request stop the remaining database work.
        var ct = HttpContext?.RequestAborted ?? CancellationToken.None;
        var services = Host.Services;

        // Theme is added before Currency, which fixes the order of the two appearance forms.
        _appearance.Add(await services.Settings.GetAsync(SettingsStore.Theme.Key, ct));
        _appearance.Add(await services.Settings.GetAsync(SettingsStore.Currency.Key, ct));
        _history = await services.Settings.HistoryAsync(limit: 50, cancellationToken: ct);
        _meetings = await services.Settings.GetAsync(SettingsStore.CentralBankMeetings.Key, ct);
        // A new SourceStateStore is built for each load over the shared database and the injected
        // clock.
        _sources = await new SourceStateStore(services.Db, Clock).ListAsync(ct);
        // Each limit is read separately, so a limit fixed by another source keeps its ReadOnly
        // flag for the form.
        foreach (var definition in RiskSettings.Limits)
        {
            var value = await services.Settings.GetAsync(definition.Key, ct);
            _limits.Add(new LimitField(definition.Key, definition.Label, value.Value, value.ReadOnly));
        }

        // Only the Value of these two settings is kept, so their read-only state is not shown on
        // the page.
        _pdt = (await services.Settings.GetAsync(RiskSettings.PdtGuard.Key, ct)).Value;
        _scenarios = (await services.Settings.GetAsync(Scenarios.Setting.Key, ct)).Value;

        // Se una strategia usa soldi veri, alzare un limite chiede anche la frase e la password.
        var stages = services.Trading?.Stages
            ?? new StageBook(services.Db, Clock, TradingConsent.None, (_, _, _) => Task.FromResult(false));
        // When the trading service is absent, the fallback StageBook is built over the same
        // database with TradingConsent.None and a callback that always returns false, so the
        // live-money question is still answered from stored data.
        _anyLive = await stages.AnyLiveAsync(cancellationToken: ct);
        // Backups are listed synchronously, without the cancellation token.
        _backups = services.Backups.List();
        _telegramToken = await services.Secrets.StatusAsync("TELEGRAM_BOT_TOKEN", ct);
        _telegramChat = await services.Secrets.StatusAsync("TELEGRAM_CHAT_ID", ct);
        _heartbeat = await services.Secrets.StatusAsync("HEARTBEAT_URL", ct);
        _telegramStatus = await services.Settings.GetAsync(SettingsStore.TelegramStatus.Key, ct);
        // The queue summary is requested only when the Telegram service exists; otherwise it stays
        // null.
        _queue = services.Telegram is { } telegram ? await telegram.Sender.SummaryAsync(ct) : null;

        // Chiavi e capitale dei conti di prova: qui si legge soltanto lo stato.
        var ledger = new Ledger(services.Db, Clock);
        // Capital and Reconciler share one Ledger instance, and Capital also receives an FxStore
        // for the euro conversion shown in the capital line.
        var capital = new Capital(services.Db, Clock, ledger, new FxStore(services.Db, Clock));
        var reconciler = new Reconciler(services.Db, Clock, ledger);
        (string Broker, string Title, string Short)[] brokers =
        [
            ("okx", "OKX Europe · conto demo", "OKX"),
            ("alpaca", "Alpaca · conto di prova (paper)", "Alpaca"),
        ];
        // Each tuple gives the broker code, the heading and the short name. The code must match
        // what TradingService.KeyFields, the accounts table and the /azioni/chiavi and
        // /azioni/capitale endpoints use.
        foreach (var (broker, title, name) in brokers)
        {
            var keys = new List<BrokerKey>();
            // KeyFields yields name and label pairs. Each secret status is awaited one after
            // another.
            foreach (var (key, label) in TradingService.KeyFields(broker))
            {
                keys.Add(new BrokerKey(key, label, await services.Secrets.StatusAsync(key, ct)));
            }

            // Looks up the id of the broker's account in the demo environment, passing the broker
            // code as parameter @b. The cast to Guid? makes the no-row result distinguishable as
            // null.
            var account = await services.Db.ReadAsync(s => s.FirstOrDefaultAsync(
                "SELECT id FROM accounts WHERE broker = @b AND environment = 'demo'",
                r => (Guid?)r.Id("id"), ("b", broker)), ct);
            // Without a demo account the state stays null, and RenderAccounts then skips the
            // permissions row.
            var state = account is { } accountId ? await reconciler.StateAsync(accountId, ct) : null;
            // EntrustedAsync and StrategiesAsync run in argument order before the record is built,
            // so each broker's setup is complete before the next broker is read.
            _brokers.Add(new BrokerSetup(
                broker, title, name, keys, state,
                await capital.EntrustedAsync(broker, ct),
                await capital.StrategiesAsync(broker, ct)));
        }

        // HasSecondFactor reads the flag from the signed-in principal, so it reflects the state at
        // sign-in or the last claims refresh.
        _hasSecondFactor = CurrentUser.HasSecondFactor(HttpContext!.User);
        if (!_hasSecondFactor && !Shell.IsDemo)
        {
            // La chiave in attesa di conferma resta legata alla sessione.
            var secret = Drafts.For(CurrentUser.Session(HttpContext!.User));
            // The same secret encoded as Base32 text, which the first step shows for manual entry.
            _draft = Base32.Encode(secret);
            // Same secret as a URI for apps that accept one, with issuer "Torlefen" and account
            // "admin".
            _draftUri = Totp.Uri("Torlefen", "admin", secret);
        }
    }

    /// <summary>
    /// Set in LoadAsync. It adds the confirmation fields to the capital and limits forms and picks
    /// the risk note's second sentence.
    /// </summary>
    private bool _anyLive;
    /// <summary>
    /// Set from the user's claims in LoadAsync. It picks which second-factor form RenderSecurity
    /// shows.
    /// </summary>
    private bool _hasSecondFactor;

    // Il codice in attesa di conferma viene dalla memoria del server legata alla sessione: non sta
    // nell'indirizzo della pagina né nel database.
    private string? _draft;
    /// <summary>
    /// otpauth-style address carrying the same secret, shown for apps that accept one. Like _draft,
    /// it stays null when the branch in LoadAsync does not run.
    /// </summary>
    private string? _draftUri;

    /// <summary>
    /// Turns the errore code into a sentence. Codes not listed here, and a missing code, go to
    /// PasswordMessages.For, whose result decides whether the alert appears at all.
    /// </summary>
    private string? ErrorText => Errore switch
    {
        "codice" => "Il codice non è giusto. Controlla l'ora del telefono e riprova con il codice che vedi adesso.",
        "segreto" => "La chiave è scaduta: ricarica la pagina e aggiungi di nuovo Torlefen nell'app.",
        "salvataggio" => "Il salvataggio non è riuscito. Controlla lo spazio libero nella cartella dei dati.",
        "impostazione" => "Questa impostazione non si può cambiare così.",
        "riunioni" => "L'elenco delle riunioni non è valido: una riga per riunione, con FED o BCE e la data, per esempio «FED 2027-01-27».",
        "bot" => "Comando non ammesso nello stato attuale del bot.",
        "motore" => "Il motore di trading non è attivo (modalità dimostrativa o TORLEFEN_TRADING spento): qui non si cambia nulla.",
        "conto" => "Conto sconosciuto.",
        "ambiente" => "Le chiavi di questo conto arrivano dalle variabili d'ambiente: si cambiano nella configurazione del container.",
        "chiavi-vuote" => "Servono tutti i campi della chiave.",
        "chiavi-rifiutate" => "Il broker non ha accettato la chiave, o non ha risposto. Controlla di aver copiato la chiave del conto di prova e riprova. Non ho salvato nulla.",
        "prelievo" => "Questa chiave permette i prelievi: non la salvo. Creane una senza il permesso di prelievo.",
        "sola-lettura" => "Questa chiave può solo leggere: per lavorare sul conto di prova serve anche il permesso di fare ordini. Non l'ho salvata.",
        "importo" => "Scrivi un importo in euro, per esempio 4000 o 1.500,50.",
        "cambio" => "Manca ancora il cambio euro/dollaro della BCE: lo scarico ogni giorno, riprova più tardi.",
        "capitale" => "Una strategia ha investito più di quanto le resterebbe: potrò ridurre il capitale quando avrà venduto.",
        "limite" => "Un limite non è valido: controlla che ogni valore sia un numero dentro il suo intervallo.",
        "ordine-limiti" => "Il dimezzamento sul calo dal massimo deve venire prima dell'interruttore, e la perdita di un giorno non può superare quella di una settimana.",
        "frase-rischio" => "Una strategia usa soldi veri: per aggiungere rischio scrivi la frase «confermo più rischio con soldi veri». Non ho cambiato nulla.",
        "password-rischio" => "Password o codice non corretti. Dopo cinque tentativi sbagliati devi aspettare 15 minuti. Non ho cambiato nulla.",
        "retrocessione-rischio" => "Una strategia con soldi veri ha una condizione di retrocessione in corso: "
                                 + "finché dura non si aggiunge rischio. Non ho cambiato nulla.",
        "telegram-rifiutato" => "Telegram non ha accettato token o chat, o non ha risposto: il messaggio di prova non è partito e non ho salvato nulla. Controlla il token di @BotFather e il numero della chat.",
        "telegram-prova" => "Il messaggio di prova non è partito: controlla token e chat, o riprova tra poco.",
        "telegram-vuoto" => "Servono il token del bot e il numero della chat.",
        "telegram-ambiente" => "Token e chat arrivano dalle variabili d'ambiente: si cambiano nella configurazione del container.",
        "segnale" => "L'indirizzo non va bene: serve https:// (http solo nella rete di casa).",
        "segnale-fallito" => "Il servizio di controllo non ha risposto bene alla prova: non ho salvato l'indirizzo.",
        "scenari" => "Gli scenari non sono validi: una riga ciascuno, con descrizione e tre percentuali separate da punto e virgola.",
        _ => PasswordMessages.For(Errore),
    };

    /// <summary>Com'è messo un segreto: non impostato, dalle variabili d'ambiente o impostato, con la data.</summary>
    private string KeyState(SecretStatus? status) => status switch
    {
        null => "Non impostata",
        { FromEnvironment: true } => "Dalle variabili d'ambiente",
        { IsSet: true, UpdatedAt: { } at } => "Impostata " + Inline(Format.ShortDate(at, Shell.Now, Shell.Zone, true)),
        { IsSet: true } => "Impostata",
        _ => "Non impostata",
    };

    /// <summary>
    /// Lowercases only the first character so a formatted date can sit mid-sentence; for example
    /// "Ieri" becomes "ieri". An empty string is returned as is, because indexing its first
    /// character would throw.
    /// </summary>
    private static string Inline(string text) =>
        text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

    /// <summary>
    /// Maps stored source identifiers to readable names. An unknown identifier is shown unchanged,
    /// so a new source still appears in the table under its raw name.
    /// </summary>
    private static string SourceName(string source) => source switch
    {
        "okx" => "OKX Europe (crypto)",
        "alpaca" => "Alpaca (azioni, conto di prova)",
        "storico" => "Storico giornaliero delle crypto",
        "storico_azioni" => "Storico giornaliero delle azioni",
        "binance" => "Archivi Binance (ricerca)",
        "ecb" => "Cambi della BCE",
        "forexfactory" => "Calendario economico (Forex Factory)",
        "fred" => "Date dei dati USA (FRED)",
        "finnhub" => "Date delle trimestrali (Finnhub)",
        "central_banks" => "Riunioni di Fed e BCE",
        "alternative.me" => "Indice di paura e avidità",
        "cboe" => "VIX (Cboe)",
        "okx_derivatives" => "Funding e interesse aperto di BTC (OKX)",
        _ => source,
    };

    /// <summary>
    /// Maps known setting values to Italian labels and null to a dash. Any other value has every
    /// leading and trailing double quote removed by Trim, so a value stored as "0.05" in quotes
    /// displays as 0.05.
    /// </summary>
    private static string Label(string? value) => value switch
    {
        "auto" => "Come il sistema",
        "light" => "Chiaro",
        "dark" => "Scuro",
        "EUR" => "Euro (EUR)",
        "USD" => "Dollaro (USD)",
        "active" => "Attivo",
        "paused" => "In pausa",
        "stopped" => "Fermo",
        null => "—",
        _ => value.Trim('"'),
    };
}
