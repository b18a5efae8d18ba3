/*
 * Turns short reason codes into the Italian sentences shown to the user, using one fixed table
 * built once for the whole process. Text looks a code up and returns the code itself when the
 * table lacks it, so callers can pass any reason or error message without checking first. Has
 * tells those two cases apart. Humanize builds on Text to fit the result inside a longer sentence.
 */
namespace Torlefen.Trading;

/// <summary>
/// Every member reads the same table. Humanize is Text followed by two trims: "no_cash" becomes its
/// sentence without the final full stop, and "Timeout. " becomes "Timeout". All trailing dots are
/// removed, so "Attendere..." ends as "Attendere".
/// </summary>
public static class ReasonCatalog
{
    /// <summary>
    /// Ordinal comparison makes lookups exact and case-sensitive, so "Trend_entry" or "trend_entry
    /// " misses and comes back unchanged from Text. The index-initializer form sets entries one at
    /// a time, so a repeated key keeps its last text rather than failing at startup. Some codes map
    /// to the same sentence, such as unknown_instrument and unknown_symbol, or residue and
    /// residue_written_off.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        // trend
        ["trend_entry"] = "La chiusura ha superato i massimi recenti su almeno un orizzonte: è iniziata una tendenza al rialzo.",
        ["trend_increase"] = "Più orizzonti erano d'accordo sulla tendenza: il peso è salito.",
        ["trend_reduce"] = "La tendenza si è indebolita, o la moneta è diventata più agitata: il peso è sceso.",
        ["trend_exit"] = "La tendenza si è interrotta: il prezzo è finito sotto lo stop mobile.",
        ["trend_stop"] = "Lo stop mobile è salito con il prezzo.",

        // momentum
        ["momentum_entry"] = "Era tra i titoli più forti degli ultimi mesi, con il mercato in salita.",
        ["momentum_increase"] = "Il peso obiettivo è salito alla revisione settimanale.",
        ["momentum_reduce"] = "Il peso obiettivo è sceso alla revisione settimanale.",
        ["momentum_exit_rank"] = "Non era più tra i 30 titoli più forti.",
        ["momentum_exit_trend"] = "Il mercato nel suo insieme è girato al ribasso: niente più azioni.",
        ["momentum_stop"] = "Lo stop di protezione è stato aggiornato.",

        // meanrev
        ["meanrev_entry"] = "Era sceso per qualche seduta di fila ma restava sopra la sua media a 200 giorni: un ribasso breve di un titolo che nel lungo periodo sale.",
        ["meanrev_exit_average"] = "Il prezzo è tornato sopra la media a 5 giorni: il rimbalzo cercato è arrivato.",
        ["meanrev_exit_rsi"] = "L'indicatore di forza è tornato alto: il rimbalzo è avvenuto.",
        ["meanrev_exit_earnings"] = "Uscita prima della trimestrale.",
        ["meanrev_exit_time"] = "Tempo scaduto: nessun rimbalzo in 5 sedute.",

        // uscite generali
        ["stop"] = "Stop di protezione raggiunto.",
        ["exit"] = "Uscita decisa dalla strategia.",
        ["signal"] = "Uscita sul segnale della strategia.",
        ["residue"] = "Resto troppo piccolo per essere venduto, tolto dal registro.",
        ["adjustment"] = "Rettifica dopo l'allineamento con il conto.",

        // filtri
        ["crypto_regime_below_average"] = "Il mercato crypto era sotto la sua media: acquisti ridotti.",
        ["crypto_regime_high_volatility"] = "Il mercato crypto era molto agitato: acquisti ridotti.",
        ["calendar_event"] = "Un dato economico importante era vicino: niente nuove posizioni in quell'ora.",
        ["risk_reduction"] = "Ordine rimpicciolito dai limiti di rischio.",
        ["daily_loss_block"] = "Perdita del giorno oltre il limite: niente nuovi ingressi per 24 ore.",

        // controlli
        ["switch_tripped"] = "Interruttore scattato: il bot aspetta la tua conferma.",
        ["bot_paused"] = "Bot in pausa: niente nuovi ingressi.",
        ["bot_stopped"] = "Bot fermato con \"Ferma tutto\".",
        ["invested_limit"] = "Capitale investito al limite: niente soldi presi in prestito.",
        ["position_limit"] = "Ridotto al peso massimo di una posizione.",
        ["crypto_limit"] = "Quota delle crypto sul totale al limite.",
        ["trade_risk_limit"] = "Ridotto perché il rischio dell'operazione restasse entro il limite.",
        ["stop_above_price"] = "Stop sopra il prezzo: ordine rifiutato.",
        ["stale_price"] = "Prezzo troppo vecchio: niente acquisti finché i dati non tornano freschi.",
        ["price_gap"] = "Prezzo dell'ordine troppo lontano dall'ultimo prezzo.",
        ["clock_skew"] = "Orologio non allineato con quello del broker.",
        ["owned_by_other_strategy"] = "La posizione appartiene a un'altra strategia.",
        ["no_short_selling"] = "Niente vendite allo scoperto: venduto solo quanto posseduto.",
        ["no_leverage"] = "Niente leva: l'ordine sta nella liquidità disponibile.",
        ["not_owned_by_bot"] = "La posizione non è del bot: non la tocca.",
        ["live_not_confirmed"] = "Soldi veri non confermati per questa strategia.",
        ["exit_only"] = "Strategia in sola uscita: niente nuovi acquisti.",
        ["live_not_allowed"] = "Soldi veri non permessi dalla configurazione d'avvio.",
        ["observation"] = "Strategia in osservazione: produce segnali, nessun ordine.",
        ["orders_per_minute"] = "Troppi ordini in un minuto: il bot si è fermato.",
        ["pdt_guard"] = "Guardia sulle operazioni in giornata: niente posizioni in più oggi.",
        ["no_fx_rate"] = "Manca il cambio euro-dollaro: niente acquisti in dollari.",
        ["unknown_instrument"] = "Strumento sconosciuto.",
        ["unknown_symbol"] = "Strumento sconosciuto.",
        ["zero_quantity"] = "Quantità troppo piccola: nessun ordine.",
        ["below_min_size"] = "Sotto la quantità minima del broker: nessun ordine.",
        ["below_min_notional"] = "Sotto l'importo minimo del broker: nessun ordine.",
        ["no_price"] = "Nessun prezzo recente: nessun ordine.",
        ["instrument_not_live"] = "Lo strumento non si può negoziare in questo momento.",
        ["account_prudent"] = "Conto in modalità prudente: niente nuovi ingressi.",
        ["not_ours"] = "L'ordine non è del bot: non lo tocca.",

        // conto
        ["no_cash"] = "Liquidità insufficiente per l'acquisto.",
        ["stop_gap"] = "Il prezzo ha aperto sotto lo stop: venduto all'apertura.",
        ["residue_written_off"] = "Resto troppo piccolo per essere venduto, tolto dal registro.",
        ["dividend"] = "Dividendo accreditato.",

        // decisioni
        ["late_exits_only"] = "Decisione in ritardo: solo uscite e stop, gli ingressi aspettano la prossima chiusura.",
        ["entry_expired"] = "Ingresso scaduto: oltre l'orario in cui era valido.",
        ["price_moved"] = "Il prezzo si è mosso troppo dall'orario previsto: ingresso scartato.",
        ["missing_bars"] = "Mancano le barre di chiusura: niente nuove posizioni.",
        ["superseded"] = "Sostituito da una decisione più recente.",
        ["order_in_progress"] = "Un ordine sullo stesso strumento era ancora in corso.",
        ["nothing_held"] = "Niente da vendere: la posizione era già chiusa.",
        ["restart"] = "Annullato alla ripartenza del bot: se era ancora dovuto, è stato riproposto.",
        ["recovered"] = "Recuperato dopo un'assenza."
    };

    /// <summary>
    /// A hit returns the sentence, so "no_cash" gives "Liquidità insufficiente per l'acquisto." A
    /// miss returns the input as it is, so "timeout" stays "timeout". A null code throws from
    /// TryGetValue instead of falling back.
    /// </summary>
    public static string Text(string code) => Texts.TryGetValue(code, out var text) ? text : code;

    /// <summary>
    /// True only for an exact catalogued key. This is the only way to tell a translated reason from
    /// free text, since Text returns a string in both cases. A null code throws, as it does in
    /// Text.
    /// </summary>
    public static bool Has(string code) => Texts.ContainsKey(code);

    /// <summary>
    /// An error's message as it goes inside a sentence of the diary: a catalogued code becomes its
    /// text, any other message stays as it is, without the full stop the sentence adds itself.
    /// </summary>
    public static string Humanize(string message) => Text(message).TrimEnd().TrimEnd('.');
}
