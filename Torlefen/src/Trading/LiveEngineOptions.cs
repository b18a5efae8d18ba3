using System;

namespace Torlefen.Trading;

/// <summary>
/// The live engine's policy and timing knobs in one place (spec/live_trading.md "What's Different
/// from the Backtest"). These are the live analogues of the backtest's per-sweep configuration —
/// crypto daily decisions at 00:05 UTC (midnight is the busiest provider-error hour), the "not
/// entered by" time-stop deadline, the at-open / pre-close windows, the meanrev entry window, and
/// reconciliation drift caps.
/// </summary>
public sealed record LiveEngineOptions
{
    /// <summary>Crypto daily decision time (00:05 UTC — midnight is the busiest provider-error hour).</summary>
    public TimeOnly CryptoDecision
    {
        // TimeOnly carries no time zone, so the UTC meaning of this value and of CryptoDeadline
        // depends on the clock it is compared against.
        get;
        // Init-only, so values are fixed once the record is built; variants are copies made with a
        // with expression.
        init;
    } = new(0, 5);

    /// <summary>Crypto "not entered by" time-stop deadline.</summary>
    public TimeOnly CryptoDeadline
    {
        get;
        // With both defaults, the deadline falls 11h55m after the decision.
        init;
    } = new(12, 0);

    /// <summary>Orders go out at open + this far (microstructure wait-then-open).</summary>
    public TimeSpan OrdersAfterOpen
    {
        get;
        init;
    } = TimeSpan.FromMinutes(5);

    /// <summary>Exits and pended-BUY cancels happen at close − this far.</summary>
    public TimeSpan ExitsBeforeClose
    {
        get;
        init;
    } = TimeSpan.FromMinutes(5);

    /// <summary>Stock signal runs are triggered this long after the bar close.</summary>
    public TimeSpan SignalsAfterClose
    {
        get;
        init;
    } = TimeSpan.FromMinutes(20);

    /// <summary>The meanrev entry window after each opening-print observation (OPG and at-open).</summary>
    public TimeSpan MeanrevEntryWindow
    {
        get;
        init;
    } = TimeSpan.FromMinutes(60);

    /// <summary>"You're late": actions inside open + this far are taken around it.</summary>
    public TimeSpan Late
    {
        get;
        init;
    } = TimeSpan.FromMinutes(10);

    /// <summary>A missed action is recovered once within this of its scheduled time, else dropped.</summary>
    public TimeSpan RecoveredAfter
    {
        // With the default, an action scheduled at 09:35 can be recovered until 10:35.
        get;
        init;
    } = TimeSpan.FromHours(1);

    /// <summary>Intended entry vs actual fill: stocks stand down on a gap above this.</summary>
    public decimal StockDrift
    {
        get;
        // No range check is made here; a zero or negative drift is kept as given.
        init;
    } = 0.01m;

    /// <summary>Intended entry vs actual fill: crypto is logged-tolerant up to this.</summary>
    public decimal CryptoDrift
    {
        get;
        init;
    } = 0.02m;

    /// <summary>
    /// Daily bars preloaded at startup so long-window indicators (=200, 21-day turtle) are warm
    /// from the first decision — well past any sweep's longest window.
    /// </summary>
    public int WarmupDays
    {
        get;
        init;
    } = 450;
}
