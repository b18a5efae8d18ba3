using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Torlefen.Brokers;

/// <summary>
/// Signs OKX's private requests. The rule is a single HMAC that the docs
/// warn is the common failure mode if any one element is wrong: the
/// timestamp is UTC with millisecond precision, the message is the
/// timestamp, method, path and body run together, and the result is sent
/// base64 encoded.
/// </summary>
public static class OkxSigner
{
    /// <summary>
    /// The timestamp format OKX parses: an ISO 8601 UTC timestamp with
    /// millisecond precision.
    /// </summary>
    public static string Timestamp(DateTimeOffset at)
        => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// The signature itself — HMAC-SHA256 over
    /// <c>timestamp + method + requestPath + body</c>, with the method
    /// upper-case and the path including its query string.
    /// </summary>
    public static string Sign(string timestamp, string method, string requestPath, string body, string secret)
    {
        ArgumentNullException.ThrowIfNull(secret);

        // Only the method is normalised. The path and body must be exactly what is sent, and a GET
        // signs an empty body, e.g. timestamp + "GET/api/v5/account/balance".
        var message = Encoding.UTF8.GetBytes(timestamp + method.ToUpperInvariant() + requestPath + body);
        // The secret is used as its UTF-8 bytes, not base64-decoded.
        return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), message));
    }

    /// <summary>
    /// The four authentication headers, plus the simulated-trading one when
    /// the request is bound for the demo venue.
    /// </summary>
    public static Dictionary<string, string> Headers(
        OkxCredentials credentials, DateTimeOffset at, string method, string requestPath,
        string body, bool demo)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        // One timestamp serves both the header and the signature, since reading the clock twice
        // could straddle a millisecond and the two would disagree.
        var timestamp = Timestamp(at);

        var headers = new Dictionary<string, string>
        {
            ["OK-ACCESS-KEY"] = credentials.Key,
            ["OK-ACCESS-SIGN"] = Sign(timestamp, method, requestPath, body, credentials.Secret),
            ["OK-ACCESS-TIMESTAMP"] = timestamp,
            ["OK-ACCESS-PASSPHRASE"] = credentials.Passphrase,
        };

        // Against the live venue the header must be absent entirely rather
        // than sent as zero — OKX treats its presence as a routing signal.
        if (demo)
            headers["x-simulated-trading"] = "1";

        return headers;
    }
}
