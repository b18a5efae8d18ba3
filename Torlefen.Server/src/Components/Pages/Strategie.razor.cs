/*
 * Serves the /strategie page: it loads the user's currency and a strategies view, then turns the
 * "ok" and "errore" query values into one Italian status message with a success flag. The "ok"
 * cases are matched before any "errore" case. An "errore" value that is not listed gets a generic
 * retry message. When both are absent there is no message. Static helpers build stage descriptions
 * and format text and numbers for the markup.
 */
using System.Globalization;
using Torlefen.Core;
using Torlefen.Trading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;

namespace Torlefen.Server.Components.Pages;

[Route("/strategie")]
public partial class Strategie : LoadedComponent
{
    [CascadingParameter] public HttpContext? HttpContext { get; set; }
    [Inject] private IClock Clock { get; set; } = default!;
    [Inject] private ShellData Shell { get; set; } = default!;
    [Inject] private TorlefenHost Host { get; set; } = default!;

    [SupplyParameterFromQuery(Name = "ok")] public string? Ok { get; set; }
    [SupplyParameterFromQuery(Name = "errore")] public string? Errore { get; set; }

    /// <summary>
    /// Declared non-null but only assigned in LoadAsync, so it must not be read before loading
    /// finishes.
    /// </summary>
    private StrategiesView _view = null!;
    private string _currency = "EUR";
    private string? _message;
    /// <summary>
    /// Tells whether _message reports a success or a failure.
    /// </summary>
    private bool _ok;

    protected override async Task LoadAsync()
    {
        // Falls back to an uncancellable token when no HttpContext is cascaded.
        var ct = HttpContext?.RequestAborted ?? CancellationToken.None;
        var services = Host.Services;
        _currency = Shell.Effective((await services.Settings.GetAsync(SettingsStore.Currency.Key, ct)).Value);
        // Whether live trading is allowed comes from the startup configuration's consent and is
        // passed into the view.
        _view = await StrategiesView.LoadAsync(services, Clock, TradingConsent.From(Host.Config).AllowLive, ct);

        (_message, _ok) = (Ok, Errore) switch
        {
            ("simulazione", _) => ("Fatto: la strategia è in simulazione, con ordini finti su prezzi veri.", true),
            ("osservazione", _) => ("Fatto: la strategia è in osservazione.", true),
            ("reale", _) => ("Fatto: la strategia usa soldi veri da adesso. Se peggiora torna indietro da sola.", true),
            (_, "backtest") => ("Solo una strategia che ha superato il backtest può andare in simulazione.", false),
            (_, "osservazione-giorni") => ($"Prima della simulazione servono almeno {90} giorni di segnali raccolti dal vivo in osservazione.", false),
            (_, "frase") => ("La frase non corrisponde: scrivila esattamente come è mostrata.", false),
            (_, "password") => ("Password o codice non corretti. Dopo cinque tentativi sbagliati devi aspettare 15 minuti.", false),
            (_, "requisiti") => ("Non tutti i requisiti sono soddisfatti.", false),
            (_, "conto") => ("Il conto scelto non è il conto reale del broker di questa strategia.", false),
            (_, "consenso") => ("La configurazione d'avvio non consente i soldi veri.", false),
            (_, { }) => ("Non è stato possibile completare la scelta: riprova.", false),
            _ => (null, false),
        };
    }

    /// <summary>
    /// Any stage not listed, including an unknown one, is described as full risk with real money.
    /// </summary>
    private static string StageText(string stage) => stage switch
    {
        "observation" => "Produce solo segnali, nessun ordine.",
        "simulation" => $"Ordini finti su prezzi veri, per almeno {60} giorni.",
        "reduced" => "Soldi veri, con un quarto del capitale.",
        _ => "Soldi veri, rischio pieno.",
    };

    /// <summary>
    /// Leaves empty text unchanged, and "fatto" becomes "Fatto".
    /// </summary>
    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.GetCultureInfo("it-IT")) + text[1..];
    /// <summary>
    /// Uses the invariant culture so CSS gets a dot, not the Italian comma: 2.50m gives "2.5" and
    /// 3m gives "3".
    /// </summary>
    private static string Css(decimal value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
