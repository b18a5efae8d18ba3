namespace Torlefen.Data;

/// <summary>A failed cryptographic check on imported data; the data command prints its message alone.</summary>
public sealed class CryptoException(string message, Exception? inner = null) : Exception(message, inner);
