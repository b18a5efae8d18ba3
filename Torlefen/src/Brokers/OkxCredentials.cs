namespace Torlefen.Brokers;

/// <summary>The three values OKX signs a private request with.</summary>
/// <remarks>
/// The passphrase is not a password for the account — it is the one chosen
/// when the key pair was created, and it travels with the key rather than
/// taking its place.
/// </remarks>
public sealed record OkxCredentials(string Key, string Secret, string Passphrase)
{
    /// <inheritdoc />
    public override string ToString() => "OkxCredentials(***)";
}
