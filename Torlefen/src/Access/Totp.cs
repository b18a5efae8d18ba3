using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Torlefen.Access;

/// <summary>Time-based one-time passwords (RFC 6238) over HMAC-SHA1.</summary>
public static class Totp
{
    /// <summary>A fresh secret of the size every authenticator app expects.</summary>
    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(20);

    /// <summary>The code for a given time and algorithm (HOTP, RFC 4226).</summary>
    /// <remarks>
    /// The algorithm is a parameter because that is how authenticator apps
    /// behave, and pinning it to SHA1 is a choice, not a law of the format.
    /// </remarks>
    public static string Compute(
        ReadOnlySpan<byte> secret, DateTimeOffset at,
        int digits = 6, int stepSeconds = 30, string algorithm = "SHA1")
    {
        // Whole steps since the Unix epoch, e.g. 59 s with the default 30 s step gives counter 1.
        long counter = at.ToUnixTimeSeconds() / stepSeconds;
        Span<byte> message = stackalloc byte[8];
        // The counter goes in as 8 bytes, most significant first, as RFC 4226 requires.
        for (int i = 7; i >= 0; i--)
        {
            message[i] = (byte)(counter & 0xff);
            counter >>= 8;
        }
        byte[] hash = algorithm switch
        {
            "SHA1" => HMACSHA1.HashData(secret, message),
            "SHA256" => HMACSHA256.HashData(secret, message),
            "SHA512" => HMACSHA512.HashData(secret, message),
            _ => throw new ArgumentException($"Unsupported algorithm {algorithm}", nameof(algorithm)),
        };
        // The low four bits of the last hash byte choose an offset from 0 to 15. Offset + 3 is at
        // most 18, inside even the 20-byte SHA1 hash.
        int offset = hash[^1] & 0x0f;
        // The top bit is masked so the 31-bit value is never negative before the modulus.
        int binary = ((hash[offset] & 0x7f) << 24)
            | (hash[offset + 1] << 16)
            | (hash[offset + 2] << 8)
            | hash[offset + 3];
        // With 6 digits the modulus is 1,000,000. PadLeft keeps leading zeros, e.g. 4321 becomes
        // "004321".
        int modulus = (int)Math.Pow(10, digits);
        return (binary % modulus).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
    }

    /// <summary>Whether a code belongs to the current window or the two around it.</summary>
    /// <remarks>
    /// A code takes a few seconds to read and type, so a window is always in
    /// flight when it expires. Accepting the neighbours is what every service
    /// does, at the cost of one code being good for 90 seconds in the worst
    /// case.
    /// </remarks>
    /// <returns>The counter that matched, or null.</returns>
    public static long? Match(ReadOnlySpan<byte> secret, string? code, DateTimeOffset now)
    {
        if (code is null)
        {
            return null;
        }
        // Spaces are removed so a code typed as "123 456" is accepted.
        code = code.Replace(" ", "", StringComparison.Ordinal);
        // Only the 6-digit form is accepted, matching Compute's default and the digits announced
        // in Uri.
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            return null;
        }
        long? found = null;
        // All three windows are checked without stopping early, so the work is the same whichever
        // one matches. If several match, the latest counter is kept.
        for (int step = -1; step <= 1; step++)
        {
            DateTimeOffset moment = now.AddSeconds(step * 30);
            string expected = Compute(secret, moment);
            if (CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(code)))
            {
                // Returns the window number, not the code, e.g. a moment at 90 s gives 3.
                found = moment.ToUnixTimeSeconds() / 30;
            }
        }
        return found;
    }

    /// <summary>The URI an authenticator app turns into a QR code.</summary>
    public static string Uri(string issuer, string account, ReadOnlySpan<byte> secret)
        => "otpauth://totp/" + System.Uri.EscapeDataString(issuer) + ":" + System.Uri.EscapeDataString(account)
           + "?secret=" + Base32.Encode(secret) + "&issuer=" + System.Uri.EscapeDataString(issuer)
           + "&algorithm=SHA1&digits=6&period=30";
}
