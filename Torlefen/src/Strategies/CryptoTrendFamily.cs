/*
 * Describes the crypto trend family and builds a CryptoTrend from its two percent parameters. Each
 * parameter is divided by 100 into the fraction the settings expect, while every other setting
 * keeps its default.
 */
namespace Torlefen.Strategies;

/// <summary>
/// The family of the crypto trend strategy: its description and its two tunable parameters.
/// </summary>
public sealed class CryptoTrendFamily : IStrategyFamily
{
    public const string FamilyId = "crypto_trend";

    public const string FamilyVersion = "1";

    /// <summary>
    /// One shared instance, since the family holds no state.
    /// </summary>
    public static CryptoTrendFamily Instance { get; } = new();

    public string Id => FamilyId;

    public string Version => "1";

    public string Name => "Trend crypto";

    public string Description =>
        "Segue la tendenza delle 10 crypto più scambiate in euro. Compra quando il prezzo supera "
        + "i massimi recenti su nove orizzonti, da 5 a 360 giorni, e più orizzonti sono d'accordo "
        + "più compra; pesa meno le monete più agitate. Esce quando il prezzo scende sotto lo "
        + "stop, che sale con il prezzo.";

    public IReadOnlyList<ParameterSpec> Parameters =>
    [
        new("coin_vol", "Volatilità obiettivo per moneta (%)", 15m, [10m, 15m, 20m], 1m, 100m, true),
        new("max_stop", "Stop al massimo sotto la chiusura (%)", 15m, [10m, 15m, 20m], 2m, 50m, true),
    ];

    public IStrategy Create(StrategyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // For example, coin_vol 15 becomes CoinVolatility 0.15 and max_stop 20 becomes MaxStop
        // 0.2.
        return new CryptoTrend(new CryptoTrendSettings
        {
            CoinVolatility = (double)parameters["coin_vol"] / 100,
            MaxStop = (double)parameters["max_stop"] / 100,
        });
    }
}
