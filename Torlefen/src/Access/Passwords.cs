using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Torlefen.Access;

/// <summary>Password hashing and the rules a new password must meet.</summary>
public static class Passwords
{
    /// <summary>Default CPU cost of a new hash.</summary>
    public const int DefaultIterations = 210_000;

    /// <summary>
    /// Counted in UTF-16 units by string.Length, so a character outside the basic plane counts as
    /// two.
    /// </summary>
    public const int MinimumLength = 10;

    private const string Scheme = "pbkdf2-sha512";

    /// <summary>
    /// A fresh hash, prefixed with its scheme and cost so a stored value
    /// carries everything needed to check it.
    /// </summary>
    public static string Hash(string password, int iterations = DefaultIterations)
    {
        ArgumentNullException.ThrowIfNull(password);
        // A new 16-byte salt on every call, so hashing one password twice gives two different
        // strings, and both still verify.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] digest = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA512, 64);
        // Stored as scheme$iterations$salt$digest, e.g. "pbkdf2-sha512$210000$…$…". Base64 never
        // contains '$', so Verify's split yields exactly four parts.
        return string.Join('$', Scheme, iterations.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt), Convert.ToBase64String(digest));
    }

    public static bool Verify(string password, string stored)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(stored);
        string[] parts = stored.Split('$');
        // NumberStyles.None refuses signs and spaces. An unreadable or non-positive cost counts as
        // a mismatch instead of reaching Pbkdf2, which rejects it with an exception.
        if (parts.Length != 4 || parts[0] != Scheme
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int iterations)
            || iterations < 1)
        {
            return false;
        }
        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        // Derives as many bytes as were stored, so a digest of any stored length is compared like
        // for like.
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA512, expected.Length);
        // The time taken does not depend on how many leading bytes agree.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>Whether a chosen password is acceptable, and if not, why.</summary>
    public static string? Problem(string password, string? initialPassword = null)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinimumLength)
        {
            return $"La password deve avere almeno {MinimumLength} caratteri.";
        }
        // Exact, case-sensitive comparison. With no initial password given, any long enough
        // password passes.
        return initialPassword is not null && password == initialPassword
            ? "Scegli una password diversa da quella iniziale del container."
            : null;
    }
}
