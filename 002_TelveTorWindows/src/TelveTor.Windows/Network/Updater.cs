using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelveTor.Core;
using TelveTor.Core.Updates;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace TelveTor.Windows.Network;

/// <summary>Outcome of an update check.</summary>
public sealed record UpdateResult(
    UpdateState State,
    string Message,
    ReleaseInfo? Latest,
    double? LatencyMs,
    DateTime CheckedAt);

/// <summary>Where an update check stands; the update page picks its words, colours and button from it.</summary>
public enum UpdateState { UpToDate, Preview, Available, Downloading, ReadyToInstall, Failed, Unreachable }

/// <summary>
/// Checks the release feed and, in an installed copy, downloads the newer build through Velopack.
/// Nothing is offered unless the feed carries a signature from the official key: a feed that can't show
/// one is refused, whoever serves it.
/// </summary>
public sealed class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Func<string> _feedUrl;
    private readonly object _lock = new();
    private readonly SignedFeed _feed = new();
    private UpdateManager? _velopack;
    private Task<UpdateResult>? _running;
    private VelopackAsset? _ready;

    public Updater(Func<string> feedUrl)
    {
        _feedUrl = feedUrl;
    }

    /// <summary>Any change of state or download progress.</summary>
    public event Action? Changed;

    public UpdateResult? Last { get; private set; }

    public bool Busy { get; private set; }

    /// <summary>Download progress, 0 to 100.</summary>
    public int Progress { get; private set; }

    /// <summary>False for a portable or developer copy: there is no installation to replace.</summary>
    public bool CanInstall => Manager?.IsInstalled == true;

    /// <summary>The downloaded build waiting for a restart; empty when there is none.</summary>
    public string ReadyVersion => _ready?.Version.ToString() ?? "";

    /// <summary>Velopack only knows where the app is installed after Program.Main ran VelopackApp; elsewhere (tests, tools) there is nothing to install into.</summary>
    private UpdateManager? Manager => VelopackLocator.IsCurrentSet ? _velopack ??= new UpdateManager(_feed) : null;

    /// <summary>
    /// One check at a time: a second caller gets the running one. A check nobody asked for keeps the last
    /// outcome on the page when the server can't be reached.
    /// </summary>
    public Task<UpdateResult> CheckAsync(bool explicitCheck = false)
    {
        lock (_lock)
        {
            if (_running is not { IsCompleted: false })
                _running = Task.Run(() => RunAsync(explicitCheck));
            return _running;
        }
    }

    private async Task<UpdateResult> RunAsync(bool explicitCheck)
    {
        Busy = true;
        Changed?.Invoke();
        UpdateResult result;
        try
        {
            result = await CheckFeedAsync();
        }
        finally
        {
            Busy = false;
        }
        if (explicitCheck || result.State != UpdateState.Unreachable || Last is null)
            Last = result;
        Changed?.Invoke();
        return result;
    }

    private async Task<UpdateResult> CheckFeedAsync()
    {
        var feedUri = UpdateFeed.FileUri(_feedUrl(), UpdateFeed.VelopackFile);
        if (feedUri is null)
            return Result(UpdateState.Failed, "The update server address isn't a web address");

        byte[]? feed, signature;
        double latency;
        try
        {
            var clock = Stopwatch.StartNew();
            using var response = await Http.GetAsync(feedUri);
            latency = clock.Elapsed.TotalMilliseconds;
            if (!response.IsSuccessStatusCode)
                return Result(UpdateState.Failed, $"The update server has no release feed (HTTP {(int)response.StatusCode})", null, latency);
            feed = await response.Content.ReadAsByteArrayAsync();
            using var signed = await Http.GetAsync(feedUri.AbsoluteUri + FeedSignature.Extension);
            signature = signed.IsSuccessStatusCode ? await signed.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result(UpdateState.Unreachable, "Couldn't reach the update server");
        }

        if (signature is null)
            return Result(UpdateState.Failed, "The update feed isn't signed: update refused", null, latency);
        if (!FeedSignature.Verify(feed, Encoding.UTF8.GetString(signature)))
            return Result(UpdateState.Failed, "The update feed's signature doesn't match: update refused", null, latency);

        var json = Encoding.UTF8.GetString(feed);
        if (UpdateFeed.Parse(json) is not { } latest)
            return Result(UpdateState.Failed, "The update feed lists no release", null, latency);

        // An installed copy is the version Velopack installed, which is what it compares the feed with.
        var current = CanInstall && Manager!.CurrentVersion is { } installed ? new Version(installed.Major, installed.Minor, installed.Patch)
            : Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        if (!UpdateFeed.IsNewer(latest.Version, current))
            return UpdateFeed.IsNewer(current, latest.Version)
                ? Result(UpdateState.Preview, $"This build ({current.ToString(3)}) is newer than the latest release ({latest.Version.ToString(3)})", latest, latency)
                : Result(UpdateState.UpToDate, $"You have the latest version ({current.ToString(3)})", latest, latency);

        var version = latest.Version.ToString(3);
        if (!CanInstall)
            return Result(UpdateState.Available, $"Version {version} is available", latest, latency);
        if (_ready is not null && UpdateFeed.ParseVersion(ReadyVersion) == latest.Version)
            return Result(UpdateState.ReadyToInstall, $"Version {version} is downloaded: restart to update", latest, latency);
        return await DownloadAsync(json, feedUri, latest, latency);
    }

    /// <summary>Velopack downloads from the feed whose signature was just checked, and checks each package's hash from it.</summary>
    private async Task<UpdateResult> DownloadAsync(string json, Uri feedUri, ReleaseInfo latest, double latency)
    {
        var version = latest.Version.ToString(3);
        (_feed.Json, _feed.Base) = (json, feedUri);
        Progress = 0;
        Last = Result(UpdateState.Downloading, $"Downloading version {version}", latest, latency);
        Changed?.Invoke();
        try
        {
            if (await Manager!.CheckForUpdatesAsync() is not { } info)
                return Result(UpdateState.UpToDate, "You have the latest version", latest, latency);
            await Manager.DownloadUpdatesAsync(info, p =>
            {
                Progress = p;
                Changed?.Invoke();
            });
            _ready = info.TargetFullRelease;
            return Result(UpdateState.ReadyToInstall, $"Version {version} is downloaded: restart to update", latest, latency);
        }
        catch (Exception ex)
        {
            return Result(UpdateState.Failed, "The download failed: " + ex.Message, latest, latency);
        }
    }

    /// <summary>Hands the downloaded build to Velopack's updater, which installs it once this process has exited and starts it again.</summary>
    public bool ApplySilentlyOnExit()
    {
        if (_ready is null || Manager is not { } velopack)
            return false;
        velopack.WaitExitThenApplyUpdates(_ready, silent: true, restart: true);
        return true;
    }

    /// <summary>A build downloaded by an earlier run and not yet installed.</summary>
    public static VelopackAsset? PendingOnDisk() =>
        VelopackLocator.IsCurrentSet ? new UpdateManager(new SignedFeed()).UpdatePendingRestart : null;

    public static void ApplyPendingOnExit(VelopackAsset pending) =>
        new UpdateManager(new SignedFeed()).WaitExitThenApplyUpdates(pending, silent: true, restart: true);

    private static UpdateResult Result(UpdateState state, string message, ReleaseInfo? latest = null, double? latencyMs = null) =>
        new(state, message, latest, latencyMs, DateTime.Now);

    /// <summary>The verified feed, handed to Velopack as its source; packages come from beside the feed file.</summary>
    private sealed class SignedFeed : IUpdateSource
    {
        public string Json = """{"Assets":[]}""";
        public Uri? Base;

        public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel,
            Guid? stagingId = null, VelopackAsset? latestLocalRelease = null) =>
            Task.FromResult(VelopackAssetFeed.FromJson(Json));

        public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
            Action<int> progress, CancellationToken cancelToken = default) =>
            new HttpClientFileDownloader().DownloadFile(new Uri(Base!, releaseEntry.FileName).ToString(), localFile,
                progress, null, 30, cancelToken);
    }
}
