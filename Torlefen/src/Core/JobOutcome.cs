namespace Torlefen.Core;

/// <summary>How a job ended.</summary>
public enum JobOutcome
{
    /// <summary>
    /// Numbered from zero in declaration order, so default(JobOutcome) is Completed.
    /// </summary>
    Completed,
    Failed,
    Skipped,
}
