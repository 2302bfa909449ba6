using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelveTor.Core.Diagnostics;
using TelveTor.Core.Engine;
using TelveTor.Core.Model;
using TelveTor.Core.Output;
using TelveTor.Core.Parsing;
using TelveTor.Core.Profiles;
using TelveTor.Core.Speech;
using TelveTor.Core.Updates;
using TelveTor.Core.Vision;
using TelveTor.Windows.Audio;
using TelveTor.Windows.Diagnostics;
using TelveTor.Windows.Games;
using TelveTor.Windows.Input;
using TelveTor.Windows.Network;
using TelveTor.Windows.QuadStick;
using TelveTor.Windows.Speech;
using TelveTor.Windows.Vision;

namespace TelveTor.App;

/// <summary>
/// Ties together output, the active profile, speech recognition, action execution, testing and settings.
/// </summary>
public sealed class AssistantController : IDisposable
{
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelveTor");

    public static readonly string ProfilesDir = Path.Combine(DataDir, "profiles");

    private static readonly string SettingsPath = Path.Combine(DataDir, "settings.json");
    private readonly QuadStickSerialOutput _quadStick;
    private readonly KeyboardMouseOutput _keyboard = new();
    private readonly ActionEngine _engine;
    private readonly ActionEngine _tryEngine;   // Try in the command editor: Release All, "stop" and quitting end it too
    private CommandMatcher _matcher;
    private Profile? _gameProfile;
    private readonly FaceTrackingClient _face;
    private readonly HeadCamera _headCamera;
    private readonly HeadMouseDriver _headMouse;
    private readonly GestureDetector _gestures = new();
    private readonly GameDetector _detector = new(250);
    private readonly SystemMonitor _monitor = new(1000);
    private System.Threading.Timer? _updateTimer;
    private Updater? _updater;
    public IReadOnlyDictionary<string, MetricHistory> History { get; } =
        new[] { "cpu", "gpu", "ram", "vram", "temp", "app", "appram" }
              .ToDictionary(k => k, _ => new MetricHistory(7200));   // 7200 x 1 s = 2 hours per metric

    public NetworkMonitor Network { get; } = new();

    public static Version AppVersion { get; } =
        typeof(AssistantController).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public static readonly string[] DefaultFeedUrls =
    [
        "https://updates.example/releases/",
        "https://203.0.113.10/releases/",
    ];

    private static readonly HttpClient ResolveHttp = new();

    public AssistantController()
    {
        Settings = LoadSettings();
        SeedProfiles();
        Store = new ProfileStore(ProfilesDir);
        Store.Load();
        _quadStick = new QuadStickSerialOutput(Settings.QuadStick);
        _quadStick.ConnectionChanged += connected =>
        {
            Log?.Invoke(connected ? "Connected to " + _quadStick.Name : "QuadStick disconnected");
            ApplyVocabulary();
            StatusChanged?.Invoke();
        };
        _quadStick.Received += line => Log?.Invoke("QuadStick says: " + line);
        UpdateSweepKeys();
        _keyboard.Sweep();                                // keys left down by an earlier run
        var initial = Store.Effective(null);
        _engine = new ActionEngine([_quadStick, _keyboard], initial);
        _engine.Log += m => Log?.Invoke(m);
        _engine.HeldChanged += () => HeldChanged?.Invoke();
        _engine.NumbersRequested += mode => NumbersRequested?.Invoke(mode);
        _engine.CameraRequested += Camera;
        _engine.SeeSlots = ct => SeeSlotsAsync(fresh: true, ct);
        _engine.ItemsIn = ItemsInAsync;
        _engine.ScreenReadingWorks = () => InventoryVisionWorks;
        _engine.TeachItem = TeachItemAsync;
        _engine.Spoken += Say;
        _tryEngine = new ActionEngine([_quadStick, _keyboard], initial);
        _tryEngine.Log += m => Log?.Invoke(m);
        _items = LoadItems();
        _matcher = new CommandMatcher(WithBuiltIns(initial.Commands));
        ResolveCamera();
        _face = new FaceTrackingClient(Settings.FaceTracking) { LogFile = Path.Combine(DataDir, "logs", "vision.log") };
        _face.Frame += OnFaceFrame;
        _face.Status += s =>
        {
            FaceStatus = s;
            Log?.Invoke("Face tracking: " + s);
            CameraChanged?.Invoke();
        };
        _headCamera = new HeadCamera(Settings.HeadCamera, null);
        _headMouse = new HeadMouseDriver(_headCamera)
        {
            Allowed = () => !_calibrating && !Paused && ActiveProfile.HeadCamera && GameInFront(),
        };
        _gestures.Started += OnGestureStarted;
        _gestures.Ended += OnGestureEnded;
        _gestures.Bindings = initial.Gestures;
        UpdateTracking();
        _detector.Changed += OnForegroundChanged;
        _detector.Start();
        _monitor.Updated += OnSystemSample;
        UpdateTalkKey();
        Network.Updated += () => NetworkUpdated?.Invoke();
        ConfigureNetwork();
        if (Settings.CheckUpdatesOnStart && FeedUrl is not null)
        {
            Task.Run(async () =>
            {
                await Task.Delay(4000);                   // let the window come up first
                await CheckForUpdatesAsync();
            });
            _updateTimer = new System.Threading.Timer(state => _ = CheckForUpdatesAsync(), null,
                TimeSpan.FromHours(3), TimeSpan.FromHours(3));
        }
    }

    public string InstallId
    {
        get
        {
            var id = Settings.InstallId;
            if (id is { Length: 32 })
                return id;
            Settings.InstallId = Guid.NewGuid().ToString("N");
            SaveSettings();
            return Settings.InstallId;
        }
    }

    /// <summary>The updater; created on first use.</summary>
    private Updater Updates => _updater ??= CreateUpdater();

    /// <summary>The outcome of the last check.</summary>
    public UpdateResult? LastUpdate => Updates.Last;

    /// <summary>True while a check for a newer build is running.</summary>
    public bool CheckingUpdates => Updates.Busy;

    /// <summary>Download progress while a newer build is being fetched.</summary>
    public int UpdateProgress => Updates.Progress;

    /// <summary>False when there is no installed copy to replace.</summary>
    public bool CanSelfUpdate => Updates.CanInstall;

    private string? _resolvedFeed;

    public string FeedUrl =>
        !string.IsNullOrWhiteSpace(Settings.UpdateFeedUrl)
            ? Settings.UpdateFeedUrl!
            : _resolvedFeed ?? DefaultFeedUrls[0];

    /// <summary>
    /// Probe the default feeds in order and keep the first one that answers. A feed set in the settings
    /// disables this.
    /// </summary>
    private async Task ResolveFeedAsync()
    {
        if (!string.IsNullOrWhiteSpace(Settings.UpdateFeedUrl) || _resolvedFeed is not null)
            return;
        foreach (var candidate in DefaultFeedUrls)
        {
            try
            {
                using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var req = new HttpRequestMessage(HttpMethod.Head, candidate);
                using var response = await ResolveHttp.SendAsync(req, probe.Token);
                _resolvedFeed = candidate;
                ConfigureNetwork();     // the feed decides where the network page reports are sent
                return;
            }
            catch { /* try the next host */ }
        }
    }

    private Updater CreateUpdater()
    {
        var u = new Updater(() => FeedUrl);
        u.Changed += () => UpdateChanged?.Invoke();
        return u;
    }

    public event Action? NetworkUpdated;
    public event Action? UpdateChanged;

    // System stats land here roughly once a second.
    private void OnSystemSample(SystemStats s)
    {
        var now = DateTime.Now;
        History["cpu"].Add(now, s.CpuPercent);
        History["gpu"].Add(now, s.GpuPercent);
        History["ram"].Add(now, s.RamPercent);
        History["vram"].Add(now, s.VramPercent);
        History["temp"].Add(now, s.GpuTempC);
        History["app"].Add(now, s.AppCpuPercent);
        _whisper?.Gpu.GpuLoad = s.GpuPercent;   // the speed predictor adapts when the game loads the GPU
        History["appram"].Add(now, s.AppRamMb);
        SystemUpdated?.Invoke(s);
    }

    public void ConfigureNetwork()
    {
        Network.Configure(
            UpdateFeed.FileUri(FeedUrl, "releases.win.json")?.ToString(),
            Settings.PingHost);
    }

    /// <summary>Called by the update page; every outcome is visible there, including the unreachable ones.</summary>
    public async Task<UpdateResult> CheckForUpdatesAsync()
    {
        await ResolveFeedAsync();                          // decide the host once, before any check caches it
        var result = await Updates.CheckAsync(explicitCheck: true);
        Log?.Invoke("Updates: " + result.Message);
        return result;
    }

    /// <summary>A build that is downloaded but not yet live; empty when there is nothing waiting.</summary>
    public string ReadyUpdateVersion => Updates.ReadyVersion;

    /// <summary>
    /// Everything that should be settled before the application exits to switch builds: release everything
    /// held and keep the release notes for after the restart. Returns false when there is nothing to do.
    /// </summary>
    public async Task<bool> PrepareUpdateRestartAsync()
    {
        await ReleaseAllAsync();
        var notes = LastUpdate?.Latest?.Notes;
        if (notes is not null)
        {
            Settings.UpdateNotes = notes;   // shown once after the relaunch
            SaveSettings();
        }
        return Updates.ApplySilentlyOnExit();
    }

    /// <summary>Use a specific camera and remember it by name.</summary>
    public void SetCamera(CameraInfo camera)
    {
        Settings.FaceTracking.Camera = camera.Index;
        Settings.CameraName = camera.Name;
        SaveSettings();
        Log?.Invoke("Camera: " + camera.Name);
        if (_face.Running)
        {
            _face.Stop();      // restarts with the new camera
            UpdateTracking();
        }
        CameraChanged?.Invoke();
    }

    /// <summary>If the configured camera is no longer at the same index, use the one with its name.</summary>
    private void ResolveCamera()
    {
        if (Settings.CameraName is null)
            return;
        var present = CameraList.List().FirstOrDefault(c => c.Name == Settings.CameraName);
        if (present is not null && present.Index != Settings.FaceTracking.Camera)
            Settings.FaceTracking.Camera = present.Index;   // moved to another port; no popup
    }

    public AppSettings Settings { get; }
    public ProfileStore Store { get; }
    public Profile ActiveProfile => _engine.Profile;
    public ForegroundApp? Foreground => _detector.Current;
    public KeyboardMouseOutput Keyboard => _keyboard;
    public bool QuadStickConnected => _quadStick.IsReady;
    public string QuadStickName => _quadStick.Name;
    public bool Listening { get; private set; }
    public string SpeechEngineName => string.Join(" + ",
        new[] { _sapi?.Name, _whisper?.Name }.Where(n => n is not null));
    public IReadOnlyList<string> Held => _engine.HeldControls;

    public event Action<string>? Log;                         // human-readable activity line
    public event Action<SpeechResult, IReadOnlyList<CommandMatch>, bool>? Heard;
    public event Action<int>? AudioLevel;
    public event Action? StatusChanged;
    public event Action? HeldChanged;
    public event Action<string>? NumbersRequested;

    public nint GameWindow { get; private set; }
    private int _gamePid;

    /// <summary>True when the game's window is in front (also when the game replaced its window).</summary>
    public bool GameInFront()
    {
        var now = GameDetector.ForegroundWindow();
        if (now == 0 || GameWindow == 0)
            return false;
        if (now == GameWindow)
            return true;
        if (_gamePid == 0 || GameDetector.ProcessIdOf(now) != _gamePid)
            return false;
        GameWindow = now;   // the game replaced its window (exclusive fullscreen does this at every launch)
        return true;
    }

    public event Action<SystemStats>? SystemUpdated;

    // ---- Seeing the inventory -------------------------------------------------------

    private readonly SemaphoreSlim _seeing = new(1, 1);
    private LiveSlots? _live;
    private long _liveAt;
    private bool _saidCantSee;
    private Bgra? _liveFrame;
    private (int Width, int Height) _seenSize;
    private double _seenPitch;

    /// <summary>Called before a capture so that nothing of the app's own covers the game in the picture.</summary>
    public Func<Task>? BeforeCapture { get; set; }

    /// <summary>Called once a capture is finished, whatever it found.</summary>
    public Action? AfterCapture { get; set; }

    /// <summary>
    /// Looks for the inventory in the current RoAD frame and supplies the currently used slot layout merged with profile state.
    /// </summary>
    /// <param name="fresh">Capture a new bitmap before looking for the slot layout.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The currently used slot layout, or null when the inventory screen is not open or not visible.</returns>
    public async Task<LiveSlots?> SeeSlotsAsync(bool fresh, CancellationToken ct = default)
    {
        var firsts = ActiveProfile.Slots
            .Where(r => r.Wheel is null)
            .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().First, StringComparer.OrdinalIgnoreCase);
        if (firsts.Count == 0)
            return null;

        if (!fresh && _live is not null && Environment.TickCount64 - _liveAt < 1500)
            return _live;

        if (!GameInFront())
            return null;             // alt-tabbed: keep the last positions, the screen says nothing new
        var hwnd = GameWindow;
        await _seeing.WaitAsync(ct);
        try
        {
            (InventoryVision.Luma Picture, Bgra Colour)? captured;
            if (BeforeCapture is { } hidePanels)
                await hidePanels();
            try
            {
                captured = await Task.Run(() => ScreenGrab.CaptureClientFrame(hwnd), ct);
            }
            finally
            {
                AfterCapture?.Invoke();
            }
            if (captured is not { } shot)
                return null;
            var (picture, frame) = shot;
            var sw = Stopwatch.StartNew();
            // The pitch last found at this size is where to look first; the size changes when RoAD's
            // resolution does, and then the measurement is repeated from scratch.
            var (sizeW, sizeH) = _seenSize;
            var hint = sizeW == picture.Width && sizeH == picture.Height ? _seenPitch : (double?)null;
            var layout = await Task.Run(() => InventoryVision.FindAnySize(picture, hint), ct);
            // RoAD's font size is fixed per resolution, so a real inventory always matches the usual size at that resolution.
            if (layout is not null && !SlotSizeLooksRight((picture.Width, picture.Height), layout.Belt.Pitch))
            {
                if (!_saidOddSize)
                {
                    _saidOddSize = true;     // say it once
                    Log?.Invoke($"Ignored a false inventory sighting (slot size {layout.Belt.Pitch:0} px, usually {_usualPitch:0} px)");
                }
                layout = null;
            }
            if (layout is null)
            {
                if (!_saidCantSee)                 // say it once, not on every check
                {
                    _saidCantSee = true;
                    Log?.Invoke("Couldn't see the inventory on screen; using the profile's slot positions");
                }
                _live = null;
                return null;
            }
            _saidCantSee = false;
            InventoryVisionWorks = true;

            _live = InventoryVision.ToLiveSlots(layout, picture, firsts);
            _liveAt = Environment.TickCount64;
            _liveFrame = frame;                                               // for reading what the slots hold
            (_seenSize, _seenPitch) = ((picture.Width, picture.Height), layout.Belt.Pitch);
            var more = layout.Loot is { } loot
                ? $", loot {loot.Columns}×{loot.Rows} with {_live.Occupied.Count(n => n >= firsts.GetValueOrDefault("loot", int.MaxValue))} items"
                : "";
            Log?.Invoke($"Saw the inventory ({picture.Width}×{picture.Height}, slot size {layout.Belt.Pitch:0} px{more}) in {sw.ElapsedMilliseconds} ms");
            return _live;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            Log?.Invoke("Reading the screen failed: " + e.Message);
            return null;
        }
        finally
        {
            _seeing.Release();
        }
    }

    /// <summary>True once the inventory has been found on screen at least once.</summary>
    public bool InventoryVisionWorks
    {
        get => Settings.InventorySeenBefore;
        private set
        {
            if (value && !Settings.InventorySeenBefore)
            {
                Settings.InventorySeenBefore = true;          // sticky across runs
                SaveSettings();
            }
        }
    }

    private readonly Dictionary<int, int> _pitchVotes = [];   // how often each slot pitch (in 2 px buckets) showed up
    private (int Width, int Height) _votesFor;
    private double _usualPitch;
    private bool _saidOddSize;

    /// <summary>
    /// The one rule for trusting a sighting of the inventory: RoAD's is a fixed font size for a given
    /// screen resolution, and the wheel scales the slots with it, so the slot pitch has to sit close to
    /// the size usually seen at this resolution.
    /// </summary>
    /// <returns>True when the sighting can be trusted as the inventory.</returns>
    private bool SlotSizeLooksRight(
        (int Width, int Height) size
        , double pitch)
    {
        if (size != _votesFor)                       // a different resolution has its own font size
        {
            _pitchVotes.Clear();
            _votesFor = size;
            _usualPitch = 0;
        }
        // Once a size is established at this resolution, a later sighting has to be close to it.
        if (_usualPitch > 0 && Math.Abs(pitch - _usualPitch) / _usualPitch > 0.08)
            return false;

        var bucket = (int)Math.Round(pitch / 2);
        _pitchVotes[bucket] = _pitchVotes.GetValueOrDefault(bucket) + 1;

        // The yardstick is set only by a size that has been seen at least three times.
        var (usual, n) = _pitchVotes.MaxBy(kv => kv.Value);
        if (n >= 3)
            _usualPitch = usual * 2;
        return true;
    }

    // ---- What RoAD calls its items -------------------------------------------------

    private static readonly string ItemsFile = Path.Combine(DataDir, "items.json");

    private ItemMemory _items = new();

    private ItemMemory LoadItems()
    {
        try
        {
            if (File.Exists(ItemsFile))
            {
                var m = ItemMemory.FromJson(File.ReadAllText(ItemsFile));
                Log?.Invoke($"Items: {m.Labels.Count} kinds of item known ({string.Join(", ", m.Labels.Take(12))})");
                return m;
            }
        }
        catch (Exception e)
        {
            Log?.Invoke("Couldn't read the remembered items: " + e.Message);
        }
        return new ItemMemory();
    }

    private void SaveItems()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            var tmp = ItemsFile + ".tmp";
            File.WriteAllText(tmp, _items.ToJson());
            File.Move(tmp, ItemsFile, overwrite: true);
        }
        catch (Exception e)
        {
            Log?.Invoke("Couldn't save the remembered items: " + e.Message);
        }
    }

    /// <summary>The fingerprint of a slot from the frame the inventory was last found on.</summary>
    private ItemLook? LookOf(int slot)
    {
        if (_live is null || _liveFrame is null)
            return null;
        var region = _live.Regions.FirstOrDefault(
            r => r.Wheel is null && slot >= r.First && slot <= r.Last);
        if (region is null || SlotLayout.Position(_live.Regions, slot) is not { } at)
            return null;
        var px = region.Grid.ColumnStep * _liveFrame.Width;
        return px < 8 ? null : ItemLook.Of(_liveFrame, at.X * _liveFrame.Width, at.Y * _liveFrame.Height, px);
    }

    /// <summary>Which of the asked slots hold an item it recognises, and what it is called.</summary>
    private async Task<IReadOnlyDictionary<int, string>> ItemsInAsync(IReadOnlyCollection<int> slots, CancellationToken ct)
    {
        var result = new Dictionary<int, string>();
        if (_items.Count == 0)
            return result;
        if (_live is null || Environment.TickCount64 - _liveAt > 1500)
            await SeeSlotsAsync(fresh: true, ct);

        var learned = false;
        await Task.Run(() =>
        {
            foreach (var slot in slots)
            {
                if (_live is not null && !_live.Occupied.Contains(slot))
                    continue;                         // known to be empty: do not look twice
                if (LookOf(slot) is not { } look)
                    continue;
                if (_items.Recognize(look) is { } hit)
                {
                    result[slot] = hit.Label;
                    learned |= _items.Reinforce(look, hit.Label, hit.Score);
                }
            }
        }, ct);
        if (result.Count > 0)
            Log?.Invoke("Items seen: " + string.Join(", ", result.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}")));
        if (learned)
            SaveItems();
        return result;
    }

    private async Task<string> TeachItemAsync(int slot, string label, CancellationToken ct)
    {
        await SeeSlotsAsync(fresh: true, ct);
        if (_live is null)
            return "I can't see the inventory. Open it first.";
        if (!_live.Occupied.Contains(slot))
            return $"Slot {slot} looks empty.";
        var look = LookOf(slot);
        if (look is null)
            return $"I can't see slot {slot}.";

        _items.Teach(look, label);
        SaveItems();

        var more = _live.Occupied.Where(s => s != slot).Count(s => LookOf(s) is { } other && _items.Recognize(other)?.Label == label);
        Log?.Invoke($"Items: learned slot {slot} = {ItemKinds.Describe(label)} ({_items.Count} examples)");
        return more > 0
            ? $"Got it. Slot {slot} is {label}, and {more} more like it."
            : $"Got it. Slot {slot} is {label}.";
    }

    /// <summary>A line for the user, from the parts of the app that come through here.</summary>
    public void Notice(string message) => Log?.Invoke(message);

    /// <summary>The slots last found on screen, or null when the inventory is not currently seen.</summary>
    public LiveSlots? LastSeenSlots => _live;

    // ---- Head camera and facial gestures ---------------------------------------------

    public HeadCamera HeadCamera => _headCamera;

    /// <summary>Whether the facial gestures fire commands (the master switch).</summary>
    public bool GesturesOn => Settings.Gestures;

    public string FaceStatus { get; private set; } = "off";

    public FaceFrame LatestFace => _face.Latest;
    public event Action<FaceFrame>? FaceUpdated;
    public event Action? CameraChanged;

    public void Camera(string request)
    {
        var cfg = Settings.HeadCamera;
        switch (request.Trim().ToLowerInvariant())
        {
            case "centre" or "center":
                HeadCamera.Centre();
                break;
            case "on":
                cfg.Enabled = true;
                HeadCamera.Frozen = false;
                break;
            case "off":
                cfg.Enabled = false;
                break;
            case "freeze":
                HeadCamera.Frozen = true;
                break;
            case "toggle":
                cfg.Enabled = !cfg.Enabled;
                HeadCamera.Frozen = false;
                break;
            case "faster":
                cfg.SpeedScale = Math.Min(3.0, Math.Round(cfg.SpeedScale * 1.25, 2));
                break;
            case "slower":
                cfg.SpeedScale = Math.Max(0.3, Math.Round(cfg.SpeedScale / 1.25, 2));
                break;
            case "gestures on":
                Settings.Gestures = true;
                break;
            case "gestures off":
                Settings.Gestures = false;
                _gestures.EndAll();
                break;
            case "pause":
                Pause();
                return;
            case "resume":
                if (Paused)
                {
                    Resume();
                    return;
                }
                if (!cfg.Enabled || !HeadCamera.Frozen) { Log?.Invoke("Already listening: nothing is paused"); return; }
                HeadCamera.Frozen = false;
                Log?.Invoke("Nothing was paused: unfroze the head camera");
                break;
            case EndSharingRequest:
                LiveEndRequested?.Invoke();
                return;
            case "calibrate":
                CalibrationRequested?.Invoke();
                return;
            case "train voice":
                TrainingRequested?.Invoke();
                return;
            case FocusGameRequest:
                FocusGame();
                return;
            case "preview":
                _previewOn = !_previewOn;
                if (_previewOn) UpdateTracking(force: true);   // the preview needs frames even with the master switch off
                _face.SetPreview(_previewOn);
                break;
        }
        SaveSettings();
        UpdateTracking();
        Log?.Invoke($"Head camera {(cfg.Enabled ? HeadCamera.Frozen ? "frozen" : "on" : "off")}, speed " +
                    $"x{cfg.SpeedScale:0.##}, gestures {(Settings.Gestures ? "on" : "off")}");
        CameraChanged?.Invoke();
    }

    private bool _previewOn;
    private bool _calibrating;

    // ---- "All commands off": say "pause" -> everything off until "resume" -------------
    //
    // Session-only (never saved): launching is never muted.

    public bool Paused { get; private set; }
    public event Action? PausedChanged;

    public void Pause()
    {
        if (Paused)
            return;
        Paused = true;
        ReleaseAllAsync();   // key up / release the stick / back to centre, and what Try started
        _gestures.EndAll();
        NumbersRequested?.Invoke("hide");         // close the number panel too
        Log?.Invoke("Assistant paused. Say \"resume assistant\" to carry on.");
        Say("Paused");
        PausedChanged?.Invoke();
    }

    public void Resume()
    {
        if (!Paused)
            return;
        Paused = false;
        Log?.Invoke("Assistant resumed");
        Say("Resumed");
        PausedChanged?.Invoke();
    }

    /// <summary>Pauses when running, resumes when paused.</summary>
    public void TogglePause()
    {
        if (Paused)
            Resume();
        else
            Pause();
    }

    /// <summary>While paused, only "resume" and ending the sharing are acted on.</summary>
    private bool BlockedByPause(IReadOnlyList<CommandMatch> matches)
    {
        if (!Paused)
            return false;
        return !matches.Any(m =>
            m.Command?.Action is { Type: ActionType.Camera, Text: "resume" } || EndsSharing(m));
    }

    /// <summary>Raised for "end sharing"; the shell answers.</summary>
    public event Action? LiveEndRequested;
    public event Action? CalibrationRequested;
    public event Action? TrainingRequested;          // "train voice"
    private const string EndSharingRequest = "end sharing";
    private const string FocusGameRequest = "focus game";

    /// <summary>
    /// Commands that are always available; a profile phrase that is the same takes precedence.
    /// </summary>
    private static readonly VoiceCommand[] BuiltInCommands =
    [
        new() { Phrase = "disconnect", Alternatives = ["stop sharing", "stop screen sharing", "end screen sharing"],
                Action = new ActionSpec { Type = ActionType.Camera, Text = EndSharingRequest } },
        new() { Phrase = "back to game", Alternatives = ["back to the game", "switch to game", "switch to the game", "show the game"],
                Action = new ActionSpec { Type = ActionType.Camera, Text = FocusGameRequest } },
    ];

    public void BeginCalibration()
    {
        _calibrating = true;
        UpdateTracking();           // the camera must be on even with the master switch off
    }

    public void EndCalibration(HeadCalibration.Result? result)
    {
        _calibrating = false;
        if (result is not null)
        {
            HeadCalibration.Apply(result, Settings.HeadCamera);
            _headCamera.SetCentre(result.CentreYaw, result.CentrePitch);
            SaveSettings();
            Log?.Invoke($"Head camera calibrated: still zone {result.DeadZone}°, ranges {result.YawNegativeRange}/{result.YawPositiveRange}° turn, {result.PitchNegativeRange}/{result.PitchPositiveRange}° nod");
        }
        UpdateTracking();
        CameraChanged?.Invoke();
    }

    // ---- Voice prompts ---------------------------------------------------------------

    private readonly VoicePlayer _lines = new();           // pre-recorded speech when there are files for it
    private readonly object _voiceLock = new();
    private SpeechSynthesizer? _voice;
    private long _quietUntil;   // Environment.TickCount64: don't listen while / just after speaking

    public void Say(string text)
    {
        // Pre-recorded speech when there is a file for the line; silence during it so the microphone
        // does not hear its own words.
        if (_lines.TryPlay(text) is { } length)
        {
            _quietUntil = Environment.TickCount64 + (long)length.TotalMilliseconds + 400;
            return;
        }
        _quietUntil = Environment.TickCount64 + 600 + text.Length * 75;   // ~75 ms per character of speech
        Task.Run(() =>
        {
            lock (_voiceLock)
            {
                try
                {
                    _voice ??= CreateVoice();
                    _voice.SpeakAsyncCancelAll();   // a new prompt replaces a stale one
                    _voice.SpeakAsync(text);
                }
                catch
                {
                    // no audio device / speech runtime missing: silence rather than a crash
                }
            }
        });
    }

    private static SpeechSynthesizer CreateVoice()
    {
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);   // no UI marshalling back, ever
        try
        {
            var v = new SpeechSynthesizer { Rate = -1 };
            v.SetOutputToDefaultAudioDevice();
            return v;
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    private bool SpeakingNow => Environment.TickCount64 < _quietUntil;

    private void UpdateTracking(bool force = false)
    {
        var need = force || Settings.HeadCamera.Enabled || Settings.Gestures || _previewOn || _calibrating;
        if (need && !_face.Running)
            _face.Start();
        else if (!need && _face.Running)
            _face.Stop();
        if (!need)
            FaceStatus = "off";          // a leftover "no face" from a run that has since been turned off
    }

    private void OnFaceFrame(FaceFrame f)
    {
        _headCamera.Update(f.Face, f.Yaw, f.Pitch);
        FaceStatus = f.Face
            ? $"tracking · {f.Fps:0} fps"
            : "no face - look at the camera";
        var front = GameInFront();
        if (Settings.Gestures && front && !Paused)
            _gestures.Update(f.Face, f.Blend, f.TimeMs);
        else if (_gestures.Active.Count > 0)
            _gestures.EndAll();           // gesture feedback never fires a stray key after Alt+Tab
        FaceUpdated?.Invoke(f);
    }

    private VoiceCommand? FindCommand(string phrase) =>
        ActiveProfile.Commands.FirstOrDefault(c =>
            c.AllPhrases().Any(p => p.Equals(phrase, StringComparison.OrdinalIgnoreCase)));

    private void OnGestureStarted(GestureBinding g)
    {
        var command = FindCommand(g.Command);
        if (command is null)
        {
            Log?.Invoke($"Gesture {g.Gesture}: no command \"{g.Command}\" in this profile");
            return;
        }
        Log?.Invoke($"Gesture {g.Gesture} -> {command.Phrase}");
        _engine.ExecuteAsync([new CommandMatch(MatchKind.Execute, command, new Dictionary<string, string>())]);
    }

    private void OnGestureEnded(GestureBinding g)
    {
        var command = FindCommand(g.Command);
        if (command is { Action.Type: ActionType.Hold })
            _engine.ReleaseCommandAsync(command);   // ends the command's own trigger (e.g. mouse buttons) too
    }

    // ---- Microphone and recognizers ---------------------------------------------------

    private SapiRecognizer? _sapi;
    private WhisperRecognizer? _whisper;
    private MicrophoneHub? _mic;
    private WhisperHearing _hearing = new();
    private bool _training;

    public string MicrophoneName => _mic?.DeviceName ?? "";

    /// <summary>True while the Voice page records training phrases.</summary>
    public bool Training
    {
        get => _training;
        set
        {
            _training = value;
            if (_whisper is not null)
            {
                _whisper.StaleAfterMs = value ? 30000 : Settings.MaxSpeechDelayMs;
                _whisper.MaxCommandMs = value ? 8000 : WhisperSlow ? 2000 : 4000;   // never a mid-phrase cut on a recording
            }
        }
    }

    public event Action<float[], int>? UtteranceCaptured;

    /// <summary>True while a prompt is audible (the mic hears this too; the phrase must not be recorded).</summary>
    public bool IsSpeakingPrompt => SpeakingNow;

    /// <summary>Feeds recorded samples to the microphone as if they had been heard.</summary>
    public void InjectAudio(short[] samples) => _mic?.Inject(samples);

    /// <summary>Whether Whisper started (missing or broken models are logged, the app runs without it).</summary>
    public bool HasWhisper => _whisper is not null;

    public event Action<SpeechResult>? WhisperHeard;           // every transcription, for the Test page

    public void StartListening()
    {
        if (Listening)
            return;
        try
        {
            if (_sapi is null && _whisper is null)
                CreateRecognizers();
            if (_sapi is null && _whisper is null)
                throw new InvalidOperationException("no speech engine is available on this PC");
            _lastSoundTick = Environment.TickCount64;
            _silenceTimer ??= new System.Threading.Timer(_ => CheckMicSilence(), null, 3000, 3000);
            _mic?.Start();
            _sapi?.Start();
            _whisper?.Start();
            Listening = true;
            Log?.Invoke("Listening (" + SpeechEngineName + ")");
        }
        catch (Exception e)
        {
            Log?.Invoke("Can't start listening: " + e.Message);
        }
        StatusChanged?.Invoke();
    }

    public void StopListening()
    {
        if (!Listening)
            return;
        _sapi?.Stop();
        _whisper?.Stop();
        _mic?.Stop();
        Listening = false;
        Log?.Invoke("Stopped listening");
        StatusChanged?.Invoke();
    }

    public void RestartSpeech()
    {
        var wasListening = Listening;
        StopListening();
        _sapi?.Dispose();
        _sapi = null;
        _whisper?.Dispose();
        _whisper = null;
        _mic?.Dispose();
        _mic = null;                      // new device selection from settings
        if (wasListening)
            StartListening();
    }

    public string WhisperModelPath
    {
        get
        {
            var file = Settings.WhisperModel.ToLowerInvariant() switch
            {
                "accurate" => "ggml-large-v3-turbo-q5_0.bin",
                "balanced" => "ggml-small-q5_1.bin",
                _ => BaseModel,                          // Fast: the base model, so an installer without the others still works
            };
            foreach (var path in new[] { Path.Combine(DataDir, "models", file), Path.Combine(AppContext.BaseDirectory, "models", file) })
                if (File.Exists(path))
                    return path;
            if (file != BaseModel)
                Log?.Invoke("The " + Settings.WhisperModel + " speech model isn't on this PC yet; using Fast");
            foreach (var path in new[] { Path.Combine(DataDir, "models", BaseModel), Path.Combine(AppContext.BaseDirectory, "models", BaseModel) })
                if (File.Exists(path))
                    return path;
            return Path.Combine(DataDir, "models", file);   // neither exists: reported with the one place to put the file
        }
    }

    private const string BaseModel = "ggml-base-q5_1.bin";

    private void CreateRecognizers()
    {
        var engine = Settings.SpeechEngine.ToLowerInvariant();
        _mic = new MicrophoneHub(Settings.MicrophoneId);
        _mic.Level += OnMicLevel;
        _mic.Status += s => { Log?.Invoke(s); StatusChanged?.Invoke(); };
        if (engine != "windows")
        {
            try
            {
                Settings.Whisper.ModelPath = WhisperModelPath;
                var whisper = new WhisperRecognizer(Settings.Whisper)
                {
                    Microphone = _mic,
                    StaleAfterMs = Settings.MaxSpeechDelayMs,
                    KeepStale = () => _engine.HeldControls.Count > 0,   // let go even of a stale "stop"
                };
                whisper.Notice += m => Log?.Invoke(m);
                whisper.Lag += OnWhisperLag;
                whisper.Accept = audio => Training || VoiceOk(audio, "(Whisper)");
                whisper.Wanted = (start, end) => Training || _talk is null || _talk.HeldDuring(start - 300, end + 300);
                whisper.Skip = (_, end) => !Training && AlreadyActedOn(end);
                whisper.Recognized += OnWhisper;
                whisper.Rejected += r =>
                {
                    if (!string.IsNullOrWhiteSpace(r.Text) && !r.Text.StartsWith('[') && !r.Text.StartsWith('('))
                    {
                        if (!SpeakingNow)   // the mic also hears the app's own prompts
                            Heard?.Invoke(r, [], false);   // so the Test page shows nothing happened
                    }
                };
                whisper.Transcribed += r =>
                {
                    if (!SpeakingNow || Training)     // in training, every phrase is the sample
                        WhisperHeard?.Invoke(r);
                };
                whisper.Utterance += (clip, ms) =>
                {
                    if (Training && !SpeakingNow)
                        UtteranceCaptured?.Invoke(clip, ms);
                };
                whisper.Utterance += (_, _) =>
                {
                    if (!SpeakingNow)
                        _hearing.WhisperPhrase(Environment.TickCount64);
                };
                _hearing = new WhisperHearing();
                _whisper = whisper;
            }
            catch (Exception e)
            {
                Log?.Invoke("Whisper isn't available (" + e.Message + "); using Windows Speech only");
            }
        }
        if (engine != "whisper" || _whisper is null)
        {
            try
            {
                var sapi = new SapiRecognizer { EndSilenceTimeout = TimeSpan.FromMilliseconds(Settings.EndSilenceMs) };
                var winDefault = MicrophoneHub.WindowsDefault();       // what Windows Speech listens to
                var chosen = Settings.MicrophoneId;
                if (chosen is not null && winDefault is not null && chosen != winDefault.Id)
                    Log?.Invoke($"Note: instant commands (Windows Speech) use the Windows default microphone, \"{winDefault.Name}\". For instant commands on your chosen mic, make it the default in Windows Sound settings (Recording tab > Set Default).");
                sapi.Recognized += OnSapi;
                sapi.Accept = (audio, text) => Training || OnlyLetsGo(_matcher.Match(text)) || VoiceOk(audio, $"\"{text}\"");
                sapi.Rejected += OnSapiRejected;
                _sapi = sapi;
            }
            catch (Exception e)
            {
                Log?.Invoke(_whisper is null
                    ? "⚠ No speech engine could start. Windows Speech: " + e.Message
                    : "Windows Speech isn't available (" + e.Message + "); using Whisper only");
            }
        }
        ApplyVocabulary();
    }

    // ========== Voice lock =========================================================================

    public (string What, double Score, bool Mine)? LastVoiceCheck { get; private set; }
    public event Action? VoiceLockChanged;
    private SpeakerCheck? _speaker;
    private bool _speakerTried;
    private SpeakerCheck? Speaker()
    {
        if (_speakerTried)
            return _speaker;
        _speakerTried = true;
        _speaker = SpeakerCheck.TryLoad(out var why);
        if (_speaker is null)
            Log?.Invoke("Voice lock isn't available: " + why);
        return _speaker;
    }

    public bool VoiceLockReady => _speaker is not null;
    public bool VoiceLockActive => Voice.VoiceLock && Voice.Print.Trained && _speaker is not null;

    private bool VoiceOk(float[] audio, string what)
    {
        if (!Voice.VoiceLock || !Voice.Print.Trained || Speaker() is not { } check)
            return true;
        float[]? print;
        try { print = check.Embed(audio); }
        catch { return true; }                              // a hiccup must not cost the command
        if (print is null)
            return true;
        var vp = Voice.Print;
        var score = vp.Margin(print) is { } margin ? margin : vp.Score(print);
        var mine = vp.IsPlayer(print);
        LastVoiceCheck = (what, score, mine);
        Log?.Invoke($"Voice lock: {(mine ? "✓ you" : "✗ not your voice, ignored")} ({score:+0.00;-0.00}) {what}");
        VoiceLockChanged?.Invoke();                         // the Voice page shows the result
        // What is learned from play is saved at most once a minute.
        if (mine && vp.Learn(print, vp.Score(print)) && Environment.TickCount64 > _voiceSaveDue)
        {
            _voiceSaveDue = Environment.TickCount64 + 60000;
            Voice.Save(VoicePath);
        }

        return mine;
    }

    /// <summary>Adds a sample of the player's voice, plus the same sentence in a few installed voices as others to tell apart.</summary>
    public async Task EnrollVoiceAsync(float[]? audio, string said)
    {
        if (audio is null || Speaker() is not { } sp) return;
        await Task.Run(() =>
        {
            var p = sp.Embed(audio);
            if (p is null) return;
            Voice.Print.Enroll(p);
            // The same sentence in a few installed voices, so the lock has other voices to compare against.
            foreach (var name in CohortVoices().Take(3))
            {
                var pcm = Synthesize(name, said);
                var emb = pcm is null ? null : sp.Embed(pcm);
                if (emb is not null && Voice.Print.Cohort.Count < 150)
                    Voice.Print.Cohort.Add(VoicePrint.Normalize(emb));
            }
            Voice.Save(VoicePath);
        });
        Log?.Invoke($"Voice lock: learned from \"{said}\" ({Voice.Print.Enrolled.Count} samples{(Voice.Print.Trained ? ", lock ready" : $", {5 - Voice.Print.Enrolled.Count} more needed")})");
        VoiceLockChanged?.Invoke();
    }

    public void ResetVoiceLock()
    {
        Voice.Print.Reset();
        Voice.Save(VoicePath);
        Log?.Invoke("Voice lock reset: train your voice again to turn it on");
        VoiceLockChanged?.Invoke();
    }

    public void SetVoiceLock(bool on, double? strictness = null)
    {
        Voice.VoiceLock = on;
        if (strictness is { } s) Voice.Print.Strictness = s;
        Voice.Save(VoicePath);
        VoiceLockChanged?.Invoke();
    }

    /// <summary>The names of the enabled installed Windows voices.</summary>
    private static List<string> CohortVoices()
    {
        try
        {
            using var s = new SpeechSynthesizer();
            return s.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).Distinct().ToList();
        }
        catch { return []; }
    }

    /// <summary>16 kHz mono PCM of a sentence in a named Windows voice, for cohort embedding only (a few times, not per command).</summary>
    private static float[]? Synthesize(string voice, string text)
    {
        try
        {
            using var s = new SpeechSynthesizer();
            s.SelectVoice(voice);
            using var ms = new MemoryStream();
            s.SetOutputToAudioStream(ms, new System.Speech.AudioFormat.SpeechAudioFormatInfo(16000, System.Speech.AudioFormat.AudioBitsPerSample.Sixteen, System.Speech.AudioFormat.AudioChannel.Mono));
            s.Speak(text);
            var bytes = ms.ToArray();
            var samples = new float[bytes.Length / 2];
            for (var i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;
            return samples;
        }
        catch { return null; }
    }

    // ---- The key you hold to talk ---------------------------------------------------

    private TalkKey? _talk;
    public bool TalkKeyDown => _talk?.IsDown ?? false;

    /// <summary>
    /// A command heard while the key is up does nothing. "stop" and letting go always work, otherwise a stuck
    /// key could not be ended.
    /// </summary>
    private bool TalkKeyHeld(SpeechResult r)
    {
        if (_talk is null)
            return true;
        // The phrase was spoken before it was heard: look from when it STARTED, with a little margin either side.
        var end = Environment.TickCount64 - (long)r.EngineLatencyMs;
        var start = end - (long)Math.Max(300, r.SpeechDurationMs);
        if (_talk.HeldDuring(start - 300, end + 300))
            return true;
        if (Environment.TickCount64 > _talkHintDue)
        {
            _talkHintDue = Environment.TickCount64 + 30000;       // said once in a while, not on every ignored phrase
            Log?.Invoke("Push-to-talk is on: hold " + _talk.Key + " while you say a command (stop and release always work)");
        }
        return false;
    }

    private long _voiceSaveDue;        // learned-voice saves are a minute apart
    private long _talkHintDue;

    private void UpdateTalkKey()
    {
        _talk?.Dispose();
        _talk = null;
        if (string.IsNullOrWhiteSpace(Settings.PushToTalkKey))
            return;
        try
        {
            _talk = new TalkKey(Settings.PushToTalkKey);
            _talk.Changed += _ => VoiceLockChanged?.Invoke();     // the Voice page shows the key while it is down
            Log?.Invoke("Push-to-talk: hold " + Settings.PushToTalkKey + " to give commands");
        }
        catch (Exception e)
        {
            Log?.Invoke(e.Message);
        }
    }

    public void SetPushToTalk(string key)
    {
        Settings.PushToTalkKey = string.IsNullOrWhiteSpace(key) ? null : key;
        SaveSettings();
        UpdateTalkKey();
    }

    public void SetCommandWord(string word)
    {
        Settings.CommandWord = string.IsNullOrWhiteSpace(word) ? null : word.Trim().ToLowerInvariant();
        SaveSettings();
        ApplyVocabulary();
        Log?.Invoke(Settings.CommandWord is null
            ? "Command word off: every command counts"
            : "Command word on: start commands with \"" + Settings.CommandWord + "\" (stop and release always work)");
    }

    // ---- Welcome: plays once per name --------------------------------------------------

    public event Action<string?>? WelcomeRequested;

    /// <summary>
    /// Welcomes once per name. Without a name of its own, the name listed for this install on the update
    /// feed is taken.
    /// </summary>
    public async Task WelcomeAsync()
    {
        if (string.IsNullOrWhiteSpace(Settings.PlayerName) && FeedUrl is { } feed)
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var players = new Uri(feed.EndsWith('/') ? feed : feed + "/");
                using var doc = JsonDocument.Parse(await http.GetStringAsync(new Uri(players, "players.json")));
                if (doc.RootElement.TryGetProperty(InstallId, out var n) && n.ValueKind == JsonValueKind.String)
                {
                    Settings.PlayerName = n.GetString();
                    SaveSettings();
                }
            }
            catch { /* no network, no file, or no entry: the installed name covers it */ }

        var current = string.IsNullOrWhiteSpace(Settings.PlayerName) ? "" : Settings.PlayerName.Trim();
        if (Settings.WelcomedName == current)
            return;                          // already welcomed this name once (covers "" as well)
        Settings.WelcomedName = current;
        SaveSettings();
        PlayWelcome();
    }

    /// <summary>One welcome for the current name, on request.</summary>
    public void PlayWelcome()
    {
        var who = string.IsNullOrWhiteSpace(Settings.PlayerName) ? null : Settings.PlayerName.Trim();
        Say(VoiceLines.Welcome(who));
        WelcomeRequested?.Invoke(who);
        Log?.Invoke(who is null ? "Welcome!" : $"Welcome, {who}!");
    }

    public void SetPlayerName(string name)
    {
        Settings.PlayerName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        SaveSettings();
    }

    private bool _micSilent;
    private long _lastSoundTick = Environment.TickCount64;
    private System.Threading.Timer? _silenceTimer;

    public event Action<bool>? MicSilenceChanged;

    public bool MicSilent => _micSilent;

    private void OnMicLevel(int level)
    {
        AudioLevel?.Invoke(level);
        if (level >= 1)
        {
            _lastSoundTick = Environment.TickCount64;
            if (_micSilent)
                SetMicSilent(false);
        }
    }

    private void CheckMicSilence()
    {
        if (!Listening || _micSilent || Environment.TickCount64 - _lastSoundTick <= 12000)
            return;
        if (_mic is { OnChosenDevice: true } && MicrophoneHub.WindowsDefault() is { } d
            && d.Id != Settings.MicrophoneId)
        {
            // No sound from the chosen mic: follow the Windows default instead of giving up.
            var was = _mic.DeviceName;
            _lastSoundTick = Environment.TickCount64;
            _mic.SwitchToDefault();
            Log?.Invoke($"⚠ No sound from the chosen microphone ({was}) for 12 s: listening to the Windows default ({_mic.DeviceName}) instead. To change it, pick a microphone on the Voice page.");
            return;
        }

        SetMicSilent(true);
    }

    private void SetMicSilent(bool silent)
    {
        _micSilent = silent;
        Log?.Invoke(silent
            ? $"⚠ No sound from the microphone ({_mic?.DeviceName}) for 12 s. Check: Windows Settings > Privacy & security > Microphone > \"Let desktop apps access your microphone\" is On; the mic isn't muted; in the game's audio settings, turn off exclusive mode / open-mic, or pick a different mic on the Voice page."
            : "Microphone sound is back");
        MicSilenceChanged?.Invoke(silent);
        StatusChanged?.Invoke();
    }

    /// <summary>Release everything the assistant is holding, and whatever Try in the command editor started.</summary>
    public Task ReleaseAllAsync() =>
        Task.WhenAll(_engine.StopAllAsync(sweep: true), _tryEngine.IsBusy ? _tryEngine.StopAllAsync() : Task.CompletedTask);

    /// <summary>Acts on what was heard or typed; "stop" also ends what Try in the command editor started.</summary>
    private Task ExecuteAsync(IReadOnlyList<CommandMatch> matches)
    {
        if (_tryEngine.IsBusy && matches.Any(m => m.Kind == MatchKind.StopAll))
            _ = _tryEngine.StopAllAsync();
        return _engine.ExecuteAsync(matches);
    }

    // ---- Commands injected from outside ---------------------------------------------

    /// <summary>Run a typed phrase against the active profile.</summary>
    public async Task<bool> RunTextAsync(string text)
    {
        var matches = _matcher.Match(text);
        var accepted = matches.Count > 0 && !BlockedByPause(matches);
        Heard?.Invoke(new SpeechResult(text, 1.0, 0, 0, DateTime.Now), matches, accepted);
        if (!accepted)
            return false;
        await ExecuteAsync(matches);
        return true;
    }

    /// <summary>Run a phrase against a specific profile without changing the app (used by the first-run wizard's test box).</summary>
    public async Task<bool> TryCommandAsync(Profile profile, string text)
    {
        var effective = Store.Effective(profile);
        var matches = new CommandMatcher(effective.Commands).Match(text);
        Heard?.Invoke(new SpeechResult(text, 1.0, 0, 0, DateTime.Now), matches, matches.Count > 0);
        if (matches.Count == 0)
            return false;
        _tryEngine.Profile = effective;
        await _tryEngine.ExecuteAsync(matches);
        return true;
    }

    // ---- Profile switching ----------------------------------------------------------

    public void RefreshActiveProfile()
    {
        UpdateSweepKeys();
        var detected = Foreground is { } f ? Store.ForProcess(f.ProcessName) : null;
        var kept = _gameProfile is not null && Store.Profiles.Contains(_gameProfile) ? _gameProfile : null;
        Activate(detected ?? kept);
    }

    // ---- Saving settings -------------------------------------------------------------

    public void SaveSettings()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(SettingsPath,
            JsonSerializer.Serialize(Settings, ProfileStore.JsonOptions));
    }

    private void UpdateSweepKeys()
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LeftShift", "RightShift", "LeftCtrl", "RightCtrl", "LeftAlt",
            "MouseLeft", "MouseRight", "MouseMiddle",
        };
        foreach (var profile in Store.Profiles)
            foreach (var command in profile.Commands)
                CollectKeys(command.Action, keys);
        for (var d = 0; d <= 9; d++)                 // number entry keys are released with the rest
            keys.Add(d.ToString());
        _keyboard.SweepKeys = keys;
    }

    private static void CollectKeys(ActionSpec? spec, HashSet<string> keys)
    {
        if (spec is null)
            return;
        if (spec.Control?.Key is { } key && !key.Contains('{'))
            keys.Add(key);
        foreach (var step in spec.Steps ?? [])
            CollectKeys(step, keys);
    }

    public void ReloadProfiles()
    {
        Store.Load();
        UpdateSweepKeys();
        foreach (var w in Store.Warnings)
            Log?.Invoke("Profile warning: " + w);
        // Re-activate by the file the game's profile came from.
        var path = _gameProfile?.SourcePath;
        if (path is not null)
            _gameProfile = Store.Profiles.FirstOrDefault(p => p.SourcePath == path);
        Activate(_gameProfile);
        Log?.Invoke($"Profiles reloaded ({Store.Profiles.Count})");
    }

    private void OnSapi(SpeechResult r)
    {
        if (SpeakingNow || Training)              // no commands while speaking; in training every phrase is recorded instead
            return;
        NoteWindowsPhrase();
        var matches = MatchSpoken(r.Text, out _, out _);
        if (!OnlyLetsGo(matches) && !TalkKeyHeld(r))
            return;                               // push-to-talk key not held, and not a release
        var multiple = matches.Count(m => m.Kind is MatchKind.Execute or MatchKind.HoldCommand) > 1;
        var threshold = matches.Count > 0 && matches.All(m => m.Command?.Action.Type == ActionType.Camera) && !multiple ? AppCommandConfidence
                        : multiple ? Math.Max(Settings.FastPathConfidence, ChainConfidence)
                        : Sticky(matches) ? (WhisperBehind ? Math.Max(ActiveProfile.MinConfidence, StickySlowConfidence) : Math.Max(Settings.FastPathConfidence, StickyConfidence))
                        : WhisperBehind ? Math.Max(ActiveProfile.MinConfidence, SlowPathConfidence)   // acts alone: hold a little harder
                        : Math.Max(ActiveProfile.MinConfidence, Settings.FastPathConfidence);
        if (CommandWordOn)
            threshold = Math.Max(threshold, 0.8);   // a mishearing must not pick the wrong command
        var accepted = _whisper is null ? Accept(r, matches)
            : matches.Count > 0 && (r.Confidence >= threshold || (OnlyLetsGo(matches) && r.Confidence >= StopMinConfidence));
        if (_whisper is not null && !accepted)
        {
            if (matches.Count > 0)
                Log?.Invoke($"Windows Speech: \"{r.Text}\" ({r.Confidence:0.00}) is below {threshold:0.00}; {(WhisperDeaf ? "ignored (Whisper isn't hearing you)" : "waiting for Whisper")}");
            return;
        }
        if (accepted && BlockedByPause(matches))
        {
            Heard?.Invoke(r, matches, false);    // shown in the list: ignored because everything is off
            return;
        }
        if (accepted)
            _lastFastSpeechEndMs = Environment.TickCount64 - (long)r.EngineLatencyMs;
        if (accepted)
        {
            matches = InGameOnly(matches, r.Text);
            accepted = matches.Count > 0;
            _lastFastMatches = matches;
        }
        Heard?.Invoke(r, matches, accepted);
        if (accepted)
            ExecuteAsync(matches);
        if (accepted)
            LearnVoiceFromPlay(r);
    }

    /// <summary>
    /// Learns your voice from phrases that were both heard confidently AND acted on in the game,
    /// so the first-run prompting is optional.
    /// </summary>
    private void LearnVoiceFromPlay(SpeechResult r)
    {
        if (r.Audio is null || r.Confidence < 0.9 || Voice.Print.Trained || Training) return;
        if (!GameInFront()) return;                   // only while the game has the keyboard
        if (Voice.Print.Enrolled.Count >= 10) return;
        EnrollVoiceAsync(r.Audio, r.Text);
    }

    private bool Accept(SpeechResult r, IReadOnlyList<CommandMatch> matches)
    {
        if (matches.Count == 0)
            return false;
        var threshold = matches.Select(m => m.Command?.MinConfidence).OfType<double>().DefaultIfEmpty(ActiveProfile.MinConfidence).Max();
        return r.Confidence >= threshold || (OnlyLetsGo(matches) && r.Confidence >= StopMinConfidence);
    }

    private bool CommandWordOn => !string.IsNullOrWhiteSpace(Settings.CommandWord);

    private static readonly HashSet<string> QuadSoundAlikes = new(StringComparer.OrdinalIgnoreCase)
    {
        "quad", "quads", "squad", "quod", "kwad", "quat", "quaad",
    };

    /// <summary>
    /// Matches what was heard. With the command word on, only the part after the word counts; a phrase
    /// without the word only passes when it lets go of something.
    /// </summary>
    private IReadOnlyList<CommandMatch> MatchSpoken(string text, out string spoken, out bool mayGuess)
    {
        spoken = text;
        mayGuess = true;
        if (!CommandWordOn) return _matcher.Match(text);
        var tokens = CommandMatcher.Tokenize(text);
        var word = Settings.CommandWord.Trim();
        if (tokens.Count > 0 && (tokens[0].Equals(word, StringComparison.OrdinalIgnoreCase)
            || (word.Equals("quad", StringComparison.OrdinalIgnoreCase) && QuadSoundAlikes.Contains(tokens[0]))))
        {
            spoken = string.Join(' ', tokens.Skip(1));
            return _matcher.Match(spoken);
        }
        mayGuess = false;                            // no word heard: only a command that never needs one may go ahead
        var direct = _matcher.Match(text);
        return OnlyLetsGo(direct) ? direct : Array.Empty<CommandMatch>();
    }

    private void FocusGame()
    {
        if (GameWindow != 0 && GameFocus.IsGameWindowAlive(GameWindow) && GameFocus.BringToFront(GameWindow))
            Log?.Invoke("Brought " + ActiveProfile.Name + " to the front");
        else
            Log?.Invoke("No game window to switch to (start the game first)");
    }

    private static List<VoiceCommand> WithBuiltIns(List<VoiceCommand> commands)
    {
        var taken = new HashSet<string>(commands.SelectMany(c => c.AllPhrases()), StringComparer.OrdinalIgnoreCase);
        var result = new List<VoiceCommand>(commands);
        result.AddRange(BuiltInCommands.Where(b => !b.AllPhrases().Any(taken.Contains)));
        return result;
    }

    private void OnSapiRejected(SpeechResult r)
    {
        if (string.IsNullOrWhiteSpace(r.Text) || SpeakingNow || Training)
            return;
        NoteWindowsPhrase();
        var matches = MatchSpoken(r.Text, out _, out _);
        if (!OnlyLetsGo(matches) && !TalkKeyHeld(r))
            return;                               // push-to-talk key not held, and not a release
        // Without Whisper to confirm, the usual thresholds decide; with it, only releases act on a rejected reading.
        var accepted = _whisper is null ? Accept(r, matches)
            : OnlyLetsGo(matches) && r.Confidence >= StopMinConfidence;
        if (_whisper is not null && !accepted)
            return;
        if (accepted && BlockedByPause(matches))
        {
            Heard?.Invoke(r, matches, false);
            return;
        }
        if (accepted)
            _lastFastSpeechEndMs = Environment.TickCount64 - (long)r.EngineLatencyMs;
        if (accepted)
        {
            matches = InGameOnly(matches, r.Text);
            accepted = matches.Count > 0;
        }
        Heard?.Invoke(r, accepted ? matches : Array.Empty<CommandMatch>(), accepted);
        if (accepted)
            ExecuteAsync(matches);
    }

    private void OnWhisper(SpeechResult r)
    {
        if (SpeakingNow || Training)
            return;
        // Windows Speech already acted on this phrase: Whisper only double-checks it.
        if (Math.Abs(Environment.TickCount64 - (long)r.EngineLatencyMs - _lastFastSpeechEndMs) < 700)
        {
            DoubleCheck(r);
            return;
        }
        var matches = MatchSpoken(r.Text, out var spoken, out var mayGuess);
        string? suggestion = null;
        if (matches.Count == 0 && mayGuess)
        {
            var fuzzy = _fuzzy.Match(spoken);
            matches = fuzzy.Matches;
            if (matches.Count > 0)
                suggestion = $"Sounds like: {fuzzy.Explanation} ({fuzzy.Score:P0})";
        }
        if (r.EngineLatencyMs > Settings.MaxSpeechDelayMs && !OnlyLetsGo(matches))
        {
            Log?.Invoke($"Too late, ignored: \"{r.Text}\" understood {r.EngineLatencyMs / 1000.0:0.0} s after you spoke (the GPU is busy)");
            Heard?.Invoke(r, matches, false);
            return;
        }
        if (suggestion is not null)
            Log?.Invoke(suggestion);
        var accepted = matches.Count > 0 && (r.Confidence >= WhisperMinProbability || OnlyLetsGo(matches)) && !BlockedByPause(matches);
        if (accepted)
        {
            matches = InGameOnly(matches, r.Text);
            accepted = matches.Count > 0;
        }
        Heard?.Invoke(r, matches, accepted);
        if (accepted)
            ExecuteAsync(matches);
    }

    /// <summary>Keeps a smoothed Whisper delay and switches between the slow and normal paths.</summary>
    private void OnWhisperLag(double ms)
    {
        _whisperLatencyMs = _whisperLatencyMs <= 0 ? ms : 0.7 * _whisperLatencyMs + 0.3 * ms;   // smooth the jitter
        var slow = WhisperSlow;
        if (slow == _wasWhisperSlow)
            return;
        _wasWhisperSlow = slow;
        if (_whisper is not null)
            _whisper.MaxCommandMs = slow ? 2000 : 4000;
        Log?.Invoke(slow
            ? $"Whisper is running {_whisperLatencyMs / 1000.0:0.0} s behind (busy GPU): Windows Speech now acts on clear commands by itself"
            : "Whisper is keeping up again");
    }

    // ---- Throttling: when Whisper can't keep pace, Windows Speech acts alone on clear commands ---
    private double _whisperLatencyMs;                 // smoothed
    private bool _wasWhisperSlow, _wasWhisperDeaf;
    private const double StopMinConfidence = 0.30;    // release/stop commands never wait for Whisper
    private const double WhisperMinProbability = 0.25;
    // When Whisper is behind (busy GPU) or deaf on this microphone, a command Windows Speech alone acts on
    // has to be said with this much confidence.
    private const double SlowPathConfidence = 0.68;
    private const double AppCommandConfidence = 0.6;  // the app's own head camera commands
    private const double StickyConfidence = 0.82;
    private const double StickySlowConfidence = 0.75;
    private const double ChainConfidence = 0.88;      // several commands in one phrase: every one must be that sure
    // When Windows Speech last acted, and on what: Whisper's reading of the same phrase double-checks it.
    private long _lastFastSpeechEndMs = long.MinValue / 2;
    private IReadOnlyList<CommandMatch> _lastFastMatches = [];
    private bool WhisperSlow => _whisperLatencyMs > Settings.MaxSpeechDelayMs;
    private bool WhisperBehind => WhisperSlow || WhisperDeaf;
    private bool WhisperDeaf => _whisper is not null && _hearing.Deaf(Environment.TickCount64);
    private void NoteWindowsPhrase()
    {
        if (_whisper is null)
            return;
        _hearing.WindowsPhrase(Environment.TickCount64);
        var deaf = WhisperDeaf;
        if (deaf == _wasWhisperDeaf)
            return;
        _wasWhisperDeaf = deaf;
        Log?.Invoke(deaf
            ? $"⚠ Whisper hears nothing from {_mic?.DeviceName ?? "the microphone"} while Windows Speech hears you: Windows Speech now acts on clear commands by itself. Pick your microphone on the Voice page."
            : "Whisper hears you again");
    }

    private static bool OnlyLetsGo(IReadOnlyList<CommandMatch> matches) =>
        matches.Count > 0 && matches.All(m => m.Kind is MatchKind.ReleaseCommand or MatchKind.StopAll || EndsSharing(m));

    /// <summary>"End sharing" takes effect at once, just like "release".</summary>
    private static bool EndsSharing(CommandMatch m) =>
        m.Command?.Action is { Type: ActionType.Camera, Text: EndSharingRequest };

    /// <summary>
    /// Matches that stop, hold or switch something: acting on a misreading of these costs most.
    /// </summary>
    /// <param name="matches">The matches.</param>
    /// <returns>Whether any of the matches is such a command.</returns>
    private static bool Sticky(IReadOnlyList<CommandMatch> matches) =>
        matches.Any(m => m.Kind == MatchKind.StopAll || m.Kind == MatchKind.ReleaseCommand
            || (m.Kind == MatchKind.Execute && m.Command?.Exclusive == true)
            || (m.Kind == MatchKind.Execute && m.Command?.Action is
            { Type: ActionType.Hold or ActionType.Mode } or
            { Type: ActionType.Toggle, DurationMs: <= 0 }));

    // Phrases heard while the game is not in front only act when they cannot type into another window:
    // releases, number entry and the app's own head camera commands.
    private IReadOnlyList<CommandMatch> InGameOnly(IReadOnlyList<CommandMatch> matches, string heard)
    {
        // Inside a mode only that mode's own phrases are acted on.
        if (_engine.ModeHeld is { } mode)
        {
            var allowed = _engine.AllowedInMode(matches);
            if (allowed.Count < matches.Count)
                Log?.Invoke($"{char.ToUpper(mode.Phrase[0])}{mode.Phrase[1..]} mode: \"{heard}\" not acted on (say \"{mode.StopPhrases.FirstOrDefault() ?? "stop " + mode.Phrase}\" to end)");
            matches = allowed;
            if (matches.Count == 0)
                return matches;
        }
        if (matches.Count == 0 || GameInFront())
            return matches;
        var inSafe = matches.Where(m => m.Kind is MatchKind.StopAll or MatchKind.ReleaseCommand
            || m.Command?.Action.Type is ActionType.Numbers
                or ActionType.Camera).ToList();
        if (inSafe.Count == matches.Count)
            return matches;
        var front = Foreground?.ProcessName;
        if (front is not null && GameFocus.ShellSurfaces.Contains(front) && GameFocus.IsGameWindowAlive(GameWindow) && GameFocus.BringToFront(GameWindow))
        {
            Log?.Invoke($"Brought {ActiveProfile.Name} back to the front (it was {front}) for \"{heard}\"");
            Thread.Sleep(120);                     // give the switch a head start before the key is pressed
            return matches;
        }
        Log?.Invoke($"Not in the game, so nothing pressed: \"{heard}\"" + (front is null ? "" : $" ({front} is in front)") + (GameWindow != 0 ? ". Say \"back to game\" to switch" : ""));
        return inSafe;
    }

    /// <summary>
    /// True when Windows Speech already acted on this phrase and there is nothing in it for Whisper to
    /// double-check.
    /// </summary>
    private bool AlreadyActedOn(long speechEnd)
    {
        var last = _lastFastMatches;
        if (last.Count == 0 || Math.Abs(speechEnd - _lastFastSpeechEndMs) >= 700)
            return false;
        return !last.Any(m => m.Kind == MatchKind.Execute &&
            m.Command?.Action.Type is ActionType.Hold or ActionType.Mode or ActionType.Toggle);
    }

    /// <summary>
    /// Whisper heard the same phrase Windows Speech acted on: if it clearly heard something else, let go of
    /// what was started.
    /// </summary>
    private void DoubleCheck(SpeechResult whisper)
    {
        var held = _lastFastMatches;
        _lastFastMatches = [];                      // a second reading of the same phrase must not undo twice
        var checkable = held.Where(m => m.Kind == MatchKind.Execute &&
            m.Command?.Action.Type is ActionType.Hold or ActionType.Mode or ActionType.Toggle).ToList();
        if (checkable.Count == 0)
            return;
        var heard = _matcher.Match(whisper.Text);
        if (heard.Count == 0)
            heard = _fuzzy.Match(whisper.Text).Matches;
        var agreed = checkable.All(h => heard.Any(w => w.Command == h.Command));
        // A reading too unsure to count is no verdict at all.
        var confident = CommandMatcher.Tokenize(whisper.Text).Count > 0 && whisper.Confidence >= WhisperMinProbability;
        if (agreed || !confident)
            return;
        foreach (var m in checkable)
        {
            _engine.ReleaseCommandAsync(m.Command!);
            Log?.Invoke($"Double-check: Whisper heard \"{whisper.Text}\", not \"{m.Command!.Phrase}\" - let go of it");
        }
    }

    // ---- "Sounds like ... means ..." teaching (Voice page) ----------------------------

    private FuzzyMatcher _fuzzy = new(Array.Empty<VoiceCommand>(), null);

    /// <summary>Remember that a phrase as heard means a command.</summary>
    public bool Teach(string commandPhrase, string heard)
    {
        if (!Voice.Teach(commandPhrase, heard))
            return false;
        Voice.Save(VoicePath);
        RebuildFuzzy();
        return true;
    }

    /// <summary>Forget what was taught for this command.</summary>
    public void ForgetTraining(string commandPhrase)
    {
        Voice.Forget(commandPhrase);
        Voice.Save(VoicePath);
        RebuildFuzzy();
    }

    private void RebuildFuzzy() =>
        _fuzzy = new FuzzyMatcher(_engine.Profile.Commands, Voice.Aliases);

    // ---- Switching profiles ------------------------------------------------------------

    private void OnForegroundChanged(ForegroundApp app)
    {
        var game = Store.ForProcess(app.ProcessName);
        if (game is not null && game != _gameProfile)
        {
            Activate(game);
            Log?.Invoke($"Game detected: {app.ProcessName} -> profile '{game.Name}'");
        }
        else if (_engine.IsBusy && _gameProfile?.MatchesProcess(app.ProcessName) != true)
        {
            _engine.StopAllAsync(sweep: false);   // another app is in front: let go of everything but the generic pad
            Log?.Invoke($"Left the game ({app.ProcessName} in front): released everything");
        }
        if (_gameProfile?.MatchesProcess(app.ProcessName) == true)
        {
            GameWindow = app.Window;
            _gamePid = app.ProcessId;
        }
        else
            NumbersRequested?.Invoke("hide");         // away from the game: close the number panel
        StatusChanged?.Invoke();
    }

    private void Activate(Profile? game)
    {
        _gameProfile = game;
        var effective = Store.Effective(game);
        _engine.StopAllAsync(sweep: false);
        _engine.Profile = effective;
        _matcher = new CommandMatcher(WithBuiltIns(effective.Commands));
        _gestures.EndAll();
        _gestures.Bindings = effective.Gestures;
        ApplyVocabulary();
        StatusChanged?.Invoke();
    }

    // ---- Recognizer vocabulary from the active profile ----------------------------------

    private readonly object _vocabularyLock = new();

    private void ApplyVocabulary()
    {
        if (_engine is null || _matcher is null)
            return;                       // called before the controller finished construction
        lock (_vocabularyLock)
            ApplyVocabularyNow();
    }

    private void ApplyVocabularyNow()
    {
        var profile = new Profile { Commands = WithBuiltIns(_engine.Profile.Commands) };
        var usable = CommandReach.ForVocabulary(profile.Commands, _engine.Profile,
            [_quadStick, _keyboard]).ToArray();
        var phrases = PhraseExpander.ExpandProfile(usable);
        // With the command word on, phrases that only let go are also accepted without the word.
        var commandWordLeads = CommandWordOn ? phrases.Where(p => !p.Contains('{') && OnlyLetsGo(_matcher.Match(p))).ToList() : null;
        _sapi?.SetPhrases(phrases, maxChained: 2, commandWord: CommandWordOn ? Settings.CommandWord.Trim() : null, bare: commandWordLeads);
        var whisperLangs = Settings.Whisper.Language switch { "auto" or "en" or "" => new HashSet<string>(), var other => new HashSet<string> { other } };
        var wPhrases = PhraseExpander.ExpandProfile(usable, whisperLangs).ToList();
        if (CommandWordOn) wPhrases.Insert(0, Settings.CommandWord.Trim());      // the command word itself goes first
        _whisper?.SetPhrases(wPhrases, maxChained: 3);
        RebuildFuzzy();
    }

    // ---- Settings ---------------------------------------------------------------------

    private static AppSettings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), ProfileStore.JsonOptions)
                       ?? new AppSettings();
        }
        catch
        {
            // corrupt settings: start over
        }
        var fresh = new AppSettings();
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(fresh, ProfileStore.JsonOptions));
        return fresh;
    }

    // Each bundled profile is copied once (seeded-profiles.txt lists those already seeded); a profile that
    // is there already is left alone. On the first run, the profiles already present count as seeded.
    private static void SeedProfiles()
    {
        Directory.CreateDirectory(ProfilesDir);
        var source = Path.Combine(AppContext.BaseDirectory, "profiles");
        if (!Directory.Exists(source))
            return;
        var list = Path.Combine(DataDir, "seeded-profiles.txt");
        var seeded = File.Exists(list)
            ? new HashSet<string>(File.ReadAllLines(list), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(Directory.EnumerateFiles(ProfilesDir, "*.json").Select(Path.GetFileName)!, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(source, "*.json"))
        {
            var name = Path.GetFileName(file);
            if (!seeded.Add(name))
                continue;
            var installed = Path.Combine(ProfilesDir, name);
            if (!File.Exists(installed))
                File.Copy(file, installed);
        }
        File.WriteAllLines(list, seeded.Order());
        // Language packs are always replaced by the bundled ones.
        var langSource = Path.Combine(source, "languages");
        if (Directory.Exists(langSource))
        {
            var langDest = Path.Combine(ProfilesDir, "languages");
            Directory.CreateDirectory(langDest);
            foreach (var file in Directory.EnumerateFiles(langSource, "*.json"))
                File.Copy(file, Path.Combine(langDest, Path.GetFileName(file)!), overwrite: true);
        }
    }

    /// <summary>The player's voice print and what "Sounds like" taught.</summary>
    public VoiceProfile Voice { get; } = VoiceProfile.Load(VoicePath);

    private static readonly string VoicePath = Path.Combine(DataDir, "voice.json");

    public void Dispose()
    {
        _updateTimer?.Dispose();
        _silenceTimer?.Dispose();
        _talk?.Dispose();
        lock (_voiceLock) _voice?.Dispose();
        _detector.Dispose();
        _monitor.Dispose();
        Network.Dispose();
        _headMouse.Dispose();
        _face.Dispose();
        ReleaseAllAsync().Wait(TimeSpan.FromMilliseconds(500));
        _sapi?.Dispose();
        _whisper?.Dispose();
        _mic?.Dispose();
        _quadStick.Dispose();
    }
}
