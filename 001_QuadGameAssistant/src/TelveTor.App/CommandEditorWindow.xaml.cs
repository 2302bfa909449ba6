/*
 * A WPF window for editing the assistant's profiles and the voice commands inside them. Picking a
 * profile first saves the one being left, then fills the settings fields and rebuilds the command
 * list. Picking a command commits the form back to the previous command and then loads the new
 * one. Commit methods validate the form and report problems in the status line. A false result
 * keeps the current selection. The _loading flag tells selection handlers to ignore changes the
 * code makes itself. The _recordTarget, _recordPrefix and _recordBefore fields carry key-recording
 * state from a button click to the next key press.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TelveTor.App.Theme;
using TelveTor.Core.Model;
using TelveTor.Core.Parsing;
using TelveTor.Core.Profiles;
using TelveTor.Core.QuadStick;
using Control = TelveTor.Core.Model.Control;
using MessageBox = System.Windows.MessageBox;
using ProfileModel = TelveTor.Core.Model.Profile;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfKey = System.Windows.Input.Key;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfSlider = System.Windows.Controls.Slider;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace TelveTor.App;

/// <summary>
/// The command editor: create and edit profiles, their voice phrases and what each one presses.
/// Saving writes the profile through the store and refreshes the <see cref="AssistantController"/>'s
/// active profile, so a saved change is live on the next utterance.
/// </summary>
public partial class CommandEditorWindow : Window
{
    /// <summary>
    /// Gives this window its profile store, the foreground process and the active profile. Every
    /// save and delete goes through it.
    /// </summary>
    private readonly AssistantController _controller;

    /// <summary>
    /// The profile being edited. It is null before the first selection and right after a delete.
    /// </summary>
    private ProfileModel? _profile;
    /// <summary>
    /// The command shown in the form. When it is null, CommitCommand has nothing to write and
    /// reports success.
    /// </summary>
    private VoiceCommand? _command;

    // Recording a key, and which text box it goes into.
    private WpfTextBox? _recordTarget;
    /// <summary>
    /// Holds the keys already in the box when a key is being added to a combination. The recorded
    /// key is joined to it with "+".
    /// </summary>
    private string? _recordPrefix;
    private string? _recordBefore;   // what the box held before recording, put back if no key comes
    /// <summary>
    /// Set while code fills controls, so their SelectionChanged handlers do not commit or reload in
    /// the middle of that change.
    /// </summary>
    private bool _loading;

    public CommandEditorWindow(AssistantController controller)
    {
        InitializeComponent();
        WindowTheme.Apply(this);
        _controller = controller;

        // Sorted pad buttons with an empty entry first, so "no pad button" can be chosen.
        PadCombo.ItemsSource = QuadStickCommands.KnownButtons
            .Order()
            .Prepend("")
            .ToList();

        var game = _controller.Foreground?.ProcessName;
        NewForGameButton.Content = game is null ? "+ Profile for current game" : $"+ Profile for {game}";
        // Only offered when a foreground game is known and no stored profile already claims its
        // process.
        NewForGameButton.IsEnabled = game is not null && _controller.Store.ForProcess(game) is null;

        // Reopens on the profile whose name matches the active one. If none matches,
        // RefreshProfiles falls back to the first profile.
        RefreshProfiles(_controller.Store.Profiles.FirstOrDefault(p => p.Name == _controller.ActiveProfile.Name));
    }

    private void RefreshProfiles(ProfileModel? select)
    {
        _loading = true;
        // Clearing and reassigning the source makes the combo re-read the list after profiles are
        // added or removed. Selection is set only after _loading is cleared, so the handler loads
        // the chosen profile.
        ProfileCombo.ItemsSource = null;
        ProfileCombo.ItemsSource = _controller.Store.Profiles;
        _loading = false;
        ProfileCombo.SelectedItem = select ?? _controller.Store.Profiles.FirstOrDefault();
    }

    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Saves the profile being left. On the first selection _profile is null, so SaveCurrent
        // returns true at once.
        if (!SaveCurrent(quiet: true))
        {
            // Stay on the profile whose edit couldn't be saved, so it isn't lost.
            _loading = true;
            ProfileCombo.SelectedItem = _profile;
            _loading = false;
            return;
        }

        _profile = ProfileCombo.SelectedItem as ProfileModel;
        LoadProfileSettings();
        RefreshCommands(_profile?.Commands.FirstOrDefault());
    }

    private void LoadProfileSettings()
    {
        _loading = true;
        ProfileNameBox.Text = _profile?.Name ?? "";
        ProcessesBox.Text = string.Join(", ", _profile?.Processes ?? []);
        // Fallback values shown when no profile is selected.
        ChatKeyBox.Text = _profile?.ChatKey ?? "T";
        ConfidenceSlider.Value = _profile?.MinConfidence ?? 0.60;
        FairPlayCheck.IsChecked = _profile?.FairPlay ?? false;
        HelpersCheck.IsChecked = _profile?.InventoryHelpers ?? false;
        // Written here as well, because setting the slider to the value it already holds raises no
        // ValueChanged.
        ConfidenceLabel.Text = $"How sure before acting: {ConfidenceSlider.Value:P0}";
        _loading = false;
    }

    private void CommitProfileSettings()
    {
        if (_profile is null) return;
        // A blank name box keeps the old name instead of clearing it.
        if (!string.IsNullOrWhiteSpace(ProfileNameBox.Text)) _profile.Name = ProfileNameBox.Text.Trim();
        // Entries are comma-split and trimmed, and a trailing ".exe" is dropped in any case. For
        // example, "Game.EXE, other" becomes ["Game", "other"].
        _profile.Processes = SplitList(ProcessesBox.Text)
            .Select(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p[..^4] : p)
            .ToList();
        _profile.ChatKey = string.IsNullOrWhiteSpace(ChatKeyBox.Text) ? "T" : ChatKeyBox.Text.Trim();
        // Stored to two decimals, so a slider value of 0.6349 is saved as 0.63.
        _profile.MinConfidence = Math.Round(ConfidenceSlider.Value, 2);
        _profile.FairPlay = FairPlayCheck.IsChecked == true;
        _profile.InventoryHelpers = HelpersCheck.IsChecked == true;
    }

    private void NewForGame_Click(object sender, RoutedEventArgs e)
    {
        var game = _controller.Foreground?.ProcessName;
        if (game is null) return;
        // The new profile is named after the process and matched to it. The button is then
        // disabled because the store now finds a profile for that game.
        CreateProfile(new ProfileModel { Name = game, Processes = [game] });
        NewForGameButton.IsEnabled = _controller.Store.ForProcess(game) is null;
    }

    private void NewProfile_Click(object sender, RoutedEventArgs e) =>
        CreateProfile(new ProfileModel { Name = "New game" });

    private void CreateProfile(ProfileModel profile)
    {
        // Saves the current profile first. If that fails, no profile is created.
        if (!SaveCurrent(quiet: true)) return;   // the edit that couldn't be saved stays in front
        // Every new profile starts with one example command that taps the pad's "cross" and the
        // keyboard's Space.
        profile.Commands.Add(new VoiceCommand
        {
            Phrase = "jump",
            Action = new ActionSpec { Type = ActionType.Tap, Control = new Control("cross", "Space") },
        });
        _controller.Store.Profiles.Add(profile);
        // The new profile is written to disk before the list and the active profile are refreshed.
        _controller.Store.Save(profile);
        RefreshProfiles(profile);
        _controller.RefreshActiveProfile();
        Status($"Created profile '{profile.Name}'. Edit the example command or add your own.");
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null) return;
        // The Default profile is protected, whatever the case of its name.
        if (_profile.Name.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            Status("The Default profile holds commands for every game and can't be deleted.");
            return;
        }
        if (MessageBox.Show(this, $"Delete the profile '{_profile.Name}' and all its commands?",
            "Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var path = _profile.SourcePath;
        // The file is removed only when the profile has a path that exists. The in-memory entry is
        // removed either way.
        if (path is not null && File.Exists(path)) File.Delete(path);
        _controller.Store.Profiles.Remove(_profile);
        // Cleared before RefreshProfiles, so the SelectionChanged handler's SaveCurrent finds no
        // profile and does not write the deleted one back.
        _profile = null;
        _command = null;
        RefreshProfiles(null);
        _controller.RefreshActiveProfile();
    }

    private void ConfidenceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // This event can fire while the XAML is still loading, before the label exists.
        if (ConfidenceLabel is not null) ConfidenceLabel.Text = $"How sure before acting: {e.NewValue:P0}";
    }

    // ------------------------------------------------------------ commands ---

    private void RefreshCommands(VoiceCommand? select)
    {
        // Rebuilds the list under _loading, so clearing it does not commit the form to a command.
        _loading = true;
        CommandList.Items.Clear();
        foreach (var command in _profile?.Commands ?? [])
        {
            CommandList.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Content = $"\"{command.Phrase}\"  →  {command.Action.Describe()}",
                Tag = command,
                Padding = new Thickness(6, 8, 6, 8),
            });
        }
        _loading = false;

        // Finds the item whose Tag is the same command object. If there is none, LoadCommand(null)
        // empties and disables the form.
        var item = CommandList.Items.Cast<System.Windows.Controls.ListBoxItem>().FirstOrDefault(i => i.Tag == select);
        if (item is not null) CommandList.SelectedItem = item;
        else LoadCommand(null);
    }

    private void CommandList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Commits the form to the command being left before the newly selected one is loaded.
        if (!CommitCommand())
        {
            // Stay on the command whose edit couldn't be committed, so the list matches the form.
            _loading = true;
            CommandList.SelectedItem = CommandList.Items.Cast<System.Windows.Controls.ListBoxItem>().FirstOrDefault(i => i.Tag == _command);
            _loading = false;
            return;
        }
        LoadCommand((CommandList.SelectedItem as System.Windows.Controls.ListBoxItem)?.Tag as VoiceCommand);
    }

    private void AddCommand_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null) return;
        if (!CommitCommand()) return;
        // A placeholder with no key. Committing it fails until a key or pad button is picked.
        // Focus and selection let the user type the phrase straight over it.
        var command = new VoiceCommand { Phrase = "new command", Action = new ActionSpec { Type = ActionType.Tap } };
        _profile.Commands.Add(command);
        RefreshCommands(command);
        PhraseBox.Focus();
        PhraseBox.SelectAll();
    }

    private void DeleteCommand_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null || _command is null) return;
        var index = _profile.Commands.IndexOf(_command);
        _profile.Commands.Remove(_command);
        _command = null;
        // Selects the command just before the deleted one. Deleting index 3 selects the new index
        // 2, and deleting index 0 selects the new first command. An empty list clears the form.
        // _command is nulled first, so the deleted command is not committed.
        RefreshCommands(_profile.Commands.ElementAtOrDefault(Math.Max(0, index - 1)));
    }

    private void LoadCommand(VoiceCommand? cmd)
    {
        _command = cmd;
        DetailPanel.IsEnabled = cmd is not null;
        _loading = true;

        // With no command, a fresh ActionSpec supplies the default values shown in the fields.
        var action = cmd?.Action ?? new ActionSpec();
        PhraseBox.Text = cmd?.Phrase ?? "";
        AlternativesBox.Text = string.Join(", ", cmd?.Alternatives ?? []);
        StopPhrasesBox.Text = string.Join(", ", cmd?.StopPhrases ?? []);
        GroupBox.Text = cmd?.Group ?? "";
        // Options are shown one per line as "name: a, b", which is the form ParseOptions reads
        // back.
        OptionsBox.Text = string.Join(Environment.NewLine, cmd?.Options.Select(o => $"{o.Key}: {string.Join(", ", o.Value)}") ?? []);

        // Any type outside these five is edited as raw JSON in the advanced panel. The combo item
        // is found by its Tag.
        var tag = action.Type switch
        {
            ActionType.Tap => "tap",
            ActionType.Hold => "hold",
            ActionType.Toggle => "toggle",
            ActionType.Repeat => "repeat",
            ActionType.Chat => "chat",
            _ => "advanced",
        };
        ActionCombo.SelectedItem = ActionCombo.Items.Cast<System.Windows.Controls.ComboBoxItem>()
            .First(i => (string?)i.Tag == tag);

        KeyBox.Text = action.Control?.Key ?? "";
        PadCombo.Text = action.Control?.Pad ?? "";
        CountBox.Text = action.Count.ToString();
        IntervalBox.Text = action.IntervalMs.ToString();
        DurationBox.Text = action.DurationMs.ToString();
        ChatTextBox.Text = action.Text ?? "";
        SendCheck.IsChecked = action.Send;
        // The JSON box always reflects the current action, so switching to Advanced starts from
        // what the form shows.
        AdvancedBox.Text = JsonSerializer.Serialize(action, ProfileStore.JsonOptions);

        _loading = false;
        // Runs after _loading is cleared, so the panels match the loaded action type.
        UpdatePanels();
    }

    /// <summary>Writes the form back to the selected command. Returns false if it can't be done yet.</summary>
    private bool CommitCommand()
    {
        // Ends any unfinished recording first, so the "press a key…" prompt is put back to the old
        // text rather than saved as a key.
        CancelRecording();
        if (_command is null) return true;
        var phrase = PhraseBox.Text.Trim();
        if (phrase.Length == 0)
        {
            Status("Every command needs a phrase.");
            return false;
        }

        ActionSpec action;
        var tag = (string)((System.Windows.Controls.ComboBoxItem)ActionCombo.SelectedItem).Tag;
        if (tag == "advanced")
        {
            try
            {
                // JSON that reads as null gives a default ActionSpec. A parse error keeps the user
                // on this command.
                action = JsonSerializer.Deserialize<ActionSpec>(AdvancedBox.Text, ProfileStore.JsonOptions)
                         ?? new ActionSpec();
            }
            catch (JsonException ex)
            {
                Status($"The advanced action isn't valid JSON: {ex.Message}");
                return false;
            }
        }
        else
        {
            var key = KeyBox.Text.Trim();
            var pad = PadCombo.Text.Trim();
            action = new ActionSpec
            {
                Type = tag switch
                {
                    "tap" => ActionType.Tap,
                    "hold" => ActionType.Hold,
                    "toggle" => ActionType.Toggle,
                    "repeat" => ActionType.Repeat,
                    _ => ActionType.Chat,
                },
                Control = tag == "chat" || (key.Length == 0 && pad.Length == 0)
                    ? null
                    : new Control(pad.Length > 0 ? pad : null, key.Length > 0 ? key : null),
                Count = ParseInt(CountBox.Text, 1),
                IntervalMs = ParseInt(IntervalBox.Text, 120),
                DurationMs = ParseInt(DurationBox.Text, 0),
                Text = tag == "chat" ? ChatTextBox.Text : null,
                Send = SendCheck.IsChecked == true,
            };
            if (tag != "chat" && action.Control is null)
            {
                Status("Pick a key or mouse button for this command.");
                return false;
            }
            if (tag == "chat" && string.IsNullOrWhiteSpace(action.Text))
            {
                Status("Enter the text to type in chat.");
                return false;
            }
        }

        _command.Phrase = phrase;
        _command.Alternatives = SplitList(AlternativesBox.Text);
        _command.StopPhrases = SplitList(StopPhrasesBox.Text);
        // Groups are trimmed and lower-cased, so " Weapons " is stored as "weapons".
        _command.Group = string.IsNullOrWhiteSpace(GroupBox.Text) ? null : GroupBox.Text.Trim().ToLowerInvariant();
        _command.Options = ParseOptions(OptionsBox.Text);
        _command.Action = action;

        // Relabels the existing list item rather than rebuilding the list, so the current
        // selection is not disturbed.
        var item = CommandList.Items.Cast<System.Windows.Controls.ListBoxItem>().FirstOrDefault(i => i.Tag == _command);
        if (item is not null) item.Content = $"\"{_command.Phrase}\"  →  {_command.Action.Describe()}";
        return true;
    }

    private void ActionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        UpdatePanels();
    }

    private void UpdatePanels()
    {
        // Defaults to "tap" when nothing is selected.
        var tag = (ActionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "tap";
        KeyPanel.Visibility = Show(tag is "tap" or "hold" or "toggle" or "repeat");
        RepeatPanel.Visibility = Show(tag == "repeat");
        // Toggle has no press length, so the duration field appears only for tap, hold and repeat.
        DurationPanel.Visibility = Show(tag is "tap" or "hold" or "repeat");
        DurationLabel.Text = tag == "hold"
            ? "Let go automatically after (milliseconds, 0 = only when I say stop)"
            : "Press length (milliseconds, 0 = default)";
        ChatPanel.Visibility = Show(tag == "chat");
        AdvancedPanel.Visibility = Show(tag == "advanced");
    }

    // ------------------------------------------------- recording the key ----

    private void RecordKey_Click(object sender, RoutedEventArgs e) => StartRecording(KeyBox);

    private void AddKey_Click(object sender, RoutedEventArgs e)
    {
        var current = KeyBox.Text.Trim();
        StartRecording(KeyBox);
        // The box text is captured before StartRecording replaces it with the prompt. A leftover
        // prompt is not treated as a key. With "LeftCtrl" in the box, pressing C gives
        // "LeftCtrl+C".
        _recordPrefix = current.Length > 0 && current != "press a key…" ? current : null;
        if (_recordPrefix is not null) KeyBox.Text = $"{_recordPrefix}+ press a key…";
    }

    private void RecordChatKey_Click(object sender, RoutedEventArgs e) => StartRecording(ChatKeyBox);

    private void StartRecording(WpfTextBox target)
    {
        // Ends any earlier recording so its box gets its text back before a new target is taken.
        CancelRecording();
        _recordTarget = target;
        _recordPrefix = null;
        _recordBefore = target.Text;
        target.Text = "press a key…";
        Status("Press the key you want to use.");
        Focus(); // makes sure our window receives the next key
    }

    private void Window_PreviewKeyDown(object sender, WpfKeyEventArgs e)
    {
        if (_recordTarget is null) return;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = WpfKeyName(e.Key == WpfKey.System ? e.SystemKey : e.Key);
        // Keys with no name here are ignored, and recording goes on waiting.
        if (key is null) return;

        _recordTarget.Text = _recordPrefix is null ? key : $"{_recordPrefix}+{key}";
        Status($"Recorded {_recordTarget.Text}.");
        _recordTarget = null;
        _recordPrefix = null;
        // Marking the key handled keeps it from reaching the focused control, such as typing into
        // a box or Tab moving focus.
        e.Handled = true;
    }

    /// <summary>Ends a recording that got no key: the box gets back what it held, so the prompt is never saved.</summary>
    private void CancelRecording()
    {
        // Puts back the text saved when recording began, replacing the prompt.
        if (_recordTarget is not null) _recordTarget.Text = _recordBefore;
        _recordTarget = null;
        _recordPrefix = null;
    }

    private void MouseButton_Click(object sender, RoutedEventArgs e)
    {
        var key = (string)((WpfButton)sender).Tag;
        if (_recordTarget != KeyBox) CancelRecording();   // a mouse button is the command's key, never the chat key
        // While adding to a combination in KeyBox, the mouse button is appended to the prefix.
        // Otherwise it replaces the key outright.
        KeyBox.Text = _recordTarget == KeyBox && _recordPrefix is not null ? $"{_recordPrefix}+{key}" : key;
        _recordTarget = null;
        _recordPrefix = null;
    }

    /// <summary>
    /// Relies on each range being contiguous in the Key enum. D7 becomes "7" and NumPad3 becomes
    /// "Numpad3". Letters and F-keys keep their enum names. Keys not listed return null.
    /// </summary>
    private static string? WpfKeyName(WpfKey key) => key switch
    {
        >= WpfKey.A and <= WpfKey.Z => key.ToString(),
        >= WpfKey.D0 and <= WpfKey.D9 => ((int)key - (int)WpfKey.D0).ToString(),
        >= WpfKey.F1 and <= WpfKey.F24 => key.ToString(),
        >= WpfKey.NumPad0 and <= WpfKey.NumPad9 => $"Numpad{(int)key - (int)WpfKey.NumPad0}",
        WpfKey.LeftShift => "LeftShift",
        WpfKey.RightShift => "RightShift",
        WpfKey.LeftCtrl => "LeftCtrl",
        WpfKey.RightCtrl => "RightCtrl",
        WpfKey.LeftAlt => "LeftAlt",
        WpfKey.RightAlt => "RightAlt",
        WpfKey.Space => "Space",
        WpfKey.Return => "Enter",
        WpfKey.Escape => "Escape",
        WpfKey.Tab => "Tab",
        WpfKey.Back => "Backspace",
        WpfKey.Delete => "Delete",
        WpfKey.Insert => "Insert",
        WpfKey.Home => "Home",
        WpfKey.End => "End",
        WpfKey.PageUp => "PageUp",
        WpfKey.PageDown => "PageDown",
        WpfKey.Left => "Left",
        WpfKey.Up => "Up",
        WpfKey.Right => "Right",
        WpfKey.Down => "Down",
        WpfKey.CapsLock => "CapsLock",
        WpfKey.OemMinus => "Minus",
        WpfKey.OemPlus => "Equals",
        WpfKey.OemComma => "Comma",
        WpfKey.OemPeriod => "Period",
        WpfKey.OemQuestion => "Slash",
        WpfKey.OemSemicolon => "Semicolon",
        WpfKey.OemQuotes => "Quote",
        WpfKey.OemOpenBrackets => "LeftBracket",
        WpfKey.OemCloseBrackets => "RightBracket",
        WpfKey.OemPipe => "Backslash",
        WpfKey.OemTilde => "Grave",
        _ => null,
    };

    // --------------------------------------------------------------- save ---

    private void Save_Click(object sender, RoutedEventArgs e) => SaveCurrent(quiet: false);

    /// <returns>True if everything was committed and written.</returns>
    private bool SaveCurrent(bool quiet)
    {
        // With no profile selected there is nothing to save, and the caller may proceed.
        if (_profile is null) return true;
        if (!CommitCommand()) return false;
        // Profile settings are committed only after the command passes, so a bad command stops the
        // whole save.
        CommitProfileSettings();
        try
        {
            // Write errors are shown in the status line and reported as failure, not thrown.
            _controller.Store.Save(_profile);
        }
        catch (Exception ex)
        {
            Status($"Couldn't save: {ex.Message}");
            return false;
        }
        _controller.RefreshActiveProfile();
        if (!quiet)
        {
            // Validation issues do not block the save. They are reported only on an explicit save.
            var issues = ProfileStore.Validate(_profile).ToList();
            Status(issues.Count == 0 ? "Saved. Commands are live now." : $"Saved, but check: {string.Join("; ", issues)}");
            // The profile name may have changed, so refresh its entry in the list.
            ProfileCombo.Items.Refresh();
        }
        return true;
    }

    private async void Try_Click(object sender, RoutedEventArgs e)
    {
        // Saves first, so the command that runs is the one now in the form.
        if (_command is null || !SaveCurrent(quiet: true)) return;

        // Let the user switch to their game so the action lands where it should.
        var phrase = string.Join(' ', CommandMatcher.Tokenize(_command.Phrase).Select(t =>
            !(t.StartsWith('{') && t.EndsWith('}'))
                ? t
                : _command.Options.TryGetValue(t[1..^1], out var values) && values.Count > 0
                    ? values[0]
                    : "one"));

        TryButton.IsEnabled = false;
        // A three-second countdown, one status update per second.
        for (var i = 3; i > 0; i--)
        {
            Status($"Switch to your game… running \"{phrase}\" in {i}");
            await Task.Delay(1000);
        }
        // _profile is checked again after the wait, and a false result is reported as not
        // understood.
        var ran = _profile is not null && await _controller.TryCommandAsync(_profile, phrase);
        Status(ran ? $"Ran \"{phrase}\". Say \"stop\" or press Release All to let go of held keys."
                   : $"\"{phrase}\" wasn't understood.");
        TryButton.IsEnabled = true;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Don't lose an edit made in the box while switching windows.
        if (!SaveCurrent(quiet: true) &&
            MessageBox.Show(this, "Some changes couldn't be saved. Close anyway?", "Voice Commands",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
        }
    }

    private void Status(string text) => StatusText.Text = text;

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// "-5", "" or "abc" all give the fallback. Zero is accepted.
    /// </summary>
    private static int ParseInt(string text, int fallback) =>
        int.TryParse(text.Trim(), out var n) && n >= 0 ? n : fallback;

    /// <summary>
    /// Splits on commas, trims entries and drops empty ones, so " a, ,b " gives ["a", "b"].
    /// </summary>
    private static List<string> SplitList(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Parses "{name}: one, two" lines into the option map.</summary>
    private static Dictionary<string, List<string>> ParseOptions(string text)
    {
        // Text is split on '\n' with trimming, which also strips the '\r' of Windows line ends.
        // Lines without a colon, or starting with one, are skipped. Braces are removed from the
        // name, so "{slot}: one, two" maps slot to [one, two]. A later line with the same name
        // overwrites an earlier one. A name with no values is dropped.
        var result = new Dictionary<string, List<string>>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var values = SplitList(line[(colon + 1)..]);
            if (values.Count > 0) result[line[..colon].Trim().Trim('{', '}')] = values;
        }
        return result;
    }
}
