namespace Torlefen.Server;

/// <summary>A job the scheduler runs next: when and what.</summary>
internal sealed record PlannedJob(string Time, string Text);
