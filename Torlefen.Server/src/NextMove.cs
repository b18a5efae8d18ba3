namespace Torlefen.Server;

/// <summary>
/// A move the bot is about to make: the time, what it does, where (the market or account) and
/// whether it comes from the calendar rather than the schedule.
/// </summary>
internal sealed record NextMove(string Time, string Text, string? Where = null, bool Calendar = false);
