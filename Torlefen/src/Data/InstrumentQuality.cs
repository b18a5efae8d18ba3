namespace Torlefen.Data;

/// <summary>
/// One instrument's validation state, as the admin page draws it. A market-wide loading problem is
/// recorded once and belongs to no instrument; the two scopes are labelled apart.
/// </summary>
/// <param name="DailyBars">What the chart draws and analysis reads — counted separately, because a
/// symbol with only minute data would otherwise look empty there.</param>
/// <param name="MinuteBars">The intraday data, fetched per user and cached.</param>
/// <param name="Unrecoverable">Open problems the service found itself — a gap or a suspect block that
/// no repair could close.</param>
/// <param name="Suspect">An open suspect block. The only problem that keeps per-user data off
/// shared bars, which is the safety case for minute data.</param>
/// <param name="Open">Everything still unresolved.
/// <see cref="Confirmed"/> and <see cref="Corrected"/> are kept separate so a page can say a gap
/// genuinely closed rather than that it failed to be found.</param>
public sealed record InstrumentQuality(
    string Venue, string Symbol, long DailyBars, DateOnly? FirstDay, DateOnly? LastDay, long MinuteBars,
    int Gaps, int Recovered, int Unrecoverable, int Suspect, int Confirmed, int Corrected, int Open);
