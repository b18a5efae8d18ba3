using System.Collections.Concurrent;
using Torlefen.Access;
using Torlefen.Core;

namespace Torlefen.Server;

/// <summary>
/// The second-factor secret a session is shown while it turns two-factor on, kept in memory until
/// the first code confirms it. A draft older than <see cref="Lifetime"/> is gone, and the page
/// asks for a reload.
/// </summary>
internal sealed class SecondFactorDrafts(IClock clock)
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    private readonly ConcurrentDictionary<Guid, (byte[] Secret, DateTimeOffset Since)> _drafts = new();

    /// <summary>The session's draft, made now when it has none.</summary>
    public byte[] For(Guid session)
    {
        var now = clock.UtcNow;
        return _drafts.AddOrUpdate(session,
            _ => (Totp.NewSecret(), now),
            (_, draft) => now - draft.Since < Lifetime ? draft : (Totp.NewSecret(), now)).Secret;
    }

    /// <summary>The session's draft while it lasts; null otherwise.</summary>
    public byte[]? Peek(Guid session) =>
        _drafts.TryGetValue(session, out var draft) && clock.UtcNow - draft.Since < Lifetime ? draft.Secret : null;

    public void Remove(Guid session) => _drafts.TryRemove(session, out _);
}
