/*
 * Measures latency, jitter, download and upload throughput against HTTP speed-test servers.
 * Candidates are the fixed Cloudflare entry or the HTTPS entries of the fetched LibreSpeed list,
 * and NearestAsync keeps those with the lowest single ping. RunAsync takes ping probes, then runs
 * a download phase and an upload phase one after the other through MeasureAsync, each with four
 * parallel streams over one shared HttpClient for a fixed length. PingOnceAsync stores the site
 * code from any cf-ray header in a static property, which RunAsync reads to label Cloudflare
 * results.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using TelveTor.Core;
using TelveTor.Core.Diagnostics;

namespace TelveTor.Windows.Network;

public sealed class SpeedTester
{
    /// <summary>
    /// Number of parallel worker streams MeasureAsync starts in each phase.
    /// </summary>
    public const int Streams = 4;
    /// <summary>
    /// Each phase is cancelled after this long; it is also the denominator of the reported progress
    /// fraction.
    /// </summary>
    public static readonly TimeSpan PhaseLength = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Bytes in the first second count toward the live rate but not the final figure, so connection
    /// setup is left out of the result.
    /// </summary>
    private static readonly TimeSpan WarmUp = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Decompression is off, so counted bytes are body bytes as sent. Timeout is infinite because
    /// every call carries its own cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        MaxConnectionsPerServer = 16,
        AutomaticDecompression = DecompressionMethods.None,
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        ConnectTimeout = TimeSpan.FromSeconds(5)
    }) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Overwritten by every ping that returns a cf-ray header, whichever server answered.
    /// </summary>
    public static string? LastCloudflareSite { get; private set; }
    /// <summary>
    /// Pings request zero bytes; each download request asks for 25,000,000 bytes.
    /// </summary>
    public static SpeedServer Cloudflare { get; } = new(
        "Nearest Cloudflare", "Cloudflare",
        "https://speed.cloudflare.com/__down?bytes=0",
        "https://speed.cloudflare.com/__down?bytes=25000000",
        "https://speed.cloudflare.com/__up");

    static SpeedTester() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("QuadGameAssistant-SpeedTest/1.0");

    /// <summary>All HTTPS servers in LibreSpeed's public list.</summary>
    public static async Task<List<SpeedServer>> LibreSpeedServersAsync(CancellationToken ct = default)
    {
        // Any failure, including JSON whose root is not an array, returns an empty list instead of
        // throwing.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps the list fetch at ten seconds on top of the caller's token.
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            var json = await Http.GetStringAsync("https://librespeed.org/backend-servers/servers.php", cts.Token);
            using var doc = JsonDocument.Parse(json);
            var list = new List<SpeedServer>();
            foreach (var s in doc.RootElement.EnumerateArray())
            {
                // A missing or non-string property reads as an empty string.
                string Str(string n) => s.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
                    ? p.GetString() ?? "" : "";
                var baseUrl = Str("server");
                // Entries without an HTTPS server address, including those with no server field,
                // are skipped.
                if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
                // Joins with exactly one slash whether or not the base ends in one or the part
                // starts with one.
                string Abs(string part) => baseUrl.TrimEnd('/') + "/" + part.TrimStart('/');
                var raw = Str("name");
                // "City (Host)" splits into name "City" and provider "Host"; without " (" past the
                // first character the whole text is the name and the provider is LibreSpeed.
                int paren = raw.LastIndexOf(" (", StringComparison.Ordinal);
                string name = paren > 0 ? raw[..paren] : raw;
                string provider = paren > 0 ? raw[(paren + 2)..].TrimEnd(')') : "LibreSpeed";
                list.Add(new SpeedServer(name, provider, Abs(Str("pingURL")),
                    Abs(Str("dlURL")) + "?ckSize=25", Abs(Str("ulURL"))));
            }
            return list;
        }
        catch { return new(); }
    }

    /// <summary>Ping every candidate in parallel and keep the ones with the lowest latency,
    /// so the real test doesn't pick a server across the world.</summary>
    public static async Task<List<SpeedServer>> NearestAsync(IEnumerable<SpeedServer> servers, int count,
        CancellationToken ct = default)
    {
        // All servers are pinged at once, each with a three-second limit.
        var probed = await Task.WhenAll(servers.Select(async s =>
        {
            var ping = await PingOnceAsync(s.PingUrl, TimeSpan.FromSeconds(3), ct);
            return ping is { } p ? s with { QuickPingMs = p } : s with { QuickPingMs = null };
        }));
        // Servers that didn't answer are dropped; OrderBy is stable, so equal pings keep their
        // input order.
        return probed.Where(s => s.QuickPingMs is { })
                     .OrderBy(s => s.QuickPingMs)
                     .Take(count)
                     .ToList();
    }

    public async Task<SpeedResult> RunAsync(SpeedServer server, IProgress<SpeedProgress>? progress,
        CancellationToken ct = default)
    {
        try
        {
            progress?.Report(new SpeedProgress(server, SpeedPhase.Ping, 0, 0));
            var pings = new List<double>();
            const int probes = 12;
            // Cancellation ends the loop early, leaving fewer samples.
            for (int i = 0; i < probes && !ct.IsCancellationRequested; i++)
            {
                var ms = await PingOnceAsync(server.PingUrl, TimeSpan.FromSeconds(3), ct);
                // At most eleven of the twelve probes can count.
                if (ms is { } p && i > 0) pings.Add(p); // first probe is handshake warm-up
                progress?.Report(new SpeedProgress(server, SpeedPhase.Ping, 0, (i + 1) / (double)probes));
            }
            var (ping, jitter) = SpeedMath.PingStats(pings);
            // No usable ping means no throughput phases are run.
            if (ping is null)
                return new SpeedResult(server.Name, server.Provider, null, null, null, null,
                    "server didn't answer", DateTime.Now);

            var down = await MeasureAsync(server, SpeedPhase.Download, progress, ct);
            var up = await MeasureAsync(server, SpeedPhase.Upload, progress, ct);
            progress?.Report(new SpeedProgress(server, SpeedPhase.Done, 0, 1));

            // The site code comes from the most recent cf-ray seen anywhere in the process.
            var label = server.Provider == "Cloudflare" && LastCloudflareSite is { } site
                ? $"Cloudflare {site}" : server.Name;
            // A throughput of zero is reported as null.
            return new SpeedResult(label, server.Provider, ping, jitter,
                down > 0 ? down : null, up > 0 ? up : null, null, DateTime.Now);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Cancellation by the caller is rethrown above; anything else becomes a result
            // carrying the error message.
            return new SpeedResult(server.Name, server.Provider, null, null, null, null, ex.Message, DateTime.Now);
        }
    }

    private static async Task<double> MeasureAsync(SpeedServer server, SpeedPhase phase,
        IProgress<SpeedProgress>? progress, CancellationToken ct)
    {
        // This one clock drives the byte callback, the progress reporter and the final elapsed
        // time.
        var clock = Stopwatch.StartNew();
        var live = new RollingRate(1.0);
        long counted = 0;

        void OnBytes(int n)
        {
            double t = clock.Elapsed.TotalSeconds;
            live.Add(t, n);
            // Interlocked because the four workers call this concurrently.
            if (t >= WarmUp.TotalSeconds) Interlocked.Add(ref counted, n);
        }

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stop.CancelAfter(PhaseLength);

        // Reports the live rate every 150 ms until the phase stops; the fraction is clamped at 1.
        var reporter = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                double t = clock.Elapsed.TotalSeconds;
                progress?.Report(new SpeedProgress(server, phase, live.Mbps(t),
                    Math.Min(1.0, t / PhaseLength.TotalSeconds)));
                try { await Task.Delay(150, stop.Token); } catch { }
            }
        });

        // Each worker has its own 64 KiB buffer and keeps issuing requests until the phase stops.
        var workers = Enumerable.Range(0, Streams).Select(_ => Task.Run(async () =>
        {
            var buffer = new byte[64 * 1024];
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    if (phase == SpeedPhase.Download)
                    {
                        // A fresh random r parameter makes every request URL different.
                        using var resp = await Http.GetAsync(
                            server.DownloadUrl + (server.DownloadUrl.Contains('?') ? "&" : "?") + "r=" + Random.Shared.Next(),
                            HttpCompletionOption.ResponseHeadersRead, stop.Token);
                        resp.EnsureSuccessStatusCode();
                        await using var s = await resp.Content.ReadAsStreamAsync(stop.Token);
                        int n;
                        while ((n = await s.ReadAsync(buffer, stop.Token)) > 0) OnBytes(n);
                    }
                    else
                    {
                        // Each upload request sends 8 MiB, counted chunk by chunk as it is
                        // written.
                        using var content = new CountingContent(8 * 1024 * 1024, n => OnBytes(n));
                        using var resp = await Http.PostAsync(server.UploadUrl + "?r=" + Random.Shared.Next(), content, stop.Token);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (HttpRequestException)
                {
                    // An HTTP error waits 200 ms and retries; if the phase ends during the wait,
                    // the worker stops.
                    try { await Task.Delay(200, stop.Token); } catch { break; }
                }
            }
        })).ToArray();

        try { await Task.WhenAll(workers); } catch { /* per-stream errors are tolerated */ }
        try { await reporter; } catch { }
        // Throws only for the caller's cancellation, not for the phase timer.
        ct.ThrowIfCancellationRequested();

        // For an 8.0 s phase: 8.0 − 1.0 = 7.0 s; the 0.5 s floor keeps very short runs from
        // dividing by almost nothing.
        var elapsed = Math.Max(0.5, clock.Elapsed.TotalSeconds - WarmUp.TotalSeconds);
        return SpeedMath.Mbps(Interlocked.Read(ref counted), elapsed);
    }

    private sealed class CountingContent : HttpContent
    {
        /// <summary>
        /// One random 64 KiB block, reused by every upload body.
        /// </summary>
        private static readonly byte[] Chunk = CreateChunk();
        private static byte[] CreateChunk() { var b = new byte[64 * 1024]; Random.Shared.NextBytes(b); return b; }
        private readonly int len;
        private readonly Action<int> sent;
        public CountingContent(int length, Action<int> sent) { len = length; this.sent = sent; }

        /// <summary>
        /// For 8 MiB this writes 128 chunks of 65,536 bytes, reporting each after it is written.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            int left = len;
            while (left > 0)
            {
                int n = Math.Min(left, Chunk.Length);
                await stream.WriteAsync(Chunk.AsMemory(0, n), ct);
                sent(n);
                left -= n;
            }
        }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);
        /// <summary>
        /// A known length lets the request carry Content-Length instead of chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long l) { l = len; return true; }
    }

    /// <summary>Round trip in milliseconds; null when the server didn't answer. Cloudflare's
    /// Server-Timing header lets us subtract its own processing from the measurement.</summary>
    private static async Task<double?> PingOnceAsync(string url, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            var sw = Stopwatch.StartNew();
            // Timing stops at the response headers, so body transfer time is not included.
            using var resp = await Http.GetAsync(url + (url.Contains('?') ? "&" : "?") + "r=" + Random.Shared.Next(),
                HttpCompletionOption.ResponseHeadersRead, cts.Token);
            sw.Stop();
            if (!resp.IsSuccessStatusCode) return null;
            double ms = sw.Elapsed.TotalMilliseconds;
            if (resp.Headers.TryGetValues("Server-Timing", out var timings))
            {
                double server = 0;
                // Sums every cfSpeed… duration: a 40 ms round trip with dur=12 gives 28 ms, never
                // below 1 ms.
                foreach (Match m in Regex.Matches(string.Join(",", timings), @"cfSpeed\w+;dur=([\d.]+)"))
                    server += double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                ms = Math.Max(1, ms - server);
            }
            if (resp.Headers.TryGetValues("cf-ray", out var rays) && rays.FirstOrDefault() is { } ray)
            {
                // The site code is the text after the last dash of the ray ID.
                int dash = ray.LastIndexOf('-');
                if (dash > 0) LastCloudflareSite = ray[(dash + 1)..];
            }
            return ms;
        }
        catch { return null; }
    }
}
