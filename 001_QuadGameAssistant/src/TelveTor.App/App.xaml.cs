using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TelveTor.Core.Model;
using TelveTor.Core.Parsing;
using TelveTor.Windows.Network;

namespace TelveTor.App;

public partial class App : Application
{
    private Mutex? _singleInstance;
    private AssistantController? _controller;
    private MainWindow? _main;
    private OverlayWindow? _overlay;
    private TrayIcon? _tray;
    private CommandEditorWindow? _editor;
    private SlotNumbersWindow? _numbers;
    public const string QuitArg = "--quit";
    private const string QuitEventName = "QuadGameAssistant.Quit";
    private EventWaitHandle? _quitSignal;
    /// <summary>Signalled by a second copy launched normally (a shortcut, the installer's "Run"): the running copy brings its window forward instead of the two sitting side by side.</summary>
    private const string ShowEventName = "QuadGameAssistant.Show";
    private EventWaitHandle? _showSignal;
    private DispatcherTimer? _numbersRefresh;
    private DispatcherTimer? _wheelWatch;
    private long _wheelShownAt;
    private CalibrationWindow? _calibration;
    private VoiceTrainingWindow? _training;

    public bool Quitting { get; private set; }

    /// <summary>Waits up to ten seconds for the previous copy to release the mutex (an update can start this copy while the old one is still exiting).</summary>
    private static bool WaitForPreviousCopy(Mutex m)
    {
        try { return m.WaitOne(TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { return true; }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly; // keeps the GPU free for the game and AI

        if (e.Args.Contains("--preview-updating"))
        {
            // Visual test of the installing screen, run by hand: shows it for a few seconds, then exits (nothing else starts).
            new UpdatingWindow("0.5.5").Show();
            Task.Delay(8000).ContinueWith(_ => Dispatcher.BeginInvoke(() => Shutdown()));
            return;
        }

        // "--quit": the desktop shortcut asks the running copy to leave (done after an update, when its clone already holds the signal).
        if (e.Args.Contains(QuitArg))
        {
            if (EventWaitHandle.TryOpenExisting(QuitEventName, out var q) is true) { q.Set(); q.Dispose(); }
            Shutdown();
            return;
        }

        _singleInstance = new Mutex(initiallyOwned: true, "QuadGameAssistant.SingleInstance", out bool created);
        // A second copy isn't refused outright: during an automated update it can start while the previous copy is still exiting, and nothing would open.
        // So it waits (up to ten seconds) for the previous one to release the mutex, and only gives up if that one is really still there.
        if (!created && !WaitForPreviousCopy(_singleInstance))
        {
            // A copy is already running (and its window is probably hidden, out of sight and out of mind):
            // the new copy asks it to show itself, then goes away.
            if (EventWaitHandle.TryOpenExisting(ShowEventName, out var signal) is true)
            {
                signal.Set();
                signal.Dispose();
            }
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // An update was downloaded but not applied (the user said Later, or was told it's installed on the next start): start by installing
        // it, then start again with the new version.
        var pending = Updater.PendingOnDisk();
        if (pending is not null)
        {
            new UpdatingWindow(pending.Version.ToString()).Show();
            Updater.ApplyPendingOnExit(pending);
            Task.Delay(1200).ContinueWith(_ => Dispatcher.BeginInvoke(() => { _singleInstance?.ReleaseMutex(); Shutdown(); }));
            return;
        }
        _quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);
        new Thread(() => { if (_quitSignal.WaitOne()) Dispatcher.BeginInvoke(Quit); }) { IsBackground = true, Name = "quit-signal" }.Start();
        // The other signal asks this copy to surface its window (sent by the mutex losers above).
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() => { while (_showSignal.WaitOne()) Dispatcher.BeginInvoke(ShowMain); }) { IsBackground = true, Name = "show-signal" }.Start();
        SessionEnding += (_, _) => Quit(); // Windows is shutting down: let go of the buttons on the way out
        if (e.Args.Contains(DebugLog.Arg))
            DebugLog.Start();

        _controller = new AssistantController();
        _tray = new TrayIcon(this, _controller);
        _overlay = new OverlayWindow();
        // Applied before anything else so the ball never flashes at the middle of the screen first.
        if (_controller.Settings is { OverlayX: { } ox, OverlayY: { } oy })
            _overlay.SavedPosition = new Point(ox, oy);
        _overlay.MoveFinished += pos =>
        {
            _controller.Settings.OverlayX = pos?.X;
            _controller.Settings.OverlayY = pos?.Y;
            _controller.SaveSettings();
            _main?.SyncSettings();
        };
        Live = new LiveHelp(_controller, Dispatcher);
        _main = new MainWindow(_controller, this);

        _numbers = new SlotNumbersWindow();
        _controller.NumbersRequested += mode => Dispatcher.BeginInvoke(() => SetNumbers(mode));
        // The numbers step aside while they're read (they're mouse-transparent and recognition only looks inside the frame, but they're pixels that could read as letters).
        _controller.BeforeCapture = async () =>
        {
            bool hidden = false;
            await Dispatcher.InvokeAsync(() => { if (_numbers?.IsShowing == true) { _numbers.Opacity = 0; hidden = true; } });
            if (hidden) await Task.Delay(70); // a moment for the screen to repaint without them
        };
        // and come back once the capture is done
        _controller.AfterCapture = () => Dispatcher.BeginInvoke(() => { if (_numbers is not null) _numbers.Opacity = 1; });
        _controller.CalibrationRequested += () => Dispatcher.BeginInvoke(ShowCalibration);
        _controller.PausedChanged += () => Dispatcher.BeginInvoke(() => _overlay.ShowPaused(_controller.Paused));
        _controller.TrainingRequested += () => Dispatcher.BeginInvoke(() => ShowVoiceTraining());
        if (DebugLog.Enabled)
            AttachDebugLog(_controller);
        AttachActivityLog(_controller);
        // The welcome comes a few seconds after start-up, once the windows have settled.
        Task.Delay(3500).ContinueWith(_ => Dispatcher.BeginInvoke(async () =>
        {
            try { await _controller.WelcomeAsync(); }
            catch { /* a failed welcome doesn't stop the app */ }
        }));
        if (e.Args.Contains("--train-selftest"))
            Task.Delay(6000).ContinueWith(_ => Dispatcher.BeginInvoke(() => ShowVoiceTraining(selfTest: true)));
        // Problem reports: warnings and unhandled errors ask the uploader to send soon.
        Diagnostics = new DiagnosticsUploader(_controller);
        _controller.Log += message =>
        {
            if (message.StartsWith('⚠') || message.StartsWith("Too late") || message.StartsWith("Skipped speech") || message.Contains("isn't available"))
                Diagnostics.SendSoon();
        };
        DispatcherUnhandledException += (_, _) => Diagnostics.SendSoon();

        _controller.MicSilenceChanged += silent => Dispatcher.BeginInvoke(() => _overlay.ShowHeard(silent ? "⚠ NO SOUND FROM MIC" : "Mic OK", !silent));
        _controller.Heard += (r, matches, accepted) => Dispatcher.BeginInvoke(() => _overlay.ShowHeard(accepted ? "\"" + r.Text + "\"" : "\"" + r.Text + "\"?", accepted));
        _controller.SystemUpdated += stats => Dispatcher.BeginInvoke(() => _overlay.ShowStats(_controller.Settings.OverlayStats ? stats : null));
        _controller.HeldChanged += () => Dispatcher.BeginInvoke(() => _overlay.ShowHeld(_controller.Held));
        _controller.StatusChanged += () => Dispatcher.BeginInvoke(() =>
        {
            _overlay.ShowListening(_controller.Listening);
            _tray.SetListening(_controller.Listening);
        });

        if (_controller.Settings.StartListening)
            _controller.StartListening();
        if (_controller.Settings.ShowOverlay)
            _overlay.Show();

        if (!e.Args.Contains(StartupRegistration.MinimizedArg))
            _main.Show();
    }

    /// <summary>Always-on activity log: start-up facts, what was heard, focus and profile changes, and errors.</summary>
    private void AttachActivityLog(AssistantController c)
    {
        ActivityLog.Start();
        bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        ActivityLog.Write("start", $"Quad Game Assistant {AssistantController.AppVersion.ToString(3)}, Windows {Environment.OSVersion.Version}, {(admin ? "running as administrator" : "normal rights (not administrator)")}, folder {AppContext.BaseDirectory}");
        ActivityLog.Write("start", "Microphones: " + string.Join("; ", TelveTor.Windows.Audio.MicrophoneHub.List().Select(m => m.Name + (m.IsDefault ? " (default)" : ""))));
        ActivityLog.Write("start", $"Speech engine setting {c.Settings.SpeechEngine}, Whisper {c.Settings.WhisperModel}, language {c.Settings.Whisper.Language}; model file {c.WhisperModelPath} (exists: {File.Exists(c.WhisperModelPath)})");
        ActivityLog.Write("start", "Windows Speech recognizers: " + TelveTor.Windows.Speech.SapiRecognizer.InstalledRecognizers());
        ActivityLog.Write("start", "QuadStick: " + (c.QuadStickConnected ? c.QuadStickName : "not connected") + "; ports: " + TelveTor.Windows.QuadStick.QuadStickPorts.Describe());
        c.Log += message => ActivityLog.Write("app", message);
        string? lastProfile = null, lastApp = null;
        c.StatusChanged += () =>
        {
            string? app = c.Foreground?.ProcessName;
            if (app != lastApp)
            {
                lastApp = app;
                ActivityLog.Write("focus", "in front: " + (app ?? "(none)"));
            }
            string profile = $"{c.ActiveProfile.Name}, listening {c.Listening}, engines {c.SpeechEngineName}";
            if (profile != lastProfile)
            {
                lastProfile = profile;
                ActivityLog.Write("profile", profile);
            }
        };
        // Each heard phrase, whether it was acted on, and the commands it matched.
        c.Heard += (r, matches, accepted) =>
        {
            ActivityLog.Write("heard", $"{(accepted ? "acted" : "ignored")} [{r.Engine}] \"{r.Text}\" ({r.Confidence:0.00}, {r.EngineLatencyMs:0} ms) → {(matches.Count > 0 ? string.Join(" + ", matches) : "no command")}");
        };
        c.MicSilenceChanged += silent => ActivityLog.Write("mic", silent ? "WARNING: no sound from the microphone" : "microphone sound is back");
        DispatcherUnhandledException += (_, ex) =>
        {
            ActivityLog.Write("ERROR", ex.Exception.ToString());
            ex.Handled = true;
            _ = c.ReleaseAllAsync();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => ActivityLog.Write("ERROR", ex.ExceptionObject.ToString() ?? "unknown");
        TaskScheduler.UnobservedTaskException += (_, ex) => ActivityLog.Write("ERROR", ex.Exception.ToString());
    }

    /// <summary>Records which heard commands were acted on and which were ignored, and why.</summary>
    private void AttachDebugLog(AssistantController c)
    {
        string? lastApp = null, lastProfile = null;
        int sample = 0;
        TelveTor.Windows.Input.KeyboardMouseOutput.InputSent += m => DebugLog.Write("input", m);
        c.Log += m => DebugLog.Write("engine", m);
        c.Heard += (r, matches, accepted) =>
            DebugLog.Write("heard", $"[{r.Engine}] \"{r.Text}\" conf {r.Confidence:0.00} engine {r.EngineLatencyMs:0}ms spoke {r.SpeechDurationMs:0}ms -> " +
                (matches.Count == 0 ? "not understood" : string.Join(" + ", matches)) + (accepted ? "" : "  (IGNORED: below confidence or not understood)"));
        c.CameraChanged += () =>
            DebugLog.Write("camera", $"enabled {c.Settings.HeadCamera.Enabled}, frozen {c.HeadCamera.Frozen}, speed x{c.Settings.HeadCamera.SpeedScale}, gestures {c.GesturesOn}, status {c.FaceStatus}");
        c.NumbersRequested += m => DebugLog.Write("numbers", $"{m} (game window {c.GameWindow:X}, {c.ActiveProfile.Slots.Count} slot regions)");
        c.PausedChanged += () => DebugLog.Write("pause", c.Paused ? "PAUSED" : "resumed");
        DebugLog.Write("audio", "Microphones: " + string.Join("; ", TelveTor.Windows.Audio.MicrophoneHub.List().Select(m => m.Name + (m.IsDefault ? " (default)" : ""))));
        c.HeldChanged += () => DebugLog.Write("held", c.Held.Count == 0 ? "(nothing)" : string.Join(" + ", c.Held));
        c.StatusChanged += () =>
        {
            string? app = c.Foreground is {} f ? $"{f.ProcessName} (pid {f.ProcessId}) \"{f.WindowTitle}\"" : null;
            if (app != lastApp) { lastApp = app; DebugLog.Write("focus", app ?? "(none)"); }
            string profile = $"{c.ActiveProfile.Name}{(c.ActiveProfile.FairPlay ? " [fair play]" : "")}, output {c.ActiveProfile.Output}, listening {c.Listening}, QuadStick {(c.QuadStickConnected ? c.QuadStickName : "no")}";
            if (profile != lastProfile) { lastProfile = profile; DebugLog.Write("profile", profile); }
        };
        c.SystemUpdated += s =>
        {
            if (sample++ % 10 != 0) return; // only every tenth sample
            DebugLog.Write("system", $"CPU {s.CpuPercent:0}% RAM {s.RamUsedGb:0.0}/{s.RamTotalGb:0.0}GB GPU {s.GpuPercent:0}% {s.GpuTempC:0}C VRAM {s.VramUsedGb:0.0}GB | assistant CPU {s.AppCpuPercent:0.0}% RAM {s.AppRamMb:0}MB");
        };
        DispatcherUnhandledException += (_, ex) => DebugLog.Write("ERROR", ex.Exception.ToString());
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => DebugLog.Write("ERROR", ex.ExceptionObject.ToString() ?? "unknown");
        TaskScheduler.UnobservedTaskException += (_, ex) => DebugLog.Write("ERROR", ex.Exception.ToString());
        DebugLog.Write("app", $"Profiles: {string.Join(", ", c.Store.Profiles.Select(p => p.Name))}; active '{c.ActiveProfile.Name}'");
        foreach (string w in c.Store.Warnings)
            DebugLog.Write("profile", "warning: " + w);
        _main!.Title += "  [DEBUG]";
        _main.ShowDebugLogPath(DebugLog.FilePath);
    }

    /// <summary>Shows the numbers over the game's slots, and keeps them placed (and the occupied ones highlighted) until the numbers are turned off again.</summary>
    private async void SetNumbers(string mode)
    {
        if (_numbers is null || _controller is null) return;
        string? wheel = mode.StartsWith("show:", StringComparison.OrdinalIgnoreCase) ? mode[5..] : null;
        bool show = wheel is not null || mode.Equals("show", StringComparison.OrdinalIgnoreCase) || (mode.Equals("toggle", StringComparison.OrdinalIgnoreCase) && !_numbers.IsShowing);
        var profile = _controller.ActiveProfile.Slots;
        if (!show || _controller.GameWindow == 0 || profile.Count == 0)
        {
            StopNumbers();
            return;
        }
        if (wheel is not null)
        {
            _numbersRefresh?.Stop();
            _numbers.ShowOver(_controller.GameWindow, profile, wheel);
            _wheelShownAt = Environment.TickCount64;
            _wheelWatch ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _wheelWatch.Tick -= WatchWheel;
            _wheelWatch.Tick += WatchWheel;
            _wheelWatch.Start();
            return;
        }
        // A moment for an inventory that's only just opened, then look for it.
        await Task.Delay(400);
        var live = await _controller.SeeSlotsAsync(fresh: true);
        if (live is null && _controller.InventoryVisionWorks) { StopNumbers(); _controller.Notice("No inventory on screen: slot numbers not shown"); return; }
        _wheelWatch?.Stop();
        _numbers.ShowOver(_controller.GameWindow, Merge(live, profile), null, live?.Occupied);
        _numbersRefresh ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _numbersRefresh.Tick -= RefreshNumbers;
        _numbersRefresh.Tick += RefreshNumbers;
        _numbersRefresh.Start();
    }

    private async void RefreshNumbers(object? sender, EventArgs e)
    {
        if (_numbers is null || _controller is null || !_numbers.IsShowing) { _numbersRefresh?.Stop(); return; }
        if (!_controller.GameInFront()) { StopNumbers(); _controller.Notice("Game not in front: slot numbers hidden"); return; }
        var live = await _controller.SeeSlotsAsync(fresh: true);
        if (live is null && _controller.InventoryVisionWorks) { StopNumbers(); _controller.Notice("Inventory closed: slot numbers hidden"); return; }
        _numbers.ShowOver(_controller.GameWindow, Merge(live, _controller.ActiveProfile.Slots), null, live?.Occupied);
    }

    private void StopNumbers()
    {
        _numbersRefresh?.Stop();
        _wheelWatch?.Stop();
        _numbers?.HideNumbers();
    }

    /// <summary>Hides the wheel numbers once the wheel closes (the right mouse button is let go), the game leaves the front, or ten seconds pass.</summary>
    private void WatchWheel(object? sender, EventArgs e)
    {
        if (_numbers is null || _controller is null || !_numbers.IsShowing) { _wheelWatch?.Stop(); return; }
        bool held = _controller.Held.Any(h => h.Equals("MouseRight", StringComparison.OrdinalIgnoreCase));
        bool front = _controller.GameInFront();
        string? reason = !held ? "the wheel closed" : !front ? "the game isn't in front" : Environment.TickCount64 - _wheelShownAt > 10_000 ? "10 seconds passed" : null;
        if (reason is null) return;
        StopNumbers();
        _controller.Notice("Wheel numbers hidden (" + reason + ")");
    }

    /// <summary>The slots just seen on screen, plus the profile's own slots that weren't seen. With no vision it's just the profile's slots.</summary>
    private static IReadOnlyList<SlotRegion> Merge(LiveSlots? live, IReadOnlyList<SlotRegion> profile)
    {
        if (live is null) return profile;
        return live.Regions.Concat(profile.Where(p => !live.Regions.Any(r => r.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))).ToList();
    }

    public void ShowVoiceTraining(bool selfTest = false)
    {
        if (_controller is null) return;
        if (_training is null || !_training.IsLoaded)
        {
            _training = new VoiceTrainingWindow(_controller);
            _training.Closed += (_, _) => _training = null;
            _training.Show();
        }
        _training.Activate();
        if (selfTest) _training.RunSelfTest();
    }

    public void ShowCalibration()
    {
        if (_controller is null) return;
        if (_calibration is null || !_calibration.IsLoaded)
        {
            _calibration = new CalibrationWindow(_controller);
            _calibration.Closed += (_, _) => _calibration = null;
            _calibration.Show();
        }
        _calibration.Activate();
    }

    public void ShowMain()
    {
        if (_main is null) return;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }
    public void ShowEditor()
    {
        if (_controller is null) return;
        if (_editor is null || !_editor.IsLoaded)
        {
            _editor = new CommandEditorWindow(_controller);
            if (_main?.IsVisible == true) _editor.Owner = _main;
            _editor.Closed += (_, _) => _editor = null;
            _editor.Show();
        }
        _editor.Activate();
    }

    public void MainHidden()
    {
        _tray?.NotifyStillRunning();
    }

    /// <summary>Shows or hides the ⊞ ball and remembers the choice.</summary>
    public void SetOverlay(bool show)
    {
        if (_controller is null || _overlay is null) return;
        _controller.Settings.ShowOverlay = show;
        _controller.SaveSettings();
        if (show) _overlay.Show(); else _overlay.Hide();
        _main?.SyncSettings();
    }

    /// <summary>Lets the ball be dragged. Shows the ball first if it was switched off; switching the move off keeps the new place for the next session.</summary>
    public void ToggleOverlayMove()
    {
        if (_overlay is null || _controller is null) return;
        if (_overlay.MoveMode) { _overlay.SetMoveMode(false); _controller.Settings.OverlayX = _overlay.SavedPosition?.X; _controller.Settings.OverlayY = _overlay.SavedPosition?.Y; _controller.SaveSettings(); }
        else { if (!_controller.Settings.ShowOverlay) SetOverlay(true); _overlay.SetMoveMode(true); }
        _main?.SyncSettings();
    }

    public bool OverlayMoving => _overlay?.MoveMode == true;

    /// <summary>Adds or removes the app from the Windows startup list and remembers the choice.</summary>
    public void SetStartWithWindows(bool enabled)
    {
        if (_controller is null) return;
        try
        {
            StartupRegistration.Set(enabled);
            _controller.Settings.StartWithWindows = enabled;
            _controller.SaveSettings();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't change the startup setting: " + ex.Message, "Quad Game Assistant");
        }
        _main?.SyncSettings();
    }

    /// <summary>Once the downloaded update is ready to install, shows the updating screen and quits so the update can be applied.</summary>
    public async Task RestartToUpdateAsync()
    {
        if (_controller is null) return;
        string version = _controller.ReadyUpdateVersion ?? "";
        if (!await _controller.PrepareUpdateRestartAsync()) return;
        var splash = new UpdatingWindow(version);
        splash.Show();
        await Task.Delay(1200);
        Quit();
    }

    internal LiveHelp Live { get; private set; }
    internal DiagnosticsUploader Diagnostics { get; private set; }

    public void Quit()
    {
        if (Quitting) return;
        Quitting = true;
        Live?.Shutdown();
        _editor?.Close();
        _overlay?.Close();
        _numbers?.Close();
        _calibration?.Close();
        _training?.Close();
        _main?.Close();
        _tray?.Dispose();
        _controller?.Dispose();
        Diagnostics?.Flush();
        Diagnostics?.Dispose();
        DebugLog.Stop();
        try { _singleInstance?.ReleaseMutex(); } catch (ApplicationException) { }
        Shutdown();
        // If anything still keeps the process alive after a moment and a half, it is ended outright.
        Task.Delay(1500).ContinueWith(_ => Environment.Exit(0));
    }
}
