namespace Torlefen.Backtest;

/// <summary>
/// Il protocollo per le strategie sulle azioni: finché mancano le chiavi Alpaca per scaricare
/// gli storici giornalieri, l'esito resta in attesa.
/// </summary>
public static class EquityProtocol
{
    /// <summary>Esito dichiarato fino ad allora: in attesa, niente da simulare.</summary>
    public static Torlefen.Trading.Qualification Waiting(string strategy) => new()
    {
        Passed = false,
        Verdict = "In attesa delle chiavi Alpaca: senza lo storico delle azioni il backtest non si può fare, quindi la strategia resta in osservazione.",
        Report = "docs/backtests/" + strategy + ".md",
    };

    /// <summary>La spiegazione di cosa manca e come si sblocca.</summary>
    public static readonly IReadOnlyList<string> Explanation =
    [
        "Per provare le strategie sulle azioni servono gli storici giornalieri di Alpaca, con frazionamenti e dividendi, che si scaricano solo con le chiavi di un conto Alpaca (anche dimostrativo). Le chiavi non sono ancora state inserite.",
        "Finché manca il backtest la strategia resta in osservazione: guarda il mercato e scrive le sue decisioni nel diario, ma non opera, nemmeno in simulazione.",
        "Quando avrai inserito le chiavi nelle Impostazioni, il bot raccoglie gli storici. Poi il backtest si rifà con gli stessi controlli di crypto_trend e il nuovo esito arriva con un aggiornamento del programma: se supera le soglie, la strategia parte in simulazione da sola al primo avvio dopo l'aggiornamento.",
    ];
}
