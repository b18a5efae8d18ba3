/*
 * Reads a small TOML subset into a flat dictionary, and writes strings back in a quoted form that
 * the reader accepts. Parse walks the text line by line, keeping the current section as a prefix
 * and a line count so that each FormatException names its line. Value picks the kind of value from
 * its first character and hands double-quoted text to BasicString. Both return whatever follows
 * the value, so Parse can require that only a comment remains. Quote emits only escapes that
 * BasicString decodes, so a string it writes reads back unchanged.
 */
using System.Globalization;
using System.Text;

namespace Torlefen.Core;

/// <summary>
/// The part of TOML that config.toml uses: comments, [section] headers and key = value lines
/// whose values are strings, integers or booleans. Keys come back flattened as "section.key".
/// </summary>
public static class Toml
{
    /// <summary>Strings come back as string, integers as long, booleans as bool.</summary>
    /// <exception cref="FormatException">A line that is not in this subset, or a key given twice.</exception>
    public static IReadOnlyDictionary<string, object?> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        var section = "";
        var number = 0;
        // Every kind of line break becomes '\n' first, so a file using a lone '\r' still splits
        // into lines and the counted line numbers stay right.
        foreach (var raw in text.ReplaceLineEndings("\n").Split('\n'))
        {
            number++;
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[')
            {
                var end = line.IndexOf(']', StringComparison.Ordinal);
                var name = end < 0 ? "" : line[1..end].Trim();
                // Dots are removed only for the check, so "a.b" is a valid header and its keys
                // become "a.b.key". A missing ']' or "[]" gives an empty name and fails, and
                // anything after ']' must be blank or a comment.
                if (name.Length == 0 || !IsKey(name.Replace(".", "", StringComparison.Ordinal)) || !IsComment(line[(end + 1)..]))
                    throw Bad(number, "sezione non valida");
                section = name + ".";
                continue;
            }
            var equals = line.IndexOf('=', StringComparison.Ordinal);
            // The first '=' ends the key, so a value may contain '='. A line with no '=' leaves
            // the key empty, and IsKey rejects it.
            var key = equals < 0 ? "" : line[..equals].Trim();
            if (!IsKey(key)) throw Bad(number, "attesa una riga chiave = valore");
            var (value, rest) = Value(line[(equals + 1)..].TrimStart(), number);
            if (!IsComment(rest)) throw Bad(number, "testo in più dopo il valore");
            // The check is on the flattened key, so repeating a section header and then a key
            // already in it also fails here.
            if (!values.TryAdd(section + key, value)) throw Bad(number, $"la voce '{section + key}' compare due volte");
        }
        return values;
    }

    /// <summary>A TOML basic string: the text in double quotes, with quotes, backslashes and control characters escaped.</summary>
    public static string Quote(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var sb = new StringBuilder("\"");
        foreach (var c in value)
        {
            sb.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ when char.IsControl(c) => "\\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture),
                _ => c.ToString(),
            });
        }
        return sb.Append('"').ToString();
    }

    private static (object Value, string After) Value(string text, int number)
    {
        // Single-quoted text is literal up to the next single quote, with no escapes, so 'C:\x'
        // stays exactly as written.
        if (text.StartsWith('"')) return BasicString(text, number);
        if (text.StartsWith('\''))
        {
            var end = text.IndexOf('\'', 1);
            if (end < 0) throw Bad(number, "manca la virgoletta di chiusura");
            return (text[1..end], text[(end + 1)..]);
        }
        // Only a bare word is cut at '#'. Inside quotes a '#' belongs to the string, because the
        // rest is taken after the closing quote.
        var hash = text.IndexOf('#', StringComparison.Ordinal);
        var word = (hash < 0 ? text : text[..hash]).Trim();
        var rest = hash < 0 ? "" : text[hash..];
        if (word == "true") return (true, rest);
        if (word == "false") return (false, rest);
        // Underscores group digits and are removed, but not at either end: "1_000" gives 1000 and
        // "_1" fails. A leading "+" or "-" is accepted.
        if (word.Length > 0 && !word.StartsWith('_') && !word.EndsWith('_')
            && long.TryParse(word.Replace("_", "", StringComparison.Ordinal), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
            return (integer, rest);
        throw Bad(number, $"il valore '{word}' non è testo tra virgolette, un numero intero, true o false");
    }

    private static (object Value, string After) BasicString(string text, int number)
    {
        var sb = new StringBuilder();
        // Starts after the opening quote and returns the text after the closing quote as the rest.
        // A backslash as the last character breaks out to the missing-quote error.
        for (var i = 1; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"') return (sb.ToString(), text[(i + 1)..]);
            if (c != '\\') { sb.Append(c); continue; }
            if (++i >= text.Length) break;
            switch (text[i])
            {
                case '"': sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u' or 'U':
                    var length = text[i] == 'u' ? 4 : 8;
                    // Fails when fewer than 4 (or 8) characters follow the 'u'. Rune.IsValid
                    // rejects surrogate codes and values above 0x10FFFF. After i += length, i sits
                    // on the last hex digit, and the loop's i++ moves past it.
                    if (i + length >= text.Length
                        || !int.TryParse(text.AsSpan(i + 1, length), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code)
                        || !Rune.IsValid(code))
                        throw Bad(number, "sequenza \\u non valida");
                    sb.Append(new Rune(code).ToString());
                    i += length;
                    break;
                default: throw Bad(number, $"sequenza \\{text[i]} non valida");
            }
        }
        throw Bad(number, "manca la virgoletta di chiusura");
    }

    private static bool IsKey(string key) =>
        key.Length > 0 && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');

    private static bool IsComment(string rest)
    {
        var trimmed = rest.Trim();
        return trimmed.Length == 0 || trimmed[0] == '#';
    }

    private static FormatException Bad(int line, string what) =>
        new(string.Create(CultureInfo.InvariantCulture, $"riga {line}: {what}."));
}
