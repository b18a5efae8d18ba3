using System.Globalization;
using Torlefen.Data;

namespace Torlefen.Risk;

/// <summary>
/// The pure logic of the safety gate. The remembered state goes in. The new state, the measures and any
/// alerts come out. It also answers the two questions asked before an entry and before each order:
/// blocked? and at what multiplier?
/// The caller hands in the clock, the measures (already expressed as fractions of the equity), the limits
/// and the remembered state. Reading the equity, storing the state and sending the messages are the caller's job.
/// <para>
/// The thresholds are percentages, not amounts, because the risk per trade already scales with the equity.
/// The hard stop is never released automatically: only <see cref="Restart"/> releases it.
/// </para>
/// </summary>
public static class RiskMonitor
{
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>Midnight in the Italian zone on the day containing <paramref name="at"/>. The daily loss is measured from it.</summary>
    public static DateTimeOffset ItalianMidnight(DateTimeOffset at)
    {
        var local = TimeZoneInfo.ConvertTime(at, Zones.Rome);
        var date = local.Date;
        // The offset is taken at midnight itself, not at the given instant. On the day daylight
        // saving changes, midnight keeps the offset it had then.
        return new DateTimeOffset(date, Zones.Rome.GetUtcOffset(date));
    }

    /// <summary>One evaluation: applies the switches and the newly exceeded warnings (each said once, and again after it has cleared).</summary>
    public static RiskReading Step(
        RiskMonitorState state, RiskMeasures m, DateTimeOffset now, RiskLimits limits)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(limits);
        var alerts = new List<RiskAlert>();
        var next = state;

        // A new 24-hour block starts only once the previous one has run out. A breach during a
        // running block neither extends it nor alerts again. Example: with a limit of 0.03, a day
        // change of -0.035 blocks entries until now plus the daily block.
        if (m.DayChange <= -limits.DailyLoss && !(state.DailyBlockUntil is { } d1 && d1 > now))
        {
            next = next with { DailyBlockUntil = now + RiskLimits.DailyBlock };
            alerts.Add(new RiskAlert("daily_loss", "high",
                $"Perdita di oggi {Percent(m.DayChange)}, oltre la soglia del {Percent(-limits.DailyLoss)}"
                + ": niente nuovi ingressi per 24 ore.", m.DayChange, -limits.DailyLoss));
        }

        if (m.WeekChange <= -limits.WeeklyLoss && !(state.WeeklyHalvingUntil is { } d2 && d2 > now))
        {
            next = next with { WeeklyHalvingUntil = now + RiskLimits.WeeklyHalving };
            alerts.Add(new RiskAlert("weekly_loss", "high",
                $"Perdita degli ultimi sette giorni {Percent(m.WeekChange)}, oltre la soglia del {Percent(-limits.WeeklyLoss)}"
                + ": rischio dimezzato per sette giorni.", m.WeekChange, -limits.WeeklyLoss));
        }

        // This tests the remembered Tripped, so an already tripped switch raises no second
        // critical alert.
        if (!state.Tripped && m.Drawdown <= -limits.DrawdownStop)
        {
            next = next with { Tripped = true, TrippedAt = now };
            alerts.Add(new RiskAlert("drawdown_stop", "critical",
                $"Calo dal massimo {Percent(m.Drawdown)}, oltre la soglia del {Percent(-limits.DrawdownStop)}"
                + ": interruttore scattato, aspetto la tua conferma per ripartire.",
                m.Drawdown, -limits.DrawdownStop));
        }

        // warnings: once per measure, raised again only after the measure has cleared
        var warned = new List<string>(state.Warned);
        void Watch(string key, decimal value, decimal threshold, string what)
        {
            // Example: a threshold of 0.05 warns from -0.04 downward.
            var breached = value <= -threshold * RiskLimits.WarningShare;          // negative values: breached ⇔ value ≤ −0.8·threshold
            if (breached && !warned.Contains(key))
            {
                warned.Add(key);
                alerts.Add(new RiskAlert("warning", "warning",
                    $"{what} {Percent(value)}: oltre l'80% della soglia del {Percent(-threshold)}. Nessun blocco per ora.",
                    value, -threshold));
            }
            else if (!breached)
            {
                warned.Remove(key);
            }
        }
        Watch("day", m.DayChange, limits.DailyLoss, "Perdita di oggi");
        Watch("week", m.WeekChange, limits.WeeklyLoss, "Perdita degli ultimi sette giorni");
        Watch("drawdown_half", m.Drawdown, limits.DrawdownHalf, "Calo dal massimo");
        Watch("drawdown_stop", m.Drawdown, limits.DrawdownStop, "Calo dal massimo");

        // the halved-risk alert is a separate one
        if (m.Drawdown <= -limits.DrawdownHalf)
        {
            // This key shares the Warned list with the warning keys. Restart drops it together
            // with them because it starts with "drawdown".
            if (!warned.Contains("drawdown_half:on"))
            {
                warned.Add("drawdown_half:on");
                alerts.Add(new RiskAlert("drawdown_half", "high",
                    $"Calo dal massimo {Percent(m.Drawdown)}, oltre la soglia del {Percent(-limits.DrawdownHalf)}"
                    + ": rischio dimezzato finché non rientra.", m.Drawdown, -limits.DrawdownHalf));
            }
        }
        else
        {
            warned.Remove("drawdown_half:on");
        }

        // The peak only rises. A missing measured peak keeps the remembered one. After a restart
        // clears it, the next measured peak is taken as it is.
        next = next with { Warned = warned, Peak = m.Peak is { } peak ? Math.Max(peak, state.Peak ?? peak) : state.Peak };
        return new RiskReading(next, m, alerts);
    }

    /// <summary>Blocked: the day's halt is still running, or the hard stop has tripped and waits for the owner's restart.</summary>
    public static bool EntriesBlocked(RiskMonitorState state, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.Tripped || state.DailyBlockUntil is { } d && d > now;
    }

    /// <summary>Risk multiplier: ½ while the week's halving runs, ½ while the drawdown is at or below the halving line. The two halvings multiply.</summary>
    public static decimal Multiplier(RiskMonitorState state, RiskMeasures m, DateTimeOffset now, RiskLimits limits)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(limits);
        var multiplier = 1.0m;
        if (state.WeeklyHalvingUntil is { } week && week > now) multiplier *= 0.5m;
        // The drawdown halving has no timer: it follows the current measure. With both halvings
        // active the multiplier is 0.25.
        if (m.Drawdown <= -limits.DrawdownHalf) multiplier *= 0.5m;
        return multiplier;
    }

    /// <summary>
    /// The owner's confirmation after a hard stop. It releases the switch and, if the switch had tripped,
    /// measures the peak again from now. Only the drawdown warnings are forgotten. The daily and weekly
    /// windows keep running.
    /// </summary>
    public static RiskMonitorState Restart(RiskMonitorState state, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Without a trip, the peak and its start stay, but the drawdown warnings are still
        // forgotten. They can be raised again on the next step.
        return state with
        {
            Tripped = false,
            TrippedAt = null,
            PeakFrom = state.Tripped ? now : state.PeakFrom,
            Peak = state.Tripped ? null : state.Peak,
            Warned = new List<string>(
                state.Warned.Where(w => !w.StartsWith("drawdown", StringComparison.Ordinal))),
        };
    }

    /// <summary>Percentage format for the alert text: one decimal, comma separator.</summary>
    public static string Percent(decimal change) =>
        (change * 100m).ToString("0.0", Italian) + "%";
}
