using System.Net;

namespace Torlefen.Trading;

/// <summary>The body and the status of a received HTTP response.</summary>
public sealed record HttpAnswer(HttpStatusCode Status, string Body)
{
    /// <summary>True for a 2xx answer.</summary>
    public bool Ok => (int)Status is >= 200 and < 300;
}
