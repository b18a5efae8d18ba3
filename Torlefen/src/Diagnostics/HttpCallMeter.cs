using System.Diagnostics.Metrics;
using System.Globalization;

namespace Torlefen.Diagnostics;

// Every HttpClient in the process already reports each request on the framework's own
// "http.client.request.duration" histogram - attributed to its host, with its outcome
// recorded the way OpenTelemetry conventions tell: the response status code when the call
// got one, error.type when it failed because no exchange completed. This meter listens on
// that instrument. Nothing is sent anywhere, no state leaves the process - a listener and
// some tallies, read when they are taken.

/// <summary>
/// Attempts and outcomes of the outbound HTTP calls made through
/// <c>System.Net.Http.HttpClient</c>, per host. <see cref="Outcomes" /> is keyed by HTTP
/// status code for calls that got one and by error type (<c>timeout</c>, <c>dns_error</c>,
/// <c>other</c>, ...) for those that did not - the same set the framework puts on
/// <c>http.client.request.duration</c>. <see cref="Buckets" /> is the duration distribution,
/// ordered by <see cref="Bounds" />.
/// </summary>
public sealed record HttpCallStats(string Host, long Calls, long Failures, IReadOnlyDictionary<string, long> Outcomes, long[] Buckets, double MaxMs, double TotalMs)
{
    /// <summary>
    /// Upper bounds of the <see cref="Buckets" />, in milliseconds, with one overflow bucket
    /// (over sixty seconds) after the last.
    /// </summary>
    public static IReadOnlyList<double> Bounds { get; } =
        [5, 10, 20, 30, 50, 75, 100, 150, 200, 250, 300, 400, 500, 750, 1000, 1500, 2000, 3000, 5000, 10000, 20000, 30000, 60000];

    /// <summary>Average call duration in milliseconds; 0 when there were no calls.</summary>
    public double AverageMs => Calls == 0 ? 0 : TotalMs / Calls;

    /// <summary>
    /// Approximate duration at quantile <paramref name="q" /> (0-1) in milliseconds, read off
    /// the buckets: the upper bound of the bucket the quantile falls in, the largest observed
    /// duration in the overflow bucket. 0 when there were no calls.
    /// </summary>
    public double Percentile(double q)
    {
        var total = Buckets.Sum();
        if (total == 0) return 0;
        // The rank is at least 1, so q = 0 lands in the first non-empty bucket. For example, 10
        // calls at q = 0.95 give a rank of 10, the last call.
        var rank = Math.Max(1, (long)Math.Ceiling(q * total));
        long seen = 0;
        for (var i = 0; i < Buckets.Length; i++)
        {
            seen += Buckets[i];
            // A bucket's bound is capped at the largest observed duration. If every call fell
            // between 75 and 100 ms with a maximum of 82, p99 reports 82 rather than 100. The
            // overflow bucket has no bound and reports the maximum itself.
            if (seen >= rank) return i >= Bounds.Count ? MaxMs : Math.Min(Bounds[i], MaxMs);
        }

        // This is reached only when q is above 1 and the rank exceeds the total.
        return MaxMs;
    }

    /// <summary>
    /// Merges several lists of stats (one per loop) by host, most calls first.
    /// </summary>
    public static IReadOnlyList<HttpCallStats> Merge(IEnumerable<HttpCallStats> stats)
    {
        ArgumentNullException.ThrowIfNull(stats);
        return stats
            .GroupBy(s => s.Host, StringComparer.Ordinal)
            .Select(g =>
            {
                var buckets = new long[Bounds.Count + 1];
                var outcomes = new SortedDictionary<string, long>(StringComparer.Ordinal);
                foreach (var s in g)
                {
                    // Bucket arrays of different lengths are added over their common prefix.
                    // Entries past the shorter length are dropped.
                    for (var i = 0; i < Math.Min(buckets.Length, s.Buckets.Length); i++) buckets[i] += s.Buckets[i];
                    foreach (var (outcome, count) in s.Outcomes)
                        outcomes[outcome] = outcomes.GetValueOrDefault(outcome) + count;
                }

                // The maximum is taken across runs, not summed. GroupBy yields no empty groups, so
                // Max always has an element.
                return new HttpCallStats(g.Key, g.Sum(s => s.Calls), g.Sum(s => s.Failures), outcomes, buckets, g.Max(s => s.MaxMs), g.Sum(s => s.TotalMs));
            })
            .OrderByDescending(s => s.Calls)
            .ThenBy(s => s.Host, StringComparer.Ordinal)
            .ToList();
    }

    internal static int Bucket(double milliseconds)
    {
        // Bounds are inclusive, so exactly 5 ms goes to bucket 0. Anything over 60000 ms goes to
        // the overflow index, equal to Bounds.Count.
        for (var i = 0; i < Bounds.Count; i++) if (milliseconds <= Bounds[i]) return i;
        return Bounds.Count;
    }
}

/// <summary>
/// Listens on <c>System.Net.Http</c>'s request-duration instrument and tallies the calls per
/// host until they are taken. Dispose it like a session: create it where the work runs,
/// dispose it where it ends.
/// </summary>
public sealed class HttpCallMeter : IDisposable
{
    private static readonly Lazy<HttpCallMeter> _shared = new(() => new HttpCallMeter());

    /// <summary>Process-wide meter, created on first use.</summary>
    public static HttpCallMeter Shared => _shared.Value;

    /// <summary>Meter the instrument is recorded on, and its name.</summary>
    public const string MeterName = "System.Net.Http";
    /// <summary>The framework's outbound request-duration instrument.</summary>
    public const string InstrumentName = "http.client.request.duration";

    private readonly MeterListener _listener = new();
    private readonly Lock _gate = new();
    private Dictionary<string, Tally> _tallies = new(StringComparer.Ordinal);

    /// <summary>Starts listening; disposing detaches the listener.</summary>
    public HttpCallMeter()
    {
        _listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter.Name == MeterName && instrument.Name == InstrumentName) l.EnableMeasurementEvents(instrument);
        };
        _listener.SetMeasurementEventCallback<double>((instrument, seconds, tags, _) => OnMeasurement(instrument, seconds, tags));
        _listener.Start();
    }

    /// <summary>
    /// Returns the stats gathered since the last call (or since <see cref="HttpCallMeter()" />)
    /// and starts a new tally, host by host, in host order.
    /// </summary>
    public IReadOnlyList<HttpCallStats> Take()
    {
        Dictionary<string, Tally> previous;
        using (_gate.EnterScope())
        {
            // The dictionary is swapped under the lock, so later measurements go to the new one.
            // Add also runs under the lock, so nothing writes to the previous dictionary once it
            // is taken.
            previous = _tallies;
            _tallies = new Dictionary<string, Tally>(StringComparer.Ordinal);
        }

        return previous
            .Select(t => t.Value.Stats(t.Key))
            .OrderBy(s => s.Host, StringComparer.Ordinal)
            .ToList();
    }

    /// <inheritdoc />
    public void Dispose() => _listener.Dispose();

    private void OnMeasurement(Instrument instrument, double seconds, ReadOnlySpan<KeyValuePair<string, object?>> tags)
    {
        string? host = null;
        int? port = null;
        int? statusCode = null;
        string? errorType = null;
        foreach (var tag in tags)
        {
            switch (tag.Key)
            {
                case "server.address": host = tag.Value?.ToString(); break;
                case "server.port": port = tag.Value is null ? null : Convert.ToInt32(tag.Value, CultureInfo.InvariantCulture); break;
                case "http.response.status_code": statusCode = tag.Value is null ? null : Convert.ToInt32(tag.Value, CultureInfo.InvariantCulture); break;
                case "error.type": errorType = tag.Value?.ToString(); break;
            }
        }

        // Ports 80 and 443 are left out, so "host" and "host:443" share one tally. Other ports are
        // appended, as in "api:8080". A missing address becomes "?".
        var hostKey = (host ?? "?") + (port is null or 80 or 443 ? "" : ":" + port.Value.ToString(CultureInfo.InvariantCulture));
        // The status code takes precedence, then the error type, then "?".
        var outcome = statusCode?.ToString(CultureInfo.InvariantCulture) ?? errorType ?? "?";
        // A call counts as failed when there is no status code or the code is outside 100-399. A
        // 404 fails, a 302 does not.
        var failed = statusCode is not (>= 100 and < 400);
        // Negative durations are clamped to 0 so they land in the first bucket.
        var milliseconds = Math.Max(0, seconds * 1000);

        // Measurements can arrive from many threads at once.
        using var scope = _gate.EnterScope();
        if (!_tallies.TryGetValue(hostKey, out var tally)) _tallies[hostKey] = tally = new Tally();
        tally.Add(outcome, failed, milliseconds);
    }

    private sealed class Tally
    {
        /// <summary>
        /// This holds one slot per bound plus the overflow slot.
        /// </summary>
        private readonly long[] _buckets = new long[HttpCallStats.Bounds.Count + 1];
        private readonly SortedDictionary<string, long> _outcomes = new(StringComparer.Ordinal);
        private long _calls, _failures;
        private double _max, _total;

        public void Add(string outcome, bool failed, double milliseconds)
        {
            ++_calls;
            if (failed) ++_failures;
            _outcomes[outcome] = _outcomes.GetValueOrDefault(outcome) + 1;
            _buckets[HttpCallStats.Bucket(milliseconds)]++;
            _max = Math.Max(_max, milliseconds);
            _total += milliseconds;
        }

        /// <summary>
        /// Outcomes and buckets are copied, so returned stats do not alias the tally. Totals are
        /// rounded to 0.1 ms.
        /// </summary>
        public HttpCallStats Stats(string host) =>
            new(host, _calls, _failures, new SortedDictionary<string, long>(_outcomes, StringComparer.Ordinal), (long[])_buckets.Clone(), Math.Round(_max, 1), Math.Round(_total, 1));
    }
}
