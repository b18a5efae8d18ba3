namespace Torlefen.Server;

/// <summary>
/// One limit, as the page lists it: what it is, how it stands today, where it is aimed.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="Usage"/> is the used fraction of the limit. It is null when
/// the limit has no fraction to show.
/// </para>
/// </remarks>
sealed record LimitRow(string Label, string Now, string Detail,
    decimal? Usage, string Threshold, string? Beyond, string Key);

/// <summary>
/// One sample of the running drawdown.
/// </summary>
sealed record DrawdownPoint(DateTimeOffset At, decimal Drawdown);
