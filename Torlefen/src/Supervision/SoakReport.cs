namespace Torlefen.Supervision;

/// <summary>
/// One check of the soak, in the words of the morning report.
/// </summary>
/// <param name="Text">What was checked and what was seen.</param>
/// <param name="Ok">True when the check passed.</param>
public sealed record SoakCheck(string Text, bool Ok);

/// <summary>
/// The account-less judgement of a run: did the machine keep itself.
/// </summary>
/// <param name="From">Where the window starts.</param>
/// <param name="To">Where it ends.</param>
/// <param name="Checks">The checks, in the order they were made.</param>
/// <param name="Facts">What there was to report, in plain words.</param>
public sealed record SoakReport(DateTimeOffset From, DateTimeOffset To, IReadOnlyList<SoakCheck> Checks, IReadOnlyList<string> Facts)
{
    /// <summary>
    /// True when every check passed.
    /// </summary>
    public bool Passed => Checks.All(c => c.Ok);

    /// <summary>
    /// Renders the report for a person.
    /// </summary>
    /// <param name="zone">The zone to speak in.</param>
    /// <returns>The markdown.</returns>
    public string Markdown(TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var builder = new System.Text.StringBuilder();
        // With no checks, Passed is true, so an empty run still reads as regular.
        builder.AppendLine("# Prova di durata").AppendLine()
            .AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Dal {Moment(From, zone)} al {Moment(To, zone)} ({Hours(To - From)}).").AppendLine()
            .AppendLine(Passed ? "**Esito: regolare.**" : "**Esito: da guardare.** Le righe segnate con ✗ dicono cosa.").AppendLine()
            .AppendLine("## Controlli").AppendLine();
        foreach (var check in Checks)
        {
            builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"- {(check.Ok ? "✓" : "✗")} {check.Text}");
        }
        builder.AppendLine().AppendLine("## Che cosa è successo").AppendLine();
        foreach (var fact in Facts)
        {
            builder.AppendLine("- " + fact);
        }
        return builder.ToString();
    }

    /// <summary>
    /// A day-first pattern under the invariant culture, so the text does not depend on the
    /// machine's locale.
    /// </summary>
    internal static string Moment(DateTimeOffset moment, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(moment, zone).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole hours show no decimal and anything else shows one. 8 h gives "8 ore" and 90 minutes
    /// gives 1.5 with one decimal. 7.98 h rounds to 8.0 but keeps its decimal, because the
    /// whole-hour test looks at the unrounded value.
    /// </summary>
    internal static string Hours(TimeSpan span) => Torlefen.Core.Format.Number((decimal)Math.Round(span.TotalHours, 1), span.TotalHours % 1 == 0 ? 0 : 1) + " ore";
}
