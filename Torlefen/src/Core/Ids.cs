using System.Buffers.Text;
using System.Security.Cryptography;

namespace Torlefen.Core;

/// <summary>Identifiers and random tokens.</summary>
public static class Ids
{
    /// <summary>A time-ordered id (UUID version 7) stamped with the clock's time, so rows sort by creation.</summary>
    public static Guid NewId(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return Guid.CreateVersion7(clock.UtcNow);
    }

    /// <summary>Random bytes as URL- and cookie-safe text (base64url, no padding).</summary>
    public static string NewToken(int bytes) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));
}
