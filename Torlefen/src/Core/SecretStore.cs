/*
 * Stores named secrets encrypted with AES-GCM under one server key, with the secret's name bound
 * in as associated data so a ciphertext only opens under the name it was sealed for. Names
 * supplied through the environment take precedence: they cannot be written, and reads and status
 * come straight from the dictionary without touching the database. Each write or removal runs
 * inside one database write session that also adds a config_history row recording only whether the
 * secret was set before and after. Values are passed to Redactor.Register both when they are set
 * and when they are revealed.
 */
using Torlefen.Db;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torlefen.Core;

/// <summary>What can be said about a secret without ever reading its value.</summary>
public sealed record SecretStatus(string Name, bool IsSet, bool FromEnvironment, DateTimeOffset? UpdatedAt);

/// <summary>
/// Secret values, encrypted at rest with the server's data key.
/// </summary>
public sealed class SecretStore
{
    // AES-GCM with a 96-bit nonce: stored as nonce ‖ tag ‖ ciphertext.
    private const int NonceSize = 12;
    /// <summary>
    /// The stored blob is always NonceSize + TagSize (28) bytes plus the UTF-8 length of the value.
    /// </summary>
    private const int TagSize = 16;

    private readonly Database db;
    private readonly IClock clock;
    /// <summary>
    /// Passed unchanged to AesGcm, whose constructor accepts only 16-, 24- or 32-byte keys.
    /// </summary>
    private readonly byte[] key;

    // A secret injected from the environment is the one place an environment variable is not a
    // request to overwrite: the stored value, if there is one, is ignored outright.
    private readonly IReadOnlyDictionary<string, string> _environment;

    public SecretStore(Database db, IClock clock, byte[] key, IReadOnlyDictionary<string, string>? environmentKeys = null)
    {
        this.db = db;
        this.clock = clock;
        this.key = key;
        // A null dictionary becomes an empty one, so the ContainsKey and TryGetValue calls below
        // never see null.
        _environment = environmentKeys ?? new Dictionary<string, string>();
    }

    public async Task SetAsync(string name, string value, string changedBy, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // An empty value is rejected, so a secret cannot be stored as empty; RemoveAsync is how it
        // becomes unset.
        ArgumentException.ThrowIfNullOrEmpty(value);

        // The check comes before encryption and before any write, so a rejected call leaves the
        // database unchanged.
        if (_environment.ContainsKey(name))
            throw new ReadOnlySettingException($"secret:{name}", $"variabile d'ambiente {name}");

        Redactor.Register(value);

        // Sealing happens outside the write callback and draws a fresh nonce on every call.
        var sealedValue = Seal(name, value);
        var now = clock.UtcNow;

        await db.WriteAsync(async s =>
        {
            // The existence check, the write and the audit row share one session, so the logged
            // old state matches the row that was replaced.
            var exists = await s.CountAsync("SELECT COUNT(*) FROM secrets WHERE name = @n", ("n", name)).ConfigureAwait(false) > 0;

            if (exists)
                await s.ExecuteAsync("UPDATE secrets SET ciphertext = @c, updated_at = @t WHERE name = @n",
                    cancellationToken, ("n", name), ("c", sealedValue), ("t", now)).ConfigureAwait(false);
            else
                await s.ExecuteAsync("INSERT INTO secrets (id, name, ciphertext, created_at, updated_at) VALUES (@id, @n, @c, @t, @t)",
                    cancellationToken, ("id", Ids.NewId(clock)), ("n", name), ("c", sealedValue), ("t", now)).ConfigureAwait(false);

            // The old state is "impostato" when a row already existed and "non impostato"
            // otherwise; the new state is always "impostato".
            await Log(s, name, exists ? "impostato" : "non impostato", "impostato", changedBy, now, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> RemoveAsync(string name, string changedBy, CancellationToken cancellationToken = default)
    {
        var now = clock.UtcNow;

        return await db.WriteAsync(async s =>
        {
            // A name with no row deletes nothing, adds no audit row and returns false. An
            // environment value with the same name is untouched and is still returned by
            // RevealAsync.
            var removed = await s.ExecuteAsync("DELETE FROM secrets WHERE name = @n", cancellationToken, ("n", name)).ConfigureAwait(false) > 0;

            if (removed)
                await Log(s, name, "impostato", "non impostato", changedBy, now, cancellationToken).ConfigureAwait(false);

            return removed;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Decrypted only where a consumer needs the value.</summary>
    public async Task<string?> RevealAsync(string name, CancellationToken cancellationToken = default)
    {
        if (_environment.TryGetValue(name, out var fromEnvironment))
            return fromEnvironment;

        var stored = await db.ReadAsync(s => s.FirstOrDefaultAsync("SELECT ciphertext FROM secrets WHERE name = @n",
            r => r.Bytes("ciphertext"), ("n", name)), cancellationToken).ConfigureAwait(false);

        if (stored is null)
            return null;

        // A row sealed under a different key fails here and surfaces as a CryptographicException.
        var value = Open(name, stored);
        Redactor.Register(value);
        return value;
    }

    public async Task<SecretStatus> StatusAsync(string name, CancellationToken cancellationToken = default)
    {
        if (_environment.ContainsKey(name))
            return new SecretStatus(name, true, true, null);

        var updated = await db.ReadAsync(s => s.QueryAsync("SELECT updated_at FROM secrets WHERE name = @n",
            r => r.Moment("updated_at"), ("n", name)), cancellationToken).ConfigureAwait(false);

        // With no row, IsSet is false and UpdatedAt is null; otherwise the first row's updated_at
        // is reported.
        return new SecretStatus(name, updated.Count > 0, false, updated.Count == 0 ? null : updated[0]);
    }

    internal byte[] Seal(string name, string value)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(value);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];

        using var gcm = new AesGcm(key, TagSize);
        // The name is the associated data, so ciphertext copied to another name's row fails
        // authentication in Open.
        gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(name));

        // For "abc" this gives 12 nonce + 16 tag + 3 cipher = 31 bytes.
        return [.. nonce, .. tag, .. cipher];
    }

    internal string Open(string name, byte[] stored)
    {
        if (stored.Length < NonceSize + TagSize)
            throw new CryptographicException("Stored secret is too short.");

        // A 31-byte blob yields 3 plaintext bytes; a 28-byte blob yields an empty string.
        var plain = new byte[stored.Length - NonceSize - TagSize];

        using var gcm = new AesGcm(key, TagSize);
        try
        {
            // nonce[0..12] | tag[12..28] | cipher[28..]: the layout Seal writes. The tag sits
            // between the nonce and the ciphertext, so the two spans are reassembled explicitly.
            gcm.Decrypt(stored.AsSpan(0, NonceSize), stored.AsSpan(NonceSize + TagSize), stored.AsSpan(NonceSize, TagSize),
                plain, Encoding.UTF8.GetBytes(name));
        }
        catch (AuthenticationTagMismatchException ex)
        {
            // A wrong key, altered bytes or a different name all land here; the message asks for
            // the value to be re-entered from the settings.
            throw new CryptographicException("Il segreto non si decifra: la chiave dei segreti è cambiata. Reinserisci il valore dalle Impostazioni.", ex);
        }

        return Encoding.UTF8.GetString(plain);
    }

    // Never the value: the configuration audit trail records that a secret changed, never to what.
    private Task<int> Log(DbSession s, string name, string old, string updated, string changedBy, DateTimeOffset now,
        CancellationToken cancellationToken) =>
        s.ExecuteAsync("INSERT INTO config_history (id, key, old_value, new_value, changed_by, created_at) VALUES (@id, @k, @o, @n, @by, @t)",
            cancellationToken,
            ("id", Ids.NewId(clock)), ("k", $"secret:{name}"),
            ("o", new DbJson(JsonSerializer.Serialize(old))), ("n", new DbJson(JsonSerializer.Serialize(updated))),
            ("by", changedBy), ("t", now));
}
