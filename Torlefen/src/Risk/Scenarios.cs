/*
 * Converts the scenario setting between text and Scenario records, validates it, and applies each
 * scenario to a list of positions. Setting starts from the default list written as text and is
 * given Check, which runs Parse and then bounds the count and the moves. Compute returns one
 * result per scenario, in input order, and sums only losses.
 */
using System.Globalization;
using Torlefen.Core;

namespace Torlefen.Risk;

public static class Scenarios
{
    // Quattro scenari perché la lista non si apra vuota: i numeri sono
    // di chi compila, quelli qui sono il punto di partenza soltanto.
    public static readonly IReadOnlyList<Scenario> Default = new[]
    {
        new Scenario("Le crypto perdono il 20% in un giorno", -0.20m, 0m, 0m),
        new Scenario("Le azioni USA perdono il 7%", 0m, -0.07m, 0m),
        new Scenario("Le due cose insieme", -0.20m, -0.07m, 0m),
        new Scenario("Il dollaro perde il 5% sull'euro", 0m, 0m, -0.05m),
    };

    public static readonly SettingDefinition Setting = new(
        "risk.scenarios",
        "Scenari \"Se succedesse domani\"",
        Write(Default),
        null,
        Check);

    public static IReadOnlyList<ScenarioResult> Compute(IReadOnlyList<Scenario> scenarios, IReadOnlyList<ScenarioPosition> positions, decimal dollarAccountEur, decimal equityEur)
    {
        ArgumentNullException.ThrowIfNull(scenarios);
        ArgumentNullException.ThrowIfNull(positions);
        var results = new List<ScenarioResult>();
        foreach (var s in scenarios)
        {
            var marketMove = 0m;
            var stopMove = 0m;
            foreach (var p in positions)
            {
                var variation = p.IsCrypto ? s.Crypto : s.Stocks;
                // A zero or positive move is skipped, so in a scenario where markets rise the
                // positions contribute nothing.
                if (variation >= 0)
                {
                    continue;
                }

                var move = p.ValueEur * variation;
                marketMove += move;
                // Senza stop la posizione perde con il mercato; con lo stop,
                // invece, la sua perdita si ferma al valore dello stop.
                var atStop = p.ValueAtStopEur is { } a ? Math.Min(0m, a - p.ValueEur) : move;
                stopMove += Math.Max(move, atStop);
            }

            // Only a falling dollar counts. For example, a 2000 euro account with Dollar at −0.05
            // adds −100 to both totals.
            var dollar = dollarAccountEur * Math.Min(0m, s.Dollar);
            marketMove += dollar;
            stopMove += dollar;
            // When neither crypto nor stocks fall, stops cannot change anything, so WithStops is
            // left null.
            var sumToOne = s.Crypto >= 0 && s.Stocks >= 0;
            results.Add(new ScenarioResult(
                s,
                Math.Round(marketMove, 2),
                equityEur > 0m ? marketMove / equityEur : 0m,
                // A biglietti da 5 euro.
                sumToOne ? null : Math.Round(stopMove / 5m, MidpointRounding.AwayFromZero) * 5m,
                sumToOne));
        }

        return results;
    }

    public static IReadOnlyList<Scenario> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var list = new List<Scenario>();
        // Trimming each line also strips a trailing carriage return, and blank lines are dropped.
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var fields = line.Split(';', StringSplitOptions.TrimEntries);
            if (fields.Length != 4 || fields[0].Length == 0)
            {
                throw new FormatException("Ogni riga: descrizione; crypto %; azioni %; dollaro %.");
            }

            // Percentages become fractions: "-20" becomes −0.20. Number accepts a decimal comma
            // and the typographic minus sign.
            list.Add(new Scenario(fields[0], Number(fields[1]) / 100m, Number(fields[2]) / 100m, Number(fields[3]) / 100m));
        }

        return list;
    }

    public static string Write(IReadOnlyList<Scenario> scenarios)
    {
        ArgumentNullException.ThrowIfNull(scenarios);
        // This is the inverse of Parse. For example, −0.20 is written as "-20" and 0.075 as "7.5".
        return string.Join('\n', scenarios.Select(s => string.Join("; ", s.Label, Text(s.Crypto), Text(s.Stocks), Text(s.Dollar))));
    }

    private static string? Check(string value)
    {
        try
        {
            IReadOnlyList<Scenario> scenarios = Parse(value);
            // The result is null when valid, otherwise a message: there must be one to eight
            // scenarios, and each move must lie within ±100%.
            return scenarios.Count is > 8 or 0 ? "Da uno a otto scenari." : scenarios.Any(s =>
                s.Crypto is < -1m or > 1m || s.Stocks is < -1m or > 1m || s.Dollar is < -1m or > 1m) ? "Le variazioni vanno da −100 a +100." : null;
        }
        catch (FormatException error)
        {
            return error.Message;
        }
    }

    private static decimal Number(string text)
    {
        if (!decimal.TryParse(text.Replace(',', '.').Replace('−', '-'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            throw new FormatException("Numero non valido: " + text);
        }

        return value;
    }

    private static string Text(decimal fraction) => (fraction * 100m).ToString("0.##", CultureInfo.InvariantCulture);
}
