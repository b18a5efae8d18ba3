/*
 * Builds the dashboard at "/" as a hand-written Blazor render tree. LoadAsync runs first and
 * gathers everything: it narrows the "periodo" query value to a known key, reads the display
 * currency, loads an Overview for that period and then a PanoramaView built from it, works out the
 * worst-drawdown figure and the running-days count, and, outside demo mode, looks for a declared
 * absence. BuildRenderTree then writes the sections in a fixed order, using desk-only and
 * phone-only classes to give desktop and phone separate variants of the same data. Private helpers
 * turn numbers into finished text, CSS widths and SVG coordinates, so the markup only receives
 * strings. AddIcon and AddArrow use three and two sequence numbers, so each caller skips ahead by
 * that many.
 */
using System.Globalization;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Risk;
using Torlefen.Trading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Torlefen.Server.Components.Pages;

/// <summary>
/// Panoramica: il punto della situazione, le prossime mosse, i conti, il rischio, le posizioni,
/// le strategie e i riquadri di notizie, apprendimento e sistema.
/// </summary>
[Route("/")]
public class Panoramica : LoadedComponent
{
    /// <summary>
    /// Supplies the clock (Now), time zone, demo flag, money formatting and the aggregates document
    /// for this page.
    /// </summary>
    [Inject] ShellData Shell { get; set; } = default!;
    /// <summary>
    /// Gives access to the services, the database and the clock that LoadAsync passes on to the
    /// loaders.
    /// </summary>
    [Inject] TorlefenHost Host { get; set; } = default!;

    /// <summary>
    /// Set only when an HTTP request is cascaded in. LoadAsync uses it only for its abort token and
    /// falls back to CancellationToken.None when it is null.
    /// </summary>
    [CascadingParameter] public Microsoft.AspNetCore.Http.HttpContext? HttpContext { get; set; }

    /// <summary>«Finora» o un intervallo ancorato a <see cref="ShellData.Now"/>: mai a un orologio di logica.</summary>
    [SupplyParameterFromQuery(Name = "periodo")]
    public string? Periodo { get; set; }

    /// <summary>
    /// LoadAsync sets both fields. BuildRenderTree and AccountNote read them with no null checks,
    /// so they depend on LoadAsync having finished first.
    /// </summary>
    private Overview _overview = default!;
    private PanoramaView _panorama = default!;

    /// <summary>Valuta di visualizzazione.</summary>
    private string _currency = "EUR";

    /// <summary>Periodo davvero usato da <c>Overview.LoadAsync</c>: una chiave azzeccata o «avvio».</summary>
    private string _period = "avvio";

    /// <summary>
    /// Taken from the "giorno" property of the Shell aggregates. It stays null when there is no
    /// aggregates document, and then the "Attivo da" note is left out.
    /// </summary>
    private int? _runningDays;
    /// <summary>
    /// The deepest drop as a signed fraction of equity, or null when the second limit has no notch.
    /// RenderRisk multiplies it by 100 for display.
    /// </summary>
    private decimal? _worst;

    /// <summary>Se si torna da uno spegnimento lungo, il resoconto che lo riguarda; non compare in demo.</summary>
    private Torlefen.Trading.Absence? _absence;

    /// <summary>
    /// Order matters. The overview must exist before PanoramaView loads because it receives that
    /// overview, and the drawdown figure reads limits that PanoramaView provides.
    /// </summary>
    protected override async Task LoadAsync()
    {
        // A client disconnect cancels the settings, overview, panorama and database reads below.
        CancellationToken ct = HttpContext?.RequestAborted ?? CancellationToken.None;
        // Only "30", "7" and "oggi" are accepted. Any other value, including null or
        // "?periodo=90", becomes "avvio". The null-forgiving operator is safe here because the
        // pattern already matched a non-null string.
        _period = Periodo is "30" or "7" or "oggi" ? Periodo! : "avvio";
        var services = Host.Services;
        var shell = Shell;
        // The stored currency value goes through Shell.Effective, and the result is what every
        // Money call on the page uses.
        var currency = await services.Settings.GetAsync(SettingsStore.Currency.Key, ct);
        _currency = shell.Effective(currency.Value);
        // The period is anchored to Shell.Now and Shell.Zone, the same clock and zone used later
        // for dates and times in the absence notice and the account notes.
        _overview = await Overview.LoadAsync(services, _period, Shell.Now, Shell.Zone, ct);
        _panorama = await PanoramaView.LoadAsync(Host, Shell, _overview, ct);

        // The page treats the second limit as the drawdown limit: its notch is scaled by
        // DrawdownStop here, and RenderRisk's note tests the same index. Limits must therefore
        // have at least two entries, and RenderPhoneRisk needs a third.
        decimal? worst = _panorama.Limits[1].Worst;
        // The notch is a share of the limit, between 0 and 1, because RenderRisk draws it at
        // notch×100 percent. Multiplying by DrawdownStop turns it into a share of equity, and the
        // minus sign makes a drop read as negative. Example: notch 0.5 with DrawdownStop 0.08
        // gives -0.04, which RenderRisk passes to Format.Percent as -4.
        _worst = worst is decimal value
            ? -value * (await RiskSettings.LoadAsync(services.Settings, ct)).DrawdownStop
            : null;
        // The JSON document is disposed when LoadAsync returns. If it exists it must contain an
        // integer "giorno" property, because GetProperty throws when the key is missing.
        using var aggregates = shell.Aggregates();
        _runningDays = aggregates?.RootElement.GetProperty("giorno").GetInt32();
        // Demo mode never shows an absence. Otherwise AbsenceBook reads the database with the host
        // clock and returns the declared absence or null.
        _absence = Shell.IsDemo ? null : await new AbsenceBook(services.Db, Host.Clock).DeclaredAsync(ct);
    }

    /// <summary>
    /// Writes the page top to bottom: title, absence notice, capital prompt, head block, account
    /// row with risk, phone accounts, positions and strategies, phone risk, tiles. Sequence numbers
    /// only grow within each helper, and loops reuse theirs for each item, as Blazor's diffing
    /// expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title fragment has its own builder, which uses sequence 2 inside the PageTitle
        // content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Panoramica · Torlefen")));
        builder.CloseComponent();

        // Local copies keep the calls below short. They are the same objects LoadAsync stored.
        Overview overview = _overview;
        PanoramaView panorama = _panorama;
        string currency = _currency;
        AccountsView accounts = panorama.Accounts;

        // The absence notice comes first so that it sits above everything else, including the
        // capital prompt.
        if (_absence is { } absence)
            RenderAbsence(builder, absence);

        // This prompt shows only for a real installation with no capital set. Demo mode always
        // skips it.
        if (!overview.CapitalSet && !Shell.IsDemo)
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "notice notice-attention");
            builder.AddAttribute(27, "role", "status");
            // AddIcon takes sequences 28 to 30, so the markup continues at 31.
            AddIcon(builder, 28, "alert", 16);
            builder.AddMarkupContent(31, "<span>Primo passo: decidi quanto capitale affidare al bot in <a href=\"/impostazioni#conti\">Impostazioni, Conti e chiavi</a>. Lì puoi anche inserire le chiavi dei conti di prova. Finché non c'è capitale, le strategie osservano soltanto.</span>");
            builder.CloseElement();
        }

        RenderHead(builder, overview, panorama, currency);
        builder.AddMarkupContent(158, "\r\n\r\n");

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "overview-row");
        // With no accounts, the desktop shows the placeholder panel and the loop below writes
        // nothing. The risk panel still follows in the same row.
        if (!accounts.HasAccounts)
            builder.AddMarkupContent(161, "<section class=\"panel overview-empty desk-only\"><p class=\"empty-title\">Nessun conto ancora.</p>\r\n            <p>Il bot crea da solo i due simulatori interni, OKX e Alpaca, al primo avvio del motore di trading. I conti di prova compaiono quando ne aggiungi le chiavi in <a href=\"/impostazioni#conti\">Impostazioni</a>.</p></section>");
        // Each account card is desk-only. Phones get the compact list from RenderPhoneAccounts
        // after this row.
        foreach (AccountCard account in accounts.Accounts)
            RenderAccount(builder, account, accounts, panorama, currency);
        RenderRisk(builder, panorama);
        builder.CloseElement();

        // The phone account list is written only when accounts exist. There is no phone version of
        // the empty placeholder.
        if (accounts.HasAccounts)
            RenderPhoneAccounts(builder, accounts, currency);

        // Positions and strategies share one wide row. RenderPositions writes both its desktop
        // table and its phone list inside it.
        builder.OpenElement(311, "div");
        builder.AddAttribute(312, "class", "overview-row overview-row-wide");
        RenderPositions(builder, accounts, currency);
        builder.AddMarkupContent(404, "\r\n    ");
        RenderStrategies(builder, panorama, currency);
        builder.CloseElement();

        builder.AddMarkupContent(436, "\r\n\r\n");
        // The phone risk panel is always written. Its phone-only class hides it on desktop, where
        // RenderRisk already shows the limits.
        RenderPhoneRisk(builder, panorama);
        builder.AddMarkupContent(474, "\r\n\r\n");
        RenderTiles(builder, panorama);
    }

    /// <summary>
    /// Writes the return-from-shutdown notice: length, end date and time in the shell zone, and a
    /// link to the system diary. A form posts to the absence's "vista" action with an antiforgery
    /// token so the request can be validated on receipt.
    /// </summary>
    private void RenderAbsence(RenderTreeBuilder builder, Torlefen.Trading.Absence absence)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "notice notice-attention absence");
        builder.AddAttribute(5, "role", "status");
        AddIcon(builder, 6, "alert", 16);
        builder.AddMarkupContent(9, "\r\n        ");
        builder.OpenElement(10, "span");
        builder.AddContent(11, "Sono stato spento per ");
        builder.AddContent(12, DiaryText.Duration(absence.Length));
        builder.AddContent(13, ", fino a ");
        // The short date sits in the middle of a sentence, so it is lower-cased.
        builder.AddContent(14, Format.ShortDate(absence.EndedAt, Shell.Now, Shell.Zone, false).ToLowerInvariant());
        builder.AddContent(15, " alle ");
        // The end time is converted into Shell.Zone and written as a 24-hour HH:mm with invariant
        // culture, whatever the server culture is.
        builder.AddContent(16, TimeZoneInfo.ConvertTime(absence.EndedAt, Shell.Zone).ToString("HH:mm", CultureInfo.InvariantCulture));
        builder.AddMarkupContent(17, ". Ho ripreso i lavori saltati con le regole del recupero: cosa ho fatto e cosa ho lasciato perdere è nel ");
        builder.AddMarkupContent(18, "<a href=\"/diario?tipo=sistema\">diario</a>.");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n        ");
        builder.OpenElement(20, "form");
        builder.AddAttribute(21, "method", "post");
        // The absence Id goes into the post path, so the button acknowledges this specific
        // absence.
        builder.AddAttribute(22, "action", "/azioni/assenza/" + absence.Id.ToString() + "/vista");
        builder.OpenComponent<AntiforgeryToken>(23);
        builder.CloseComponent();
        builder.AddMarkupContent(24, "<button class=\"btn btn-small\" type=\"submit\">Ho visto</button>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The head block has two halves. "Finora" holds the period switch and the result. "Adesso e
    /// dopo" holds the summary sentence, the next decision, the upcoming moves and the latest
    /// actions. Phones see a reduced version of the moves and none of the actions.
    /// </summary>
    private void RenderHead(RenderTreeBuilder builder, Overview overview, PanoramaView panorama, string currency)
    {
        // When PanoramaView provides demo lists they replace the overview's real moves and
        // actions. Otherwise the overview's own lists are used.
        IReadOnlyList<NextMove> moves = panorama.DemoMoves ?? overview.Next;
        IReadOnlyList<LastAction> last = panorama.DemoLast ?? overview.Last;
        // Records the indices of the first two moves that are not calendar entries, and only those
        // stay visible on phones. Example: moves [calendar, A, calendar, B, C] give {1, 3}, so C
        // and both calendar items become desk-only.
        HashSet<int> phoneMoves = moves
            .Select((m, i) => (Move: m, Index: i))
            .Where(x => !x.Move.Calendar)
            .Take(2)
            .Select(x => x.Index)
            .ToHashSet();

        builder.OpenElement(32, "section");
        builder.AddAttribute(33, "class", "panel head-block");
        builder.AddAttribute(34, "aria-label", "Il punto della situazione");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "half half-past");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "half-head");
        builder.OpenElement(39, "h2");
        AddIcon(builder, 40, "half", 18);
        builder.AddContent(43, "Finora");
        builder.CloseElement();
        // The period switch appears only when there is data to compare. Without data the empty
        // message below takes its place.
        if (overview.HasData)
        {
            builder.OpenElement(44, "nav");
            builder.AddAttribute(45, "class", "segmented");
            builder.AddAttribute(46, "aria-label", "Periodo");
            // An "avvio" key links to the bare "/" and every other key to "?periodo=key", which
            // matches the keys LoadAsync accepts.
            foreach (var (key, label) in Overview.Periods)
            {
                builder.OpenElement(47, "a");
                builder.AddAttribute(48, "href", key == "avvio" ? "/" : "/?periodo=" + key);
                // A null value leaves the attribute out, so only the current period gets class
                // "on" and aria-current.
                builder.AddAttribute(49, "class", key == _period ? "on" : null);
                builder.AddAttribute(50, "aria-current", key == _period ? "true" : null);
                builder.AddContent(51, label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Without data, an explanatory empty block replaces the whole result section. The half is
        // still closed below either way.
        if (!overview.HasData)
            builder.AddMarkupContent(52, "<div class=\"empty\"><p class=\"empty-title\">Ancora nessun risultato da mostrare.</p>\r\n                <p>Il patrimonio comincia a essere registrato quando colleghi un conto. Da quel giorno qui vedrai quanto stai guadagnando o perdendo, al netto dei costi, e il confronto con chi non usa il bot.</p></div>");
        else
            RenderResult(builder, overview, currency);
        builder.CloseElement();

        builder.AddMarkupContent(102, "\r\n    ");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "half half-next");
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "half-head");
        builder.OpenElement(107, "h2");
        AddIcon(builder, 108, "next", 18);
        builder.AddContent(111, "Adesso e dopo");
        builder.CloseElement();
        // Shown only when LoadAsync found a running-days count, and only on desktop.
        if (_runningDays is int days)
        {
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "note desk-only");
            builder.AddContent(114, "Attivo da ");
            builder.AddContent(115, days);
            builder.AddContent(116, " giorni senza interruzioni");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(117, "\r\n        ");
        builder.OpenElement(118, "p");
        builder.AddAttribute(119, "class", "statement");
        // Statement turns the overview's position, stop and order counts into one sentence.
        builder.AddContent(120, Statement(overview));
        builder.CloseElement();
        // The next decision, when there is one, is shown with a clock icon on desktop only.
        if (panorama.NextDecision is { } decision)
        {
            builder.OpenElement(121, "p");
            builder.AddAttribute(122, "class", "next-decision desk-only");
            AddIcon(builder, 123, "clock", 16);
            builder.AddContent(126, decision);
            builder.CloseElement();
        }

        builder.AddMarkupContent(127, "<h3 class=\"list-title desk-only\">Prossime mosse</h3>");
        // With no moves, a note replaces the list. That note has no desk-only class, so phones see
        // it too.
        if (moves.Count == 0)
        {
            builder.AddMarkupContent(128, "<p class=\"note\">Niente in programma: le mosse compaiono quando il motore di trading lavora con almeno una strategia.</p>");
        }
        else
        {
            builder.OpenElement(129, "ul");
            builder.AddAttribute(130, "class", "moves");
            for (int i = 0; i < moves.Count; i++)
            {
                NextMove move = moves[i];
                builder.OpenElement(131, "li");
                // A null class leaves the item visible on phones. Every move outside phoneMoves is
                // marked desk-only.
                builder.AddAttribute(132, "class", phoneMoves.Contains(i) ? null : "desk-only");
                builder.OpenElement(133, "span");
                builder.AddAttribute(134, "class", "move-time");
                builder.AddContent(135, move.Time);
                builder.CloseElement();
                builder.OpenElement(136, "span");
                builder.AddContent(137, move.Text);
                // The location sits in parentheses inside the move's text span and is hidden on
                // phones.
                if (move.Where is { } where)
                {
                    builder.OpenElement(138, "span");
                    builder.AddAttribute(139, "class", "muted desk-only");
                    builder.AddContent(140, " (");
                    builder.AddContent(141, where);
                    builder.AddContent(142, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The whole "Ultime azioni" block is desk-only. Phones get the single diary link written
        // after it.
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "desk-only");
        builder.AddMarkupContent(145, "<h3 class=\"list-title\">Ultime azioni</h3>");
        if (last.Count == 0)
        {
            builder.AddMarkupContent(146, "<p class=\"note\">Ancora nessuna voce nel diario.</p>");
        }
        else
        {
            builder.OpenElement(147, "ul");
            builder.AddAttribute(148, "class", "moves moves-past");
            foreach (LastAction action in last)
            {
                builder.OpenElement(149, "li");
                builder.OpenElement(150, "span");
                builder.AddAttribute(151, "class", "move-time");
                builder.AddContent(152, action.When);
                builder.CloseElement();
                builder.OpenElement(153, "span");
                builder.AddContent(154, action.Text);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.AddMarkupContent(155, "<a class=\"more\" href=\"/diario\">Apri il diario completo</a>");
        builder.CloseElement();
        builder.AddMarkupContent(156, "\r\n        ");
        builder.AddMarkupContent(157, "<a class=\"more phone-only\" href=\"/diario\">Tutte le mosse e il diario</a>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Writes the period result: a profit or loss lead, the big amount and percent badge, the start
    /// date and starting equity, the period cells and the equity chart.
    /// </summary>
    private void RenderResult(RenderTreeBuilder builder, Overview overview, string currency)
    {
        // A result of exactly zero counts as a gain for wording, colour and arrow.
        bool gain = overview.Result.Amount >= 0m;
        builder.OpenElement(53, "p");
        builder.AddAttribute(54, "class", "lead");
        builder.AddContent(55, gain ? "Sei in profitto di" : "Sei in perdita di");
        builder.CloseElement();
        builder.AddMarkupContent(56, "\r\n            ");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "big-result");
        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "class", "big-number");
        // Result amounts use Money with true and balances use false, the same pattern followed
        // throughout the page.
        builder.AddContent(61, Shell.Money(overview.Result.Amount, currency, true, 2));
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n                ");
        builder.OpenElement(63, "span");
        builder.AddAttribute(64, "class", "badge " + (gain ? "badge-gain" : "badge-loss"));
        AddArrow(builder, 65, gain);
        builder.AddContent(67, Format.Percent(overview.Result.Percent, 2, true));
        builder.CloseElement();
        builder.CloseElement();

        // The long date is split at its last space. For a date of the form "A B C", "A B" is
        // always shown and " C", including the leading space, is desk-only. The date text must
        // contain a space, because a -1 index would make Substring throw.
        string from = Format.LongDate(overview.From);
        int cut = from.LastIndexOf(' ');
        builder.OpenElement(68, "p");
        builder.AddAttribute(69, "class", "note");
        builder.AddContent(70, "Dal ");
        builder.AddContent(71, from.Substring(0, cut));
        builder.OpenElement(72, "span");
        builder.AddAttribute(73, "class", "desk-only");
        builder.AddContent(74, from.Substring(cut));
        builder.CloseElement();
        builder.AddContent(75, ", partendo da ");
        builder.AddContent(76, Shell.Money(overview.FromEquity, currency, false, 2));
        builder.AddContent(77, ".");
        builder.AddMarkupContent(78, "<span class=\"desk-only\"> Commissioni già tolte.</span>");
        builder.CloseElement();

        builder.AddMarkupContent(79, "\r\n            ");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "cells");
        // Each cell is paired with its position so that cells from the fourth on can be marked
        // extra.
        foreach (var (cell, index) in overview.Cells.Select((x, i) => (x, i)))
        {
            bool up = cell.Amount >= 0m;
            // A leading "Ultimi " is removed here and written back in a span with class "long", so
            // CSS can hide it. Example: "Ultimi 7 giorni" becomes the span "Ultimi " followed by
            // "7 giorni". Labels without the prefix are written unchanged.
            string label = cell.Label.StartsWith("Ultimi ", StringComparison.Ordinal) ? cell.Label.Substring("Ultimi ".Length) : cell.Label;
            builder.OpenElement(82, "div");
            // The first three cells get class "cell " and any later cell gets "cell cell-extra".
            // Concatenating null leaves only the trailing space.
            builder.AddAttribute(83, "class", "cell " + (index >= 3 ? "cell-extra" : null));
            builder.OpenElement(84, "span");
            builder.AddAttribute(85, "class", "cell-label");
            if (label != cell.Label)
                builder.AddMarkupContent(86, "<span class=\"long\">Ultimi </span>");
            builder.AddContent(87, label);
            builder.CloseElement();
            builder.AddMarkupContent(88, "\r\n                        ");
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "cell-value");
            builder.AddContent(91, Shell.Money(cell.Amount, currency, true, 2));
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n                        ");
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "cell-change " + (up ? "gain" : "loss"));
            AddArrow(builder, 95, up);
            builder.AddContent(97, Format.Percent(cell.Percent, 2, true));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(98, "\r\n            ");
        // The chart receives the series and currency as they are and does no arithmetic of its
        // own.
        builder.OpenComponent<EquityChart>(99);
        builder.AddComponentParameter(100, "Points", overview.Series);
        builder.AddComponentParameter(101, "Currency", currency);
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes one desktop account card: name and kind, connection state, equity and result, a bar
    /// splitting invested money by strategy and cash, the 30-day trend with a small line chart, and
    /// a note from AccountNote.
    /// </summary>
    private void RenderAccount(RenderTreeBuilder builder, AccountCard account, AccountsView accounts, PanoramaView panorama, string currency)
    {
        bool gain = account.Result >= 0m;
        // Positions are matched to the card by AccountId. The same list feeds the slices and the
        // note.
        List<PositionRow> held = accounts.Positions.Where(x => x.AccountId == account.Id).ToList();
        // Positions are grouped per strategy and summed in EUR, then ordered by the strategy's
        // position in StrategyNames.Base. A strategy not found there gets index -1 and sorts
        // first.
        List<(string Strategy, decimal Value)> slices = held
            .GroupBy(x => x.Strategy)
            .OrderBy(g => StrategyNames.Base.ToList().FindIndex(b => b.Item1 == g.Key))
            .Select(g => (g.Key, g.Sum(x => x.ValueEur)))
            .ToList();
        // Format.Shares gets the slice values followed by the account's cash in EUR, at one
        // decimal. The result has one more entry than slices, and the last entry, shares[^1], is
        // always the cash share.
        IReadOnlyList<decimal> shares = Format.Shares([.. slices.Select(s => s.Value), account.Eur(account.Cash)], 1);
        // An account without a trend gets null. Its 30-day amount then shows "—" and no sparkline
        // is drawn.
        AccountTrend? trend = panorama.Trends.GetValueOrDefault(account.Id);

        builder.OpenElement(162, "section");
        builder.AddAttribute(163, "class", "panel overview-account desk-only");
        builder.AddAttribute(164, "aria-label", account.Name);

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "account-head");
        builder.OpenElement(167, "h2");
        builder.AddContent(168, account.Name);
        builder.AddContent(169, " ");
        builder.OpenElement(170, "span");
        builder.AddAttribute(171, "class", "tag");
        builder.AddContent(172, account.Kind);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(173, "\r\n                ");
        builder.OpenElement(174, "span");
        // Down is checked both for the class and for the text, so the dot and the label always
        // agree.
        builder.AddAttribute(175, "class", "link-state " + (Down(account) ? "down" : null));
        builder.AddMarkupContent(176, "<span class=\"dot\"></span>");
        builder.AddContent(177, Down(account) ? "Non risponde" : "Connesso");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(178, "\r\n            ");
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "account-value");
        builder.OpenElement(181, "span");
        builder.AddAttribute(182, "class", "account-equity");
        builder.AddContent(183, Shell.Money(account.Eur(account.Equity), currency, false, 2));
        builder.CloseElement();
        builder.AddMarkupContent(184, "\r\n                ");
        builder.OpenElement(185, "span");
        builder.AddAttribute(186, "class", "cell-change " + (gain ? "gain" : "loss"));
        AddArrow(builder, 187, gain);
        builder.AddContent(189, Shell.Money(account.Eur(account.Result), currency, true, 2));
        builder.AddContent(190, " (");
        builder.AddContent(191, Format.Percent(account.Percent, 2, true));
        builder.AddContent(192, ")");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(193, "\r\n            ");
        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "split-bar thin");
        builder.AddAttribute(196, "role", "img");
        // The bar is an image for screen readers, so its label spells out the invested and cash
        // amounts that the widths show.
        builder.AddAttribute(197, "aria-label", "Investito " + Shell.Money(account.InvestedEur, currency, false, 2) + ", liquidità " + Shell.Money(account.Eur(account.Cash), currency, false, 2));
        for (int i = 0; i < slices.Count; i++)
        {
            // Slices whose share rounds to zero are skipped, so no zero-width spans are written.
            if (shares[i] > 0m)
            {
                builder.OpenElement(198, "span");
                // Css writes the number with invariant culture and at most three decimals, so the
                // style always uses a dot. Underscores in the strategy key become hyphens for the
                // CSS variable name, so "a_b" gives var(--s-a-b).
                builder.AddAttribute(199, "style", "width: " + Css(shares[i]) + "%; background: var(--s-" + slices[i].Strategy.Replace('_', '-') + ")");
                builder.CloseElement();
            }
        }
        // The cash segment comes last, matching the order the shares were computed in.
        if (shares[^1] > 0m)
        {
            builder.OpenElement(200, "span");
            builder.AddAttribute(201, "style", "width: " + Css(shares[^1]) + "%; background: var(--cash)");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(202, "\r\n            ");
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "split-key");
        // One swatch is written per strategy slice, in slice order, before the "Investito" label,
        // so the legend's colours match the bar.
        builder.OpenElement(205, "span");
        foreach (var slice in slices)
        {
            builder.OpenElement(206, "span");
            builder.AddAttribute(207, "class", "swatch");
            builder.AddAttribute(208, "style", "background: var(--s-" + slice.Strategy.Replace('_', '-') + ")");
            builder.CloseElement();
        }
        builder.AddContent(209, "Investito ");
        builder.OpenElement(210, "strong");
        builder.AddContent(211, Shell.Money(account.InvestedEur, currency, false, 2));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(212, "\r\n                ");
        builder.OpenElement(213, "span");
        builder.AddMarkupContent(214, "<span class=\"swatch\" style=\"background: var(--cash)\"></span>Liquidità ");
        builder.OpenElement(215, "strong");
        builder.AddContent(216, Shell.Money(account.Eur(account.Cash), currency, false, 2));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(217, "\r\n            ");
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "month");
        builder.OpenElement(220, "div");
        builder.AddMarkupContent(221, "<span class=\"cell-label\">Ultimi 30 giorni</span>\r\n                    ");
        builder.OpenElement(222, "strong");
        builder.AddContent(223, trend is null ? "—" : Shell.Money(trend.Month, currency, true, 2));
        builder.CloseElement();
        builder.CloseElement();
        // The sparkline needs at least two points, because Spark divides by Count - 1. With one
        // point or none, only the amount is shown.
        if (trend?.Points is { Count: > 1 } points)
        {
            builder.OpenElement(224, "svg");
            builder.AddAttribute(225, "class", "spark-mini");
            builder.AddAttribute(226, "viewBox", "0 0 120 36");
            builder.AddAttribute(227, "role", "img");
            builder.AddAttribute(228, "aria-label", "Andamento degli ultimi 30 giorni");
            builder.OpenElement(229, "polyline");
            builder.AddAttribute(230, "points", Spark(points));
            builder.CloseElement();
            builder.AddMarkupContent(231, "\r\n                        ");
            builder.OpenElement(232, "circle");
            // SparkEnd is called once for each coordinate. Both calls return the same pair because
            // the points do not change.
            builder.AddAttribute(233, "cx", SparkEnd(points).X);
            builder.AddAttribute(234, "cy", SparkEnd(points).Y);
            builder.AddAttribute(235, "r", "2.5");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(236, "\r\n            ");
        builder.OpenElement(237, "p");
        builder.AddAttribute(238, "class", "note");
        // The note covers position and stop counts or, for the alpaca broker, stop and currency
        // details.
        builder.AddContent(239, AccountNote(account, held));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the desktop risk panel: a status pill, one bar per limit with an optional notch for
    /// the worst point reached, and a note giving the worst drop as a percentage of equity.
    /// </summary>
    private void RenderRisk(RenderTreeBuilder builder, PanoramaView panorama)
    {
        builder.OpenElement(240, "section");
        builder.AddAttribute(241, "class", "panel overview-risk desk-only");
        builder.AddAttribute(242, "aria-labelledby", "rischio-sintesi");
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "panel-head");
        builder.AddMarkupContent(245, "<h2 id=\"rischio-sintesi\">Rischio</h2>\r\n            ");
        builder.OpenElement(246, "span");
        // A single LimitsKept flag drives the pill's class, icon and text together.
        builder.AddAttribute(247, "class", "status-pill " + (panorama.LimitsKept ? "gain" : "attention"));
        AddIcon(builder, 248, panorama.LimitsKept ? "check" : "alert", 16);
        builder.AddContent(251, panorama.LimitsKept ? "Tutti i limiti rispettati" : "Un limite chiede attenzione");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(252, "\r\n        ");
        builder.OpenElement(253, "div");
        builder.AddAttribute(254, "class", "limit-list");
        foreach (PanoramaLimit limit in panorama.Limits)
        {
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "limit");
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "limit-line");
            builder.OpenElement(259, "span");
            builder.AddContent(260, limit.Label);
            builder.CloseElement();
            builder.OpenElement(261, "span");
            builder.OpenElement(262, "strong");
            builder.AddContent(263, limit.Value);
            builder.CloseElement();
            builder.AddContent(264, " ");
            builder.OpenElement(265, "span");
            builder.AddAttribute(266, "class", "muted");
            builder.AddContent(267, "su ");
            builder.AddContent(268, limit.Threshold);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(269, "\r\n                    ");
            builder.OpenElement(270, "span");
            // The class gets "notched" when the limit has a worst point and "high" when Share
            // reaches RiskLimits.WarningShare. Share is a fraction, so 0.85 gives "width: 85%".
            builder.AddAttribute(271, "class", "usage " + (limit.Worst.HasValue ? "notched" : null) + " " + (limit.Share >= RiskLimits.WarningShare ? "high" : null));
            builder.OpenElement(272, "span");
            builder.AddAttribute(273, "style", "width: " + Css(limit.Share * 100m) + "%");
            builder.CloseElement();
            if (limit.Worst is decimal notch)
            {
                builder.OpenElement(274, "i");
                builder.AddAttribute(275, "class", "notch");
                // The notch's left offset is the worst share as a percentage of the bar. Example:
                // 0.4 places it at 40%.
                builder.AddAttribute(276, "style", "left: " + Css(notch * 100m) + "%");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The note needs both the notch on the second limit and a computed _worst. LoadAsync sets
        // _worst only when that notch exists, so the two go together.
        if (panorama.Limits[1].Worst.HasValue && _worst is decimal worst)
        {
            builder.OpenElement(277, "p");
            builder.AddAttribute(278, "class", "note");
            builder.AddContent(279, "La tacca segna il calo peggiore finora: ");
            // Format.Percent receives the fraction times 100, so -0.04 becomes -4.
            builder.AddContent(280, Format.Percent(worst * 100m, 2, false));
            builder.AddContent(281, ".");
            builder.CloseElement();
        }
        builder.AddMarkupContent(282, "<a class=\"more\" href=\"/rischio\">Vedi tutti i limiti</a>");
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the compact phone version of the accounts: name, kind and connection on one side,
    /// equity and signed result on the other.
    /// </summary>
    private void RenderPhoneAccounts(RenderTreeBuilder builder, AccountsView accounts, string currency)
    {
        builder.OpenElement(283, "section");
        builder.AddAttribute(284, "class", "panel phone-only");
        builder.AddAttribute(285, "aria-labelledby", "conti-telefono");
        builder.AddMarkupContent(286, "<h2 id=\"conti-telefono\">Conti</h2>\r\n        ");
        builder.OpenElement(287, "ul");
        builder.AddAttribute(288, "class", "phone-list");
        foreach (AccountCard account in accounts.Accounts)
        {
            // As on desktop, a zero result counts as a gain.
            bool gain = account.Result >= 0m;
            builder.OpenElement(289, "li");
            builder.OpenElement(290, "span");
            builder.OpenElement(291, "strong");
            builder.AddContent(292, account.Name);
            builder.CloseElement();
            builder.OpenElement(293, "span");
            builder.AddAttribute(294, "class", "sub");
            builder.OpenElement(295, "span");
            builder.AddAttribute(296, "class", "dot " + (Down(account) ? "down" : null));
            builder.CloseElement();
            builder.AddContent(297, account.Kind);
            builder.AddContent(298, ", ");
            builder.AddContent(299, Down(account) ? "non risponde" : "connesso");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(300, "\r\n                    ");
            builder.OpenElement(301, "span");
            builder.AddAttribute(302, "class", "num");
            builder.OpenElement(303, "strong");
            builder.AddContent(304, Shell.Money(account.Eur(account.Equity), currency, false, 2));
            builder.CloseElement();
            builder.OpenElement(305, "span");
            builder.AddAttribute(306, "class", "sub " + (gain ? "gain" : "loss"));
            AddArrow(builder, 307, gain);
            builder.OpenElement(309, "strong");
            builder.AddContent(310, Shell.Money(account.Eur(account.Result), currency, true, 2));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the open-positions panel. The heading summary and a desktop table come first, then up
    /// to four phone rows and a link. An empty list gets a note and an early return.
    /// </summary>
    private void RenderPositions(RenderTreeBuilder builder, AccountsView accounts, string currency)
    {
        IReadOnlyList<PositionRow> positions = accounts.Positions;

        builder.OpenElement(313, "section");
        builder.AddAttribute(314, "class", "panel overview-positions");
        builder.AddAttribute(315, "aria-labelledby", "posizioni-sintesi");
        builder.OpenElement(316, "div");
        builder.AddAttribute(317, "class", "panel-head");
        builder.OpenElement(318, "h2");
        builder.AddAttribute(319, "id", "posizioni-sintesi");
        // On desktop the count, invested total and open result are written inside the heading
        // itself.
        builder.AddMarkupContent(320, "Posizioni aperte\r\n");
        if (positions.Count > 0)
        {
            builder.OpenElement(321, "span");
            builder.AddAttribute(322, "class", "note desk-only");
            builder.AddContent(323, positions.Count);
            builder.AddContent(324, ", per ");
            builder.AddContent(325, Shell.Money(accounts.InvestedEur, currency, false, 2));
            builder.AddContent(326, ". Risultato aperto ");
            builder.AddContent(327, Shell.Money(accounts.OpenResultEur, currency, true, 2));
            builder.CloseElement();
        }
        builder.CloseElement();
        // The phone summary sits outside the heading and leaves out the invested total.
        if (positions.Count > 0)
        {
            builder.OpenElement(328, "span");
            builder.AddAttribute(329, "class", "note phone-only");
            builder.AddContent(330, positions.Count);
            builder.AddContent(331, ", risultato ");
            builder.AddContent(332, Shell.Money(accounts.OpenResultEur, currency, true, 2));
            builder.CloseElement();
        }
        builder.AddMarkupContent(333, "<a class=\"desk-only\" href=\"/conti\">Dettaglio</a>");
        builder.CloseElement();

        // The section opened above is still open, so it must be closed before the early return or
        // the tree would be left unbalanced.
        if (positions.Count == 0)
        {
            builder.AddMarkupContent(334, "<p class=\"note\">Nessuna posizione aperta. Quando una strategia compra, qui vedi ogni posizione con il suo valore, il risultato e lo stop che la protegge.</p>");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(335, "div");
        builder.AddAttribute(336, "class", "table-wrap desk-only");
        builder.OpenElement(337, "table");
        builder.AddAttribute(338, "class", "table positions");
        // The table is desk-only. Phones use the list that follows it.
        builder.AddMarkupContent(339, "<thead><tr><th scope=\"col\">Strumento</th><th scope=\"col\">Strategia</th><th scope=\"col\" class=\"num\">Valore</th><th scope=\"col\" class=\"num\">Risultato</th><th scope=\"col\" class=\"num\">Stop</th></tr></thead>\r\n                    ");
        builder.OpenElement(340, "tbody");
        foreach (PositionRow row in positions)
        {
            bool gain = row.ResultEur >= 0m;
            builder.OpenElement(341, "tr");
            builder.OpenElement(342, "th");
            builder.AddAttribute(343, "scope", "row");
            builder.OpenElement(344, "strong");
            builder.AddContent(345, row.Symbol);
            builder.CloseElement();
            builder.AddContent(346, " ");
            builder.OpenElement(347, "span");
            builder.AddAttribute(348, "class", "muted");
            builder.AddContent(349, row.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(350, "\r\n                                ");
            builder.OpenElement(351, "td");
            builder.AddAttribute(352, "class", "nowrap");
            builder.OpenElement(353, "span");
            builder.AddAttribute(354, "class", "swatch round");
            builder.AddAttribute(355, "style", "background: var(--s-" + row.Strategy.Replace('_', '-') + ")");
            builder.CloseElement();
            builder.AddContent(356, StrategyNames.Label(row.Strategy, false));
            builder.CloseElement();
            builder.AddMarkupContent(357, "\r\n                                ");
            builder.OpenElement(358, "td");
            builder.AddAttribute(359, "class", "num");
            builder.AddContent(360, Shell.Money(row.ValueEur, currency, false, 2));
            builder.CloseElement();
            builder.AddMarkupContent(361, "\r\n                                ");
            builder.OpenElement(362, "td");
            builder.AddAttribute(363, "class", "num nowrap " + (gain ? "gain" : "loss"));
            builder.OpenElement(364, "strong");
            builder.AddContent(365, Shell.Money(row.ResultEur, currency, true, 2));
            builder.AddContent(366, " (");
            builder.AddContent(367, Format.Percent(row.Percent, 2, true));
            builder.AddContent(368, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(369, "\r\n                                ");
            builder.OpenElement(370, "td");
            builder.AddAttribute(371, "class", "num nowrap");
            // A position without a stop shows "nessuno" instead of a price and distance.
            if (row.Stop is decimal stop)
            {
                // The stop is written in the position's own currency, not the display currency,
                // with decimals from AccountsView.StopDecimals for that price.
                builder.AddContent(372, Format.Money(stop, row.Currency, false, AccountsView.StopDecimals(stop)));
                builder.OpenElement(373, "span");
                builder.AddAttribute(374, "class", "muted");
                builder.AddContent(375, " (");
                // The distance from the last price is stop/last - 1, in percent. Example: stop 95
                // with last 100 gives -5. A last price of zero gives 0, so there is no division by
                // zero.
                builder.AddContent(376, Format.Percent(row.Last == 0m ? 0m : (stop / row.Last - 1m) * 100m, 1, false));
                builder.AddContent(377, ")");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(378, "<span class=\"muted\">nessuno</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(379, "\r\n            ");
        builder.OpenElement(380, "ul");
        builder.AddAttribute(381, "class", "phone-list phone-only");
        // Phones list at most the first four positions, and the link below points to the rest.
        foreach (PositionRow row in positions.Take(4))
        {
            bool gain = row.ResultEur >= 0m;
            builder.OpenElement(382, "li");
            builder.OpenElement(383, "span");
            builder.OpenElement(384, "strong");
            builder.AddContent(385, row.Symbol);
            builder.CloseElement();
            builder.OpenElement(386, "span");
            builder.AddAttribute(387, "class", "sub");
            builder.OpenElement(388, "span");
            builder.AddAttribute(389, "class", "swatch round");
            builder.AddAttribute(390, "style", "background: var(--s-" + row.Strategy.Replace('_', '-') + ")");
            builder.CloseElement();
            builder.AddContent(391, StrategyNames.Label(row.Strategy, false));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(392, "\r\n                        ");
            builder.OpenElement(393, "span");
            builder.AddAttribute(394, "class", "num");
            builder.AddContent(395, Shell.Money(row.ValueEur, currency, false, 2));
            builder.OpenElement(396, "strong");
            builder.AddAttribute(397, "class", "sub " + (gain ? "gain" : "loss"));
            builder.AddContent(398, Shell.Money(row.ResultEur, currency, true, 2));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(399, "\r\n            ");
        builder.OpenElement(400, "a");
        builder.AddAttribute(401, "class", "more phone-only");
        builder.AddAttribute(402, "href", "/conti");
        // Example: seven positions give "Vedi le altre 3". Four or fewer give "Vedi i conti".
        builder.AddContent(403, positions.Count > 4 ? $"Vedi le altre {positions.Count - 4}" : "Vedi i conti");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the desktop strategy list: name with colour, result, a bar, the stage and the trades
    /// text. When no strategy is live, a note follows the list.
    /// </summary>
    private void RenderStrategies(RenderTreeBuilder builder, PanoramaView panorama, string currency)
    {
        builder.OpenElement(405, "section");
        builder.AddAttribute(406, "class", "panel overview-strategies desk-only");
        builder.AddAttribute(407, "aria-labelledby", "strategie-sintesi");
        builder.AddMarkupContent(408, "<div class=\"panel-head\"><h2 id=\"strategie-sintesi\">Strategie</h2>\r\n            <a href=\"/strategie\">Dettaglio</a></div>");
        if (panorama.Strategies.Count == 0)
        {
            builder.AddMarkupContent(409, "<p class=\"note\">Le strategie compaiono quando parte il motore di trading.</p>");
        }
        else
        {
            builder.OpenElement(410, "ul");
            builder.AddAttribute(411, "class", "strategy-list");
            foreach (PanoramaStrategy strategy in panorama.Strategies)
            {
                builder.OpenElement(412, "li");
                builder.OpenElement(413, "div");
                builder.AddAttribute(414, "class", "strategy-line");
                builder.OpenElement(415, "strong");
                builder.OpenElement(416, "span");
                builder.AddAttribute(417, "class", "swatch round");
                // Unlike the account bar, the strategy colour is used directly as the CSS value,
                // not as a --s- variable.
                builder.AddAttribute(418, "style", "background: " + strategy.Color);
                builder.CloseElement();
                builder.AddContent(419, strategy.Name);
                builder.CloseElement();
                builder.OpenElement(420, "strong");
                builder.AddContent(421, Shell.Money(strategy.Result, currency, true, 2));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(422, "\r\n                        ");
                builder.OpenElement(423, "span");
                builder.AddAttribute(424, "class", "strategy-bar");
                builder.OpenElement(425, "span");
                // The bar has a floor of 2% so it stays visible. Example: Bar 0.005 gives 0.5%,
                // which is raised to 2%. Bars above that floor are drawn at Bar×100 percent.
                builder.AddAttribute(426, "style", "width: " + Css(Math.Max(strategy.Bar * 100m, 2m)) + "%; background: " + strategy.Color);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(427, "\r\n                        ");
                builder.OpenElement(428, "span");
                builder.AddAttribute(429, "class", "note");
                builder.AddContent(430, strategy.Stage);
                builder.CloseElement();
                builder.AddMarkupContent(431, "\r\n                        ");
                builder.OpenElement(432, "span");
                builder.AddAttribute(433, "class", "note");
                builder.AddContent(434, strategy.Trades);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // The note is written whether the list is empty or not, as long as no strategy is live.
        if (!panorama.AnyLive)
            builder.AddMarkupContent(435, "<p class=\"info-note\">Nessuna strategia usa soldi veri. Passano al conto reale solo dopo aver superato tutti i requisiti, e solo se lo confermi tu.</p>");
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the phone risk panel with only two limits, the third and then the second, in that
    /// order. Limits must therefore have at least three entries. Unlike the desktop panel, no
    /// "high" class is set and no note about the worst drop is written.
    /// </summary>
    private static void RenderPhoneRisk(RenderTreeBuilder builder, PanoramaView panorama)
    {
        builder.OpenElement(437, "section");
        builder.AddAttribute(438, "class", "panel phone-only");
        builder.AddAttribute(439, "aria-labelledby", "rischio-telefono");
        builder.OpenElement(440, "div");
        builder.AddAttribute(441, "class", "panel-head");
        builder.AddMarkupContent(442, "<h2 id=\"rischio-telefono\">Rischio</h2>\r\n        ");
        builder.OpenElement(443, "span");
        builder.AddAttribute(444, "class", "status-pill " + (panorama.LimitsKept ? "gain" : "attention"));
        AddIcon(builder, 445, panorama.LimitsKept ? "check" : "alert", 16);
        builder.AddContent(448, panorama.LimitsKept ? "Limiti rispettati" : "Da controllare");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(449, "\r\n    ");
        builder.OpenElement(450, "div");
        builder.AddAttribute(451, "class", "limit-list");
        foreach (PanoramaLimit limit in new[] { panorama.Limits[2], panorama.Limits[1] })
        {
            builder.OpenElement(452, "div");
            builder.AddAttribute(453, "class", "limit");
            builder.OpenElement(454, "div");
            builder.AddAttribute(455, "class", "limit-line");
            builder.OpenElement(456, "span");
            builder.AddContent(457, limit.Label);
            builder.CloseElement();
            builder.OpenElement(458, "span");
            builder.OpenElement(459, "strong");
            builder.AddContent(460, limit.Value);
            builder.CloseElement();
            builder.AddContent(461, " ");
            builder.OpenElement(462, "span");
            builder.AddAttribute(463, "class", "muted");
            builder.AddContent(464, "su ");
            // A threshold ending in ",00%" is shortened for narrow screens. Example: "5,00%"
            // becomes "5%", while "2,50%" stays as it is.
            builder.AddContent(465, limit.Threshold.Replace(",00%", "%", StringComparison.Ordinal));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(466, "\r\n                ");
            builder.OpenElement(467, "span");
            builder.AddAttribute(468, "class", "usage " + (limit.Worst.HasValue ? "notched" : null));
            builder.OpenElement(469, "span");
            builder.AddAttribute(470, "style", "width: " + Css(limit.Share * 100m) + "%");
            builder.CloseElement();
            if (limit.Worst is decimal notch)
            {
                builder.OpenElement(471, "i");
                builder.AddAttribute(472, "class", "notch");
                builder.AddAttribute(473, "style", "left: " + Css(notch * 100m) + "%");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the three desktop tiles: news, learning and system. The news and learning tiles show
    /// a "not active yet" note when their data is null.
    /// </summary>
    private static void RenderTiles(RenderTreeBuilder builder, PanoramaView panorama)
    {
        builder.OpenElement(475, "div");
        builder.AddAttribute(476, "class", "overview-tiles desk-only");

        builder.OpenElement(477, "section");
        builder.AddAttribute(478, "class", "plain tile");
        builder.AddAttribute(479, "aria-labelledby", "notizie-sintesi");
        builder.AddMarkupContent(480, "<div class=\"panel-head\"><h2 id=\"notizie-sintesi\">Notizie che contano</h2><a href=\"/notizie\">Tutte</a></div>");
        // A null News means news reading is not active. An empty list still writes an empty list
        // element.
        if (panorama.News == null)
        {
            builder.AddMarkupContent(481, "<p class=\"note\">La lettura delle notizie non è ancora attiva. Quando lo sarà, qui vedrai le tre che contano di più per le tue posizioni e cosa ne ho fatto.</p>");
        }
        else
        {
            builder.OpenElement(482, "ul");
            builder.AddAttribute(483, "class", "news-list");
            foreach (PanoramaNews news in panorama.News)
            {
                builder.OpenElement(484, "li");
                builder.OpenElement(485, "span");
                builder.AddAttribute(486, "class", "note");
                builder.AddContent(487, news.When);
                builder.AddContent(488, ", ");
                builder.AddContent(489, news.About);
                builder.CloseElement();
                builder.AddMarkupContent(490, "\r\n                        ");
                builder.OpenElement(491, "strong");
                builder.AddContent(492, news.Title);
                builder.CloseElement();
                builder.AddMarkupContent(493, "\r\n                        ");
                builder.OpenElement(494, "span");
                // Active news is marked for attention and gets an alert icon. The icon takes 496
                // to 498, so the effect text uses 499.
                builder.AddAttribute(495, "class", news.Active ? "attention" : "muted");
                if (news.Active)
                    AddIcon(builder, 496, "alert", 16);
                builder.AddContent(499, news.Effect);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(500, "\r\n    ");
        builder.OpenElement(501, "section");
        builder.AddAttribute(502, "class", "plain tile");
        builder.AddAttribute(503, "aria-labelledby", "apprendimento-sintesi");
        builder.AddMarkupContent(504, "<div class=\"panel-head\"><h2 id=\"apprendimento-sintesi\">Apprendimento</h2><a href=\"/apprendimento\">Dettaglio</a></div>");
        PanoramaLearning? learning = panorama.Learning;
        // A null Learning means the model is not active yet, and only the explanatory note is
        // written.
        if (learning is null)
        {
            builder.AddMarkupContent(505, "<p class=\"note\">L'apprendimento non è ancora attivo. Quando lo sarà, il modello osserverà i segnali delle strategie e qui vedrai quanto ci azzecca, prima che possa decidere qualcosa.</p>");
        }
        else
        {
            builder.AddMarkupContent(506, "<p><strong>Il modello osserva e impara, ma non decide ancora.</strong></p>\r\n            ");
            builder.OpenElement(507, "div");
            builder.AddAttribute(508, "class", "limit");
            builder.OpenElement(509, "div");
            builder.AddAttribute(510, "class", "limit-line");
            builder.AddMarkupContent(511, "<span>Segnali già valutati</span>");
            builder.OpenElement(512, "span");
            builder.OpenElement(513, "strong");
            builder.AddContent(514, learning.Signals);
            builder.CloseElement();
            builder.AddContent(515, " ");
            builder.OpenElement(516, "span");
            builder.AddAttribute(517, "class", "muted");
            builder.AddContent(518, "su ");
            builder.AddContent(519, learning.Needed);
            builder.AddContent(520, " necessari");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(521, "\r\n                ");
            builder.OpenElement(522, "span");
            builder.AddAttribute(523, "class", "usage");
            builder.OpenElement(524, "span");
            // Progress is Signals×100/Needed, capped at 100. Example: 150 of 200 gives 75%. A
            // Needed value of zero or less divides by 1 instead, and the cap keeps the bar within
            // its track.
            builder.AddAttribute(525, "style", "width: " + Css(Math.Min(100m, (decimal)learning.Signals * 100m / Math.Max(1, learning.Needed))) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(526, "\r\n            ");
            builder.OpenElement(527, "dl");
            builder.AddAttribute(528, "class", "tile-facts");
            builder.AddMarkupContent(529, "<dt>Previsioni azzeccate</dt>");
            builder.OpenElement(530, "dd");
            builder.AddContent(531, learning.Precision);
            builder.AddContent(532, "% su dati mai visti");
            builder.CloseElement();
            builder.AddMarkupContent(533, "\r\n                ");
            builder.AddMarkupContent(534, "<dt>Ultimo addestramento</dt>");
            builder.OpenElement(535, "dd");
            builder.AddContent(536, learning.Trained);
            builder.CloseElement();
            builder.AddMarkupContent(537, "\r\n                ");
            builder.AddMarkupContent(538, "<dt>Prossima verifica</dt>");
            builder.OpenElement(539, "dd");
            builder.AddContent(540, learning.NextCheck);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(541, "\r\n    ");
        builder.OpenElement(542, "section");
        builder.AddAttribute(543, "class", "plain tile");
        builder.AddAttribute(544, "aria-labelledby", "sistema-sintesi");
        builder.AddMarkupContent(545, "<div class=\"panel-head\"><h2 id=\"sistema-sintesi\">Sistema</h2><a href=\"/diario\">Dettaglio</a></div>\r\n        ");
        builder.OpenElement(546, "ul");
        builder.AddAttribute(547, "class", "system-tiles");
        // Each system part gets its class and icon from its state through PartClass and PartIcon.
        foreach (SystemPart part in panorama.System.Tiles)
        {
            builder.OpenElement(548, "li");
            builder.AddAttribute(549, "class", PartClass(part.State));
            AddIcon(builder, 550, PartIcon(part.State), 16);
            builder.OpenElement(553, "span");
            builder.AddContent(554, part.Name);
            builder.CloseElement();
            builder.OpenElement(555, "span");
            builder.AddAttribute(556, "class", "muted");
            builder.AddContent(557, part.Detail);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Un'icona con nome e dimensione; occupa tre numeri di sequenza.</summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        // The caller's next sequence must be at least sequence+3, because sequence+1 and
        // sequence+2 hold the Name and Size parameters.
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>La freccia di guadagno o perdita; occupa due numeri di sequenza.</summary>
    private static void AddArrow(RenderTreeBuilder builder, int sequence, bool up)
    {
        // Sequence+1 holds the Up parameter, so the caller continues at sequence+2.
        builder.OpenComponent<Arrow>(sequence);
        builder.AddComponentParameter(sequence + 1, "Up", up);
        builder.CloseComponent();
    }

    /// <summary>
    /// La frase di sintesi: quante posizioni sono sorvegliate, se hanno lo stop, e gli ordini in corso.
    /// </summary>
    private static string Statement(Overview o)
    {
        // Zero, one and several open orders each get their own wording. Example: 2 gives "2 ordini
        // in corso."
        string orders = o.OpenOrders == 0 ? "Nessun ordine in corso." : o.OpenOrders == 1 ? "Un ordine in corso." : $"{o.OpenOrders} ordini in corso.";
        // With no positions, the sentence says only that and adds the orders phrase.
        if (o.Positions == 0) return "Nessuna posizione aperta. " + orders;
        // When every position has a stop the wording agrees with the count. Otherwise only the
        // number without a stop is given. Example: 3 positions, 1 without a stop, 2 orders give
        // "Sorveglio 3 posizioni, 1 senza stop. 2 ordini in corso."
        string stops = o.PositionsWithoutStop == 0
            ? o.Positions == 1 ? "con il suo stop" : "ognuna con il suo stop"
            : $"{o.PositionsWithoutStop} senza stop";
        return o.Positions == 1 ? $"Sorveglio una posizione, {stops}. {orders}" : $"Sorveglio {o.Positions} posizioni, {stops}. {orders}";
    }

    /// <summary>
    /// Only a last outcome of exactly "unreachable" counts as down. Any other value, null included,
    /// is shown as connected.
    /// </summary>
    private static bool Down(AccountCard a) => a.State.LastOutcome == "unreachable";

    /// <summary>
    /// This is an instance method because it reads _currency, _panorama and Shell. Accounts whose
    /// broker is not "alpaca" get stop counts and fees. Alpaca accounts get details on whole-share
    /// and fractional stops and, for USD accounts, the dollar equity.
    /// </summary>
    private string AccountNote(AccountCard a, IReadOnlyList<PositionRow> held)
    {
        // The zero case is overwritten on the next line, so an empty account reads "Nessuna
        // posizione aperta".
        string positions = held.Count == 1 ? "1 posizione" : $"{held.Count} posizioni";
        if (held.Count == 0) positions = "Nessuna posizione aperta";
        if (a.Broker != "alpaca")
        {
            int stop = held.Count(x => x.Stop.HasValue);
            // Example: 2 positions with 1 stop give "2 posizioni, 1 stop attivo. Commissioni
            // pagate finora: " followed by the fees in the display currency. With no positions,
            // the stop part is dropped.
            return positions + (held.Count == 0 ? "" : $"{(stop == 1 ? ", 1 stop attivo" : $", {stop} stop attivi")}") + $". Commissioni pagate finora: {Shell.Money(a.Eur(a.Fees), _currency, false, 2)}.";
        }
        // A position is fractional when its quantity differs from its truncated value. Example:
        // 2.5 shares counts, 3 does not.
        bool partial = held.Any(x => x.Quantity != decimal.Truncate(x.Quantity));
        // With no positions the sentence is empty. With only whole shares it ends with a plain
        // full stop. With fractions it adds either the time, in the shell zone, when fractional
        // stops come back or that they last until the close.
        string fractions = held.Count == 0 ? "" : " Stop permanenti sulle azioni intere"
            + (partial
                ? _panorama.FractionStops is { } arm
                    ? $"; sulle frazioni tornano alle {TimeZoneInfo.ConvertTime(arm, Shell.Zone).ToString("HH:mm", CultureInfo.InvariantCulture)}."
                    : "; sulle frazioni valgono fino alla chiusura."
                : ".");
        // Shown only for USD accounts with a positive rate. The equity is written in USD,
        // unconverted, next to the rate.
        string dollars = a.Currency == "USD" && a.Rate > 0
            ? $" Conto in dollari: {Format.Money(a.Equity, "USD", false, 2)} al cambio {Format.Quantity(a.Rate)}."
            : "";
        // The positions phrase always gets its own full stop. The fraction and dollar sentences
        // start with a space or are empty.
        return positions + "." + fractions + dollars;
    }

    /// <summary>
    /// Any state other than Ok or Warn maps to "off".
    /// </summary>
    private static string PartClass(PartState state) => state switch
    {
        PartState.Ok => "ok",
        PartState.Warn => "warn",
        _ => "off"
    };

    /// <summary>
    /// Any state other than Ok or Warn uses the clock icon, matching the "off" class.
    /// </summary>
    private static string PartIcon(PartState state) => state switch
    {
        PartState.Ok => "tick",
        PartState.Warn => "alert",
        _ => "clock"
    };

    // ── Grafiche preparate qui: il componente non fa conti sui dati. ────────

    /// <summary>Un numero per gli stili e gli attributi SVG: tre decimali al più, sempre con il punto.</summary>
    private static string Css(decimal value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>La linea di un riquadro, disegnata da qui: i punti mostrati sono una mappatura.</summary>
    private static string Spark(IReadOnlyList<decimal> points)
    {
        // The sparkline is drawn in a 120×36 view box. X runs from 2 to 118, and y runs from 32 at
        // the minimum to 4 at the maximum, since SVG y grows downward. A range floor of 0.01
        // avoids division by zero, so a flat series sits at y 32.
        decimal min = points.Min();
        decimal max = points.Max();
        decimal range = Math.Max(0.01m, max - min);
        // Example: points [10, 15, 20] give x 2, 60 and 118 and y 32, 18 and 4, written as "2,32
        // 60,18 118,4".
        return string.Join(' ', points.Select((x, i) => Css(i * 116m / (points.Count - 1) + 2m) + "," + Css(32m - ((x - min) / range) * 28m)));
    }

    /// <summary>Dove cade la punta della linea (<see cref="Spark"/> usa gli stessi numeri): niente ri-derivazione degli estremi.</summary>
    private static (string X, string Y) SparkEnd(IReadOnlyList<decimal> points)
    {
        // The end dot repeats Spark's formula for the last point. Its x is fixed at 118, the last
        // x that Spark computes (116 + 2).
        decimal min = points.Min();
        decimal range = Math.Max(0.01m, points.Max() - min);
        return ("118", Css(32m - ((points[^1] - min) / range) * 28m));
    }
}
