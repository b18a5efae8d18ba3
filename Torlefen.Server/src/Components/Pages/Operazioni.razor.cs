/*
 * Builds the closed-trades page by hand as a render tree. LoadAsync reads the currency setting and
 * the query-string filters, then loads one TradesView, and BuildRenderTree draws only from that
 * view and the parsed filter. The page has a balance block with averages and an SVG bar per trade,
 * then a GET filter form, one expandable row per trade on the current page, and a pager. The form,
 * the pager links and the CSV link all rebuild their query strings from _filter, so the form field
 * names must match the SupplyParameterFromQuery names. Each render call uses a fixed sequence
 * number, and the helper methods offset from a base number passed in.
 */
using Torlefen.Core;
using Torlefen.Trading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Le operazioni chiuse, con <b>perché</b> sono state comprate e <b>perché</b> vendute.
///
/// Qui ci sono soltanto i simboli entrati davvero e se si sono chiusi in attivo o in
/// perdita.
/// </summary>
[Route("/operazioni")]
public class Operazioni : LoadedComponent
{
    /// <summary>
    /// Clock is only passed on to TradesView.LoadAsync. Shell supplies the effective currency,
    /// money formatting and the time zone used by Local, and Host.Services gives access to settings
    /// and trade data.
    /// </summary>
    [Inject] private IClock Clock { get; set; } = null!;
    [Inject] private ShellData Shell { get; set; } = null!;
    [Inject] private TorlefenHost Host { get; set; } = null!;

    /// <summary>
    /// Cascaded only while an HTTP request is being served. When it is null, loading runs with
    /// CancellationToken.None.
    /// </summary>
    [CascadingParameter] public Microsoft.AspNetCore.Http.HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Each name matches the name attribute of a field in BuildFilters, so submitting the GET form
    /// to /operazioni fills these properties again. All six stay raw strings and reach
    /// TradeFilter.Parse unchanged.
    /// </summary>
    [SupplyParameterFromQuery(Name = "cerca")] public string? Cerca { get; set; }
    [SupplyParameterFromQuery(Name = "conto")] public string? Conto { get; set; }
    [SupplyParameterFromQuery(Name = "strategia")] public string? Strategia { get; set; }
    [SupplyParameterFromQuery(Name = "esito")] public string? Esito { get; set; }
    [SupplyParameterFromQuery(Name = "periodo")] public string? Periodo { get; set; }
    [SupplyParameterFromQuery(Name = "pagina")] public string? Pagina { get; set; }

    /// <summary>
    /// The display currency for page-level totals, which LoadAsync replaces with the effective
    /// setting. Prices and per-trade fees use each trade's own currency instead.
    /// </summary>
    private string _currency = "EUR";
    /// <summary>
    /// Parsed from all-null inputs so the field is never null, even before LoadAsync runs.
    /// </summary>
    private TradeFilter _filter = TradeFilter.Parse(null, null, null, null, null, null);
    /// <summary>
    /// Stays null until LoadAsync finishes, and BuildRenderTree dereferences it without a check.
    /// </summary>
    private TradesView? _view;

    protected override async Task LoadAsync()
    {
        // Uses RequestAborted so the settings read and the trade load stop when the client
        // disconnects.
        var ct = HttpContext?.RequestAborted ?? CancellationToken.None;
        var services = Host.Services;

        // The currency is fetched before the trades are loaded, and the two steps share one
        // cancellation token.
        var effective = await services.Settings.GetAsync(SettingsStore.Currency.Key, ct);
        _currency = Shell.Effective(effective.Value);

        // The filter is parsed again from the query on every load, so the form and the links
        // always reflect the current URL.
        _filter = TradeFilter.Parse(Cerca, Conto, Strategia, Esito, Periodo, Pagina);
        _view = await TradesView.LoadAsync(services, Clock, _filter, cancellationToken: ct);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Operazioni · Torlefen")));
        builder.CloseComponent();

        // Relies on LoadAsync having set _view first. A render before that would throw at the
        // Total check.
        var view = _view!;
        // Total counts every closed trade, whatever the filters. Zero means nothing has ever
        // closed, so only the Pending placeholder renders and the filter form is skipped too.
        if (view.Total == 0)
        {
            builder.OpenComponent<Pending>(3);
            builder.AddComponentParameter(4, "Title", "Ancora nessuna operazione chiusa.");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(body =>
            {
                body.AddMarkupContent(6, "Qui compare ogni operazione quando si chiude: quanto ha reso, quanto è durata e perché il bot ha comprato e venduto. Le strategie in osservazione non operano: le vedi in ");
                body.AddMarkupContent(7, "<a href=\"/strategie\">Strategie</a>.");
            }));
            builder.CloseComponent();
            return;
        }

        // The numbers jump from 10 here to 107 below because 11–106 are used inside BuildBalance,
        // BuildAverage and BuildChart.
        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "panel head-block trades-head");
        builder.AddAttribute(10, "aria-label", "Il bilancio delle operazioni");
        BuildBalance(builder, view);
        BuildChart(builder, view);
        builder.CloseElement();

        builder.OpenElement(107, "section");
        builder.AddAttribute(108, "class", "panel");
        builder.AddAttribute(109, "aria-labelledby", "elenco");
        builder.AddMarkupContent(110, "<h2 id=\"elenco\" class=\"visually-hidden\">Operazioni chiuse</h2>\n");
        BuildFilters(builder, view);

        // Rows holds only the current page of trades matching the filters. It can be empty while
        // Total is not, and then a note replaces the list and the pager.
        if (view.Rows.Count == 0)
        {
            builder.AddMarkupContent(182, "<p class=\"note\">Nessuna operazione con questi filtri.</p>");
        }
        else
        {
            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "class", "trades");
            builder.AddAttribute(185, "role", "list");
            // A static header row hidden from assistive technology. Its seven spans line up with
            // the seven spans that BuildRow writes into each summary.
            builder.AddMarkupContent(186, "<div class=\"trade-row trade-header\" aria-hidden=\"true\"><span>Chiusa</span><span>Strumento</span><span class=\"wide\">Strategia</span><span class=\"wide\">Durata</span><span class=\"num wide\">Entrata e uscita</span><span class=\"num\">Risultato</span><span class=\"wide\">Perché è stata chiusa</span></div>");
            foreach (var trade in view.Rows)
                BuildRow(builder, trade);
            builder.CloseElement();

            BuildPager(builder, view);
        }
        builder.CloseElement();
    }

    private void BuildBalance(RenderTreeBuilder builder, TradesView view)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "half");
        builder.AddMarkupContent(13, "<p class=\"lead\">Per ogni euro perso ne ha guadagnati</p>\n");

        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "big-number");
        // PerEuroLost is nullable; when it has no value, a dash is shown instead of an amount.
        builder.AddContent(16, view.PerEuroLost is { } perEuro ? Shell.Money(perEuro, _currency, false, 2) : "—");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", "note");
        builder.AddContent(20, "Guadagni incassati finora: ");
        builder.OpenElement(21, "strong");
        // A net result of exactly zero gets the gain class.
        builder.AddAttribute(22, "class", view.Net >= 0m ? "gain" : "loss");
        builder.AddContent(23, Shell.Money(view.Net, _currency, true, 2));
        builder.CloseElement();
        // Only period, strategy and account are checked here. With period "avvio" and neither of
        // the other two set, the sentence ends without the filters suffix.
        var unfiltered = _filter.Period == "avvio" && _filter.Strategy is null && _filter.Account is null;
        builder.AddContent(24, unfiltered ? "" : " con i filtri scelti");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");

        builder.OpenElement(26, "dl");
        builder.AddAttribute(27, "class", "cells");

        builder.OpenElement(28, "div");
        builder.AddMarkupContent(29, "<dt>In guadagno</dt>");
        builder.OpenElement(30, "dd");
        builder.OpenElement(31, "strong");
        builder.AddContent(32, view.Winners);
        builder.AddContent(33, " su ");
        builder.AddContent(34, view.Matching);
        builder.CloseElement();
        builder.OpenElement(35, "span");
        // Winners is cast to decimal before dividing, so the share is not cut to an integer. For
        // example, 3 winners out of 8 matching trades give 3 / 8 × 100 = 37.5, shown with one
        // decimal. Zero matches give 0 rather than a division by zero.
        var share = view.Matching == 0 ? 0m : (decimal)view.Winners / view.Matching * 100m;
        builder.AddContent(36, Format.Percent(share, 1, false));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n");

        // BuildAverage uses seq through seq+6, so this call takes 38–44. The gap up to the newline
        // at 48 keeps it clear of the second call, which takes 49–55.
        BuildAverage(builder, 38, "Guadagno medio", view.Gains, view.Winners);
        builder.AddMarkupContent(48, "\n");
        BuildAverage(builder, 49, "Perdita media", view.Losses, view.Losers);
        builder.AddMarkupContent(59, "\n");

        builder.OpenElement(60, "div");
        builder.AddMarkupContent(61, "<dt>Commissioni</dt>");
        builder.OpenElement(62, "dd");
        builder.OpenElement(63, "strong");
        builder.AddContent(64, Shell.Money(view.Fees, _currency, false, 2));
        builder.CloseElement();
        builder.AddMarkupContent(65, "<span>già tolte</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n");
    }

    /// <summary>
    /// Writes one dt/dd cell showing total divided by count. When count is zero it shows a dash and
    /// skips the division, and the trailing text switches to the singular form for exactly one
    /// trade.
    /// </summary>
    private void BuildAverage(RenderTreeBuilder builder, int seq, string term, decimal total, int count)
    {
        builder.OpenElement(seq, "div");
        builder.AddMarkupContent(seq + 1, $"<dt>{term}</dt>");
        builder.OpenElement(seq + 2, "dd");
        builder.OpenElement(seq + 3, "strong");
        builder.AddContent(seq + 4, count == 0 ? "—" : Shell.Money(total / count, _currency, true, 2));
        builder.CloseElement();
        builder.OpenElement(seq + 5, "span");
        builder.AddContent(seq + 6, $"su {count} {(count == 1 ? "operazione" : "operazioni")}");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildChart(RenderTreeBuilder builder, TradesView view)
    {
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "half");
        builder.AddMarkupContent(69, "<h2>Risultato di ogni operazione <span class=\"note\">dalla prima all'ultima; in alto i guadagni, in basso le perdite</span></h2>");

        var bars = view.Bars;
        if (bars.Count > 0)
        {
            // The tallest bar sets the scale, which never goes below 1. This keeps a chart where
            // every result is tiny, or zero, from being stretched or divided by zero.
            var scale = Math.Max(1m, bars.Max(b => Math.Abs(b.Item2)));
            // The 600-unit viewBox width is split evenly among the bars. For example, 4 bars give
            // a step of 150.
            var step = 600m / bars.Count;
            // MaxBy and MinBy pick the best and worst result. On ties the first one in order wins,
            // and with a single bar both are the same trade.
            var best = bars.MaxBy(b => b.Item2);
            var worst = bars.MinBy(b => b.Item2);
            var bestText = Shell.Money(best.Item2, _currency, true, 2);
            var worstText = Shell.Money(worst.Item2, _currency, true, 2);

            builder.OpenElement(70, "svg");
            builder.AddAttribute(71, "class", "result-bars");
            builder.AddAttribute(72, "viewBox", "0 0 600 180");
            builder.AddAttribute(73, "preserveAspectRatio", "none");
            builder.AddAttribute(74, "role", "img");
            builder.AddAttribute(75, "aria-label", $"Risultato di ogni operazione: la migliore {bestText} su {best.Item3}, la peggiore {worstText} su {worst.Item3}");
            // The axis sits at y = 90, the middle of the 180-unit height. Bars reach at most 70
            // units from it, leaving a 20-unit margin top and bottom.
            builder.AddMarkupContent(76, "<line x1=\"0\" x2=\"600\" y1=\"90\" y2=\"90\" class=\"axis\"></line>");
            for (var i = 0; i < bars.Count; i++)
            {
                var result = bars[i].Item2;
                // Worked case with a scale of 70: a result of -35 gives 35 / 70 × 70 = 35, and a
                // result of 70 gives the full 70.
                var height = Math.Abs(result) / scale * 70m;
                builder.OpenElement(77, "rect");
                // Each bar is inset by 15% of its step and is 70% of a step wide. With a step of
                // 150, bar 1 starts at x = 150 + 22.5 = 172.5 and is 105 wide.
                builder.AddAttribute(78, "x", Css(i * step + step * 0.15m));
                // Gains rise from the axis, so y = 90 − height (70 gives 20). Losses hang below it
                // starting at y = 90.
                builder.AddAttribute(79, "y", Css(result >= 0m ? 90m - height : 90m));
                builder.AddAttribute(80, "width", Css(step * 0.7m));
                // A 0.5 floor keeps a zero result visible as a thin line.
                builder.AddAttribute(81, "height", Css(Math.Max(height, 0.5m)));
                builder.AddAttribute(82, "class", result >= 0m ? "gain" : "loss");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n");

            builder.OpenElement(84, "p");
            builder.AddAttribute(85, "class", "note bars-scale");
            builder.OpenElement(86, "span");
            // The first and last bars label the two ends of the chart, so the bars are expected in
            // order from oldest to newest.
            builder.AddContent(87, Day(bars[0].Item1));
            builder.CloseElement();
            builder.OpenElement(88, "span");
            builder.AddContent(89, Day(bars[bars.Count - 1].Item1));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n");

            builder.OpenElement(91, "p");
            builder.AddAttribute(92, "class", "note");
            builder.AddContent(93, "La migliore ");
            builder.OpenElement(94, "strong");
            builder.AddAttribute(95, "class", "gain");
            builder.AddContent(96, bestText);
            builder.CloseElement();
            builder.AddContent(97, " su ");
            builder.AddContent(98, best.Item3);
            builder.AddContent(99, ", la peggiore ");
            builder.OpenElement(100, "strong");
            builder.AddAttribute(101, "class", "loss");
            builder.AddContent(102, worstText);
            builder.CloseElement();
            builder.AddContent(103, " su ");
            builder.AddContent(104, worst.Item3);
            builder.AddContent(105, ".");
            builder.CloseElement();
        }
        else
        {
            // Reached when trades exist overall but none match the filters.
            builder.AddMarkupContent(106, "<p class=\"note\">Nessuna operazione con questi filtri.</p>");
        }
        builder.CloseElement();
    }

    private void BuildFilters(RenderTreeBuilder builder, TradesView view)
    {
        builder.OpenElement(111, "form");
        builder.AddAttribute(112, "class", "filters");
        // A plain GET form to the page's own path, so applying filters produces a shareable URL
        // and a fresh server render.
        builder.AddAttribute(113, "method", "get");
        builder.AddAttribute(114, "action", "/operazioni");

        builder.OpenElement(115, "label");
        builder.AddAttribute(116, "class", "search");
        builder.OpenComponent<Icon>(117);
        builder.AddComponentParameter(118, "Name", "search");
        builder.AddComponentParameter(119, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(120, "<span class=\"visually-hidden\">Cerca uno strumento</span>");
        builder.OpenElement(121, "input");
        builder.AddAttribute(122, "type", "search");
        builder.AddAttribute(123, "name", "cerca");
        builder.AddAttribute(124, "value", _filter.Search);
        builder.AddAttribute(125, "placeholder", "Cerca uno strumento");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n");

        builder.OpenElement(127, "label");
        builder.AddMarkupContent(128, "<span class=\"visually-hidden\">Conto</span>\n");
        builder.OpenElement(129, "select");
        builder.AddAttribute(130, "name", "conto");
        // The data-autosubmit attribute has no value; the noscript Filtra button is the submit
        // path when scripts are off.
        builder.AddAttribute(131, "data-autosubmit");
        builder.OpenElement(132, "option");
        // The empty value means no account filter.
        builder.AddAttribute(133, "value");
        builder.AddContent(134, "Tutti i conti");
        builder.CloseElement();
        foreach (var (id, name) in view.Accounts)
        {
            builder.OpenElement(135, "option");
            builder.AddAttribute(136, "value", id);
            // A boolean attribute value makes Blazor write "selected" only when it is true, so at
            // most the matching account is preselected.
            builder.AddAttribute(137, "selected", _filter.Account == id);
            builder.AddContent(138, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(139, "\n");

        builder.OpenElement(140, "label");
        builder.AddMarkupContent(141, "<span class=\"visually-hidden\">Strategia</span>\n");
        builder.OpenElement(142, "select");
        builder.AddAttribute(143, "name", "strategia");
        builder.AddAttribute(144, "data-autosubmit");
        builder.OpenElement(145, "option");
        builder.AddAttribute(146, "value");
        builder.AddContent(147, "Tutte le strategie");
        builder.CloseElement();
        foreach (var strategy in view.Strategies)
        {
            builder.OpenElement(148, "option");
            builder.AddAttribute(149, "value", strategy);
            builder.AddAttribute(150, "selected", _filter.Strategy == strategy);
            // Option values are the raw strategy keys that the query carries, while the visible
            // text goes through StrategyNames.Label.
            builder.AddContent(151, StrategyNames.Label(strategy, false));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n");

        builder.OpenElement(153, "label");
        builder.AddMarkupContent(154, "<span class=\"visually-hidden\">Esito</span>\n");
        builder.OpenElement(155, "select");
        builder.AddAttribute(156, "name", "esito");
        builder.AddAttribute(157, "data-autosubmit");
        foreach (var (value, label) in TradeFilter.Results)
        {
            builder.OpenElement(158, "option");
            builder.AddAttribute(159, "value", value);
            // A null Result is treated as "", so the option whose value is empty gets selected
            // when no outcome filter is set.
            builder.AddAttribute(160, "selected", (_filter.Result ?? "") == value);
            builder.AddContent(161, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(162, "\n");

        builder.OpenElement(163, "label");
        builder.AddMarkupContent(164, "<span class=\"visually-hidden\">Periodo</span>\n");
        builder.OpenElement(165, "select");
        builder.AddAttribute(166, "name", "periodo");
        builder.AddAttribute(167, "data-autosubmit");
        foreach (var (value, label) in TradeFilter.Periods)
        {
            builder.OpenElement(168, "option");
            builder.AddAttribute(169, "value", value);
            builder.AddAttribute(170, "selected", _filter.Period == value);
            builder.AddContent(171, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(172, "\n");

        builder.AddMarkupContent(173, "<noscript><button class=\"btn\" type=\"submit\">Filtra</button></noscript>\n");
        builder.OpenElement(174, "a");
        builder.AddAttribute(175, "class", "btn");
        // The export reuses the current filters but always asks for page 1, so changing page on
        // screen does not change the export link.
        builder.AddAttribute(176, "href", "/api/operazioni.csv" + _filter.Query(1));
        builder.AddAttribute(177, "download");
        builder.OpenComponent<Icon>(178);
        builder.AddComponentParameter(179, "Name", "download");
        builder.AddComponentParameter(180, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(181, "Esporta CSV");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildRow(RenderTreeBuilder builder, TradeRow trade)
    {
        // Zero counts as a gain here too, matching the net total's class.
        var gain = trade.RealizedEur >= 0m;

        // A details element, so each trade collapses to its summary row and expands to show the
        // why-cards below it.
        builder.OpenElement(187, "details");
        builder.AddAttribute(188, "class", "trade");
        builder.AddAttribute(189, "role", "listitem");

        builder.OpenElement(190, "summary");
        builder.AddAttribute(191, "class", "trade-row");

        builder.OpenElement(192, "span");
        builder.AddAttribute(193, "class", "nowrap");
        builder.AddContent(194, When(trade.ClosedAt));
        builder.CloseElement();
        builder.AddMarkupContent(195, "\n");

        builder.OpenElement(196, "span");
        builder.OpenElement(197, "strong");
        builder.AddContent(198, trade.Symbol);
        builder.CloseElement();
        builder.AddContent(199, " ");
        builder.OpenElement(200, "span");
        builder.AddAttribute(201, "class", "muted");
        builder.AddContent(202, trade.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(203, "\n");

        builder.OpenElement(204, "span");
        builder.AddAttribute(205, "class", "wide nowrap");
        builder.OpenElement(206, "span");
        builder.AddAttribute(207, "class", "swatch round");
        // Builds a CSS custom property name from the strategy key by turning underscores into
        // hyphens. For example, a key like "a_b" becomes var(--s-a-b).
        builder.AddAttribute(208, "style", "background: var(--s-" + trade.Strategy.Replace('_', '-') + ")");
        builder.CloseElement();
        builder.AddContent(209, StrategyNames.Label(trade.Strategy, false));
        builder.CloseElement();
        builder.AddMarkupContent(210, "\n");

        builder.OpenElement(211, "span");
        builder.AddAttribute(212, "class", "wide");
        builder.AddContent(213, Duration(trade));
        builder.CloseElement();
        builder.AddMarkupContent(214, "\n");

        builder.OpenElement(215, "span");
        builder.AddAttribute(216, "class", "num wide nowrap");
        // Entry and exit prices use the trade's own currency via Price. The result next to them
        // uses the page-level _currency.
        builder.AddContent(217, Price(trade.EntryPrice, trade.Currency));
        builder.AddMarkupContent(218, " → ");
        builder.AddContent(219, Price(trade.ExitPrice, trade.Currency));
        builder.CloseElement();
        builder.AddMarkupContent(220, "\n");

        builder.OpenElement(221, "span");
        builder.AddAttribute(222, "class", "num nowrap " + (gain ? "gain" : "loss"));
        builder.OpenElement(223, "strong");
        builder.AddContent(224, Shell.Money(trade.RealizedEur, _currency, true, 2));
        builder.CloseElement();
        builder.AddContent(225, " ");
        builder.OpenElement(226, "span");
        builder.AddAttribute(227, "class", "cell-extra");
        builder.AddContent(228, "(");
        builder.AddContent(229, Format.Percent(trade.Percent, 2, true));
        builder.AddContent(230, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(231, "\n");

        builder.OpenElement(232, "span");
        builder.AddAttribute(233, "class", "wide");
        builder.AddContent(234, trade.ExitReason);
        builder.CloseElement();

        // Closes the summary; everything after this is shown only when the row is expanded.
        builder.CloseElement();
        builder.AddMarkupContent(235, "\n");

        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "why");

        builder.OpenElement(238, "div");
        builder.AddAttribute(239, "class", "why-card");
        builder.AddMarkupContent(240, "<h3>Perché l'ho comprata</h3>");
        // With no recorded buy reasons, a note explains that the decision trace is missing instead
        // of an empty list.
        if (trade.Bought.Count == 0)
            builder.AddMarkupContent(241, "<p class=\"note\">Per questa operazione non c'è la traccia della decisione d'acquisto: è precedente al registro delle decisioni o è stata aperta senza strategia.</p>");
        else
            BuildChecks(builder, 242, trade.Bought);
        builder.CloseElement();
        builder.AddMarkupContent(250, "\n");

        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "why-card");
        builder.AddMarkupContent(253, "<h3>Perché l'ho venduta</h3>");
        // With no sell checks, the exit reason from the summary row is repeated as a sentence.
        if (trade.Sold.Count == 0)
        {
            builder.OpenElement(254, "p");
            builder.AddContent(255, trade.ExitReason);
            builder.AddContent(256, ".");
            builder.CloseElement();
        }
        else
        {
            // Takes 257–264, which is why the account-lines list starts at 265.
            BuildChecks(builder, 257, trade.Sold);
        }

        builder.OpenElement(265, "dl");
        builder.AddAttribute(266, "class", "account-lines");

        builder.OpenElement(267, "dt");
        builder.AddContent(268, "Comprata ");
        builder.AddContent(269, Long(trade.OpenedAt));
        builder.CloseElement();
        builder.OpenElement(270, "dd");
        builder.OpenElement(271, "strong");
        builder.AddContent(272, Format.Quantity(trade.Quantity));
        builder.AddContent(273, " a ");
        builder.AddContent(274, Price(trade.EntryPrice, trade.Currency));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(275, "\n");

        builder.OpenElement(276, "dt");
        builder.AddContent(277, "Venduta ");
        builder.AddContent(278, Long(trade.ClosedAt));
        builder.CloseElement();
        builder.OpenElement(279, "dd");
        builder.OpenElement(280, "strong");
        builder.AddContent(281, "a ");
        builder.AddContent(282, Price(trade.ExitPrice, trade.Currency));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(283, "\n");

        builder.AddMarkupContent(284, "<dt>Differenza dal prezzo atteso</dt>");
        builder.OpenElement(285, "dd");
        builder.OpenElement(286, "strong");
        // Each slip is passed through Slip, so a missing value shows a dash rather than 0.
        builder.AddContent(287, Slip(trade.EntrySlipBp));
        builder.AddContent(288, " e ");
        builder.AddContent(289, Slip(trade.ExitSlipBp));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(290, "\n");

        builder.AddMarkupContent(291, "<dt>Commissioni</dt>");
        builder.OpenElement(292, "dd");
        builder.OpenElement(293, "strong");
        // Fees here use Format.Money with the trade's currency, unlike the page total, which goes
        // through Shell.Money with _currency.
        builder.AddContent(294, Format.Money(trade.Fees, trade.Currency, false, 2));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(295, "\n");

        builder.AddMarkupContent(296, "<dt>Conto</dt>");
        builder.OpenElement(297, "dd");
        builder.AddContent(298, trade.Account);
        builder.CloseElement();

        // The four closes end, in order, the dl, the sell why-card, the why block and the details
        // element opened at the top.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one list item per line, with the ok class and a check icon for good lines and warn
    /// with an alert icon otherwise. All items reuse the same sequence offsets, as repeated content
    /// in a loop does.
    /// </summary>
    private static void BuildChecks(RenderTreeBuilder builder, int seq, IEnumerable<WhyLine> lines)
    {
        builder.OpenElement(seq, "ul");
        builder.AddAttribute(seq + 1, "class", "checks");
        foreach (var line in lines)
        {
            builder.OpenElement(seq + 2, "li");
            builder.AddAttribute(seq + 3, "class", line.Good ? "ok" : "warn");
            builder.OpenComponent<Icon>(seq + 4);
            builder.AddComponentParameter(seq + 5, "Name", line.Good ? "check" : "alert");
            builder.AddComponentParameter(seq + 6, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(seq + 7, line.Text);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildPager(RenderTreeBuilder builder, TradesView view)
    {
        // Ceiling division without floating point. For example, 45 matches at 20 per page give (45
        // + 19) / 20 = 3 pages.
        var pages = (view.Matching + TradeFilter.PageSize - 1) / TradeFilter.PageSize;

        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "pager");
        builder.OpenElement(301, "span");
        builder.AddAttribute(302, "class", "note");
        builder.AddContent(303, "Mostrate ");
        builder.AddContent(304, view.Rows.Count);
        builder.AddContent(305, " di ");
        builder.AddContent(306, view.Matching);
        builder.CloseElement();
        // Page 1 holds the newest trades, so the link to a lower page number is labelled as more
        // recent.
        if (_filter.Page > 1)
        {
            builder.OpenElement(307, "a");
            builder.AddAttribute(308, "class", "btn");
            builder.AddAttribute(309, "href", "/operazioni" + _filter.Query(_filter.Page - 1));
            builder.AddMarkupContent(310, "Più recenti");
            builder.CloseElement();
        }
        // No older link appears on the last page. Because BuildPager runs only when Rows is not
        // empty, pages is at least 1 here.
        if (_filter.Page < pages)
        {
            builder.OpenElement(311, "a");
            builder.AddAttribute(312, "class", "btn");
            builder.AddAttribute(313, "href", "/operazioni" + _filter.Query(_filter.Page + 1));
            builder.AddMarkupContent(314, "Più vecchie");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Shows prices below 1 with four decimals so small quotes keep their precision. For example,
    /// 0.8734 keeps all four digits, while 12.5 shows two.
    /// </summary>
    private static string Price(decimal price, string currency)
        => Format.Money(price, currency, false, price >= 1m ? 2 : 4);

    /// <summary>
    /// SVG attributes need a dot as the decimal separator, so the invariant culture is used instead
    /// of the Italian one. "0.##" drops trailing zeros, so 172.50 becomes "172.5".
    /// </summary>
    private static string Css(decimal value)
        => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts the instant to Shell.Zone before formatting, and uses it-IT so day and month names
    /// come out in Italian.
    /// </summary>
    private string Local(DateTimeOffset at, string format)
        => TimeZoneInfo.ConvertTime(at, Shell.Zone)
            .ToString(format, System.Globalization.CultureInfo.GetCultureInfo("it-IT"));

    /// <summary>
    /// Italian abbreviated weekday names start lowercase, so Capital uppercases the first letter of
    /// the row timestamp.
    /// </summary>
    private string When(DateTimeOffset at) => Capital(Local(at, "ddd d MMM, HH:mm"));
    private string Day(DateTimeOffset at) => Local(at, "d MMM");
    private string Long(DateTimeOffset at) => Local(at, "dddd d MMMM, HH:mm");

    /// <summary>
    /// An empty string is returned unchanged, so text[0] is never read on an empty input.
    /// </summary>
    private static string Capital(string text)
        => text.Length == 0 ? text : char.ToUpper(text[0], System.Globalization.CultureInfo.GetCultureInfo("it-IT"))
                                     + text[1..];

    private static string Duration(TradeRow t)
    {
        // Rounds the elapsed time to whole days. For example, 0.4 days gives 0 ("in giornata") and
        // 1.6 days gives 2. Math.Round rounds halves to even, so 2.5 days gives 2, and a negative
        // span also falls into the first case.
        var days = (int)Math.Round((t.ClosedAt - t.OpenedAt).TotalDays);
        return days switch
        {
            <= 0 => "in giornata",
            1 => "1 giorno",
            _ => $"{days} giorni",
        };
    }

    /// <summary>
    /// Divides basis points by 100 to get percent units, the same units the win share uses. For
    /// example, 25 bp becomes 0.25, shown with two decimals and no sign.
    /// </summary>
    private static string Slip(decimal? bp) => bp is null ? "—" : Format.Percent(bp.Value / 100m, 2, false);
}
