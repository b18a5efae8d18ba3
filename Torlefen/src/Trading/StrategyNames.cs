namespace Torlefen.Trading;

/// <summary>
/// Nomi stabili delle strategie, con il broker e la quota di capitale di ciascuna.
/// </summary>
public static class StrategyNames
{
    /// <summary>Crypto, via il broker `okx`.</summary>
    public const string CryptoTrend = "crypto_trend";

    /// <summary>Azioni, momentum, via il broker `alpaca`.</summary>
    public const string EquityMomentum = "equity_momentum";

    /// <summary>Azioni, mean-reversion, via il broker `alpaca`.</summary>
    public const string EquityMeanrev = "equity_meanrev";

    /// <summary>Simbolo del mercato di riferimento.</summary>
    public const string MarketSymbol = "SPY";

    /// <summary>Il nome canonico della strategia di osservazione.</summary>
    public const string Observation = "observation";

    /// <summary>
    /// La lista canonica del layer capitale: strategia, broker e quota.
    /// </summary>
    public static readonly IReadOnlyList<(string Strategy, string Broker, decimal Share)> Base =
        [(CryptoTrend, "okx", 1.00m), (EquityMomentum, "alpaca", 0.75m), (EquityMeanrev, "alpaca", 0.25m)];

    /// <summary>
    /// Il broker di una strategia del layer capitale, dedotto da `Base`.
    ///
    /// Lancia `ArgumentException` su una strategia estranea.
    /// </summary>
    public static string BrokerOf(string strategy)
    {
        (string _, string Broker, decimal _) = Base.FirstOrDefault(b => b.Strategy == strategy);
        // On a strategy absent from Base, FirstOrDefault yields the default tuple, whose Broker is
        // null, so the ?? turns that into the ArgumentException. A null strategy matches no entry
        // and throws the same way. With a repeated name the first entry wins; for example,
        // "equity_meanrev" gives "alpaca".
        return Broker ?? throw new ArgumentException($"Unknown strategy '{strategy}'.", nameof(strategy));
    }

    /// <summary>
    /// L&rsquo;etichetta presentazionale di una strategia; con `withMarket` la variante che nomina il mercato.
    /// Una strategia sconosciuta resta col suo nome.
    /// </summary>
    public static string Label(string strategy, bool withMarket = false) => strategy switch
    {
        CryptoTrend => "Trend crypto",
        EquityMomentum => withMarket ? "Momentum azioni" : "Momentum",
        EquityMeanrev => withMarket ? "Mean reversion azioni" : "Mean reversion",
        _ => strategy
    };

    /// <summary>
    /// Valuta di conto del broker: USD per `alpaca`, EUR per gli altri.
    /// </summary>
    public static string CurrencyOf(string broker) => broker == "alpaca" ? "USD" : "EUR";
}

/// <summary>
/// Il capitale affidato a un broker: importo in EUR, importo nella valuta del broker e tasso FX usato.
/// </summary>
public sealed record EntrustedCapital(
    string Broker,
    decimal AmountEur,
    string Currency,
    decimal FxRate,
    decimal Amount,
    string ChangedBy,
    DateTimeOffset At);

/// <summary>
/// La posta di una strategia su un account: quota, capitale e cash nella valuta indicata.
/// </summary>
public sealed record StrategyCapital(
    string Strategy,
    Guid AccountId,
    string Currency,
    decimal Share,
    decimal Capital,
    decimal Cash);

/// <summary>
/// Eccezione tipata del layer capitale, cos&igrave; che il chiamante possa prendere solo questa, e non la base.
/// </summary>
public sealed class CapitalException : Exception
{
    /// <summary>
    /// The three constructors follow the usual exception pattern, so callers can raise this type
    /// the same way as the base.
    /// </summary>
    public CapitalException()
    {
    }

    public CapitalException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException, so a capital error can still show the
    /// exception that caused it.
    /// </summary>
    public CapitalException(string message, Exception inner) : base(message, inner)
    {
    }
}
