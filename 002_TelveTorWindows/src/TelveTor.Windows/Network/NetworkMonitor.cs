using System.Diagnostics;
using System.Net.NetworkInformation;
using TelveTor.Core.Diagnostics;

namespace TelveTor.Windows.Network;

/// <summary>How a target is measured: an ICMP echo, or the time a web request takes to answer.</summary>
public enum ProbeKind { Ping, Http }

/// <summary>One address the network page watches: its latest probe and a history for the chart.</summary>
public sealed class NetworkTarget
{
    public NetworkTarget(string id, string name, ProbeKind kind, string address)
    {
        Id = id;
        Name = name;
        Kind = kind;
        Address = address;
    }

    public string Id { get; }
    public string Name { get; }
    public ProbeKind Kind { get; }
    public string Address { get; }
    public double? LastMs { get; internal set; }

    /// <summary>Null until the first probe has come back.</summary>
    public bool? Online { get; internal set; }

    public string Detail { get; internal set; } = "";

    /// <summary>One sample per probe; a lost probe is a null sample, so the page can count the losses.</summary>
    public MetricHistory History { get; } = new();
}

/// <summary>
/// Probes the connection on a background timer: the internet (a ping to the host the settings name), the
/// home router (a ping to the gateway) and the update server (the time its feed takes to answer).
/// </summary>
public sealed class NetworkMonitor : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private const int PingTimeoutMs = 2000;
    private readonly Timer _timer;
    private readonly Func<NetworkInfo?> _readInfo;
    private readonly object _lock = new();
    private string? _serverUrl;
    private string? _pingHost;
    private int _intervalMs = 1000;
    private int _busy;

    public NetworkMonitor() : this(NetworkInfoService.Read) { }

    /// <summary>Tests hand in the adapter reading, so no probe leaves the machine.</summary>
    internal NetworkMonitor(Func<NetworkInfo?> readInfo)
    {
        _readInfo = readInfo;
        _timer = new Timer(_ => _ = ProbeAsync(), null, _intervalMs, _intervalMs);
    }

    public event Action? Updated;

    public IReadOnlyList<NetworkTarget> Targets { get; private set; } = [];

    public NetworkInfo? Info { get; private set; }

    /// <summary>Time between probe rounds; the page slows it down while the window is hidden.</summary>
    public int IntervalMs
    {
        get => _intervalMs;
        set
        {
            if (value == _intervalMs) return;
            _intervalMs = value;
            _timer.Change(value, value);
        }
    }

    public void Configure(string? serverUrl, string? pingHost)
    {
        lock (_lock)
        {
            (_serverUrl, _pingHost) = (serverUrl, pingHost);
            Rebuild();
        }
    }

    public NetworkTarget? Find(string id) => Targets.FirstOrDefault(t => t.Id == id);

    /// <summary>Keeps a target (and its history) while its address stays the same.</summary>
    private void Rebuild()
    {
        var wanted = new List<(string Id, string Name, ProbeKind Kind, string? Address)>
        {
            ("internet", "Internet", ProbeKind.Ping, _pingHost),
            ("router", "Router", ProbeKind.Ping, Info?.Gateway),
            ("server", "Update server", ProbeKind.Http, _serverUrl),
        };
        Targets = wanted.Where(w => !string.IsNullOrWhiteSpace(w.Address))
            .Select(w => Find(w.Id) is { } old && old.Address == w.Address
                ? old
                : new NetworkTarget(w.Id, w.Name, w.Kind, w.Address!))
            .ToList();
    }

    private async Task ProbeAsync()
    {
        // A round that runs long makes the next one skip rather than pile up.
        if (Interlocked.Exchange(ref _busy, 1) is 1) return;
        try
        {
            Info = _readInfo();
            lock (_lock) Rebuild();
            await Task.WhenAll(Targets.Select(ProbeOneAsync));
            Updated?.Invoke();
        }
        catch
        {
            // A failed round is a gap in the chart, not an error.
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    private static async Task ProbeOneAsync(NetworkTarget target)
    {
        double? ms = null;
        string detail;
        try
        {
            if (target.Kind == ProbeKind.Http)
            {
                var clock = Stopwatch.StartNew();
                // HEAD: timed each round, so the feed itself must not be downloaded each time.
                using var request = new HttpRequestMessage(HttpMethod.Head, target.Address);
                using var response = await Http.SendAsync(request);
                ms = clock.Elapsed.TotalMilliseconds;
                // Any answer means the server is up; a missing feed is worth saying.
                detail = response.IsSuccessStatusCode ? "online" : $"online, answers HTTP {(int)response.StatusCode}";
            }
            else
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(target.Address, PingTimeoutMs);
                if (reply.Status == IPStatus.Success)
                    ms = reply.RoundtripTime;
                detail = reply.Status == IPStatus.Success ? "online" : "no reply";
            }
        }
        catch (Exception ex)
        {
            detail = ex is PingException or PlatformNotSupportedException ? (ex.InnerException ?? ex).Message : "offline";
        }
        target.LastMs = ms;
        target.Online = ms is not null;
        target.Detail = detail;
        target.History.Add(DateTime.Now, ms);
    }

    public void Dispose() => _timer.Dispose();
}
