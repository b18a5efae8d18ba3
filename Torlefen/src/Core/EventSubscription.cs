using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Torlefen.Core;

/// <summary>What <see cref="EventBus.Subscribe{T}"/> returns: the messages of one type, until disposed.</summary>
public sealed class EventSubscription<T>(ChannelReader<object> reader, Action unsubscribe) : IDisposable
{
    private int _disposed;

    /// <summary>Ends when the subscription is disposed or the token is cancelled.</summary>
    public async IAsyncEnumerable<T> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var message in reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            yield return (T)message;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) unsubscribe();
    }
}
