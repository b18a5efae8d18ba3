namespace Torlefen.Trading;

/// <summary>
/// The switch that keeps real money away until the start configuration allows it.
/// Every place that submits passes through this one check.
/// </summary>
public static class LiveGuard
{
    /// <summary>
    /// Confirms a submission or a read against the order endpoints may go to this
    /// environment: an unknown environment is rejected, and the live one is refused
    /// unless consent was given.
    /// </summary>
    public static void Ensure(string environment, TradingConsent consent)
    {
        ArgumentNullException.ThrowIfNull(consent);

        // The environment is checked before consent, so an unknown name fails with
        // ArgumentException even when live is allowed.
        if (!TradingEnvironments.IsKnown(environment))
            throw new ArgumentException($"Ambiente sconosciuto: '{environment}'.", nameof(environment));

        // Only the exact, case-sensitive "live" is gated. Every other known environment passes
        // whatever the consent says, and the refusal names where the consent came from.
        if (environment == "live" && !consent.AllowLive)
            throw new LiveTradingRefusedException(
                $"Conto reale rifiutato: la configurazione d'avvio non consente i soldi veri ({consent.Source}). "
              + "Si usano solo il simulatore interno e i conti di prova.");
    }
}

/// <summary>
/// A live order or private read was refused because the start configuration does
/// not allow real money.
/// </summary>
public sealed class LiveTradingRefusedException : Exception
{
    /// <summary>Creates the exception.</summary>
    public LiveTradingRefusedException()
    {
    }

    /// <summary>Creates the exception with a message.</summary>
    public LiveTradingRefusedException(string message) : base(message)
    {
    }

    /// <summary>Creates the exception wrapping an inner one.</summary>
    public LiveTradingRefusedException(string message, Exception inner) : base(message, inner)
    {
    }
}
