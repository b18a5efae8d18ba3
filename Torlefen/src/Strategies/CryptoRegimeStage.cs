using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlefen.Strategies;

/// <summary>
/// When any intent carries a positive target weight and
/// <see cref="CryptoRegime.Risky"/> reports a regime, every intent is
/// reduced by the configured multiplier under the regime reason.
/// Everything else flows through untouched.
/// </summary>
public sealed class CryptoRegimeStage : IIntentStage
{
    private readonly string _bitcoin;
    private readonly CryptoRegimeSettings _settings;

    public CryptoRegimeStage(string bitcoin, CryptoRegimeSettings? settings = null)
    {
        _bitcoin = bitcoin;
        // Without settings, the record defaults apply.
        _settings = settings ?? new CryptoRegimeSettings();
    }

    public string Name => "crypto_regime";

    public IReadOnlyList<Intent> Apply(StrategyContext context, IReadOnlyList<Intent> intents)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(intents);
        // Only batches that add long exposure look up the BTC bars; zero or short-only batches
        // pass unchanged.
        if (!intents.Any(i => i.TargetWeight is > 0m))
        {
            return intents;
        }

        var regime = CryptoRegime.Risky(context.Bars(_bitcoin), _settings);
        if (regime is null)
        {
            return intents;
        }

        // Every intent is reduced, including those without a positive weight.
        return [.. intents.Select(i => BookWeights.Reduce(
            context, i, _settings.Multiplier, regime))];
    }
}
