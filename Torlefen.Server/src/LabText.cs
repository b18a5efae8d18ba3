using System.Globalization;
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary>
/// The lab pages' words and numbers, written as the protocol report writes them: Italian
/// grouping and decimals, the minus sign U+2212, dates as dd/MM/yyyy, reasons through
/// <see cref="ReasonCatalog"/>.
/// </summary>
internal static class LabText
{
    private static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>An amount with its currency; <paramref name="signed"/> adds "+" to a gain.</summary>
    public static string Money(decimal value, string currency, bool signed) =>
        Format.Money(value, currency, signed);

    /// <summary>A plain number; none (a profit factor with no losses) reads "—".</summary>
    public static string Number(double? value, int decimals) =>
        value is not { } number || double.IsNaN(number) || double.IsInfinity(number)
            ? "—"
            : Sign(number, false) + Math.Abs(number).ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), It);

    /// <summary>A fraction as a percentage: 0.123 reads "12,3%".</summary>
    public static string Percent(double fraction, int decimals, bool signed) =>
        double.IsNaN(fraction) || double.IsInfinity(fraction)
            ? "—"
            : Sign(fraction, signed) + Math.Abs(fraction * 100).ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), It) + "%";

    public static string Day(DateOnly? day) =>
        day is { } value ? value.ToString("dd/MM/yyyy", It) : "—";

    public static string Period(DateOnly from, DateOnly to) => $"dal {Day(from)} al {Day(to)}";

    /// <summary>The instruments, the first three by name and the rest counted.</summary>
    public static string Symbols(IReadOnlyList<string> symbols) => symbols.Count switch
    {
        0 => "nessuno strumento",
        1 => symbols[0],
        <= 3 => string.Join(", ", symbols.Take(symbols.Count - 1)) + " e " + symbols[^1],
        _ => string.Join(", ", symbols.Take(3)) + $" e altri {symbols.Count - 3}",
    };

    /// <summary>Where the trial is, with the runner's progress while it runs.</summary>
    public static string Status(Trial trial, string? progress) => trial.Status switch
    {
        TrialStatuses.Planned => "In coda",
        TrialStatuses.Running => progress is null ? "In corso" : "In corso: " + progress,
        TrialStatuses.Done => "Finita",
        TrialStatuses.Failed => "Non riuscita",
        _ => trial.Status,
    };

    public static string Verdict(string? verdict) => verdict switch
    {
        TrialVerdicts.Passed => "Superata",
        TrialVerdicts.Rejected => "Respinta",
        null => "Senza esito",
        _ => verdict,
    };

    /// <summary>"fast=20;stop=2.5" reads "fast 20, stop 2,5".</summary>
    public static string Parameters(string parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters))
            return "nessun parametro";
        return string.Join(", ", parameters.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            var parts = pair.Split('=', 2);
            if (parts.Length < 2)
                return pair;
            var value = decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                ? number.ToString("0.##########", It)
                : parts[1];
            return parts[0] + " " + value;
        }));
    }

    /// <summary>The history a trial ran on and the market it comes from.</summary>
    public static string Source(TrialData data)
    {
        var venue = data.Venue switch
        {
            "okx" => "OKX",
            "alpaca" => "Alpaca",
            "binance" => "Binance",
            _ => data.Venue,
        };
        return (data.Source == TrialSources.Research ? "Storico di ricerca" : "Storico raccolto da Torlefen")
            + (string.IsNullOrEmpty(venue) ? "" : " (" + venue + ")");
    }

    /// <summary>A check's measured value, by its unit; none reads "—".</summary>
    public static string CheckValue(ReportCheck check, string currency) =>
        check.Value is not { } value ? "—" : Measure(value, check.Unit, currency, 1);

    /// <summary>The comparison and the threshold; percent thresholds carry no decimals.</summary>
    public static string CheckThreshold(ReportCheck check, string currency) =>
        check.Comparison + " " + Measure(check.Threshold, check.Unit, currency, 0);

    /// <summary>One note of the test engine: a correction ("adjusted:") or an engine reason.</summary>
    public static string Note(string note) =>
        note.StartsWith("adjusted:", StringComparison.Ordinal)
            ? "Correttivo: " + ReasonCatalog.Text(note["adjusted:".Length..])
            : ReasonCatalog.Text(note);

    private static string Measure(double value, string? unit, string currency, int percentDecimals) => unit switch
    {
        "percent" => Percent(value, percentDecimals, false),
        "money" => Money((decimal)value, currency, false),
        "count" => Number(value, 0),
        _ => Number(value, 2),
    };

    private static string Sign(double value, bool signed) =>
        value < 0 ? "−" : signed && value > 0 ? "+" : "";
}
