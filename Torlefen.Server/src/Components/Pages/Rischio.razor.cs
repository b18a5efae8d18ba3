/*
 * Builds the risk page from one RiskView snapshot and writes its markup by hand through the render
 * tree builder. LoadAsync fills three fields: the effective currency, the risk view, and a notice
 * derived from the error code in the query string. BuildRenderTree only reads those fields and
 * loads nothing itself, so it depends on LoadAsync having run first. The page offers post forms
 * that stop, close or restart the bot; each goes to its own action endpoint and carries a hidden
 * return path to this page. Small static helpers handle icons, time formatting, CSS numbers and
 * fixed labels.
 */
using System.Globalization;
using Torlefen.Core;
using Torlefen.Risk;
using Torlefen.Server.Components;
using Torlefen.Trading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Rischio: the emergency lever for the bot, blocks already in force, the
/// current limits as argument rather than as tooltip, the drawdown curve
/// and the scenario the protections answer. Everything is mechanical: a
/// human asks, reads and confirms — the bot never widens a limit for
/// itself.
/// </summary>
[Route("/rischio")]
public class Rischio : LoadedComponent
{
    [Inject] private IClock Clock { get; set; } = null!;
    [Inject] private ShellData Shell { get; set; } = null!;
    /// <summary>
    /// Host.Services supplies the settings store and everything RiskView.LoadAsync reads; the page
    /// keeps no reference to them beyond LoadAsync.
    /// </summary>
    [Inject] private TorlefenHost Host { get; set; } = null!;

    /// <summary>The current request, source of the traveling session.</summary>
    [CascadingParameter] public HttpContext? HttpContext { get; set; }

    /// <summary>Outcome of the lever action, read from the query string.</summary>
    [SupplyParameterFromQuery(Name = "errore")]
    public string? Errore { get; set; }

    /// <summary>
    /// Starts as EUR and is replaced in LoadAsync by the effective currency; it is used only to
    /// format scenario amounts.
    /// </summary>
    private string _currency = "EUR";
    /// <summary>
    /// Null until LoadAsync finishes; BuildRenderTree dereferences it without a check.
    /// </summary>
    private RiskView? _view;
    /// <summary>
    /// Italian notice derived from Errore; null means no notice paragraph is rendered.
    /// </summary>
    private string? _message;

    protected override async Task LoadAsync()
    {
        // Uses the request's abort token so an abandoned request stops the settings and risk
        // loads; when no HttpContext is cascaded, the loads cannot be cancelled.
        var ct = HttpContext?.RequestAborted ?? CancellationToken.None;
        var services = Host.Services;
        // The stored currency setting is only a fallback: Shell.Effective receives it and returns
        // the currency the page shows.
        var fallback = await services.Settings.GetAsync(SettingsStore.Currency.Key, ct);
        _currency = Shell.Effective(fallback.Value);

        // A single snapshot feeds every panel, so all figures on the page come from the same load;
        // the shell's time zone is passed along with the clock.
        _view = await RiskView.LoadAsync(services, Clock, Shell.Zone, ct);
        // Only the two known codes produce a message; any other value, including an absent
        // parameter, leaves _message null. Example: ?errore=file-stop yields the stop-file notice.
        _message = Errore switch
        {
            "file-stop" => "Il file STOP è ancora nella cartella dei dati: toglilo prima di ripartire.",
            "bot" => "Comando non ammesso nello stato attuale del bot.",
            _ => null,
        };
    }

    /// <summary>
    /// Sequence numbers are literals that increase in source order, which Blazor's diffing relies
    /// on. Each AddIcon call reserves its number plus the next two for the icon's parameters, which
    /// is why 6 is followed by 9. New elements need numbers that fit this order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title is a PageTitle component whose child content is a fragment writing fixed
        // markup.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Rischio · Torlefen")));
        builder.CloseComponent();

        // Copies the fields into locals once; the null-forgiving operator assumes LoadAsync has
        // already set _view.
        var view = _view!;
        var currency = _currency;
        var message = _message;

        // The error notice comes first, above the grid, and only when LoadAsync matched a known
        // code.
        if (message != null)
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "notice notice-loss");
            builder.AddAttribute(5, "role", "status");
            AddIcon(builder, 6, "alert", 16);
            builder.AddContent(9, message);
            builder.CloseElement();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "risk-top");

        // Emergency lever.
        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "panel");
        builder.AddAttribute(14, "aria-labelledby", "interruttore");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "panel-head");
        builder.AddMarkupContent(17, "<h2 id=\"interruttore\">Interruttore d'emergenza</h2>\r\n            ");
        builder.OpenElement(18, "span");
        // Concatenating null adds nothing, so the class is "link-state " while active and
        // "link-state down" for paused, stopped or any other state.
        builder.AddAttribute(19, "class", "link-state " + (view.BotState == "active" ? null : "down"));
        builder.AddMarkupContent(20, "<span class=\"dot\"></span>");
        builder.AddContent(21, BotText(view.BotState));
        builder.CloseElement();
        builder.CloseElement();

        // This whole block appears only while the bot waits for a human restart. Inside it, the
        // trip sentence, the close-all sentence and the stop-file note each depend on their own
        // flag.
        if (view.WaitsForRestart)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "notice notice-attention");
            builder.AddAttribute(24, "role", "status");
            AddIcon(builder, 25, "alert", 16);
            builder.OpenElement(28, "span");
            if (view.Tripped.Count > 0)
            {
                builder.AddMarkupContent(29, "L'interruttore è scattato ");
                // Joins the world phrase of every tripped entry, so two trips read as "sui conti
                // veri e nel mondo simulato".
                builder.AddContent(30, string.Join(" e ", view.Tripped.Select(t => Where(t.World))));
                builder.AddContent(31, ": il calo dal massimo ha superato il ");
                // DrawdownStop is a fraction and is multiplied by 100 before formatting with no
                // decimals; 0.15 is passed as 15.
                builder.AddContent(32, Format.Percent(view.Limits.DrawdownStop * 100m, 0, false));
                builder.AddContent(33, ". ");
            }
            // A full stop blocks all strategies. Any other state here means only the tripped
            // worlds wait and the rest keeps running.
            if (view.BotState == "stopped")
                builder.AddContent(34, "Il bot non apre posizioni e non vende per le strategie; gli stop di protezione restano attivi.");
            else
                builder.AddMarkupContent(35, "Lì non apro posizioni e non vendo per le strategie; gli stop di protezione restano attivi. Il resto continua a lavorare.");
            if (view.CloseAllPending)
                builder.AddMarkupContent(36, " Sta vendendo tutte le posizioni: ciò che è su un mercato chiuso parte all'apertura.");
            builder.CloseElement();
            builder.CloseElement();

            // The stop file must be removed by hand; while it exists, the restart button below is
            // disabled.
            if (view.StopFile)
                builder.AddMarkupContent(37, "<p class=\"note\">C'è il file <code>STOP</code> nella cartella dei dati: toglilo, poi conferma qui la ripartenza.</p>");

            // In demo mode the state text is shown but no form is rendered, so the demo page
            // offers no action.
            if (!Shell.IsDemo)
            {
                builder.OpenElement(38, "form");
                builder.AddAttribute(39, "method", "post");
                builder.AddAttribute(40, "action", "/azioni/bot/riattiva");
                builder.AddAttribute(41, "class", "form-inline");
                // Each form carries its own antiforgery token because each posts independently to
                // a different action endpoint.
                builder.OpenComponent<AntiforgeryToken>(42);
                builder.CloseComponent();
                // The hidden ritorno field names this page as the return path for the action.
                builder.AddMarkupContent(43, "\r\n                    <input type=\"hidden\" name=\"ritorno\" value=\"/rischio\">\r\n                    ");
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn");
                builder.AddAttribute(46, "type", "submit");
                // Blazor renders disabled only when the value is true, so the button is enabled
                // exactly when there is no stop file.
                builder.AddAttribute(47, "disabled", view.StopFile);
                // When a world has tripped, the confirmation text warns that restarting also
                // resets the peak the drawdown is measured from.
                builder.AddAttribute(48, "data-confirm", RestartText(view));
                builder.AddContent(49, "Riparti");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // The stop controls are hidden once the bot is stopped. Paused states, and tripped states
        // that are not stopped, still offer them alongside the restart form above.
        if (view.BotState != "stopped")
        {
            builder.AddMarkupContent(50, "<p>Con <strong>Ferma tutto</strong> annullo gli ordini in attesa e non apro nuove posizioni. Gli stop di protezione restano attivi, così quello che è aperto non rimane scoperto. Per ripartire serve la tua conferma, da qui.</p>");
            if (!Shell.IsDemo)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "choices");

                // There are two separate forms. The first only stops the bot; the second stops it
                // and sells at market, and its confirmation warns that this cannot be undone.
                builder.OpenElement(53, "form");
                builder.AddAttribute(54, "method", "post");
                builder.AddAttribute(55, "action", "/azioni/bot/ferma");
                builder.OpenComponent<AntiforgeryToken>(56);
                builder.CloseComponent();
                builder.AddMarkupContent(57, "<input type=\"hidden\" name=\"ritorno\" value=\"/rischio\">");
                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "class", "btn btn-danger-solid");
                builder.AddAttribute(60, "type", "submit");
                builder.AddAttribute(61, "data-confirm", "Ferma tutto: annullo gli ordini in attesa e non apro posizioni finché non riparti da qui. Gli stop restano. Confermi?");
                AddIcon(builder, 62, "stop", 18);
                builder.AddContent(65, "Ferma tutto");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(66, "\r\n                    ");

                builder.OpenElement(67, "form");
                builder.AddAttribute(68, "method", "post");
                builder.AddAttribute(69, "action", "/azioni/bot/chiudi");
                builder.OpenComponent<AntiforgeryToken>(70);
                builder.CloseComponent();
                builder.AddMarkupContent(71, "<input type=\"hidden\" name=\"ritorno\" value=\"/rischio\">");
                builder.AddMarkupContent(72, "<button class=\"btn btn-danger\" type=\"submit\" data-confirm=\"Ferma e chiudi: fermo tutto e vendo a mercato ogni posizione del bot. Ciò che è su un mercato chiuso parte all'apertura e intanto tiene il suo stop. Non si annulla. Confermi?\">Ferma e chiudi tutte le posizioni</button>");
                builder.CloseElement();

                builder.CloseElement();
            }
            // This note sits outside the demo check, so demo pages also mention the stop file.
            builder.AddMarkupContent(73, "<p class=\"note\">Anche un file chiamato <code>STOP</code> nella cartella dei dati ferma tutto entro un minuto.</p>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n    ");

        // Automatic blocks.
        builder.OpenElement(75, "section");
        builder.AddAttribute(76, "class", "panel");
        builder.AddAttribute(77, "aria-labelledby", "blocchi");
        builder.AddMarkupContent(78, "<h2 id=\"blocchi\">Blocchi automatici</h2>");
        // AnyBlock decides between the single all-clear line and the list; each list item below
        // still checks its own condition.
        if (!view.AnyBlock)
        {
            builder.OpenElement(79, "p");
            builder.AddAttribute(80, "class", "gain status-line");
            AddIcon(builder, 81, "check", 16);
            builder.AddContent(84, "Nessun blocco attivo");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(85, "ul");
            builder.AddAttribute(86, "class", "blocks");
            // One line per tripped world, with the trip moment when the state records one; without
            // it, that phrase is left empty.
            foreach (WorldRisk tripped in view.Tripped)
            {
                builder.OpenElement(87, "li");
                builder.AddAttribute(88, "class", "loss");
                AddIcon(builder, 89, "alert", 16);
                builder.AddContent(92, "Interruttore scattato ");
                builder.AddContent(93, Where(tripped.World));
                builder.AddContent(94, " ");
                builder.AddContent(95, tripped.State.TrippedAt is { } at ? "il " + Moment(at) : "");
                builder.AddContent(96, ": aspetta la tua conferma.");
                builder.CloseElement();
            }
            // A daily block is listed only while its end lies after the injected clock's current
            // time, so an expired block still stored in state is not shown.
            if (view.Risk.State.DailyBlockUntil is { } daily && daily > Clock.UtcNow)
            {
                builder.OpenElement(97, "li");
                AddIcon(builder, 98, "clock", 16);
                builder.AddContent(101, "Perdita del giorno oltre il limite: niente nuovi ingressi fino a ");
                builder.AddContent(102, Moment(daily));
                builder.AddContent(103, ".");
                builder.CloseElement();
            }
            // The weekly rule halves risk instead of blocking entries, and uses the same expiry
            // check against the clock.
            if (view.Risk.State.WeeklyHalvingUntil is { } weekly && weekly > Clock.UtcNow)
            {
                builder.OpenElement(104, "li");
                AddIcon(builder, 105, "clock", 16);
                builder.AddContent(108, "Perdita della settimana oltre il limite: rischio dimezzato fino a ");
                builder.AddContent(109, Moment(weekly));
                builder.AddContent(110, ".");
                builder.CloseElement();
            }
            // Drawdown is negative below the peak, so it is compared with the negated threshold:
            // with DrawdownHalf 0.10, a drawdown of -0.11 shows this line and -0.09 does not. The
            // line is skipped once the breaker has tripped, because the trip line then describes
            // the fall.
            if (view.Risk.Measures.Drawdown <= -view.Limits.DrawdownHalf && !view.Risk.State.Tripped)
            {
                builder.OpenElement(111, "li");
                AddIcon(builder, 112, "alert", 16);
                builder.AddContent(115, "Calo dal massimo oltre il ");
                builder.AddContent(116, Format.Percent(view.Limits.DrawdownHalf * 100m, 0, false));
                builder.AddContent(117, ": rischio dimezzato.");
                builder.CloseElement();
            }
            // Pause is listed as its own block because it stops new entries while stops and exits
            // continue.
            if (view.BotState == "paused")
            {
                builder.OpenElement(118, "li");
                AddIcon(builder, 119, "pause", 16);
                builder.AddContent(122, "Bot in pausa: niente nuovi ingressi, stop e uscite proseguono.");
                builder.CloseElement();
            }
            // A stop with no tripped world is shown as the manual stop; when worlds are tripped,
            // their lines stand in for it.
            if (view.BotState == "stopped" && view.Tripped.Count == 0)
            {
                builder.OpenElement(123, "li");
                builder.AddAttribute(124, "class", "loss");
                AddIcon(builder, 125, "stop", 16);
                builder.AddContent(128, "Ferma tutto acceso.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The definition list of calendar and day-trade protections follows the blocks whether or
        // not any block is active.
        builder.OpenElement(129, "dl");
        builder.AddAttribute(130, "class", "block-list");
        builder.AddMarkupContent(131, "<dt>Prossimo blocco in programma</dt>");
        // Calendar tuples hold start, end and description. Both times are shown in the shell's
        // zone, and the weekday is capitalised because Italian day names are lowercase.
        if (view.NextCalendarBlock is { } next)
        {
            builder.OpenElement(132, "dd");
            builder.OpenElement(133, "strong");
            builder.AddContent(134, Capital(Local(next.Item1, "dddd d MMMM")));
            builder.AddContent(135, ", dalle ");
            builder.AddContent(136, Local(next.Item1, "HH:mm"));
            builder.AddContent(137, " alle ");
            builder.AddContent(138, Local(next.Item2, "HH:mm"));
            builder.CloseElement();
            builder.OpenElement(139, "span");
            builder.AddContent(140, next.Item3);
            builder.AddContent(141, ": in quell'ora non apro posizioni.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The 14-day window in these texts is fixed wording; the view decides which blocks it
            // returns.
            builder.AddMarkupContent(142, "<dd><span>Nessun dato economico importante nei prossimi 14 giorni.</span></dd>");
        }
        builder.AddMarkupContent(143, "<dt>Ultimo blocco scattato</dt>");
        if (view.LastCalendarBlock is { } last)
        {
            builder.OpenElement(144, "dd");
            builder.OpenElement(145, "strong");
            builder.AddContent(146, Capital(Local(last.Item1, "dddd d MMMM")));
            builder.AddContent(147, ", dalle ");
            builder.AddContent(148, Local(last.Item1, "HH:mm"));
            builder.AddContent(149, " alle ");
            builder.AddContent(150, Local(last.Item2, "HH:mm"));
            builder.CloseElement();
            builder.OpenElement(151, "span");
            builder.AddContent(152, last.Item3);
            builder.AddContent(153, ".");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(154, "<dd><span>Nessuno negli ultimi 14 giorni.</span></dd>");
        }
        builder.AddMarkupContent(155, "<dt>Protezione day trade (azioni)</dt>\r\n            ");
        builder.OpenElement(156, "dd");
        builder.OpenElement(157, "span");
        // Only chooses between two fixed sentences; the numbers in them are plain text, not read
        // from the limits.
        builder.AddContent(158, view.PdtGuard
            ? "Accesa: al massimo 3 operazioni in giornata ogni 5 sedute."
            : "Spenta. Si accende in Impostazioni se il conto Alpaca vale meno di 25.000 $.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(159, "\r\n\r\n");

        // Limits.
        builder.OpenElement(160, "section");
        builder.AddAttribute(161, "class", "panel");
        builder.AddAttribute(162, "aria-labelledby", "limiti");
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "panel-head");
        builder.OpenElement(165, "h2");
        builder.AddAttribute(166, "id", "limiti");
        builder.AddContent(167, "I limiti ");
        builder.OpenElement(168, "span");
        builder.AddAttribute(169, "class", "note");
        builder.AddContent(170, "Valgono per tutte le strategie insieme");
        // Any world other than "real" is described as simulated.
        builder.AddContent(171, view.World == "real" ? ", sui conti veri" : ", nel mondo simulato");
        builder.AddContent(172, ". Si cambiano dalle ");
        builder.AddMarkupContent(173, "<a href=\"/impostazioni#rischio\">impostazioni</a>, mai da soli.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(174, "\r\n    ");
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "table-wrap");
        builder.OpenElement(177, "table");
        builder.AddAttribute(178, "class", "table limits");
        builder.AddMarkupContent(179, "<thead><tr><th scope=\"col\">Limite</th><th scope=\"col\" class=\"num\">Adesso</th><th scope=\"col\" class=\"wide\">Quanto ne sto usando</th><th scope=\"col\" class=\"num\">Soglia</th><th scope=\"col\" class=\"wide\">Se lo supero</th></tr></thead>\r\n            ");
        builder.OpenElement(180, "tbody");
        // Each row supplies preformatted strings. Usage is the only numeric field, and a row
        // without it leaves the usage cell empty.
        foreach (LimitRow row in view.Rows)
        {
            builder.OpenElement(181, "tr");
            builder.OpenElement(182, "th");
            builder.AddAttribute(183, "scope", "row");
            builder.AddContent(184, row.Label);
            builder.CloseElement();
            builder.AddMarkupContent(185, "\r\n                        ");
            builder.OpenElement(186, "td");
            builder.AddAttribute(187, "class", "num nowrap");
            builder.AddContent(188, row.Now);
            // The detail is joined to the value with a non-breaking space, so the parenthesis
            // never wraps onto its own line.
            if (row.Detail is { } detail)
            {
                builder.AddContent(189, "\u00A0");
                builder.OpenElement(190, "span");
                builder.AddAttribute(191, "class", "muted");
                builder.AddContent(192, "(");
                builder.AddContent(193, detail);
                builder.AddContent(194, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(195, "\r\n                        ");
            builder.OpenElement(196, "td");
            builder.AddAttribute(197, "class", "wide");
            if (row.Usage is { } usage)
            {
                builder.OpenElement(198, "span");
                // Usage is a fraction of the limit. At or above RiskLimits.WarningShare the bar
                // gets the high class; otherwise the null adds nothing to the class.
                builder.AddAttribute(199, "class", "usage " + (usage >= RiskLimits.WarningShare ? "high" : null));
                builder.AddAttribute(200, "role", "img");
                builder.AddAttribute(201, "aria-label", Format.Percent(usage * 100m, 0, false) + " del limite");
                builder.OpenElement(202, "span");
                // Css keeps a dot as the decimal separator whatever the culture, as CSS requires:
                // usage 0.4237 becomes "width: 42.37%".
                builder.AddAttribute(203, "style", "width: " + Css(usage * 100m) + "%");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(204, "\r\n                        ");
            builder.OpenElement(205, "td");
            builder.AddAttribute(206, "class", "num nowrap");
            builder.AddContent(207, row.Threshold);
            builder.CloseElement();
            builder.AddMarkupContent(208, "\r\n                        ");
            builder.OpenElement(209, "td");
            builder.AddAttribute(210, "class", "wide");
            builder.AddContent(211, row.Beyond);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(212, "\r\n\r\n");

        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "columns");

        // Drawdown curve.
        builder.OpenElement(215, "section");
        builder.AddAttribute(216, "class", "panel");
        builder.AddAttribute(217, "aria-labelledby", "calo");
        builder.AddMarkupContent(218, "<h2 id=\"calo\">Quanto è sceso dal massimo</h2>\r\n        ");
        builder.OpenElement(219, "p");
        builder.AddAttribute(220, "class", "note");
        builder.AddContent(221, "Ogni fotografia del patrimonio");
        builder.AddContent(222, view.Risk.State.PeakFrom is { } peakFrom ? " dal " + Local(peakFrom, "d MMMM") : " dall'avvio");
        builder.AddMarkupContent(223, ". A zero vuol dire che il portafoglio era al suo punto più alto.");
        builder.CloseElement();
        // A line needs at least two points; with fewer, the panel shows only the explanatory note.
        if (view.Drawdown.Count < 2)
        {
            builder.AddMarkupContent(224, "<p class=\"note\">Ancora troppo poche fotografie per disegnare la curva.</p>");
        }
        else
        {
            var points = view.Drawdown;
            // worst is the lowest, most negative drawdown; MinBy cannot return null here because
            // the list has at least two points.
            var worst = points.MinBy(p => p.Drawdown)!;
            // floor is the value drawn at the bottom of the chart: 20% below the worst point, but
            // never shallower than -1%. A worst of -0.05 gives -0.06. A worst of -0.002 gives
            // -0.0024, so -0.01 wins and tiny falls are not stretched to full height.
            var floor = Math.Min(-0.01m, worst.Drawdown * 1.2m);
            var first = points[0].At;
            // Time span in seconds from the first to the last point. It is at least one, so X
            // never divides by zero when both points share a timestamp.
            var span = Math.Max(1d, (points[points.Count - 1].At - first).TotalSeconds);

            // Maps a time onto x from 30 to 590 in the 600-wide viewBox, leaving 30 on the left
            // for tick labels; halfway through the span gives 310.
            string X(DateTimeOffset at) => Css((decimal)((at - first).TotalSeconds / span) * 560m + 30m);
            // Maps a drawdown onto y: zero sits on the axis at 10 and floor at 160. With floor
            // -0.06, a drawdown of -0.03 lands at 85.
            string Y(decimal drawdown) => Css(10m + drawdown / floor * 150m);

            // SVG point list in "x,y x,y" form, built once and reused by both the filled area and
            // the line.
            var line = string.Join(' ', points.Select(p => X(p.At) + "," + Y(p.Drawdown)));

            builder.OpenElement(225, "svg");
            builder.AddAttribute(226, "class", "drawdown");
            builder.AddAttribute(227, "viewBox", "0 0 600 190");
            builder.AddAttribute(228, "role", "img");
            builder.AddAttribute(229, "aria-label", "Calo dal massimo: il peggiore " + Format.Percent(worst.Drawdown * 100m, 2, false) + " il " + Local(worst.At, "d MMMM"));
            builder.AddMarkupContent(230, "<line x1=\"30\" x2=\"590\" y1=\"10\" y2=\"10\" class=\"axis\"></line>\r\n                ");
            builder.AddMarkupContent(231, "<text x=\"0\" y=\"14\" class=\"tick\">0%</text>\r\n                ");
            builder.OpenElement(232, "text");
            builder.AddAttribute(233, "x", "0");
            // The floor tick sits at 164, just under the y of 160 where floor is drawn, mirroring
            // the 0% tick at 14 under the axis at 10.
            builder.AddAttribute(234, "y", "164");
            builder.AddAttribute(235, "class", "tick");
            builder.AddContent(236, Format.Percent(floor * 100m, 1, false));
            builder.CloseElement();
            builder.AddMarkupContent(237, "\r\n                ");
            builder.OpenElement(238, "polygon");
            // The area starts on the zero axis at x 30, follows the curve, then returns to the
            // axis under the last point, closing the shape between curve and zero.
            builder.AddAttribute(239, "points", "30,10 " + line + " " + X(points[points.Count - 1].At) + ",10");
            builder.AddAttribute(240, "class", "area");
            builder.CloseElement();
            builder.AddMarkupContent(241, "\r\n                ");
            builder.OpenElement(242, "polyline");
            builder.AddAttribute(243, "points", line);
            builder.AddAttribute(244, "class", "line");
            builder.CloseElement();
            builder.AddMarkupContent(245, "\r\n                ");
            builder.OpenElement(246, "circle");
            // A dot marks the worst point using the same mappings as the curve.
            builder.AddAttribute(247, "cx", X(worst.At));
            builder.AddAttribute(248, "cy", Y(worst.Drawdown));
            builder.AddAttribute(249, "r", "4");
            builder.AddAttribute(250, "class", "dot");
            builder.CloseElement();
            builder.AddMarkupContent(251, "\r\n                ");
            builder.OpenElement(252, "text");
            builder.AddAttribute(253, "x", X(worst.At));
            // The label sits 16 units below the dot and is capped at 180 so it stays inside the
            // 190-high viewBox.
            builder.AddAttribute(254, "y", Css(Math.Min(180m, 26m + worst.Drawdown / floor * 150m)));
            builder.AddAttribute(255, "text-anchor", "middle");
            builder.AddAttribute(256, "class", "label");
            builder.AddContent(257, Format.Percent(worst.Drawdown * 100m, 2, false));
            builder.AddContent(258, " il ");
            builder.AddContent(259, Local(worst.At, "d MMM"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(260, "\r\n            ");
            builder.OpenElement(261, "p");
            builder.AddAttribute(262, "class", "note");
            // If the worst fall is under a fifth of the halving threshold, the thresholds lie far
            // beyond the drawn floor and are described as off-scale. With DrawdownHalf 0.10 the
            // cut is 0.02, so a worst of -0.015 takes this branch.
            if (-worst.Drawdown < view.Limits.DrawdownHalf / 5m)
            {
                builder.AddContent(263, "Le soglie del ");
                builder.AddContent(264, Format.Percent(view.Limits.DrawdownHalf * 100m, 0, false));
                builder.AddContent(265, " e del ");
                builder.AddContent(266, Format.Percent(view.Limits.DrawdownStop * 100m, 0, false));
                builder.AddMarkupContent(267, " sono fuori scala: il calo peggiore è rimasto sotto un quinto del limite.");
            }
            else
            {
                builder.AddContent(268, "A ");
                // Thresholds are negated here to match the negative values along the curve.
                builder.AddContent(269, Format.Percent(-view.Limits.DrawdownHalf * 100m, 0, false));
                builder.AddContent(270, " il rischio si dimezza, a ");
                builder.AddContent(271, Format.Percent(-view.Limits.DrawdownStop * 100m, 0, false));
                builder.AddContent(272, " il bot si ferma e aspetta te.");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(273, "\r\n    ");

        // Scenarios.
        builder.OpenElement(274, "section");
        builder.AddAttribute(275, "class", "panel");
        builder.AddAttribute(276, "aria-labelledby", "scenari");
        builder.AddMarkupContent(277, "<h2 id=\"scenari\">Se succedesse domani</h2>\r\n        ");
        builder.AddMarkupContent(278, "<p class=\"note\">Quanto perderei con le posizioni di adesso. Gli scenari si cambiano in <a href=\"/impostazioni#rischio\">Impostazioni</a>.</p>");
        // Without open positions, no scenario table is built.
        if (!view.HasPositions)
        {
            builder.AddMarkupContent(279, "<p class=\"note\">Nessuna posizione aperta: oggi nessuno scenario costerebbe nulla.</p>");
        }
        else
        {
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "table-wrap");
            builder.OpenElement(282, "table");
            builder.AddAttribute(283, "class", "table");
            builder.AddMarkupContent(284, "<thead><tr><th scope=\"col\">Scenario</th><th scope=\"col\" class=\"num\">Senza stop</th><th scope=\"col\" class=\"num\">Con gli stop</th></tr></thead>\r\n                    ");
            builder.OpenElement(285, "tbody");
            // Each row shows the loss without stops, formatted with Shell.Money in the loaded
            // currency, and its share multiplied by 100 with one decimal. The last cell shows
            // either "uguale" or an approximate loss with stops.
            foreach (ScenarioResult result in view.Scenarios)
            {
                builder.OpenElement(286, "tr");
                builder.OpenElement(287, "th");
                builder.AddAttribute(288, "scope", "row");
                builder.AddContent(289, result.Scenario.Label);
                builder.CloseElement();
                builder.AddMarkupContent(290, "\r\n                                ");
                builder.OpenElement(291, "td");
                builder.AddAttribute(292, "class", "num nowrap");
                builder.OpenElement(293, "strong");
                builder.AddContent(294, Shell.Money(result.WithoutStops, currency, false, 0));
                builder.CloseElement();
                builder.AddContent(295, " ");
                builder.OpenElement(296, "span");
                builder.AddAttribute(297, "class", "muted");
                builder.AddContent(298, "(");
                builder.AddContent(299, Format.Percent(result.WithoutStopsShare * 100m, 1, true));
                builder.AddContent(300, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(301, "\r\n                                ");
                builder.OpenElement(302, "td");
                builder.AddAttribute(303, "class", "num nowrap muted");
                // When SameWithStops is false and WithStops is null, GetValueOrDefault formats
                // zero.
                builder.AddContent(304, result.SameWithStops
                    ? "uguale"
                    : "circa " + Shell.Money(result.WithStops.GetValueOrDefault(), currency, false, 0));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(305, "\r\n            ");
            builder.OpenElement(306, "p");
            builder.AddAttribute(307, "class", "notice notice-attention");
            AddIcon(builder, 308, "alert", 16);
            builder.AddMarkupContent(311, "Gli stop non sono una garanzia: in un crollo improvviso il prezzo può saltarli. E nessuno stop protegge dal cambio.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(312, "\r\n\r\n");

        builder.OpenElement(313, "div");
        builder.AddAttribute(314, "class", "columns");

        // What the bot can never do.
        builder.OpenElement(315, "section");
        // A fixed list with no data behind it; none of these items is checked against the view.
        builder.AddAttribute(316, "aria-labelledby", "mai");
        builder.AddAttribute(317, "class", "plain");
        builder.AddMarkupContent(318, "<h2 id=\"mai\">Cosa il bot non può fare, mai</h2>\r\n        ");
        builder.OpenElement(319, "ul");
        builder.AddAttribute(320, "class", "never");
        builder.OpenElement(321, "li");
        AddIcon(builder, 322, "ban", 16);
        builder.AddContent(325, "Usare soldi presi in prestito o vendere allo scoperto");
        builder.CloseElement();
        builder.AddMarkupContent(326, "\r\n            ");
        builder.OpenElement(327, "li");
        AddIcon(builder, 328, "ban", 16);
        builder.AddContent(331, "Prelevare o spostare denaro: le chiavi dei conti non lo permettono");
        builder.CloseElement();
        builder.AddMarkupContent(332, "\r\n            ");
        builder.OpenElement(333, "li");
        AddIcon(builder, 334, "ban", 16);
        builder.AddContent(337, "Toccare posizioni che non ha aperto lui");
        builder.CloseElement();
        builder.AddMarkupContent(338, "\r\n            ");
        builder.OpenElement(339, "li");
        AddIcon(builder, 340, "ban", 16);
        builder.AddContent(343, "Passare ai soldi veri senza la tua conferma");
        builder.CloseElement();
        builder.AddMarkupContent(344, "\r\n            ");
        builder.OpenElement(345, "li");
        AddIcon(builder, 346, "ban", 16);
        builder.AddMarkupContent(349, "Rischiare di più per recuperare una perdita");
        builder.CloseElement();
        builder.AddMarkupContent(350, "\r\n            ");
        builder.OpenElement(351, "li");
        AddIcon(builder, 352, "ban", 16);
        builder.AddMarkupContent(355, "Comprare di più perché lo suggerisce una notizia o il modello");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(356, "\r\n    ");

        // Risk events.
        builder.OpenElement(357, "section");
        builder.AddAttribute(358, "aria-labelledby", "eventi");
        builder.AddAttribute(359, "class", "plain");
        builder.OpenElement(360, "div");
        builder.AddAttribute(361, "class", "panel-head");
        builder.AddMarkupContent(362, "<h2 id=\"eventi\">Eventi di rischio</h2>");
        // The heading row shows the empty note when there are no events; otherwise the list and
        // the diary link follow.
        if (view.Events.Count == 0)
            builder.AddMarkupContent(363, "<span class=\"note\">Nessun limite superato dall'avvio</span>");
        builder.CloseElement();
        if (view.Events.Count > 0)
        {
            builder.OpenElement(364, "dl");
            builder.AddAttribute(365, "class", "events");
            // Each event tuple is read as date (Item1), severity (Item3) and text (Item4).
            foreach (var ev in view.Events)
            {
                builder.OpenElement(366, "dt");
                builder.AddContent(367, Local(ev.Item1, "d MMMM"));
                builder.CloseElement();
                builder.AddMarkupContent(368, "\r\n                    ");
                builder.OpenElement(369, "dd");
                // Only critical and high severities get the loss colour; for anything else, the
                // null value leaves the class attribute out.
                builder.AddAttribute(370, "class", ev.Item3 is "critical" or "high" ? "loss" : null);
                builder.AddContent(371, ev.Item4);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(372, "\r\n            ");
            builder.AddMarkupContent(373, "<a href=\"/diario\">Vedi tutto nel diario</a>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses three consecutive sequence numbers starting at sequence: one for the component and one
    /// for each of its two parameters. Callers therefore skip two numbers after each call.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Any state other than active or paused, including an unknown one, reads as stopped.
    /// </summary>
    private static string BotText(string state) => state switch
    {
        "active" => "Il bot sta operando",
        "paused" => "In pausa",
        _ => "Fermo",
    };

    /// <summary>
    /// Only the exact string real maps to the real accounts; every other world is described as
    /// simulated.
    /// </summary>
    private static string Where(string world) => world == "real"
        ? "sui conti veri" : "nel mondo simulato";

    /// <summary>
    /// Mentions the peak reset only when at least one world has tripped.
    /// </summary>
    private static string RestartText(RiskView v) => v.Tripped.Count > 0
        ? "Riparti: il massimo di riferimento riparte dal patrimonio di adesso e il bot torna a operare. Confermi?"
        : "Riparti: il bot torna a operare. Confermi?";

    /// <summary>
    /// Up to two decimals, trailing zeros dropped, invariant culture: 85.333 gives "85.33" and
    /// 30.00 gives "30".
    /// </summary>
    private static string Css(decimal value)
        => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts to the shell's time zone before formatting with Italian names, so displayed times
    /// follow that zone rather than the server's.
    /// </summary>
    private string Local(DateTimeOffset at, string format)
        => TimeZoneInfo.ConvertTime(at, Shell.Zone).ToString(format, CultureInfo.GetCultureInfo("it-IT"));

    /// <summary>
    /// The quoted alle is a literal inside the format string, giving day, month name, the word
    /// alle, then the 24-hour time.
    /// </summary>
    private string Moment(DateTimeOffset at) => Local(at, "d MMMM 'alle' HH:mm");

    /// <summary>
    /// Uppercases only the first character, using Italian culture, and keeps the rest; an empty
    /// string is returned as is, so text[0] is never read on it.
    /// </summary>
    private static string Capital(string text) => text.Length == 0 ? text
        : char.ToUpper(text[0], CultureInfo.GetCultureInfo("it-IT")) + text[1..];
}
