namespace Torlefen.Core;

/// <summary>Anchors a wall-clock time to an instrument's own session for one day.</summary>
public enum MarketAnchor
{
    /// <summary>The moment the venue opens for that day.</summary>
    Open,

    /// <summary>The moment the venue closes for that day.</summary>
    Close,
}

/// <summary>The venue's trading sessions, day by day.</summary>
public interface IMarketCalendar
{
    /// <summary>How the venue behaves on the given day.</summary>
    MarketSession SessionOn(DateOnly day);
}
