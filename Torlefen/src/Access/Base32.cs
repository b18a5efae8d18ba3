/*
 * Converts bytes to and from RFC 4648 base32 text without padding. Encode packs the input into
 * 5-bit alphabet indices, and Decode strips spaces, hyphens and trailing '=' before unpacking the
 * 5-bit values back into bytes.
 */
using System.Text;

namespace Torlefen.Access;

/// <summary>RFC 4648 base32, the format a TOTP secret is carried in.</summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        // The capacity is the character count, bits divided by 5 and rounded up: 20 bytes give 160
        // bits, so 32 characters.
        StringBuilder sb = new((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 0x1f]);
                bits -= 5;
            }
        }
        if (bits > 0)
        {
            // Leftover bits are left-aligned and zero-filled: a single byte leaves 3 bits, which
            // are shifted up by 2.
            sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1f]);
        }
        return sb.ToString();
    }

    public static byte[] Decode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Tolerate the spacing and padding these codes are usually pasted with.
        string cleaned = text.Replace(" ", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal)
            .TrimEnd('=')
            .ToUpperInvariant();
        List<byte> data = new(cleaned.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (char c in cleaned)
        {
            int value = Alphabet.IndexOf(c, StringComparison.Ordinal);
            if (value < 0)
            {
                throw new FormatException($"Carattere non valido nel codice: {c}");
            }
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                // Fewer than 8 bits left at the end are dropped as padding.
                data.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return [.. data];
    }
}
