namespace Torlefen.Platform;

/// <summary>Keeps a small secret somewhere good for this platform, and only there.</summary>
public interface ISecretKeyStore
{
    /// <summary>Human-readable name of the mechanism in use, for the settings surface.</summary>
    string Description { get; }

    /// <summary>Whether a key already exists.</summary>
    bool HasKey { get; }

    /// <summary>The key, creating it on first use. Never returns null.</summary>
    byte[] GetOrCreateKey();
}

/// <summary>A named blob that survives restarts, on the same terms as the key.</summary>
public interface IProtectedStore
{
    /// <summary>Human-readable name of the mechanism in use, for the settings surface.</summary>
    string Description { get; }

    /// <summary>The named value, or null when nothing was written under that name.</summary>
    byte[]? Read(string name);

    /// <summary>Replaces the named value.</summary>
    void Write(string name, byte[] value);
}
