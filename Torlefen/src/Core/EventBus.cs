/*
 * In-process publish/subscribe in which each subscriber owns a bounded channel. Publish copies the
 * subscriber list under the lock, then writes the message to every subscriber whose type accepts
 * it. When a channel is full, its oldest unread message is dropped. The unsubscribe callback
 * removes the subscriber and completes its channel.
 */
using System.Threading.Channels;

namespace Torlefen.Core;

/// <summary>
/// In-process pub/sub. Publish and Subscribe are synchronous so a subscription is
/// established before any producer on another thread publishes.
/// </summary>
public sealed class EventBus
{
    private readonly Lock _gate = new();
    private readonly List<Subscription> _subscriptions = [];

    public void Publish<T>(T message)
    {
        Subscription[] targets;
        lock (_gate)
        {
            // The copy lets writes run outside the lock, and lets Subscribe or unsubscribe calls
            // change the list during delivery.
            targets = [.. _subscriptions];
        }
        foreach (var subscription in targets)
        {
            // A message of a derived type reaches base-type subscribers too, and a null message
            // matches none.
            if (subscription.Type.IsInstanceOfType(message))
            {
                // After unsubscribe, TryWrite on the completed channel returns false and the
                // message is silently skipped.
                subscription.Writer.TryWrite(message!);
            }
        }
    }

    public EventSubscription<T> Subscribe<T>(int capacity = 256)
    {
        var channel = Channel.CreateBounded<object>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
        var subscription = new Subscription(typeof(T), channel.Writer);
        lock (_gate)
        {
            _subscriptions.Add(subscription);
        }
        return new EventSubscription<T>(channel.Reader, () =>
        {
            lock (_gate)
            {
                _subscriptions.Remove(subscription);
            }
            // Completing the writer lets the reader finish draining and then see the end of the
            // stream.
            channel.Writer.TryComplete();
        });
    }

    public int SubscriberCount
    {
        get { lock (_gate) return _subscriptions.Count; }
    }

    private sealed record Subscription(Type Type, ChannelWriter<object> Writer);
}
