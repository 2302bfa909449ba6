/*
 * Drives the assistant's main window: a set of pages that the navigation radio buttons switch
 * between, fed by events from AssistantController. Every controller event handler goes through Ui,
 * so the affected part (status, held keys, head pad, system tiles, network tiles, updates) redraws
 * on the UI thread whichever thread raised the event. Control handlers write the user's choices
 * into the controller's Settings and call SaveSettings or a controller method. Several bool flags
 * are raised while code fills controls from settings, so the change events that filling causes do
 * not write the same values back. Charts redraw only while their page is visible, and the speed
 * test page is prepared on first visit, with its results kept in a JSON file in the data folder.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using TelveTor.Core.Diagnostics;
using TelveTor.Core.Engine;
using TelveTor.Core.Model;
using TelveTor.Core.Parsing;
using TelveTor.Core.Speech;
using TelveTor.Windows.Audio;
using TelveTor.Windows.Input;
using TelveTor.Windows.Network;
using TelveTor.Windows.Vision;
using TelveTor.App.Theme;
using Color = System.Windows.Media.Color;
using TelveTor.Windows.Diagnostics;
using System.Windows.Media;

namespace TelveTor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound on entries kept in _log. AddLog drops the oldest lines once the count passes it,
    /// so adding a 301st line removes the first one.
    /// </summary>
    private const int MaxLogLines = 300;

    /// <summary>
    /// Source of every state the window shows and target of every user action; apart from view
    /// flags, the window keeps no engine state of its own.
    /// </summary>
    private readonly AssistantController _controller;
    private readonly App _app;
    /// <summary>
    /// One collection feeds both the voice page log and the dashboard log, so each line appears in
    /// both lists and trimming affects both.
    /// </summary>
    private readonly ObservableCollection<string> _log = new();
    /// <summary>
    /// Maps each navigation button to the page it reveals, and Nav_Checked walks it to show one
    /// page. It stays null until the constructor fills it, and Nav_Checked checks for that.
    /// </summary>
    private readonly Dictionary<RadioButton, FrameworkElement> _pages;
    /// <summary>
    /// Raised by SyncVoiceLock while it writes the voice lock controls, so VoiceStrict_Changed and
    /// TalkKey_Changed ignore the change events that writing causes.
    /// </summary>
    private bool _syncingLock;

    /// <summary>
    /// These flags follow the same pattern for the microphone list, speech combos, camera controls,
    /// camera list and settings page: each is set while controls are filled from settings, cleared
    /// afterwards, and checked by the matching change handler.
    /// </summary>
    private bool _loadingMics;
    private bool _syncingSpeech;
    private bool _syncingCamera;
    private bool _loadingCameras;
    private bool _syncingSettings;

    // History charts.
    private static readonly Dictionary<string, MetricDef> Metrics = new[]
    {
        new MetricDef("cpu", "CPU LOAD", "%", 100, 80, 95),
        new MetricDef("gpu", "GPU LOAD", "%", 100, 80, 95),
        new MetricDef("ram", "MEMORY USED", "%", 100, 80, 95),
        new MetricDef("vram", "GPU MEMORY USED", "%", 100, 80, 95),
        new MetricDef("temp", "GPU TEMPERATURE", "°C", 100, 80, 90, "WARM", "HOT"),
        new MetricDef("app", "ASSISTANT CPU", "%", null, 15, 30, Format: "0.0"),
    }.ToDictionary(m => m.Key);

    /// <summary>
    /// Display rules for one chart metric. FixedMax is handed to the chart as its upper bound (null
    /// for the assistant's own CPU). Warn and Danger are the thresholds shared by tiles and chart.
    /// Format is the numeric format string for the summary figures, so "0.0" shows 3.46 as 3.5.
    /// </summary>
    private sealed record MetricDef(
        string Key,
        string Title,
        string Unit,
        double? FixedMax,
        double Warn,
        double Danger,
        string WarnWord = "HIGH",
        string DangerWord = "MAX",
        string Format = "0");

    /// <summary>
    /// Key of the metric shown on the system chart. SelectMetric sets it, and RefreshSystemChart
    /// reads it to pick the history and the display rules.
    /// </summary>
    private string _metric = "cpu";
    /// <summary>
    /// Length of the history window on the system chart, replaced by SystemRange_Checked from the
    /// radio button's tag in minutes.
    /// </summary>
    private TimeSpan _systemSpan = TimeSpan.FromMinutes(5);

    // Network.
    private string _netTarget = "internet";
    /// <summary>
    /// The network chart's target id sits just above, and this is its history window. UpdateNetwork
    /// falls back to another id when the selected one leaves the target list.
    /// </summary>
    private TimeSpan _netSpan = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Tiles built for the current targets, keyed by target id, so that refreshes only change texts
    /// and colors on existing elements instead of rebuilding them.
    /// </summary>
    private readonly Dictionary<string, NetTile> _netTiles = new();
    /// <summary>
    /// Holds the parts of one network tile that change on each refresh: the card border for
    /// selection, the latency number, the detail line and the status dot.
    /// </summary>
    private sealed record NetTile(Border Card, TextBlock Ms, TextBlock Detail, System.Windows.Shapes.Ellipse Dot);

    // Speed test.
    private readonly ObservableCollection<SpeedRow> _speedRows = new();
    /// <summary>
    /// Non-null only while a speed test runs. SpeedGo_Click uses it both as the running flag and to
    /// cancel the test when the button is pressed again.
    /// </summary>
    private CancellationTokenSource? _speedCts;
    /// <summary>
    /// _speedPrepared makes PrepareSpeedPage do its work once. _speedServersLoaded makes the server
    /// dropdown fetch its list once, even if that fetch returned nothing.
    /// </summary>
    private bool _speedPrepared, _speedServersLoaded;
    /// <summary>
    /// Saved speed test results live in one JSON file in the data folder, which LoadSpeedHistory
    /// reads whole and SaveSpeedHistory rewrites whole.
    /// </summary>
    private static readonly string SpeedHistoryPath = Path.Combine(AssistantController.DataDir, "speedtests.json");

    /// <summary>
    /// Wires the window up in a fixed order: build the XAML, size and center the window on the
    /// screen, map navigation to pages, set up the tiles, subscribe to controller events, then fill
    /// every section once from current state so nothing waits for a first event.
    /// </summary>
    public MainWindow(AssistantController controller, App app)
    {
        InitializeComponent();
        WindowTheme.Apply(this);
        // Never taller or wider than the screen.
        var area = SystemParameters.WorkArea;
        // Clamps the size to the work area minus a small margin before centering. Example: a 900
        // px tall window on a 1040 px work area keeps 900 and sits 70 px from the top; on a 720 px
        // work area it becomes 712 px tall and sits 4 px down.
        Height = Math.Min(Height, area.Height - 8);
        Width = Math.Min(Width, area.Width - 8);
        Top = area.Top + (area.Height - Height) / 2;
        Left = area.Left + (area.Width - Width) / 2;
        _controller = controller;
        _app = app;

        // Must be filled before any navigation button is checked from code, because Nav_Checked
        // returns early while it is still null.
        _pages = new Dictionary<RadioButton, FrameworkElement>
        {
            [NavDashboard] = PageDashboard,
            [NavVoice] = PageVoice,
            [NavHead] = PageHead,
            [NavSystem] = PageSystem,
            [NavNetwork] = PageNetwork,
            [NavSpeed] = PageSpeed,
            [NavSettings] = PageSettings,
        };
        LogList.ItemsSource = _log;
        DashLog.ItemsSource = _log;

        // Runs before the SelectMetric call at the end of the constructor, since SelectMetric
        // marks the tile whose Metric key matches and Configure is what sets those keys.
        SetupTiles();

        var version = AssistantController.AppVersion.ToString(3);
        VersionText.Text = $"v{version} · DraneTia";
        UpdVersion.Text = $"v{version}";
        AboutText.Text =
            $"Quad Game Assistant v{version}\n" +
            "by DraneTia, made for QuadStick players and anyone who games hands-free.\n\n" +
            "Voice, head and face control that plays fair: no game memory access, no injection. " +
            "Camera images and your voice stay on this PC.";

        // Every controller handler below goes through Ui, so the UI is updated on its own thread
        // whichever thread raises the event.
        _controller.Log += m => Ui(() => AddLog(m));
        // Live sharing may be absent, so its Changed handler is attached only when _app.Live
        // returns an object.
        if (_app.Live is { } live)
            live.Changed += () => Ui(SyncLive);
        _controller.Heard += (result, matches, accepted) => Ui(() => OnHeard(result, matches, accepted));
        // The level is clamped to 0..100 and scaled to each track's current width. At level 45
        // with a 200 px track the fill is 90 px wide; a level of 130 fills the whole track.
        _controller.AudioLevel += level => Ui(() =>
        {
            // Fill ratio 0..1 of the track width.
            var ratio = Math.Clamp(level, 0, 100) / 100.0;
            MicFill.Width = MicTrack.ActualWidth * ratio;
            DashMicFill.Width = DashMicTrack.ActualWidth * ratio;
        });
        _controller.StatusChanged += () => Ui(UpdateStatus);
        _controller.HeldChanged += () => Ui(UpdateHeld);
        _controller.SystemUpdated += stats => Ui(() => UpdateSystem(stats));
        _controller.FaceUpdated += _ => Ui(UpdateHeadPad);
        _controller.CameraChanged += () => Ui(SyncCamera);
        _controller.PausedChanged += () => Ui(() => { UpdatePause(); UpdateStatus(); });
        _controller.NetworkUpdated += () => Ui(UpdateNetwork);
        _controller.UpdateChanged += () => Ui(UpdateUpdates);
        _controller.VoiceLockChanged += () => Ui(SyncVoiceLock);
        _controller.WelcomeRequested += name => Ui(() => ShowWelcome(name));
        // The head pad redraws on resize because UpdateHeadPad places the dot and the deadzone
        // ring from the pad's actual width and height.
        HeadPad.SizeChanged += (_, _) => UpdateHeadPad();
        // Showing, hiding, minimizing or restoring the window changes how often the network
        // monitor probes; see UpdateNetworkPace.
        IsVisibleChanged += (_, _) => UpdateNetworkPace();
        StateChanged += (_, _) => UpdateNetworkPace();

        // Profile load warnings gathered before the window existed are replayed into the log so
        // the player can see them.
        foreach (var warning in _controller.Store.Warnings)
            AddLog("Profile warning: " + warning);
        AddLog("Profiles: " + AssistantController.ProfilesDir);

        // Fills every section from current controller state. RefreshSystemChart and
        // RefreshNetChart skip their work until their page is visible, so the charts are drawn
        // later, when their page is opened.
        SyncSettings();
        SyncCamera();
        SyncSpeech();
        SyncVoiceLock();
        LoadMicrophones();
        LoadCameras();
        UpdateStatus();
        UpdateHeld();
        UpdateNetwork();
        UpdateUpdates();
        SelectMetric("cpu");
        // Called last because it saves settings, recording this version as the last one run.
        ShowUpdatedBanner();
    }

    /// <summary>
    /// After an update, say what changed. The restart already proves the update
    /// worked; this is the moment the player finds out what's new.
    /// </summary>
    private void ShowUpdatedBanner()
    {
        var s = _controller.Settings;
        var current = AssistantController.AppVersion.ToString(3);
        var previous = s.LastRunVersion;

        // A null LastRunVersion (the first run) shows no banner but still records the version
        // below. The banner appears only when a different version was recorded before. Example:
        // previous "1.2.0" and current "1.3.0" show "UPDATED TO v1.3.0".
        if (previous is not null && previous != current)
        {
            UpdatedTitle.Text = $"UPDATED TO v{current}";
            // Saved release notes take the place of the generic line; notes that are only
            // whitespace count as none.
            UpdatedNotes.Text = string.IsNullOrWhiteSpace(s.UpdateNotes)
                ? $"You were on v{previous}."
                : s.UpdateNotes!.Trim();
            UpdatedBanner.Visibility = Visibility.Visible;
            AddLog($"Updated from v{previous} to v{current}");
        }

        // Recorded on every start and the notes cleared, so the banner shows only on the first
        // start after a version change.
        s.LastRunVersion = current;
        s.UpdateNotes = null; // shown once
        _controller.SaveSettings();
    }

    private void DismissUpdated_Click(object sender, RoutedEventArgs e) =>
        UpdatedBanner.Visibility = Visibility.Collapsed;

    /// <summary>
    /// First run: a proper hello, announce it on the air then show it here too.
    /// Stays until the player dismisses it, so it can't be missed.
    /// </summary>
    private void ShowWelcome(string? name)
    {
        // A null name gives the generic greeting. A name is upper-cased for the title and used as
        // typed in the body text.
        WelcomeTitle.Text = name is null ? "¡BIENVENIDO!" : $"¡BIENVENIDO, {name.ToUpperInvariant()}!";
        WelcomeText.Text = (name is null
                ? "Welcome to Quad Game Assistant."
                : $"Welcome to Quad Game Assistant, {name}. It's great to have you on the platform.")
            + " I'm here to help you play your way: just say a command whenever you're ready.";
        WelcomeBanner.Visibility = Visibility.Visible;
        // Switches to the dashboard page as well as showing the banner.
        Go(NavDashboard);
    }

    private void PlayWelcome_Click(object sender, RoutedEventArgs e) => _controller.PlayWelcome();

    private void DismissWelcome_Click(object sender, RoutedEventArgs e) =>
        WelcomeBanner.Visibility = Visibility.Collapsed;

    private void SaveName_Click(object sender, RoutedEventArgs e)
    {
        // The controller receives the raw text. An empty or whitespace name is logged as cleared,
        // and the greeting is replayed either way so the player hears the result.
        _controller.SetPlayerName(PlayerNameBox.Text);
        AddLog(string.IsNullOrWhiteSpace(PlayerNameBox.Text)
            ? "Name cleared"
            : $"I'll call you {PlayerNameBox.Text.Trim()}");
        _controller.PlayWelcome();
    }

    // --- Navigation -------------------------------------------------------

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Returns while _pages is still null, which is the case for Checked events raised as the
        // XAML loads inside the constructor.
        if (_pages is null || sender is not RadioButton nav)
            return;

        // Shows the page paired with the checked button and collapses every other page in the map.
        foreach (var (button, page) in _pages)
            page.Visibility = ReferenceEquals(button, nav) ? Visibility.Visible : Visibility.Collapsed;

        // Pages drawn from history refresh on entry, because their refresh methods skip work while
        // the page is hidden. The settings page reloads its controls, and the speed page is
        // prepared on its first visit.
        if (ReferenceEquals(nav, NavSystem))
            RefreshSystemChart();

        if (ReferenceEquals(nav, NavNetwork))
            UpdateNetwork();

        if (ReferenceEquals(nav, NavSettings))
            SyncSettings();

        if (ReferenceEquals(nav, NavSpeed))
            PrepareSpeedPage();

        // Jumps to the newest log line, because AddLog scrolls only the lists that are visible at
        // the time.
        if (ReferenceEquals(nav, NavVoice) && _log.Count > 0)
            LogList.ScrollIntoView(_log[^1]);
    }

    /// <summary>
    /// Checking the button raises Checked, so every page change made from code takes the same path
    /// as a click.
    /// </summary>
    private void Go(RadioButton nav) => nav.IsChecked = true;

    private void GoVoice_Click(object sender, RoutedEventArgs e) => Go(NavVoice);
    private void GoHead_Click(object sender, RoutedEventArgs e) => Go(NavHead);
    private void GoSystem_Click(object sender, RoutedEventArgs e) => Go(NavSystem);
    private void GoSettings_Click(object sender, RoutedEventArgs e) => Go(NavSettings);
    private void HudNet_Click(object sender, RoutedEventArgs e) => Go(NavNetwork);
    private void HudCpu_Click(object sender, RoutedEventArgs e) => OpenMetric("cpu");
    private void HudGpu_Click(object sender, RoutedEventArgs e) => OpenMetric("gpu");
    private void HudTemp_Click(object sender, RoutedEventArgs e) => OpenMetric("temp");
    private void HudRam_Click(object sender, RoutedEventArgs e) => OpenMetric("ram");

    private void OpenMetric(string key)
    {
        // Selects the metric first, then opens the system page, whose Checked handler redraws the
        // chart for that metric.
        SelectMetric(key);
        Go(NavSystem);
    }

    // --- Dashboard --------------------------------------------------------

    /// <summary>
    /// Network probing is expensive (several pings every few seconds), so it only
    /// runs at full pace while this window is on screen, and slowly otherwise.
    /// </summary>
    private void UpdateNetworkPace()
    {
        // Probe interval of 1000 ms while the window is shown and not minimized, and 5000 ms when
        // it is hidden to the tray or minimized.
        _controller.Network.IntervalMs =
            IsVisible && WindowState != WindowState.Minimized ? 1000 : 5000;
    }

    private void OnHeard(SpeechResult result, IReadOnlyList<CommandMatch> matches, bool accepted)
    {
        // Writes one log line per recognition: a check mark or cross, the engine's first letter,
        // the quoted text, confidence with two decimals, the latency when one is reported, then
        // the matched commands joined with " + ", or "not understood" when nothing matched.
        var commands = matches.Count > 0 ? string.Join(" + ", matches) : "not understood";
        var latency = result.EngineLatencyMs > 0 ? $" {result.EngineLatencyMs:0}ms" : "";
        var engine = result.Engine.Length > 0 ? $"{result.Engine[0]} " : "";
        AddLog($"{(accepted ? "✔" : "✖")} {engine}\"{result.Text}\" ({result.Confidence:0.00}{latency}) → {commands}");

        // The card shows the matched commands only when the result was accepted and matched
        // something; otherwise it shows the quoted raw text, in the Text3 brush instead of Text1
        // when not accepted.
        LastHeardText.Text = accepted && matches.Count > 0
            ? string.Join(" + ", matches)
            : $"\"{result.Text}\"";
        LastHeardText.Foreground = (System.Windows.Media.Brush)FindResource(accepted ? "Text1" : "Text3");
        // Confidence uses percent format here, so 0.873 reads "87% sure", while the log line above
        // shows it as 0.87.
        LastHeardDetail.Text = accepted
            ? $"heard \"{result.Text}\" · {(result.Engine.Length > 0 ? result.Engine : "speech")} · {result.Confidence:P0} sure{(result.EngineLatencyMs > 0 ? $" · {result.EngineLatencyMs:0} ms" : "")}"
            : $"not acted on ({commands}) · {result.Confidence:P0} sure";
    }

    // --- Voice lock -------------------------------------------------------

    private void TrainVoice_Click(object sender, RoutedEventArgs e) => _app.ShowVoiceTraining();

    private void SyncVoiceLock()
    {
        // Fills the voice lock section from the controller's voice print and settings.
        // _syncingLock goes up first so the slider and key combo handlers do not save the values
        // being written.
        _syncingLock = true;
        var voice = _controller.Voice;
        VoiceLockCheck.IsChecked = voice.VoiceLock;
        VoiceStrictSlider.Value = voice.Print.Strictness;
        VoiceStrictText.Text = StrictWord(voice.Print.Strictness);

        var samples = voice.Print.Enrolled.Count;
        // Three states: not trained yet (with progress toward VoicePrint.MinSamples), trained but
        // switched off, and on. Enrolled counts the training samples; Learned counts the samples
        // added during play.
        VoiceLockStatus.Text = !voice.Print.Trained
            ? $"Learns your voice during voice training ({samples} of {VoicePrint.MinSamples} samples so far). Press TRAIN."
            : !voice.VoiceLock
                ? "Trained, but switched off: every voice can give commands."
                : $"On: only your voice gives commands. Trained on {samples} samples, still learning ({voice.Print.Learned.Count} more from play).";

        // The last speaker check appears only once the controller has one. Its score prints with
        // an explicit sign, such as +0.12 or -0.30.
        if (_controller.LastVoiceCheck is { } check)
        {
            VoiceLastCheck.Text = check.Mine
                ? $"✔ you ({check.Score:+0.00;-0.00})"
                : $"✖ not you ({check.Score:+0.00;-0.00}), ignored";
            VoiceLastCheck.Foreground = (System.Windows.Media.Brush)FindResource(check.Mine ? "StatusGood" : "StatusWarn");
        }

        // Command word ("Hey GPT" style).
        CommandWordCheck.IsChecked = !string.IsNullOrWhiteSpace(_controller.Settings.CommandWord);

        // Push to talk key.
        if (TalkKeyCombo.Items.Count == 0)
        {
            TalkKeyCombo.Items.Add(new ComboBoxItem { Content = "Off (always listening)", Tag = null });
            foreach (var (label, key) in TalkKey.Choices)
                TalkKeyCombo.Items.Add(new ComboBoxItem { Content = label, Tag = key });
        }
        // Picks the item whose tag equals the saved key, and falls back to the off item when the
        // saved key is not among the choices.
        TalkKeyCombo.SelectedItem =
            TalkKeyCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == _controller.Settings.PushToTalkKey)
            ?? TalkKeyCombo.Items[0];
        // With no key set, the hint explains push to talk. With a key set, it shows whether the
        // key is held right now.
        TalkKeyHint.Text = _controller.Settings.PushToTalkKey is null
            ? "Commands count only while this is held. A QuadStick can send F13 from a sip or puff."
            : (_controller.TalkKeyDown ? "● Talk key held: listening for commands" : "Hold it while you say a command.");

        _syncingLock = false;
    }

    /// <summary>
    /// Maps strictness to a word: below -0.04 is relaxed, above 0.08 is strict, and everything
    /// between, both bounds included, is normal. Example: -0.05 is relaxed, 0.0 normal, 0.09
    /// strict.
    /// </summary>
    private static string StrictWord(double strictness) => strictness < -0.04
        ? "relaxed"
        : strictness > 0.08
            ? "strict"
            : "normal";

    private void VoiceLock_Click(object sender, RoutedEventArgs e) =>
        _controller.SetVoiceLock(VoiceLockCheck.IsChecked == true);

    /// <summary>Moving the slider is live; saving waits until the mouse lets go.</summary>
    private void VoiceStrict_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // VoiceStrictText is still null while the XAML loads, and the slider can raise this event
        // before then.
        if (_syncingLock || VoiceStrictText is null)
            return;
        // Rounded to two decimals, so 0.0734 becomes 0.07, and applied to the print at once
        // without saving.
        _controller.Voice.Print.Strictness = Math.Round(VoiceStrictSlider.Value, 2);
        VoiceStrictText.Text = StrictWord(VoiceStrictSlider.Value);
    }

    /// <summary>
    /// Passing the current lock state along with the slider value saves the new strictness without
    /// changing whether the lock is on.
    /// </summary>
    private void VoiceStrict_Done(object sender, RoutedEventArgs e) =>
        _controller.SetVoiceLock(_controller.Voice.VoiceLock, VoiceStrictSlider.Value);

    private void ResetVoiceLock_Click(object sender, RoutedEventArgs e) => _controller.ResetVoiceLock();

    private void CommandWord_Click(object sender, RoutedEventArgs e) =>
        _controller.SetCommandWord(CommandWordCheck.IsChecked == true ? "quad" : null);

    private void TalkKey_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the changes made by SyncVoiceLock and a reselection of the key that is already
        // saved.
        if (_syncingLock || TalkKeyCombo.SelectedItem is not ComboBoxItem item)
            return;
        if ((string?)item.Tag == _controller.Settings.PushToTalkKey)
            return;

        _controller.SetPushToTalk((string?)item.Tag);
        // Re-syncs so the hint text matches the new key.
        SyncVoiceLock();
    }

    // --- Speech -----------------------------------------------------------

    /// <summary>
    /// Microphones change as devices are plugged and unplugged (especially
    /// Bluetooth, which renames itself), so the list is rebuilt every time it opens.
    /// </summary>
    private void LoadMicrophones()
    {
        // Rebuilds the list from scratch; _loadingMics keeps MicCombo_SelectionChanged from
        // treating the rebuild as a user's choice.
        _loadingMics = true;
        MicCombo.Items.Clear();

        var mics = MicrophoneHub.List();
        var windowsDefault = mics.FirstOrDefault(m => m.IsDefault);

        // The first entry's null tag stands for following the system default device. Its label
        // names the current default when one is reported.
        var auto = new ComboBoxItem
        {
            Content = windowsDefault is null
                ? "Windows default"
                : $"Windows default ({windowsDefault.Name})",
            Tag = null,
        };
        MicCombo.Items.Add(auto);

        foreach (var mic in mics)
            MicCombo.Items.Add(new ComboBoxItem { Content = mic.Name, Tag = mic.Id });

        var chosen = _controller.Settings.MicrophoneId;
        // Reselects the saved device. If that device is no longer listed, the default entry is
        // selected, but the saved id is left unchanged.
        MicCombo.SelectedItem = MicCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == chosen) ?? MicCombo.Items[0];
        // When a saved device is not listed, the label reads "Windows default" even though its id
        // stays saved. With no saved device, the label shows the default device's name if one is
        // known.
        DashMicName.Text = chosen is not null
            ? mics.FirstOrDefault(m => m.Id == chosen)?.Name ?? "Windows default"
            : windowsDefault?.Name ?? "Windows default";

        _loadingMics = false;
    }

    private void MicCombo_DropDownOpened(object sender, EventArgs e) => LoadMicrophones();

    private void MicCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingMics || MicCombo.SelectedItem is not ComboBoxItem item)
            return;

        // A null id selects the system default. Choosing the entry that is already saved does
        // nothing.
        var id = (string?)item.Tag;
        if (id == _controller.Settings.MicrophoneId)
            return;

        _controller.Settings.MicrophoneId = id;
        _controller.SaveSettings();
        DashMicName.Text = item.Content?.ToString() ?? "";
        AddLog($"Switching microphone to {item.Content}…");

        // The restart is queued at Background priority, so it runs after this selection change and
        // pending rendering have finished instead of inside the event.
        Dispatcher.BeginInvoke(new Action(_controller.RestartSpeech), DispatcherPriority.Background);
    }

    // --- Speech engine and model -----------------------------------------

    private void SyncSpeech()
    {
        // Selects each combo from settings; _syncingSpeech stops SpeechOption_Changed from saving
        // and restarting speech for each of the three.
        _syncingSpeech = true;
        Select(LanguageCombo, _controller.Settings.Whisper.Language);
        Select(EngineCombo, _controller.Settings.SpeechEngine);
        Select(ModelCombo, _controller.Settings.WhisperModel);
        _syncingSpeech = false;
    }

    /// <summary>Selects the item whose tag matches, ignoring case; otherwise the first one.</summary>
    internal static void Select(ComboBox box, string? tag) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals((string?)i.Tag, tag, StringComparison.OrdinalIgnoreCase)) ?? box.Items[0];

    private void SpeechOption_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A change in any of the three combos writes all three settings together. It waits until
        // each combo has a selection, which is not yet so while the window loads.
        if (_syncingSpeech
            || LanguageCombo.SelectedItem is not ComboBoxItem language
            || EngineCombo.SelectedItem is not ComboBoxItem engine
            || ModelCombo.SelectedItem is not ComboBoxItem model)
        {
            return;
        }

        _controller.Settings.Whisper.Language = (string?)language.Tag;
        _controller.Settings.SpeechEngine = (string?)engine.Tag;
        _controller.Settings.WhisperModel = (string?)model.Tag;
        _controller.SaveSettings();
        AddLog("Restarting speech…");

        // Uses the same deferred restart as the microphone change, so the new language, engine and
        // model are picked up together.
        Dispatcher.BeginInvoke(new Action(_controller.RestartSpeech), DispatcherPriority.Background);
    }

    // --- Test box ---------------------------------------------------------

    private async void Test_Click(object sender, RoutedEventArgs e) => await RunTest();

    private async void TestBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the test box runs the same test as the button.
        if (e.Key == System.Windows.Input.Key.Enter)
            await RunTest();
    }

    private async Task RunTest()
    {
        // Whitespace-only input is ignored. After the controller has run the text as if it were
        // spoken, the text is selected so the next typed command replaces it.
        var text = TestBox.Text.Trim();
        if (text.Length == 0)
            return;

        await _controller.RunTextAsync(text);
        TestBox.SelectAll();
    }

    // --- Head camera and other heads --------------------------------------

    private void SyncCamera()
    {
        // Copies the head camera settings into both the head page and the dashboard controls,
        // which show the same values, and formats the slider labels: a speed of 1.25 shows x1.25
        // and a 2.5 degree deadzone shows 2.5°.
        _syncingCamera = true;

        var cam = _controller.Settings.HeadCamera;
        HeadCamCheck.IsChecked = DashHeadCamCheck.IsChecked = cam.Enabled;
        GesturesCheck.IsChecked = DashGesturesCheck.IsChecked = _controller.GesturesOn;
        InvertXCheck.IsChecked = cam.InvertX;
        InvertYCheck.IsChecked = cam.InvertY;
        SpeedSlider.Value = cam.SpeedScale;
        DeadZoneSlider.Value = cam.DeadZoneDegrees;
        SpeedText.Text = $"x{cam.SpeedScale:0.##}";
        DeadZoneText.Text = $"{cam.DeadZoneDegrees:0.#}°";

        // While the camera is enabled but frozen, the status says so instead of showing the
        // controller's face status.
        FaceStatusText.Text = DashHeadStatus.Text =
            _controller.HeadCamera.Frozen && cam.Enabled ? "frozen (say \"camera on\")" : _controller.FaceStatus;
        _syncingCamera = false;

        UpdateHeadPad();
    }

    /// <summary>
    /// Draws where the head is right now: the box shows the deadzone and the
    /// range that full movement reaches, the dot is the head itself.
    /// </summary>
    private void UpdateHeadPad()
    {
        // Picks up face status changes on every redraw, but leaves the frozen message set by
        // SyncCamera in place.
        if (_controller.FaceStatus != FaceStatusText.Text && !_controller.HeadCamera.Frozen)
            FaceStatusText.Text = DashHeadStatus.Text = _controller.FaceStatus;

        var width = HeadPad.ActualWidth;
        var height = HeadPad.ActualHeight;
        // Nothing is drawn until the pad has been laid out with a positive width.
        if (width <= 0)
            return;

        var cam = _controller.Settings.HeadCamera;
        var (yaw, pitch, tracking) = _controller.HeadCamera.Offset;

        var centerX = width / 2;
        var centerY = height / 2;
        var dotRadius = HeadDot.Width / 2;

        // Deadzone ring: the size of the camera's yaw range (which matches the box).
        var deadRadius = cam.DeadZoneDegrees / cam.YawRangeDegrees * (width / 2);
        var deadRadiusY = cam.DeadZoneDegrees / cam.PitchRangeDegrees * (height / 2);
        DeadZoneRing.Width = deadRadius * 2;
        DeadZoneRing.Height = deadRadiusY * 2;
        Canvas.SetLeft(DeadZoneRing, centerX - deadRadius);
        Canvas.SetTop(DeadZoneRing, centerY - deadRadiusY);

        CrossH.X1 = 0;
        CrossH.X2 = width;
        CrossH.Y1 = CrossH.Y2 = centerY;
        CrossV.Y1 = 0;
        CrossV.Y2 = height;
        CrossV.X1 = CrossV.X2 = centerX;

        // The offset is clamped to the full range and scaled to half the pad minus the dot radius,
        // which keeps the dot inside. Example: yaw 15, range 30, width 200 and dot radius 6 give x
        // = 100 + 0.5 × 94 = 147, while yaw 45 pins it at 194. Inverting moves the dot to the
        // other side.
        var x = centerX + Math.Clamp(yaw / cam.YawRangeDegrees, -1, 1) * (width / 2 - dotRadius)
            * (cam.InvertX ? -1 : 1);
        var y = centerY + Math.Clamp(pitch / cam.PitchRangeDegrees, -1, 1) * (height / 2 - dotRadius)
            * (cam.InvertY ? -1 : 1);
        Canvas.SetLeft(HeadDot, x - dotRadius);
        Canvas.SetTop(HeadDot, y - dotRadius);

        // The dot drops to quarter opacity when the face is not tracked or the status reads "off",
        // while still showing the last offset.
        HeadDot.Opacity = tracking && _controller.FaceStatus != "off" ? 1 : 0.25;

        // Moving = the mouse is going this way right now: red, aiming at rest.
        var (vx, vy) = _controller.HeadCamera.Velocity();
        // Any nonzero velocity on either axis selects the PrRed brush; otherwise the dot uses
        // PrBlue.
        HeadDot.Fill = (System.Windows.Media.Brush)FindResource(vx != 0 || vy != 0 ? "PrRed" : "PrBlue");
    }

    // --- Cameras ----------------------------------------------------------

    /// <summary>
    /// Rebuilds the list from the cameras found right now. Cheap, runs on
    /// dropdown open.
    /// </summary>
    private void LoadCameras()
    {
        // _loadingCameras blocks CameraCombo_SelectionChanged during the rebuild. Each item
        // carries its CameraInfo as the tag.
        _loadingCameras = true;
        CameraCombo.Items.Clear();

        var cameras = CameraList.List();
        foreach (var camera in cameras)
            CameraCombo.Items.Add(new ComboBoxItem { Content = camera.Name, Tag = camera });

        // The placeholder has no CameraInfo tag, so selecting it can never reach SetCamera.
        if (cameras.Count == 0)
            CameraCombo.Items.Add(new ComboBoxItem { Content = "No camera found", IsEnabled = false });

        var index = _controller.Settings.FaceTracking.Camera;
        // Matches on the saved camera index. If nothing matches, the first item is selected in the
        // combo but not saved.
        CameraCombo.SelectedItem = CameraCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is CameraInfo c && c.Index == index) ?? CameraCombo.Items[0];

        _loadingCameras = false;
    }

    private void CameraCombo_DropDownOpened(object sender, EventArgs e) => LoadCameras();

    private void CameraCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingCameras || CameraCombo.SelectedItem is not ComboBoxItem { Tag: CameraInfo camera })
            return;

        // Index and name must both match to count as unchanged, so a different device at the same
        // index is still applied.
        if (camera.Index == _controller.Settings.FaceTracking.Camera
            && camera.Name == _controller.Settings.CameraName)
        {
            return;
        }

        _controller.SetCamera(camera);
    }

    /// <summary>
    /// These check boxes send the same text commands as speech ("on", "off", "gestures on",
    /// "gestures off"), so the controller handles clicks and voice the same way.
    /// </summary>
    private void HeadCam_Click(object sender, RoutedEventArgs e) =>
        _controller.Camera(HeadCamCheck.IsChecked == true ? "on" : "off");

    private void DashHeadCam_Click(object sender, RoutedEventArgs e) =>
        _controller.Camera(DashHeadCamCheck.IsChecked == true ? "on" : "off");

    private void Gestures_Click(object sender, RoutedEventArgs e) =>
        _controller.Camera(GesturesCheck.IsChecked == true ? "gestures on" : "gestures off");

    private void DashGestures_Click(object sender, RoutedEventArgs e) =>
        _controller.Camera(DashGesturesCheck.IsChecked == true ? "gestures on" : "gestures off");

    private void Center_Click(object sender, RoutedEventArgs e) => _controller.Camera("centre");

    private void Calibrate_Click(object sender, RoutedEventArgs e) => _app.ShowCalibration();

    private void Preview_Click(object sender, RoutedEventArgs e) => _controller.Camera("preview");

    private void Invert_Click(object sender, RoutedEventArgs e)
    {
        // Both boxes are read on every click, so one handler serves the two check boxes. The pad
        // redraws at once because inverting moves the dot.
        var cam = _controller.Settings.HeadCamera;
        cam.InvertX = InvertXCheck.IsChecked == true;
        cam.InvertY = InvertYCheck.IsChecked == true;
        _controller.SaveSettings();
        UpdateHeadPad();
    }

    private void CameraSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The named text blocks are still null while the XAML loads, and slider events can fire
        // before then.
        if (_syncingCamera || SpeedText is null || DeadZoneText is null)
            return;

        var cam = _controller.Settings.HeadCamera;
        // Speed is rounded to two decimals and the deadzone to one, applied live without saving;
        // CameraSlider_Done saves when the drag ends.
        cam.SpeedScale = Math.Round(SpeedSlider.Value, 2);
        cam.DeadZoneDegrees = Math.Round(DeadZoneSlider.Value, 1);
        SpeedText.Text = $"x{cam.SpeedScale:0.##}";
        DeadZoneText.Text = $"{cam.DeadZoneDegrees:0.#}°";
        UpdateHeadPad();
    }

    private void CameraSlider_Done(object sender, RoutedEventArgs e) => _controller.SaveSettings();

    private void UpdateGestureList()
    {
        // Gesture keys missing from GestureNames show as they are, and commands are upper-cased.
        // When the active profile has no gestures, the empty note shows instead of the list.
        var rows = _controller.ActiveProfile.Gestures
            .Select(g => new
            {
                Gesture = GestureNames.GetValueOrDefault(g.Gesture, g.Gesture),
                Command = g.Command.ToUpperInvariant(),
            })
            .ToList();

        GestureList.ItemsSource = rows;
        NoGesturesText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lookup ignores case, so "MouthOpen" and "mouthopen" get the same label.
    /// </summary>
    private static readonly Dictionary<string, string> GestureNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mouthOpen"] = "Open mouth",
        ["browRaise"] = "Raise eyebrows",
        ["smile"] = "Smile",
        ["cheekPuff"] = "Puff cheeks",
        ["pucker"] = "Pucker lips",
        ["mouthLeft"] = "Mouth to the left",
        ["mouthRight"] = "Mouth to the right",
        ["squint"] = "Squint",
        ["browDown"] = "Frown",
        ["longBlink"] = "Long blink",
        ["doubleBlink"] = "Double blink",
        ["winkLeft"] = "Wink left",
        ["winkRight"] = "Wink right",
    };

    // --- System -----------------------------------------------------------

    private void SetupTiles()
    {
        // The system page tiles cover all six metrics; the dashboard gets compact tiles for four
        // of them.
        Configure(CpuTile, "cpu", "CPU");
        Configure(GpuTile, "gpu", "GPU");
        Configure(RamTile, "ram", "MEMORY");
        Configure(VramTile, "vram", "GPU MEMORY");
        Configure(TempTile, "temp", "GPU TEMP");
        Configure(AppTile, "app", "ASSISTANT");

        Configure(DashCpuTile, "cpu", "CPU", compact: true);
        Configure(DashGpuTile, "gpu", "GPU", compact: true);
        Configure(DashTempTile, "temp", "GPU TEMP", compact: true);
        Configure(DashRamTile, "ram", "MEMORY", compact: true);
    }

    /// <summary>Sets a tile up for its metric; clicking it opens that metric's chart.</summary>
    private void Configure(StatTile tile, string metric, string label, bool compact = false)
    {
        // The metric key must exist in Metrics; an unknown key throws here.
        var def = Metrics[metric];
        tile.Metric = metric;
        tile.Label = label;
        tile.Unit = def.Unit;
        tile.WarnAt = def.Warn;
        tile.DangerAt = def.Danger;
        tile.WarnWord = def.WarnWord;
        tile.DangerWord = def.DangerWord;
        tile.Compact = compact;
        // Clicking any tile, compact or not, opens the chart for that tile's metric.
        tile.Clicked += t => OpenMetric(t.Metric);
    }

    /// <summary>Selects the metric to chart, marking its tile as the current one.</summary>
    private void SelectMetric(string key)
    {
        // Only the six system page tiles take part in selection; dashboard tiles are never marked.
        _metric = key;
        foreach (var tile in new[] { CpuTile, GpuTile, RamTile, VramTile, TempTile, AppTile })
            tile.IsSelected = tile.Metric == key;

        var def = Metrics[key];
        ChartTitle.Text = def.Title;
        SystemChart.Unit = def.Unit;
        SystemChart.FixedMax = def.FixedMax;
        SystemChart.WarnAt = def.Warn;
        SystemChart.DangerAt = def.Danger;
        SystemChart.WarnWord = def.WarnWord;
        SystemChart.DangerWord = def.DangerWord;
        SystemChart.Format = def.Format;
        // The temperature chart gets its own line color, and every other metric shares one.
        SystemChart.LineColor = key == "temp" ? Color.FromRgb(255, 59, 87) : Color.FromRgb(77, 141, 255);
        RefreshSystemChart();
    }

    private void SystemRange_Checked(object sender, RoutedEventArgs e)
    {
        // The radio button's tag holds a whole number of minutes, so "15" gives a 15 minute
        // window.
        if (sender is RadioButton { Tag: string tag })
            _systemSpan = TimeSpan.FromMinutes(int.Parse(tag));

        // SystemChart is still null while the XAML loads, when the default range button is first
        // checked.
        if (SystemChart is not null)
            RefreshSystemChart();
    }

    private void RefreshSystemChart()
    {
        // Does nothing while the page is hidden; Nav_Checked redraws the chart when the page is
        // opened.
        if (PageSystem.Visibility != Visibility.Visible)
            return;

        var def = Metrics[_metric];

        var now = DateTime.Now;
        // Takes the samples from the last _systemSpan up to now and passes the same now to the
        // chart, so the chart's time axis and the summary figures cover the same window.
        var samples = _controller.History[_metric].Window(_systemSpan, now);
        SystemChart.Span = _systemSpan;
        SystemChart.SetData(samples, now);

        var summary = MetricHistory.Summarise(samples);
        SysNow.Text = Fmt(summary.Last);
        SysAvg.Text = Fmt(summary.Avg);
        SysMin.Text = Fmt(summary.Min);
        SysMax.Text = Fmt(summary.Max);

        var insight = SystemInsight(_metric, summary);
        SysInsight.Text = insight ?? "";
        SysInsightBox.Visibility = insight is null ? Visibility.Collapsed : Visibility.Visible;

        // Missing values read "n/a"; the others use the metric's format and unit, so 71.6 with "0"
        // and "%" reads "72%".
        string Fmt(double? v) => v is null ? "n/a" : v.Value.ToString(def.Format) + def.Unit;
    }

    /// <summary>
    /// Plain advice from this metric's own history: the answer to "is it too hot"
    /// that can actually be read from the graph.
    /// </summary>
    private static string? SystemInsight(string metric, MetricSummary s)
    {
        // With no readings at all, the GPU-based metrics explain that the card gives none. The
        // others return null, which hides the advice box.
        if (s.Max is null)
            return metric is "gpu" or "vram" or "temp" ? "This reading isn't available on this PC's graphics card." : null;

        // Temperature is judged by its peak and the other metrics by their average. Example: a CPU
        // average of 88% hits the CPU warning, while an average of 40% with a 97% peak falls
        // through to the headroom line.
        return metric switch
        {
            "temp" when s.Max >= 85 =>
                $"▲ The GPU reached {s.Max:0}°C. Around 85°C and up, laptops slow themselves down to " +
                "cool off. That causes stutter and slower voice commands. Cap the frame rate (in Rust " +
                "press F1 and type fps.limit 60), lift the back of the laptop for airflow, or use a cooling pad.",
            "temp" => $"✔ Temperature is fine (peak {s.Max:0}°C).",
            "gpu" when s.Avg >= 95 =>
                "▲ The GPU is maxed out. Whisper speech recognition shares it, so a capped frame rate keeps " +
                "voice commands quick. Fast Whisper is lightest.",
            "cpu" when s.Avg >= 85 =>
                "▲ The CPU is close to its limit. Close background apps (browsers, launchers) for smoother " +
                "gaming and faster commands.",
            "ram" when s.Avg >= 90 =>
                "▲ Memory is nearly full. Close browser tabs or other apps; when memory runs out, games and " +
                "speech both slow down.",
            "app" when s.Avg >= 15 =>
                "▲ The assistant is using more CPU than usual. Balanced or Accurate Whisper costs more; " +
                "Fast is the lightest.",
            "app" => $"✔ The assistant is light: {s.Avg:0.0}% CPU on average.",
            _ => $"✔ Plenty of headroom (average {s.Avg:0}%, peak {s.Max:0}%).",
        };
    }

    private void UpdateSystem(TelveTor.Windows.Diagnostics.SystemStats s)
    {
        // Each Update call gets the value, a maximum of 100, an optional preformatted number and a
        // detail line. A null GPU reading gets "not available" as its detail.
        CpuTile.Update(s.CpuPercent, 100, $"{s.CpuPercent:0}", $"{Environment.ProcessorCount} threads");
        GpuTile.Update(s.GpuPercent, 100, null, s.GpuPercent is null ? "not available" : "3D load");
        RamTile.Update(s.RamPercent, 100, null, $"{s.RamUsedGb:0.0} / {s.RamTotalGb:0} GB");
        VramTile.Update(s.VramPercent, 100, null, s.VramTotalGb is { } total ? $"{s.VramUsedGb:0.0} / {total:0} GB" : "not available");
        TempTile.Update(s.GpuTempC, 100, null, s.GpuTempC is null ? "not available" : "core");
        AppTile.Update(s.AppCpuPercent, 100, $"{s.AppCpuPercent:0.0}", $"{s.AppRamMb:0} MB RAM");

        DashCpuTile.Update(s.CpuPercent, 100, $"{s.CpuPercent:0}", $"{Environment.ProcessorCount} threads");
        DashGpuTile.Update(s.GpuPercent, 100, null, s.GpuPercent is null ? "not available" : "3D load");
        DashTempTile.Update(s.GpuTempC, 100, null, s.GpuTempC is null ? "not available" : "core");
        DashRamTile.Update(s.RamPercent, 100, null, $"{s.RamUsedGb:0.0} / {s.RamTotalGb:0} GB");

        GpuNameText.Text = s.GpuName ?? "";

        // Hud.
        HudCpu.Text = $"{s.CpuPercent:0}%";
        HudGpu.Text = s.GpuPercent is { } gpu ? $"{gpu:0}%" : "n/a";
        HudTemp.Text = s.GpuTempC is { } t ? $"{t:0}°" : "n/a";
        // The temperature dot uses Severity with 80 and 90: 85°C gives StatusWarn, 92°C
        // StatusDanger and no reading Text3.
        HudTempDot.Fill = Severity(s.GpuTempC, 80, 90);
        HudRam.Text = $"{s.RamPercent:0}%";

        // Inside, the chart redraw is skipped while the system page is hidden.
        RefreshSystemChart();
    }

    /// <summary>
    /// Picks a brush by threshold, testing danger first: null gives Text3, at or above danger
    /// StatusDanger, at or above warn StatusWarn, and anything lower StatusGood.
    /// </summary>
    private System.Windows.Media.Brush Severity(double? value, double warn, double danger) =>
        (System.Windows.Media.Brush)FindResource(
            value is null ? "Text3" : value >= danger ? "StatusDanger" : value >= warn ? "StatusWarn" : "StatusGood");

    // --- Network ----------------------------------------------------------

    private void UpdateNetwork()
    {
        // Redraws the tiles, top bar, dashboard and settings page from the monitor's targets, then
        // the chart.
        var targets = _controller.Network.Targets;

        // If the selected target went away, fall back to a sensible probe
        // rather than leaving nothing selected.
        if (!targets.Any(t => t.Id == _netTarget) && targets.Count > 0)
            _netTarget = targets.Any(t => t.Id == "internet") ? "internet" : targets[0].Id;

        // Build the tiles once; afterwards only their numbers change, so
        // clicking is never interrupted by a refresh.
        if (!_netTiles.Keys.SequenceEqual(targets.Select(t => t.Id)))
        {
            // Runs when the tile keys differ from the target ids in membership or order. It drops
            // every tile and builds a new one for each target.
            NetTiles.Children.Clear();
            _netTiles.Clear();

            foreach (var target in targets)
            {
                var ms = new TextBlock { Style = (Style)FindResource("BigNumber"), Text = "--" };
                var detail = new TextBlock
                {
                    Foreground = (System.Windows.Media.Brush)FindResource("Text2"),
                    FontSize = 12,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                };
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = (System.Windows.Media.Brush)FindResource("Text3"),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
                header.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("Label"),
                    Text = target.Name,
                    Margin = new Thickness(0),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                });
                header.Children.Add(dot);

                var content = new StackPanel();
                content.Children.Add(header);
                content.Children.Add(ms);
                content.Children.Add(detail);

                // Each tile is clickable: it picks the target the chart shows.
                var card = new Border
                {
                    Background = (System.Windows.Media.Brush)FindResource("PanelBackground"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("Stroke"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 8, 8),
                    Child = content,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Focusable = true,
                    ToolTip = target.Kind == ProbeKind.Http
                        ? $"HTTPS response time from {target.Address}"
                        : $"Ping to {target.Address}",
                };

                // Each tile's handlers capture that tile's own target id.
                var id = target.Id;
                card.MouseLeftButtonUp += (_, _) => SelectNetTarget(id);
                // Tiles are focusable, so Enter or Space selects a target from the keyboard just
                // as a click does.
                card.KeyDown += (_, e) =>
                {
                    if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space)
                        SelectNetTarget(id);
                };

                NetTiles.Children.Add(card);
                _netTiles[target.Id] = new NetTile(card, ms, detail, dot);
            }
        }

        foreach (var target in targets)
        {
            var tile = _netTiles[target.Id];

            // Shows the last latency when there is one, a cross when the target is known to be
            // offline, and "--" while its state is unknown.
            tile.Ms.Text = target.LastMs is { } ms ? Ms(ms) : target.Online == false ? "✖" : "--";
            tile.Detail.Text = target.Detail;
            tile.Dot.Fill = (System.Windows.Media.Brush)FindResource(
                target.Online is true ? "StatusGood" : target.Online is false ? "StatusDanger" : "Text3");

            // The selected tile gets the PrBlueGlow brush, a thicker border and the BlueGlow
            // effect. The others are reset to plain on every refresh, so exactly one tile stands
            // out.
            var selected = target.Id == _netTarget;
            tile.Card.BorderBrush = (System.Windows.Media.Brush)FindResource(selected ? "PrBlueGlow" : "Stroke");
            tile.Card.BorderThickness = new Thickness(selected ? 2 : 1);
            tile.Card.Effect = selected ? (System.Windows.Media.Effects.Effect)FindResource("BlueGlow") : null;
        }

        // Hud.
        var internet = _controller.Network.Find("internet");
        var router = _controller.Network.Find("router");
        var server = _controller.Network.Find("server");

        // The top bar ping prefers a latency, then "offline" when the internet probe is known to
        // be down, then "--". Its dot is StatusDanger when offline and otherwise graded by
        // Severity at 60 and 120 ms, so 75 ms gives StatusWarn.
        HudPing.Text = internet?.LastMs is { } hms ? Ms(hms) : internet is not null && internet.Online == false ? "offline" : "--";
        HudPingDot.Fill = internet is not null && internet.Online == false
            ? (System.Windows.Media.Brush)FindResource("StatusDanger")
            : Severity(internet?.LastMs, 60, 120);

        // A null server means the monitor has no "server" target, shown as "not set".
        if (server is null)
        {
            HudServer.Text = "not set";
            HudServerDot.Fill = (System.Windows.Media.Brush)FindResource("Text3");
        }
        else
        {
            HudServer.Text = server.Online switch
            {
                true => server.LastMs is { } sms ? Ms(sms) : "online",
                false => "offline",
                _ => "…",
            };
            HudServerDot.Fill = (System.Windows.Media.Brush)FindResource(
                server.Online is true ? "StatusGood" : server.Online is false ? "StatusDanger" : "Text3");
        }

        // Dashboard.
        if (internet is not null)
        {
            // The dashboard grade always uses the last minute of internet samples (average, jitter
            // and missing share), whatever span the chart shows.
            var samples = internet.History.Window(TimeSpan.FromMinutes(1), DateTime.Now);
            var s = MetricHistory.Summarise(samples);
            DashNetGrade.Text = ConnectionQuality.Grade(s.Avg, MetricHistory.Jitter(samples), s.MissingPercent);
            DashNetDetail.Text = $"Internet {(s.Avg is { } a ? Ms(a) : "--")} avg" +
                                 (router?.LastMs is { } r ? $" · router {Ms(r)}" : "") +
                                 (_controller.Network.Info is { } i ? $" · {i.Kind}" : "");
        }

        // The dashboard dot copies the top bar dot, so it has to come after that dot is set.
        DashServerDot.Fill = HudServerDot.Fill;
        DashServerText.Text = server is null ? "Update server not set up" : $"Update server {server.Detail}";

        // Settings.
        if (_controller.Network.Info is { } info)
        {
            NetKind.Text = info.Kind;
            NetAdapter.Text = info.Adapter;
            // Link speeds of 1000 Mbps and up show in Gbps with at most one decimal: 2500 reads
            // 2.5 Gbps, 1000 reads 1 Gbps and 866 reads 866 Mbps.
            NetSpeed.Text = info.SpeedMbps >= 1000
                ? $"{info.SpeedMbps / 1000.0:0.#} Gbps"
                : $"{info.SpeedMbps} Mbps";
            NetIp.Text = info.LocalIp ?? "--";
            NetGateway.Text = info.Gateway ?? "--";
        }
        else
        {
            NetKind.Text = "No network";
        }

        RefreshNetChart();
    }

    /// <summary>
    /// Values below 1 ms read "&lt;1 ms"; others round to whole milliseconds, so 0.4 reads "&lt;1
    /// ms" and 23.6 reads "24 ms".
    /// </summary>
    private static string Ms(double ms) => ms < 1 ? "<1 ms" : $"{ms:0} ms";

    private void SelectNetTarget(string id)
    {
        // Rerunning UpdateNetwork restyles the tiles for the new selection and redraws the chart.
        _netTarget = id;
        UpdateNetwork();
    }

    private void NetRange_Checked(object sender, RoutedEventArgs e)
    {
        // Uses the same tag-in-minutes rule as the system range.
        if (sender is RadioButton { Tag: string tag })
            _netSpan = TimeSpan.FromMinutes(int.Parse(tag));

        if (NetChart is not null)
            RefreshNetChart();
    }

    private void RefreshNetChart()
    {
        // Skipped while the network page is hidden, and also when the selected target no longer
        // exists.
        if (PageNetwork.Visibility != Visibility.Visible)
            return;

        var target = _controller.Network.Find(_netTarget);
        if (target is null)
            return;

        var now = DateTime.Now;
        var samples = target.History.Window(_netSpan, now);

        NetChartTitle.Text = target.Kind == ProbeKind.Http ? $"{target.Name} RESPONSE TIME" : $"{target.Name} PING";
        NetChartSub.Text = target.Kind == ProbeKind.Http
            ? $"HTTPS · {target.Address}"
            : $"ICMP ping · {target.Address}";

        // HTTP targets get no warning or danger lines, while ping targets mark 80 and 150 ms.
        // Missing samples are drawn on this chart.
        NetChart.Unit = " ms";
        NetChart.FixedMax = null;
        NetChart.WarnAt = target.Kind != ProbeKind.Http ? 80 : null;
        NetChart.DangerAt = target.Kind != ProbeKind.Http ? 150 : null;
        NetChart.WarnWord = "LAGGY";
        NetChart.DangerWord = "BAD";
        NetChart.ShowMissing = true;
        NetChart.Span = _netSpan;
        NetChart.SetData(samples, now);

        var s = MetricHistory.Summarise(samples);
        var jitter = MetricHistory.Jitter(samples);

        // Ping targets get a quality grade. HTTP targets read ONLINE when the newest sample has a
        // value and OFFLINE when it does not.
        NetGrade.Text = target.Kind != ProbeKind.Http
            ? ConnectionQuality.Grade(s.Avg, jitter, s.MissingPercent)
            : s.Last is null ? "OFFLINE" : "ONLINE";

        NetNow.Text = s.Last is { } last ? Ms(last) : "--";
        NetAvg.Text = s.Avg is { } avg ? Ms(avg) : "--";
        NetJitter.Text = jitter is { } jit ? Ms(jit) : "--";
        // Loss reads "--" when there are no samples at all, instead of 0%.
        NetLoss.Text = s.Count == 0 ? "--" : $"{s.MissingPercent:0.#}%";

        NetInsight.Text = NetworkInsight();
    }

    /// <summary>
    /// Says where the delay starts, in plain words: the one thing the numbers
    /// don't. Home router slow means Wi-Fi or router load; home router fine but
    /// the internet slow means the provider, or a long way off to the server.
    /// </summary>
    private string NetworkInsight()
    {
        // Works only from the last minute of the router and internet probes, whatever span the
        // chart shows. A probe that is missing gives a default, empty summary.
        var window = TimeSpan.FromMinutes(1);
        var router = _controller.Network.Find("router");
        var internet = _controller.Network.Find("internet");
        var homeSample = router is null ? default : MetricHistory.Summarise(router.History.Window(window, DateTime.Now));
        var netSample = internet is null ? default : MetricHistory.Summarise(internet.History.Window(window, DateTime.Now));
        // Appended to some messages only when the connection kind is Wi-Fi.
        var wifi = _controller.Network.Info?.Kind == "Wi-Fi" ? " A network cable gives the steadiest ping." : "";

        // No internet samples within the minute means the probe has not reported yet.
        if (netSample.Count == 0)
            return "Measuring…";

        // Samples exist but none has a value, so the internet is unreachable. Whether the router
        // answers decides between a local problem and the connection itself.
        if (netSample.Avg is null)
            return "✖ No internet: pings to the internet get no answer." +
                   (homeSample.Avg is null ? " Check Wi-Fi or the cable." : " Your router answers, so the problem is the internet connection itself.");

        var jitter = internet is null ? null : MetricHistory.Jitter(internet.History.Window(window, DateTime.Now));
        // Slow means any of: an average above 80 ms, 1% or more missing, or jitter above 15 ms.
        // Example: a 45 ms average with 20 ms jitter counts as slow.
        var slow = netSample.Avg > 80 || netSample.MissingPercent >= 1 || jitter > 15;

        if (!slow)
        {
            // A router more than 10 ms slower than the internet path gets a note instead of a
            // warning. Example: internet 30 ms and router 45 ms exceed 40, so the note is added.
            double? baseline = netSample.Avg + 10;
            var busyRouter = homeSample.Avg is { } routerAvg && baseline is not null && routerAvg > baseline;
            var note = busyRouter
                ? " (Your router answers test pings slowly; that's normal, it puts real traffic first.)"
                : "";
            return $"✔ Connection looks great for gaming: {netSample.Avg:0} ms to the internet, {jitter ?? 0:0} ms jitter.{note}{wifi}";
        }

        // On a slow connection, a router above 20 ms or dropping 1% or more puts the lag inside
        // the home network; otherwise the delay is placed beyond the router.
        if (homeSample.Avg is { } home && (home > 20 || homeSample.MissingPercent >= 1))
        {
            return $"▲ Lag starts inside your home network: the router takes {home:0} ms" +
                   $"{(homeSample.MissingPercent >= 1 ? $" and drops {homeSample.MissingPercent:0}% of pings" : "")}. " +
                   "Wi-Fi is the usual cause: move closer, use 5 GHz, or plug in a cable.";
        }

        return "▲ Your home network is fine" + (homeSample.Avg is { } ok ? $" (router {ok:0} ms)" : "") +
               ", the delay is beyond the router: your internet provider or the distance to the server." + wifi;
    }

    // --- Updates ----------------------------------------------------------

    private void UpdateUpdates()
    {
        // Derives the update section, its button and the dashboard line from three inputs: whether
        // a feed address is set, the last check result, and whether a check is running.
        var configured = _controller.FeedUrl is not null;
        var result = _controller.LastUpdate;
        var state = result?.State;

        SetupServerButton.Visibility = configured ? Visibility.Collapsed : Visibility.Visible;
        // Disabled when no feed is set, during a check, or while downloading.
        CheckUpdatesButton.IsEnabled = configured && !_controller.CheckingUpdates
                                       && state is not UpdateState.Downloading;
        // The label says what pressing the button will do, and CheckUpdates_Click branches on the
        // same states. A copy that cannot update itself shows OPEN DOWNLOAD PAGE when an update is
        // available.
        CheckUpdatesButton.Content = state switch
        {
            UpdateState.ReadyToInstall => "RESTART TO UPDATE",
            UpdateState.Available when !_controller.CanSelfUpdate => "OPEN DOWNLOAD PAGE",
            UpdateState.Downloading => $"DOWNLOADING {_controller.UpdateProgress}%",
            UpdateState.Failed => "TRY AGAIN",
            _ when _controller.CheckingUpdates => "CHECKING…",
            _ => "CHECK FOR UPDATES",
        };
        // Red is the attention colour: only spend it when there's something to do.
        CheckUpdatesButton.Style = (Style)FindResource(
            state == UpdateState.ReadyToInstall ? "RedButton" : "BlueButton");

        if (!configured)
        {
            UpdStatus.Text = "No update server set up yet";
            UpdChecked.Text = "Add the address in Settings once it's online.";
            UpdDot.Fill = (System.Windows.Media.Brush)FindResource("Text3");
        }
        else if (result is null)
        {
            UpdStatus.Text = _controller.CheckingUpdates ? "Checking…" : "Not checked yet";
            UpdChecked.Text = _controller.FeedUrl;
            UpdDot.Fill = (System.Windows.Media.Brush)FindResource("Text3");
        }
        else
        {
            // While downloading, the message is followed by the current percentage.
            UpdStatus.Text = state == UpdateState.Downloading
                ? $"{result.Message} {_controller.UpdateProgress}%"
                : result.Message;
            // CheckedAt shows as hours and minutes. The server latency and the note about not
            // being installed by the setup appear only when they apply.
            UpdChecked.Text = $"Checked {result.CheckedAt:HH:mm}" +
                              (result.LatencyMs is { } ms ? $" · server answered in {ms:0} ms" : "") +
                              (_controller.CanSelfUpdate ? "" : " · not installed by the Setup");
            UpdDot.Fill = (System.Windows.Media.Brush)FindResource(state switch
            {
                UpdateState.Available or UpdateState.Downloading or UpdateState.ReadyToInstall => "PrBlueGlow",
                UpdateState.UpToDate or UpdateState.Preview => "StatusGood",
                UpdateState.Failed or UpdateState.Unreachable => "StatusDanger",
                _ => "Text3",
            });
        }

        // Release notes for a version you don't have yet.
        var notes = state is UpdateState.Available or UpdateState.Downloading or UpdateState.ReadyToInstall
            ? result?.Latest?.Notes
            : null;
        // Notes show only for a version not yet installed, and notes that are only whitespace hide
        // the box.
        UpdNotes.Text = notes ?? "";
        UpdNotesBox.Visibility = string.IsNullOrWhiteSpace(notes) ? Visibility.Collapsed : Visibility.Visible;

        // The dashboard line stays empty for every state other than available, ready, downloading
        // or up to date.
        DashUpdateText.Text = state switch
        {
            UpdateState.Available or UpdateState.ReadyToInstall => $"▲ {result!.Message}",
            UpdateState.Downloading => $"▼ Downloading update {_controller.UpdateProgress}%",
            UpdateState.UpToDate => "✔ Up to date",
            _ => "",
        };
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // One button, three actions chosen from the last result: restart into a downloaded update,
        // open the feed address in the browser for a copy that cannot update itself, or run a new
        // check.
        var state = _controller.LastUpdate?.State;

        if (state == UpdateState.ReadyToInstall)
        {
            await _app.RestartToUpdateAsync();
            // Returns without starting another check.
            return;
        }

        if (state == UpdateState.Available && !_controller.CanSelfUpdate && _controller.FeedUrl is { } feed)
        {
            // A portable / developer copy can't replace itself: open the download page.
            Process.Start(new ProcessStartInfo(feed) { UseShellExecute = true });
            return;
        }

        await _controller.CheckForUpdatesAsync();
    }

    // --- Speed test -------------------------------------------------------

    /// <summary>
    /// Reads the saved results once and fills the server list. Cheap, and only
    /// done on first visit so opening the page stays instant.
    /// </summary>
    private void PrepareSpeedPage()
    {
        if (_speedPrepared)
            return;
        _speedPrepared = true;

        SpeedResultsList.ItemsSource = _speedRows;
        // Two fixed choices with string tags, with "auto" first and selected. Servers fetched
        // later are appended with SpeedServer tags.
        SpeedServerCombo.Items.Add(new ComboBoxItem
        {
            Content = "Auto: Cloudflare + 2 nearest servers",
            Tag = "auto",
        });
        SpeedServerCombo.Items.Add(new ComboBoxItem
        {
            Content = "Cloudflare only (nearest data centre)",
            Tag = "cloudflare",
        });
        SpeedServerCombo.SelectedIndex = 0;

        ShowSpeedHistory();
    }

    /// <summary>
    /// The server list is fetched only when the box is opened: the test works
    /// on its own, so the page never blocks waiting for it.
    /// </summary>
    private async void SpeedServers_DropDownOpened(object? sender, EventArgs e)
    {
        if (_speedServersLoaded)
            return;
        // Marked as loaded before the await, so opening the dropdown again while the fetch is
        // running does not start a second fetch.
        _speedServersLoaded = true;

        // Entries go after the two fixed choices, tagged with the server object so SpeedGo_Click
        // can tell them apart from the string tags.
        foreach (var server in await SpeedTester.LibreSpeedServersAsync())
        {
            SpeedServerCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{server.Name} ({server.Provider})",
                Tag = server,
            });
        }
    }

    private async void SpeedGo_Click(object? sender, RoutedEventArgs e)
    {
        // A non-null source means a test is running. Pressing again only requests cancellation,
        // and the running call's finally block resets the button.
        if (_speedCts is not null)
        {
            _speedCts.Cancel();
            return;
        }

        _speedCts = new CancellationTokenSource();
        var token = _speedCts.Token;

        SpeedGoButton.Content = "STOP";
        SpeedGoButton.Tag = "stop";
        // The server choice is locked for the whole run so the selection cannot change partway
        // through.
        SpeedServerCombo.IsEnabled = false;
        _speedRows.Clear();
        SpeedVerdictBox.Visibility = Visibility.Collapsed;
        var results = new List<SpeedResult>();

        try
        {
            // What to test against: one server (Cloudflare by default), or the
            // two closest LibreSpeed servers too.
            var chosen = new List<SpeedServer>();
            // Three cases: a fetched server tests only itself, the "cloudflare" tag tests only
            // SpeedTester.Cloudflare, and "auto" adds the two nearest fetched servers after it.
            var selection = (SpeedServerCombo.SelectedItem as ComboBoxItem)?.Tag;
            if (selection is SpeedServer server)
            {
                chosen.Add(server);
            }
            else
            {
                chosen.Add(SpeedTester.Cloudflare);
                if (Equals(selection, "auto"))
                {
                    SpeedStatus.Text = "Finding the closest servers…";
                    Gauge.CenterOverride = "…";
                    Gauge.AnimateTo(0, "FINDING SERVERS");
                    chosen.AddRange(await SpeedTester.NearestAsync(
                        await SpeedTester.LibreSpeedServersAsync(token), 2, token));
                }
            }

            var tester = new SpeedTester();
            // Created on the UI thread, so its callback runs there and can set controls directly.
            // Each report retitles the status and moves the gauge for the current phase.
            var progress = new Progress<SpeedProgress>(p =>
            {
                SpeedStatus.Text = $"{p.Server.Name} ({p.Server.Provider})";
                switch (p.Phase)
                {
                    case SpeedPhase.Ping:
                        Gauge.CenterOverride = "PING";
                        Gauge.Accent = Color.FromRgb(174, 187, 216);
                        Gauge.AnimateTo(0, "MEASURING PING");
                        break;
                    case SpeedPhase.Download:
                        Gauge.CenterOverride = null;
                        Gauge.Accent = Color.FromRgb(77, 141, 255);
                        Gauge.AnimateTo(p.LiveMbps, "▼ DOWNLOAD");
                        break;
                    case SpeedPhase.Upload:
                        Gauge.CenterOverride = null;
                        Gauge.Accent = Color.FromRgb(255, 59, 87);
                        Gauge.AnimateTo(p.LiveMbps, "▲ UPLOAD");
                        break;
                }
            });

            // Servers are tested one after another with the same tester and token. Each result is
            // added to the table as soon as it finishes, and a failed server still gets a row
            // showing its error.
            foreach (var chosenServer in chosen)
            {
                var result = await tester.RunAsync(chosenServer, progress, token);
                results.Add(result);

                _speedRows.Add(new SpeedRow(
                    result.Server,
                    result.Provider,
                    result.PingMs is { } p ? $"{p:0} ms" : "--",
                    result.JitterMs is { } j ? $"{j:0} ms" : "--",
                    result.DownMbps is { } d ? $"{d:0.0}" : "--",
                    result.UpMbps is { } u ? $"{u:0.0}" : "--",
                    result.Error ?? ""));
            }

            // The best figures come only from results without errors. Max and Min over nullable
            // values skip nulls, so a server that reported no upload does not count toward the
            // best upload.
            var ok = results.Where(r => r.Error is null).ToList();
            var best = ok.Max(r => r.DownMbps);
            var bestUp = ok.Max(r => r.UpMbps);
            var bestPing = ok.Min(r => r.PingMs);

            Gauge.CenterOverride = null;
            Gauge.Accent = Color.FromRgb(43, 212, 125);
            Gauge.AnimateTo(best ?? 0, "✔ BEST DOWNLOAD");
            SpeedStatus.Text = $"Done: best {best:0.0} Mbps down, {bestUp:0.0} Mbps up, {bestPing:0} ms ping";

            var verdict = SpeedMath.Verdict(bestPing, best, bestUp);
            // Capitalizes the first letter of the verdict text.
            SpeedVerdict.Text = char.ToUpper(verdict[0]) + verdict[1..];
            SpeedVerdictBox.Visibility = Visibility.Visible;

            // Only results without errors are saved, while the log line below lists every server,
            // with its error where there was one.
            SaveSpeedHistory(results);
            AddLog($"Speed test: {string.Join("; ", results.Select(r => $"{r.Server} {r.PingMs:0} ms, {r.DownMbps:0.0}↓ {r.UpMbps:0.0}↑ Mbps{(r.Error is null ? "" : $" ({r.Error})")}"))}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the token lands here. Rows already in the table stay, and nothing
            // is saved.
            SpeedStatus.Text = "Stopped";
            Gauge.CenterOverride = null;
            Gauge.AnimateTo(0, "STOPPED");
        }
        finally
        {
            // Runs on every exit, so the button returns to GO and the next press starts a new
            // test.
            _speedCts.Dispose();
            _speedCts = null;
            SpeedGoButton.Content = "GO";
            SpeedGoButton.Tag = null;
            SpeedServerCombo.IsEnabled = true;
        }
    }

    /// <summary>
    /// One table row, with every field already formatted as text.
    /// </summary>
    private sealed record SpeedRow(string Server, string Provider, string Ping, string Jitter, string Down, string Up, string Error);

    /// <summary>
    /// One saved result as it is serialized to the JSON file; When and Summary are computed for the
    /// history list.
    /// </summary>
    private sealed record SpeedHistory(DateTime At, string Server, double? Ping, double? Down, double? Up)
    {
        public string When => $"{At:ddd d MMM, HH:mm}  {Server}";
        /// <summary>
        /// Fixed widths keep the columns aligned: a download of 95.23 becomes 95.2 padded to six
        /// characters, and a missing value becomes "n/a" padded the same way.
        /// </summary>
        public string Summary =>
            $"{(Down is { } down ? $"{down,6:0.0}" : "   n/a")} ↓  " +
            $"{(Up is { } up ? $"{up,6:0.0}" : "   n/a")} ↑  " +
            $"{(Ping is { } ping ? $"{ping,4:0}" : " n/a")} ms";
    }

    private List<SpeedHistory> LoadSpeedHistory()
    {
        try
        {
            // A missing file, unreadable JSON or any other failure yields an empty list, and so
            // does a JSON null.
            return JsonSerializer.Deserialize<List<SpeedHistory>>(File.ReadAllText(SpeedHistoryPath)) ?? new();
        }
        catch
        {
            return new();
        }
    }

    private void SaveSpeedHistory(IEnumerable<SpeedResult> results)
    {
        var history = LoadSpeedHistory();
        history.AddRange(results.Where(r => r.Error is null)
            .Select(r => new SpeedHistory(r.At, r.Server, r.PingMs, r.DownMbps, r.UpMbps)));
        // Merges the new results with the stored ones and keeps the 40 newest by time before the
        // file is rewritten.
        history = history.OrderByDescending(h => h.At).Take(40).ToList();

        try
        {
            File.WriteAllText(SpeedHistoryPath, JsonSerializer.Serialize(history));
        }
        catch
        {
            // History is a convenience; losing a write isn't an error worth showing.
        }

        // Reloads from the file, so the list shows what was saved, or the old contents if the
        // write failed.
        ShowSpeedHistory();
    }

    private void ShowSpeedHistory()
    {
        // Shows the 8 newest results, with the empty note when there are none.
        var list = LoadSpeedHistory().OrderByDescending(h => h.At).Take(8).ToList();
        SpeedHistoryList.ItemsSource = list;
        SpeedHistoryEmpty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Settings ---------------------------------------------------------

    public void SyncSettings()
    {
        // Fills the settings page from saved settings; _syncingSettings keeps Tuning_Changed from
        // writing slider values back while they are being set.
        _syncingSettings = true;

        var settings = _controller.Settings;
        OverlayCheck.IsChecked = settings.ShowOverlay;
        OverlayStatsCheck.IsChecked = settings.OverlayStats;
        StartupCheck.IsChecked = settings.StartWithWindows;
        TopmostCheck.IsChecked = settings.AlwaysOnTop;
        StartListeningCheck.IsChecked = settings.StartListening;
        PlayerNameBox.Text = settings.PlayerName ?? "";
        SendDiagnosticsCheck.IsChecked = settings.SendDiagnostics;
        // Shows the machine name and the first 8 characters of the install id, plus the last
        // diagnostics status when there is one.
        DiagStatusText.Text =
            $"PC {Environment.MachineName} · id {_controller.InstallId[..8]}" +
            (_app.Diagnostics?.LastStatus is { } status ? $" · {status}" : "");

        // Applies always-on-top to the window itself as well as to the check box.
        Topmost = settings.AlwaysOnTop;

        MoveOverlayButton.Content = _app.OverlayMoving ? "Lock overlay" : "Move overlay";
        MoveOverlayButton.Style = (Style)FindResource(_app.OverlayMoving ? "SmallBlueButton" : "SmallButton");

        FastPathSlider.Value = settings.FastPathConfidence;
        MaxDelaySlider.Value = settings.MaxSpeechDelayMs;
        EndSilenceSlider.Value = settings.Whisper.EndSilenceMs;

        FeedUrlBox.Text = settings.UpdateFeedUrl ?? "";
        PingHostBox.Text = settings.PingHost ?? "";
        CheckOnStartCheck.IsChecked = settings.CheckUpdatesOnStart;

        _syncingSettings = false;
        // Called after the flag drops, so the labels match the values just loaded.
        UpdateTuningText();

        // The port list is rebuilt on every sync.
        LoadQuadPorts();
    }

    private void UpdateTuningText()
    {
        // FastPath shows as a percentage (0.85 reads 85%), the delay in seconds with one decimal
        // (1500 ms reads 1.5 s), and end silence in whole milliseconds.
        FastPathText.Text = $"{FastPathSlider.Value:P0}";
        MaxDelayText.Text = $"{MaxDelaySlider.Value / 1000:0.0} s";
        EndSilenceText.Text = $"{EndSilenceSlider.Value:0} ms";
    }

    private void Tuning_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingSettings || FastPathText is null || MaxDelayText is null || EndSilenceText is null)
            return;

        var settings = _controller.Settings;
        // Applied live with this rounding, and saved only when the drag ends, in Tuning_Done.
        settings.FastPathConfidence = Math.Round(FastPathSlider.Value, 2);
        settings.MaxSpeechDelayMs = (int)MaxDelaySlider.Value;
        settings.Whisper.EndSilenceMs = (int)EndSilenceSlider.Value;

        UpdateTuningText();
    }

    private void Tuning_Done(object sender, RoutedEventArgs e) => _controller.SaveSettings();

    private void SaveNetwork_Click(object sender, RoutedEventArgs e)
    {
        var settings = _controller.Settings;

        var url = FeedUrlBox.Text.Trim();
        // An address from which UpdateFeed.FileUri cannot build a file address is rejected before
        // anything is saved. An empty box is allowed and clears the feed.
        if (url.Length > 0 && TelveTor.Core.Updates.UpdateFeed.FileUri(url, "x") is null)
        {
            AddLog("That update server address doesn't look like a web address (https://…)");
            return;
        }

        settings.UpdateFeedUrl = url.Length == 0 ? null : url;
        // An empty ping host box clears the setting.
        settings.PingHost = PingHostBox.Text.Trim() is { Length: > 0 } ping ? ping : null;
        settings.CheckUpdatesOnStart = CheckOnStartCheck.IsChecked == true;
        _controller.SaveSettings();
        // ConfigureNetwork runs after the save, so it sees the new values.
        _controller.ConfigureNetwork();

        UpdateUpdates();
        AddLog("Network settings saved");

        // Once a feed is set, a check starts without being awaited, so the handler returns at
        // once.
        if (settings.UpdateFeedUrl is not null)
            _ = _controller.CheckForUpdatesAsync();
    }

    // --- QuadStick port ---------------------------------------------------

    private bool _loadingPorts;

    private void LoadQuadPorts()
    {
        _loadingPorts = true;
        QuadPortCombo.Items.Clear();
        // The first item's null tag means automatic detection.
        QuadPortCombo.Items.Add(new ComboBoxItem { Content = "Auto (find the QuadStick)", Tag = null });

        foreach (var port in TelveTor.Windows.QuadStick.QuadStickPorts.List())
            QuadPortCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{port.Port}  {port.Description}",
                Tag = port.Port,
            });

        // Keep a port that is still saved but not plugged in, so it isn't silently
        // dropped the moment the page opens.
        var chosen = _controller.Settings.QuadStick.PortName;
        // Matched by tag, so a null saved name matches the Auto item.
        var item = QuadPortCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == chosen);
        if (item is null && chosen is not null)
        {
            item = new ComboBoxItem { Content = $"{chosen} (not plugged in)", Tag = chosen };
            QuadPortCombo.Items.Add(item);
        }
        QuadPortCombo.SelectedItem = item ?? QuadPortCombo.Items[0];

        _loadingPorts = false;
    }

    private void QuadPort_DropDownOpened(object sender, EventArgs e) => LoadQuadPorts();

    private void QuadPort_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPorts || QuadPortCombo.SelectedItem is not ComboBoxItem item)
            return;

        // The new port is saved at once; the log line notes that it applies on the next connection
        // attempt.
        _controller.Settings.QuadStick.PortName = (string?)item.Tag;
        _controller.SaveSettings();
        AddLog($"QuadStick port: {item.Content} (used on the next connection attempt)");
    }

    private async void LiveShare_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while SyncLive is writing the controls, and when live sharing is not
        // available.
        if (_syncingLive || _app.Live is not { } live)
            return;

        if (LiveShareCheck.IsChecked == true)
            live.Start();
        else
            await live.StopAsync("you switched it off");

        // Re-syncs so the check boxes show the actual session, whatever Start or StopAsync did.
        SyncLive();
    }

    private void LiveControl_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingLive)
            return;
        _app.Live?.SetControl(LiveControlCheck.IsChecked == true);
        SyncLive();
    }

    private bool _syncingLive;

    private void SyncLive()
    {
        _syncingLive = true;
        try
        {
            ShowLive();
        }
        finally
        {
            // Cleared in finally, so an exception in ShowLive cannot leave the handlers ignoring
            // clicks.
            _syncingLive = false;
        }
    }

    private void ShowLive()
    {
        var session = _app.Live?.Session;
        LiveShareCheck.IsChecked = session is not null;
        // Control can be toggled only while a session exists, and shows as off otherwise.
        LiveControlCheck.IsEnabled = session is not null;
        LiveControlCheck.IsChecked = session?.ControlAllowed ?? false;

        LiveCodeBox.Visibility = session is null ? Visibility.Collapsed : Visibility.Visible;
        // The code is split after its third character for easier reading, so "482913" shows as
        // "482 913".
        LiveCodeText.Text = session is null
            ? ""
            : $"{session.Code[..3]} {session.Code[3..]}";
        LiveStatusText.Text = _app.Live?.Describe() ?? "";
    }

    private void SendDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        _controller.Settings.SendDiagnostics = SendDiagnosticsCheck.IsChecked == true;
        _controller.SaveSettings();
    }

    private async void SendLogsNow_Click(object sender, RoutedEventArgs e)
    {
        if (_app.Diagnostics is not { } diagnostics)
            return;

        DiagStatusText.Text = "Sending…";
        // The upload runs on a thread-pool thread so the window stays responsive. Afterwards the
        // status line is rebuilt with the result or the nothing-new message.
        await Task.Run(() => diagnostics.UploadAsync());
        DiagStatusText.Text = $"PC {Environment.MachineName} · id {_controller.InstallId[..8]} · {diagnostics.LastStatus ?? "nothing new to send"}";
    }

    private void StartListening_Click(object sender, RoutedEventArgs e)
    {
        _controller.Settings.StartListening = StartListeningCheck.IsChecked == true;
        _controller.SaveSettings();
    }

    private void OverlayStats_Click(object sender, RoutedEventArgs e)
    {
        _controller.Settings.OverlayStats = OverlayStatsCheck.IsChecked == true;
        _controller.SaveSettings();
    }

    private void Overlay_Click(object sender, RoutedEventArgs e) =>
        _app.SetOverlay(OverlayCheck.IsChecked == true);

    private void MoveOverlay_Click(object sender, RoutedEventArgs e) => _app.ToggleOverlayMove();

    private void Startup_Click(object sender, RoutedEventArgs e) =>
        _app.SetStartWithWindows(StartupCheck.IsChecked == true);

    private void Topmost_Click(object sender, RoutedEventArgs e)
    {
        _controller.Settings.AlwaysOnTop = TopmostCheck.IsChecked == true;
        _controller.SaveSettings();
        Topmost = _controller.Settings.AlwaysOnTop;
    }

    private void OpenProfiles_Click(object sender, RoutedEventArgs e) => OpenFolder(AssistantController.ProfilesDir);
    private void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenFolder(Path.Combine(AssistantController.DataDir, "logs"));

    private static void OpenFolder(string path)
    {
        // Creates the folder first, so the shell has a folder to open even on first use; shell
        // execute opens it in the file manager.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        _controller.ReloadProfiles();
    }

    private void EditCommands_Click(object sender, RoutedEventArgs e) => _app.ShowEditor();

    public void ShowDebugLogPath(string path) => AddLog($"DEBUG MODE: logging everything to {path}");

    private void UpdateStatus()
    {
        // Refreshes everything driven by StatusChanged: profile, foreground app, device
        // connection, output route, listening state and gesture list.
        var profile = _controller.ActiveProfile;
        ProfileText.Text = profile.Name;
        FairPlayBadge.Visibility = profile.FairPlay ? Visibility.Visible : Visibility.Collapsed;
        GameText.Text = _controller.Foreground is { } fg ? $"In front: {fg.ProcessName}" : "No game detected";

        var connected = _controller.QuadStickConnected;
        QuadDot.Fill = (System.Windows.Media.Brush)FindResource(connected ? "StatusGood" : "StatusDanger");
        QuadText.Text = connected ? "Connected" : "Off";
        QuadText.ToolTip = _controller.QuadStickName;

        // A profile can force the device or the keyboard. Otherwise output follows the connection,
        // with chat going through the keyboard while the device is connected.
        OutputText.Text = profile.Output switch
        {
            OutputPreference.QuadStick => connected ? "QuadStick" : "Profile needs the QuadStick",
            OutputPreference.Keyboard => "Keyboard & mouse (profile setting)",
            _ => connected ? "QuadStick (chat via keyboard)" : "Keyboard & mouse",
        };

        var listening = _controller.Listening;
        var paused = _controller.Paused;
        ListenButton.Content = listening ? "● LISTENING" : "START LISTENING";
        // Falls back to the default button style, looked up by type, when not listening.
        ListenButton.Style = (Style)FindResource(listening ? "BlueButton" : typeof(Button));
        ListenButton.Effect = listening ? (System.Windows.Media.Effects.Effect)FindResource("BlueGlow") : null;

        // Paused wins over listening, which wins over mic off.
        NavStateText.Text = paused ? "PAUSED" : listening ? "LISTENING" : "MIC OFF";
        NavStateDot.Fill = (System.Windows.Media.Brush)FindResource(paused ? "StatusWarn" : listening ? "StatusGood" : "Text3");
        NavStateDot.Effect = listening && !paused
            ? new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(43, 212, 125), BlurRadius = 10, ShadowDepth = 0 }
            : null;
        NavStateCard.BorderBrush = (System.Windows.Media.Brush)FindResource(paused ? "StatusWarn" : listening ? "StrokeHot" : "Stroke");

        NavStateDetail.Text = paused ? "Say \"resume assistant\"" : listening ? _controller.SpeechEngineName ?? "" : "Press Start listening";
        // When the mic is listening and unpaused but the controller reports it silent, a warning
        // and advice replace the card's normal state.
        if (listening && !paused && _controller.MicSilent)
        {
            NavStateText.Text = "NO MIC SOUND";
            NavStateDot.Fill = (System.Windows.Media.Brush)FindResource("StatusWarn");
            NavStateDot.Effect = null;
            NavStateCard.BorderBrush = (System.Windows.Media.Brush)FindResource("StatusWarn");
            NavStateDetail.Text = "Check Windows mic privacy, mute, or the game's exclusive mic mode";
        }

        UpdateGestureList();
    }

    private void UpdatePause()
    {
        var paused = _controller.Paused;
        PauseButton.Content = paused ? "▶ RESUME" : "⏸ PAUSE";
        PauseButton.Style = (Style)FindResource(paused ? "BlueButton" : typeof(Button));
        // Strips any existing prefix before adding one, so repeated pauses never stack "PAUSED - "
        // twice.
        Title = (paused ? "PAUSED - " : "") + Title.Replace("PAUSED - ", "");
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => _controller.TogglePause();

    private void UpdateHeld()
    {
        var held = _controller.Held;
        // Held items are joined with "  +  ". With none, the box shows "nothing" with the plain
        // Stroke border and no glow.
        HeldText.Text = held.Count == 0 ? "nothing" : string.Join("  +  ", held);
        HeldBox.BorderBrush = (System.Windows.Media.Brush)FindResource(held.Count == 0 ? "Stroke" : "PrRed");
        HeldBox.Effect = held.Count == 0 ? null : (System.Windows.Media.Effects.Effect)FindResource("RedGlow");
    }

    private void AddLog(string line)
    {
        // Each line gets a time stamp, and the oldest lines fall off once the count passes
        // MaxLogLines.
        _log.Add($"{DateTime.Now:HH:mm:ss}  {line}");
        while (_log.Count > MaxLogLines)
            _log.RemoveAt(0);

        // Scrolls only the lists on visible pages; Nav_Checked catches the voice page up when it
        // is opened.
        if (PageVoice.Visibility == Visibility.Visible)
            LogList.ScrollIntoView(_log[^1]);

        if (PageDashboard.Visibility == Visibility.Visible)
            DashLog.ScrollIntoView(_log[^1]);
    }

    private void Ui(Action action)
    {
        // Runs inline on the UI thread and otherwise queues asynchronously, so a background caller
        // never waits for the UI.
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.BeginInvoke(action);
    }

    private void Listen_Click(object sender, RoutedEventArgs e)
    {
        // One button toggles listening, based on the controller's current state.
        if (_controller.Listening)
            _controller.StopListening();
        else
            _controller.StartListening();
    }

    private async void ReleaseAll_Click(object sender, RoutedEventArgs e) =>
        await _controller.ReleaseAllAsync();

    /// <summary>Close hides to the tray. Quitting happens through the tray icon.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unless the app is quitting, the close is cancelled and the window hidden, and the app is
        // told the window is now hidden.
        if (!_app.Quitting)
        {
            e.Cancel = true;
            Hide();
            _app.MainHidden();
        }

        base.OnClosing(e);
    }
}
