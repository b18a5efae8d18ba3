using System.Threading;
using System.Threading.Tasks;

namespace Torlefen.Supervision;

/// <summary>
/// A handle on a running engine, reduced to what supervision needs from it.
/// </summary>
public interface IEngineProcess : System.IDisposable
{
    /// <summary>Completes with the engine's exit code.</summary>
    Task<int> Exited { get; }

    /// <summary>Asks the engine to stop.</summary>
    Task RequestStopAsync(System.Threading.CancellationToken cancellationToken);

    /// <summary>Ends the process from outside.</summary>
    void Kill();
}
