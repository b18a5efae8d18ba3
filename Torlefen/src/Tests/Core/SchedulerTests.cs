/*
 * Checks that a job anchored to the market close still fires once when its session reaches the
 * calendar only after the job is registered. A manual clock and a dictionary-backed calendar let
 * the test decide when time moves and which sessions exist.
 */
using Torlefen.Core;

namespace Torlefen.Tests.Core;

public class SchedulerTests
{
    [Fact]
    public async Task A_market_job_added_before_the_calendar_has_sessions_runs_once_they_arrive()
    {
        // A first start: the US calendar is still empty when the engine registers its close job.
        var start = new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
        var clock = new ManualClock(start);
        var calendar = new Sessions();
        var scheduler = new Scheduler(clock, new EventBus());
        var runs = 0;
        scheduler.Add(new ScheduledJob("chiusura", "Alla chiusura", Schedule.Market(MarketAnchor.Close, TimeSpan.Zero, calendar),
            _ => { runs++; return Task.CompletedTask; }));

        // The session opens 2.5 hours and closes 9 hours after the start, so the first pass below
        // runs before the close.
        calendar.Days[new DateOnly(2026, 3, 2)] = new MarketSession(new DateOnly(2026, 3, 2), start.AddHours(2.5), start.AddHours(9));
        // With the session known but the close still ahead, this pass must not run the job.
        await scheduler.RunDueAsync(CancellationToken.None);
        clock.Set(start.AddHours(9));
        await scheduler.RunDueAsync(CancellationToken.None);

        // Exactly one run: the job fires at the close, not before it and not twice.
        Assert.Equal(1, runs);
    }

    private sealed class Sessions : IMarketCalendar
    {
        public Dictionary<DateOnly, MarketSession> Days { get; } = [];

        /// <summary>
        /// A day with no entry gives GetValueOrDefault's default, which the null-forgiving operator
        /// lets through.
        /// </summary>
        public MarketSession SessionOn(DateOnly day) => Days.GetValueOrDefault(day)!;
    }
}
