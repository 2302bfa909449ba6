/*
 * Turns matched voice commands into key and button presses, holds, pointer clicks, stick moves,
 * QuadStick commands and chat typing, each sent on a connected output that can carry it.
 * ExecuteAsync runs the matches in order: stop, hold and release matches take their own paths, and
 * the rest go through RunAsync, which switches on the action type and calls itself for each step
 * of a sequence. Held controls are kept in _held by control id, and background repeats and click
 * runs in _running by owning command; both are guarded by _lock and emptied together by
 * StopAllAsync. Each action runs under the current _stopAll token, which a stop cancels and
 * replaces. Screen knowledge comes through the SeeSlots, ItemsIn and TeachItem delegates, and the
 * profile's stored slot layouts are used when no live reading exists.
 */
using TelveTor.Core.Model;
using TelveTor.Core.Output;
using TelveTor.Core.Parsing;
using TelveTor.Core.QuadStick;
using TelveTor.Core.Vision;

namespace TelveTor.Core.Engine;

/// <summary>
/// Runs commands. Holds last until released. Repeats and slot clicks run on background
/// tasks; "stop everything" cancels them and releases every held control.
/// </summary>
public sealed class ActionEngine
{
    /// <summary>
    /// Copied into a list once, at construction. Its order is the order Pick and every
    /// FirstOrDefault lookup in this class try outputs in.
    /// </summary>
    private readonly IReadOnlyList<IControlOutput> _outputs;
    /// <summary>
    /// Guards _held, _running and the swap of _stopAll. C# forbids await inside a lock, so every
    /// output call is made after the lock is left.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by control id, or "stick:&lt;name&gt;" for stick holds, so each control has at most
    /// one entry. Pressing an id that is already held adds nothing.
    /// </summary>
    private readonly Dictionary<string, Held> _held = new();
    /// <summary>
    /// Holds at most one background job per command: Track cancels the job a command already has
    /// before storing its new one.
    /// </summary>
    private readonly Dictionary<VoiceCommand, CancellationTokenSource> _running = new();
    /// <summary>
    /// Replaced rather than reset on each stop, so tokens handed out before the stop stay cancelled
    /// and commands started afterwards get a live token.
    /// </summary>
    private CancellationTokenSource _stopAll = new();

    /// <summary>Survey of the screen — region names found on it.</summary>
    public Func<CancellationToken, Task<LiveSlots?>>? SeeSlots { get; set; }

    /// <summary>True while the screen reader is producing frames.</summary>
    public Func<bool>? ScreenReadingWorks { get; set; }

    /// <summary>
    /// Only the outputs are fixed here. The profile can be swapped later through the Profile
    /// setter.
    /// </summary>
    public ActionEngine(IEnumerable<IControlOutput> outputs, Profile profile)
    {
        _outputs = outputs.ToList();
        Profile = profile;
    }

    /// <summary>
    /// Read afresh by every command, so a new profile changes output preference, fair-play limits,
    /// slot layouts and chat timing from the next action on.
    /// </summary>
    public Profile Profile { get; set; }

    /// <summary>A box is on screen only if its slots read as filled. Without a reading the
    /// safe answer is that nothing is open.</summary>
    private async Task<bool> RegionOnScreen(string region, CancellationToken ct)
    {
        // An empty requirement means the action needs no window, so the check passes.
        if (region.Length == 0)
        {
            return true;
        }
        // With no SeeSlots delegate there is no live reading, and live stays null.
        LiveSlots? live = SeeSlots == null ? null : await SeeSlots(ct);
        // Live regions are searched when there is a reading, otherwise the profile's stored
        // layout. Names are matched ignoring case.
        SlotRegion? layout = (live?.Regions ?? Profile.Slots).FirstOrDefault(r =>
            r.Name.Equals(region, StringComparison.OrdinalIgnoreCase));
        // A region that neither the screen nor the profile knows counts as not open.
        if (layout == null)
        {
            return false;
        }
        // The region's slot numbers: First 10 and Count 4 give 10, 11, 12 and 13.
        IEnumerable<int> cells = Enumerable.Range(layout.First, layout.Count);
        bool reading = (ScreenReadingWorks?.Invoke() ?? false) || live != null;
        // True only when a live reading exists and at least one of the region's slots is in its
        // Occupied set. With no reading the answer is false.
        return reading && live != null && cells.Any(live.Occupied.Contains);
    }

    /// <summary>Where the pointer is right now, but only if it is on the loot side of the inventory.</summary>
    private (double X, double Y)? PointerOnLootSide(LiveSlots? live)
    {
        (double X, double Y)? pointer = _outputs.FirstOrDefault(x => x.IsReady && x.CanClickAt)?.PointerInWindow();
        // Null when no ready output can click at a position or when that output reports no pointer
        // position.
        if (pointer is not var (px, py))
        {
            return null;
        }
        // Looks at the live inventory first, then the stored one. Wheel regions are skipped, so
        // only a grid panel can set the divide.
        SlotRegion? inv = (live?.Regions ?? Profile.Slots).FirstOrDefault(r =>
            r.Name.Equals("inventory", StringComparison.OrdinalIgnoreCase) && r.Wheel == null);
        // Middle of the inventory's last column divides it from the loot panel.
        double divide = inv == null ? 0.64 : inv.Grid.Left + (inv.Grid.Columns - 0.5) * inv.Grid.ColumnStep;
        // With Left 0.1, 5 columns and ColumnStep 0.1, the divide is 0.1 + 4.5 × 0.1 = 0.55.
        // Without an inventory layout the fixed 0.64 is used, and only a pointer strictly right of
        // the divide is returned.
        return px > divide ? (px, py) : null;
    }

    /// <summary>Slot centres from the pointer onward: right up to the allowed width, then down.</summary>
    private async Task<List<(double X, double Y)>> PointerScan(ActionSpec a, (double X, double Y) pointer, CancellationToken ct)
    {
        // Takes a fresh reading, because the panel may have changed since the command was heard.
        LiveSlots? live = SeeSlots == null ? null : await SeeSlots(ct);
        // Only a live region allows the slot-by-slot scan. The region name defaults to "loot" when
        // the action gives no text.
        SlotRegion? region = live?.Regions.FirstOrDefault(r =>
            r.Name.Equals(a.Text ?? "loot", StringComparison.OrdinalIgnoreCase) && r.Wheel == null);
        // Clamped to at least one column, so a MaxAcross of zero or less still clicks one column.
        int across = Math.Max(1, a.MaxAcross);
        List<(double X, double Y)> points = [];
        if (region != null)
        {
            ClickGridSpec g = region.Grid;
            // Nearest column to the pointer: X 0.47 with Left 0.4 and ColumnStep 0.05 gives
            // round(1.4) = 1.
            int firstColumn = (int)Math.Round((pointer.X - g.Left) / g.ColumnStep);
            int firstRow = (int)Math.Round((pointer.Y - g.Top) / g.RowStep);
            // The pointer's nearest slot lies outside the grid.
            if (firstColumn < 0 || firstColumn >= g.Columns || firstRow < 0 || firstRow >= g.Rows)
            {
                // More than one column step left of the panel returns null. The ClickGrid branch
                // reads null as "no scan" and falls back to clicking the grid.
                if (pointer.X < g.Left - g.ColumnStep)
                {
                    return null!; // not this panel at all
                }
                // Up to one slot beyond the panel's left edge still counts: clamp onto the panel.
                firstColumn = Math.Clamp(firstColumn, 0, g.Columns - 1);
                // A pointer right of, above or below the panel is clamped as well. Only the
                // far-left case gives up.
                firstRow = Math.Clamp(firstRow, 0, g.Rows - 1);
            }
            // Every row from the start row down is scanned, each from firstColumn up to across
            // columns wide. With firstColumn 2 and across 3 on a 4-column grid, only columns 2 and
            // 3 are scanned.
            for (int row = firstRow; row < g.Rows; row++)
            {
                for (int col = firstColumn; col < Math.Min(g.Columns, firstColumn + across); col++)
                {
                    // Slots are numbered row by row from region.First, and empty ones are skipped.
                    // live is non-null here because region was taken from it.
                    if (!live!.Occupied.Contains(region.First + row * g.Columns + col))
                    {
                        continue;
                    }
                    // Clicks land on computed slot centres, not on the pointer itself.
                    points.Add((g.Left + col * g.ColumnStep, g.Top + row * g.RowStep));
                }
            }
            // May be an empty list. The caller only runs a scan that has at least one point.
            return points;
        }
        // Without a live region, the blind scan below runs only when the pointer is on the loot
        // side of the inventory.
        if (PointerOnLootSide(live) == null)
        {
            return null!; // no reading, or not a panel the profile describes
        }
        // Spacing comes from a matching live or stored region, otherwise from the action's own
        // grid, which may be null.
        ClickGridSpec grid = (live?.Regions ?? Profile.Slots)
            .FirstOrDefault(r => r.Name.Equals(a.Text ?? "loot", StringComparison.OrdinalIgnoreCase) && r.Wheel == null)
            ?.Grid ?? a.Grid!;
        // Non-positive steps would repeat or walk backwards over the same spot, so they give no
        // scan.
        if (grid == null || grid.ColumnStep <= 0 || grid.RowStep <= 0)
        {
            return null!;
        }
        // The blind scan covers at most 4 rows and across columns, offset from the pointer and
        // stopping before 0.97 down and 0.99 across. Pointer Y 0.9 with RowStep 0.05 gives rows at
        // 0.90 and 0.95 only. With no reading, occupancy is not checked.
        for (int row = 0; row < 4 && pointer.Y + row * grid.RowStep < 0.97; row++)
        {
            for (int col = 0; col < across && pointer.X + col * grid.ColumnStep < 0.99; col++)
            {
                points.Add((pointer.X + col * grid.ColumnStep, pointer.Y + row * grid.RowStep));
            }
        }
        return points;
    }

    /// <summary>Look at a region and say what is on each of its slots.</summary>
    public Func<IReadOnlyCollection<int>, CancellationToken, Task<IReadOnlyDictionary<int, string>>>? ItemsIn { get; set; }

    /// <summary>Open the inventory, read it, learn what is in <paramref name="slot"/>, close it.</summary>
    public Func<int, string, CancellationToken, Task<string>>? TeachItem { get; set; }
    /// <summary>Something the user should hear.</summary>
    public event Action<string>? Spoken;

    /// <summary>Logs a message and speaks it.</summary>
    private void Hint(string message)
    {
        // The same text goes to both events, so the log and speech always agree.
        Log?.Invoke(message);
        Spoken?.Invoke(message);
    }

    /// <summary>What is on screen right now: the saved slot grids, with every region this
    /// screen has shown instead of its stored offsets.</summary>
    private async Task<IReadOnlyList<SlotRegion>> SlotsNow(CancellationToken ct)
    {
        // Takes a fresh reading each time, so the positions match the current screen.
        LiveSlots? live = SeeSlots == null ? null : await SeeSlots(ct);
        if (live == null)
        {
            // With no reading, the stored layout is used unchanged.
            return Profile.Slots;
        }
        // Live regions come first, followed by stored regions whose names were not seen live. A
        // live region therefore replaces a stored one of the same name, and the others remain.
        return live.Regions
            .Concat(Profile.Slots.Where(p => !live.Regions.Any(r => r.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))))
            .ToList();
    }

    public event Action<string>? Log;
    /// <summary>
    /// Raised after presses, releases and stops that change the held list, and after every stop
    /// even if nothing was held.
    /// </summary>
    public event Action? HeldChanged;
    /// <summary>
    /// Carries a command's Numbers text, an action's text (default "toggle"), or "hide" after a
    /// wheel pick.
    /// </summary>
    public event Action<string>? NumbersRequested;
    public event Action<string>? CameraRequested;

    /// <summary>The pose that is holding right now, if one is — so other commands can be limited to it.</summary>
    public VoiceCommand? ModeHeld
    {
        // Returns the owner of the first exclusive hold found. With several exclusive holds, which
        // one is returned follows the dictionary's enumeration order.
        get { lock (_lock) return _held.Values.FirstOrDefault(h => h.Owner.Exclusive)?.Owner; }
    }

    /// <summary>
    /// While an exclusive pose is held, only stop-all and a release of that same command pass
    /// through, and every other match is dropped.
    /// </summary>
    public IReadOnlyList<CommandMatch> AllowedInMode(IReadOnlyList<CommandMatch> matches)
    {
        VoiceCommand? mode = ModeHeld;
        if (mode == null)
        {
            return matches; // nothing is held — every command is there to be asked for
        }
        // The command must be the very instance that holds the pose, not just an equal one.
        return matches.Where(m => m.Kind == MatchKind.StopAll
            || (m.Kind == MatchKind.ReleaseCommand && ReferenceEquals(m.Command, mode))).ToList();
    }

    public IReadOnlyList<string> HeldControls
    {
        // A snapshot copied under the lock, so callers can enumerate it while holds change.
        get { lock (_lock) return _held.Values.Select(h => h.Label).ToList(); }
    }

    public bool IsBusy
    {
        // True while anything is held or any background repeat or click run is still tracked.
        get { lock (_lock) return _held.Count > 0 || _running.Count > 0; }
    }

    /// <summary>
    /// Matches run one after another, each awaited. A cancellation ends that match quietly and any
    /// other exception is logged, so the remaining matches still run.
    /// </summary>
    public async Task ExecuteAsync(IReadOnlyList<CommandMatch> matches)
    {
        foreach (CommandMatch m in matches)
        {
            try
            {
                switch (m.Kind)
                {
                    case MatchKind.StopAll:
                        // A spoken stop also sweeps outputs that support it.
                        await StopAllAsync(sweep: true);
                        continue;
                    // A hold match with a control presses it with no timer, then releases the
                    // other members of its group, so holding one direction lets go of the others.
                    case MatchKind.HoldCommand when m.Command!.Action.Control != null:
                        CancellationToken holdToken;
                        lock (_lock)
                        {
                            // The token is read under the lock because StopAllAsync swaps _stopAll
                            // under the same lock.
                            holdToken = _stopAll.Token;
                        }
                        var (heldControl, heldOutput) = Resolve(m.Command.Action, m.Slots);
                        await PressHeld(heldControl, heldOutput, m.Command, holdToken);
                        await ReleaseGroupAsync(m.Command);
                        continue;
                    case MatchKind.ReleaseCommand:
                        await ReleaseCommandAsync(m.Command!);
                        continue;
                    // A hold match whose action has no control does nothing.
                    case MatchKind.HoldCommand:
                        continue;
                }
                // The fair-play check applies only to matches that reach this point. Stop, hold
                // and release matches have already continued.
                if (Profile.FairPlay)
                {
                    string? refused = FairPlay.Blocked(m.Command!.Action, Profile.InventoryHelpers);
                    if (refused != null)
                    {
                        Log?.Invoke($"Skipped '{m.Command.Phrase}': {refused}");
                        continue;
                    }
                }
                CancellationToken token;
                lock (_lock)
                {
                    token = _stopAll.Token;
                }
                // For repeats and click runs this returns once the background job has started, not
                // when it finishes.
                await RunAsync(m.Command!.Action, m.Slots, m.Command, token);
                // The numbers request is raised after the action has run, or after its background
                // job has started.
                if (m.Command.Numbers != null)
                {
                    NumbersRequested?.Invoke(m.Command.Numbers);
                }
                // Running a grouped command releases the other commands of its group, so the
                // newest member replaces them.
                await ReleaseGroupAsync(m.Command);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The message names the whole match, and the loop then goes on to the next match.
                Log?.Invoke($"Error running '{m}': {ex.Message}");
            }
        }
    }

    public async Task StopAllAsync(bool sweep = false)
    {
        CancellationTokenSource stopped;
        List<CancellationTokenSource> running;
        lock (_lock)
        {
            // Swapping the source under the lock means every command started after this point gets
            // a fresh, uncancelled token.
            stopped = _stopAll;
            _stopAll = new CancellationTokenSource();
            running = _running.Values.ToList();
            _running.Clear();
            // Entries are dropped without calling each Release. Letting go is left to every
            // output's ReleaseAllAsync below, stick holds included.
            _held.Clear();
        }
        // Cancel runs registered callbacks synchronously, so it is called only after the lock has
        // been left.
        stopped.Cancel();
        foreach (CancellationTokenSource cts in running)
        {
            cts.Cancel();
        }
        // Stays true only if every output released without throwing. One failure does not stop the
        // other outputs from being tried.
        bool released = true;
        foreach (IControlOutput output in _outputs)
        {
            try
            {
                await output.ReleaseAllAsync();
                // Sweeping happens only when asked for and only on outputs that implement
                // ISweepable.
                if (sweep && output is ISweepable sweepable)
                {
                    sweepable.Sweep();
                }
            }
            catch (Exception ex)
            {
                released = false;
                Log?.Invoke($"Couldn't release everything on {output.Kind}: {ex.Message}");
            }
        }
        Log?.Invoke(released ? "Released everything" : "Released what could be let go");
        HeldChanged?.Invoke();
    }

    public async Task ReleaseCommandAsync(VoiceCommand command)
    {
        List<Held> mine;
        bool wasRunning;
        lock (_lock)
        {
            // A background job of this command is cancelled and forgotten in the same locked step
            // that collects its holds.
            wasRunning = _running.Remove(command, out CancellationTokenSource? cts);
            if (wasRunning)
            {
                cts!.Cancel();
            }
            // Every held entry owned by this command, compared with ==.
            mine = _held.Values.Where(h => h.Owner == command).ToList();
            foreach (Held held in mine)
            {
                _held.Remove(held.Id);
            }
        }
        // Nothing was held by this phrase — it may belong to a group (e.g. "left" belongs
        // to the "move" group), in which case the whole group is released.
        if (!wasRunning && mine.Count == 0 && !string.IsNullOrWhiteSpace(command.Group))
        {
            await ReleaseGroupAsync(command);
            return;
        }
        // Each release is awaited outside the lock, after its entry is already gone from _held.
        foreach (Held held in mine)
        {
            await held.Release();
        }
        // Logged even when the command held and ran nothing and has no group.
        Log?.Invoke($"Released '{command.Phrase}'");
        HeldChanged?.Invoke();
    }

    private async Task ReleaseGroupAsync(VoiceCommand command)
    {
        // Commands without a group have nothing to release.
        if (string.IsNullOrWhiteSpace(command.Group))
        {
            return;
        }
        List<VoiceCommand> others;
        lock (_lock)
        {
            // Gathers owners of holds and running jobs in the same group, ignoring case and
            // leaving out this command. Distinct makes sure each one is released once.
            others = _held.Values.Select(h => h.Owner)
                .Concat(_running.Keys)
                .Where(c => c != command && string.Equals(c.Group, command.Group, StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();
        }
        foreach (VoiceCommand other in others)
        {
            // Each other member is released by phrase, which cancels its job and lets go of its
            // controls.
            await ReleaseCommandAsync(other);
        }
    }

    private async Task RunAsync(ActionSpec a, IReadOnlyDictionary<string, string> slots, VoiceCommand owner, CancellationToken ct)
    {
        // A command queued behind a stop ends here before touching any output.
        ct.ThrowIfCancellationRequested();
        // A press that needs a window open is refused outright when that window is not on screen.
        if (!string.IsNullOrEmpty(a.Requires) && !await RegionOnScreen(a.Requires, ct))
        {
            // The loot box gets its own spoken advice. Any other window is named in the message.
            Hint(a.Requires.Equals("loot", StringComparison.OrdinalIgnoreCase)
                ? "No box open. Open one first, then say collect."
                : $"The {a.Requires} isn't open.");
            return;
        }
        switch (a.Type)
        {
            case ActionType.Tap:
            {
                var (control, output) = Resolve(a, slots);
                // The tap is awaited, so the log line follows the finished press.
                await output.TapAsync(control, a.DurationMs, ct);
                Log?.Invoke($"Tap {control.NameFor(output.Kind)}");
                break;
            }
            case ActionType.Hold:
            {
                var (control, output) = Resolve(a, slots);
                // The hold is timed only when a duration is given. A later untimed hold of the
                // same control makes it permanent.
                await PressHeld(control, output, owner, ct, timed: a.DurationMs > 0);
                if (a.DurationMs > 0)
                {
                    // Fire-and-forget timer: with DurationMs 500, the control is released after
                    // half a second unless it was made permanent in the meantime.
                    _ = ReleaseLater(control, owner, a.DurationMs, ct);
                }
                break;
            }
            case ActionType.Release:
            {
                // Only the control id matters. Whichever output pressed it is reached through the
                // stored release.
                var (control, _) = Resolve(a, slots);
                await ReleaseControl(control.Id);
                break;
            }
            case ActionType.Toggle:
            {
                var (control, output) = Resolve(a, slots);
                bool wasHeld;
                lock (_lock)
                {
                    // Held means let go, and not held means press and hold with no timer.
                    wasHeld = _held.ContainsKey(control.Id);
                }
                if (wasHeld)
                {
                    await ReleaseControl(control.Id);
                }
                else
                {
                    await PressHeld(control, output, owner, ct);
                }
                break;
            }
            case ActionType.Repeat:
            {
                var (control, output) = Resolve(a, slots);
                // Saying the same repeat again cancels the one already running for that command.
                CancellationTokenSource cts = Track(owner, ct);
                // The loop runs on the thread pool, so RunAsync returns at once and the command
                // stays cancellable by stop or release.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Count 0 or less = until stopped. Otherwise the fixed count of presses.
                        for (int i = 0; a.Count <= 0 || i < a.Count; i++)
                        {
                            await output.TapAsync(control, a.DurationMs, cts.Token);
                            // A delay also follows the last tap: Count 3 with IntervalMs 200 gives
                            // 3 taps and 3 pauses of 200 ms.
                            await Task.Delay(a.IntervalMs, cts.Token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke($"Repeat {control} failed: {ex.Message}");
                    }
                    finally
                    {
                        // Removes the tracking only if a newer run of the same command has not
                        // replaced it.
                        Untrack(owner, cts);
                    }
                });
                Log?.Invoke(a.Count > 0 ? $"Repeat {control} x{a.Count}" : $"Repeating {control} until stopped");
                break;
            }
            case ActionType.Chat:
                // Slot words are filled into the text before it is typed.
                await ChatAsync(Fill(a.Text, slots), a.Send, ct);
                break;
            case ActionType.Sequence:
                // A sequence with no steps does nothing.
                foreach (ActionSpec step in a.Steps ?? new List<ActionSpec>())
                {
                    if (step.DelayMs > 0)
                    {
                        // Each step's own delay is waited before that step runs.
                        await Task.Delay(step.DelayMs, ct);
                    }
                    // Each step goes through RunAsync again, including its own Requires check.
                    await RunAsync(step, slots, owner, ct);
                }
                break;
            case ActionType.Wait:
                // Waits the larger of the two times, so either field alone can set the pause.
                await Task.Delay(Math.Max(a.DelayMs, a.DurationMs), ct);
                break;
            case ActionType.Stick:
            {
                // Stick moves need an output that can use sticks, picked in the profile's
                // preference order.
                IControlOutput o = Pick(x => x.CanUseSticks) ?? throw new InvalidOperationException("Stick commands need a connected QuadStick");
                // Missing values default to the "move" stick pushed "up".
                string stick = a.Stick ?? "move", dir = a.Direction ?? "up";
                await o.StickAsync(stick, dir, a.Percent, a.DurationMs, ct);
                // A move or look held until released shows as held and is cleared by "stop".
                if (a.DurationMs <= 0)
                {
                    string id = $"stick:{stick}";
                    lock (_lock)
                    {
                        // Releasing sends 0 percent for 0 ms. A new direction on the same stick
                        // replaces the entry, so its label and release follow the latest
                        // direction.
                        _held[id] = new Held(id, $"{stick} {dir}", owner, () => o.StickAsync(stick, dir, 0, 0));
                    }
                    HeldChanged?.Invoke();
                }
                Log?.Invoke($"Stick {stick} {dir} {a.Percent}%");
                break;
            }
            case ActionType.ClickGrid:
            {
                // A grid is required, and its points are the default targets.
                ClickGridSpec grid = a.Grid ?? throw new InvalidOperationException("Click-grid action has no grid");
                // With no control given, clicks use the left mouse button.
                Control button = a.Control ?? new Control(null, "MouseLeft");
                IControlOutput? output = _outputs.FirstOrDefault(x => x.IsReady && x.CanClickAt) ?? throw new InvalidOperationException("Clicking needs keyboard & mouse output");
                // With fair play on, the interval is raised to at least
                // FairPlay.MinHelperIntervalMs.
                int interval = Profile.FairPlay ? Math.Max(a.IntervalMs, FairPlay.MinHelperIntervalMs) : a.IntervalMs;
                List<(double X, double Y)> points = grid.Points().ToList();
                // Starting from the pointer clicks only the filled slots from there on.
                (double X, double Y) pointer = default;
                bool fromPointer = false;
                // Starting from the pointer is used only when no count word "n" and no item were
                // spoken, and only when the pointer position is known.
                if (a.FromPointer && !slots.ContainsKey("n") && a.Item == null
                    && output.PointerInWindow() is var atPointer && atPointer.HasValue)
                {
                    pointer = atPointer.Value;
                    fromPointer = true;
                }
                // A null or empty scan falls through to the region and grid path below.
                if (fromPointer && await PointerScan(a, pointer, ct) is var scan && scan != null && scan.Count > 0)
                {
                    // Tracking lets stop or a release by phrase cancel the click run part-way.
                    CancellationTokenSource cts = Track(owner, ct);
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await output.ClickPointsAsync(scan, button, interval, cts.Token);
                        }
                        catch (OperationCanceledException oce)
                        {
                            Log?.Invoke($"'{owner.Phrase}' stopped part-way: {oce.Message}");
                        }
                        catch (Exception ex)
                        {
                            Log?.Invoke($"'{owner.Phrase}' failed: {ex.Message}");
                        }
                        finally
                        {
                            Untrack(owner, cts);
                        }
                    });
                    Log?.Invoke($"{button.NameFor(OutputKind.Keyboard)} on {scan.Count} slots from the mouse ({pointer.X:0.000}, {pointer.Y:0.000}), right then down, {interval} ms apart");
                    break;
                }
                // The action's text names the region whose filled slots are clicked.
                string? regionName = a.Text;
                LiveSlots? live = null;
                SlotRegion? seen = null;
                // A live reading is taken only when a region is named, and live is assigned inside
                // the condition.
                if (!string.IsNullOrEmpty(regionName) && SeeSlots != null
                    && (live = await SeeSlots(ct)) != null)
                {
                    seen = live.Regions.FirstOrDefault(r =>
                        r.Name.Equals(regionName, StringComparison.OrdinalIgnoreCase) && r.Wheel == null);
                    if (seen != null)
                    {
                        // The region's slot numbers that the reading shows as occupied.
                        List<int> filled = Enumerable.Range(seen.First, seen.Count).Where(live.Occupied.Contains).ToList();
                        // Naming an item keeps only the filled slots known to hold it.
                        if (a.Item != null && filled.Count > 0)
                        {
                            string want = Fill(a.Item, slots);
                            // Without an ItemsIn reader nothing is known, so every filled slot
                            // counts as unknown.
                            IReadOnlyDictionary<int, string> known = ItemsIn == null
                                ? new Dictionary<int, string>()
                                : await ItemsIn(filled, ct);
                            // Counted before filtering, so the hint can tell "not learned yet"
                            // apart from "not there".
                            int unknown = filled.Count(n => !known.ContainsKey(n));
                            // Keeps only slots whose known item matches the wanted kind according
                            // to ItemKinds.Matches.
                            filled = filled.Where(n => known.TryGetValue(n, out string? seenAs)
                                && ItemKinds.Matches(want, seenAs)).ToList();
                            if (filled.Count == 0)
                            {
                                // Names the first occupied slot whose item is unknown, so the user
                                // can teach it with "slot N is …".
                                Hint(unknown > 0
                                    ? $"I don't know these items yet. Say: slot {Enumerable.Range(seen.First, seen.Count).First(n => live.Occupied.Contains(n) && !known.ContainsKey(n))} is {want}."
                                    : $"No {want} in there.");
                                break;
                            }
                            if (unknown > 0)
                            {
                                Log?.Invoke($"{unknown} item(s) not known yet; teach them with \"slot N is {want}\"");
                            }
                        }
                        // Turns slot numbers into screen positions from the live regions. These
                        // replace the grid's stored points.
                        points = filled.Select(num => SlotLayout.Position(live.Regions, num)!.Value).ToList();
                        // The named region is open but empty, so nothing is clicked.
                        if (points.Count == 0)
                        {
                            Log?.Invoke($"Nothing to {owner.Phrase}: the {regionName} slots look empty");
                            break;
                        }
                    }
                }
                // Asking for an item needs a live reading of the region. Without one, the plain
                // grid points are not used.
                if (seen == null && a.Item != null)
                {
                    Hint("I can't see the inventory. Open it first.");
                    break;
                }
                // An ordinal count keeps the first N found; "one" (PickOne) instead picks
                // the Nth slot as written.
                if (slots.TryGetValue("n", out string? nText) && int.TryParse(nText, out int n) && n > 0)
                {
                    // With PickOne, n 3 over 8 points clicks only points[2]. Otherwise n 3 keeps
                    // the first 3 points, and an n larger than the count keeps them all.
                    if (grid.PickOne)
                    {
                        if (n > points.Count)
                        {
                            // The thrown message is logged by ExecuteAsync and no click is made.
                            throw new InvalidOperationException($"There is no slot {n} (1–{points.Count})");
                        }
                        points = new List<(double X, double Y)> { points[n - 1] };
                    }
                    else
                    {
                        points = points.Take(n).ToList();
                    }
                }
                else if (grid.PickOne)
                {
                    // A pick-one grid with no number spoken explains how to say one, using the
                    // command's own phrase with "five" in place of {n}.
                    throw new InvalidOperationException($"Say which slot, e.g. \"{owner.Phrase.Replace("{n}", "five")}\"");
                }
                // Tracked like the pointer scan, so stop or release can cut the run short.
                CancellationTokenSource cts2 = Track(owner, ct);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await output.ClickPointsAsync(points, button, interval, cts2.Token);
                    }
                    catch (OperationCanceledException oce)
                    {
                        Log?.Invoke($"'{owner.Phrase}' stopped part-way: {oce.Message}");
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke($"'{owner.Phrase}' failed: {ex.Message}");
                    }
                    finally
                    {
                        Untrack(owner, cts2);
                    }
                });
                // Logged when the run starts, before any click has finished.
                Log?.Invoke($"{button.NameFor(OutputKind.Keyboard)} on {points.Count} slots, {interval} ms apart");
                break;
            }
            case ActionType.Numbers:
                // Without text, the numbers display is toggled.
                NumbersRequested?.Invoke(a.Text ?? "toggle");
                break;
            case ActionType.Camera:
                // Without text the camera request is "centre", although the log shows the text as
                // given.
                CameraRequested?.Invoke(a.Text ?? "centre");
                Log?.Invoke($"Head camera: {a.Text}");
                break;
            case ActionType.WheelPick:
            {
                // The wheel region defaults to "wheel", and the option number is taken from the
                // spoken From slot.
                string region = a.Text ?? "wheel";
                int option = SlotNumber(Fill(a.From, slots));
                (double X, double Y)? position = SlotLayout.Position(Profile.Slots, region, option);
                // Positions come from the stored profile layout only, not from a live reading.
                if (position is not var (wx, wy))
                {
                    throw new InvalidOperationException($"The {region} wheel has no option {option}");
                }
                IControlOutput clicker = _outputs.FirstOrDefault(x => x.IsReady && x.CanClickAt) ?? throw new InvalidOperationException("Needs keyboard & mouse output");
                // The pointer moves to the option and pauses 120 ms before acting.
                await clicker.MoveToAsync((wx, wy), ct);
                await Task.Delay(120, ct);
                Control button = a.Control ?? new Control(null, "MouseRight");
                // A wheel button still held is released instead of picking again.
                bool held;
                lock (_lock)
                {
                    // The check uses the wheel button's own control id in _held.
                    held = _held.ContainsKey(button.Id);
                }
                if (held)
                {
                    await ReleaseControl(button.Id);
                }
                else
                {
                    // The pick itself is always a left click, whatever button the action names.
                    await clicker.ClickPointsAsync(new[] { (wx, wy) }, new Control(null, "MouseLeft"), 0, ct);
                }
                // The numbers overlay is hidden after every wheel pick.
                NumbersRequested?.Invoke("hide");
                Log?.Invoke($"Picked {region} option {option}");
                break;
            }
            case ActionType.ClickSlot:
            {
                // The slot number must be a whole positive number, or SlotNumber throws.
                int option = SlotNumber(Fill(a.From, slots));
                (double X, double Y)? position = SlotLayout.Position(await SlotsNow(ct), option);
                if (position is not var (sx, sy))
                {
                    throw new InvalidOperationException($"There is no slot {option}");
                }
                Control button = a.Control ?? new Control(null, "MouseLeft");
                IControlOutput clicker = _outputs.FirstOrDefault(x => x.IsReady && x.CanClickAt) ?? throw new InvalidOperationException("Clicking needs keyboard & mouse output");
                // A single point, so the interval of 0 has no effect.
                await clicker.ClickPointsAsync(new[] { (sx, sy) }, button, 0, ct);
                Log?.Invoke($"{button.NameFor(OutputKind.Keyboard)} on slot {option}");
                break;
            }
            case ActionType.Look:
            {
                // A turn of the head is a movement of the pointer, scaled by the profile.
                IControlOutput looker = _outputs.FirstOrDefault(x => x.IsReady && x.CanLook) ?? throw new InvalidOperationException("Turning needs keyboard & mouse output");
                // Offsets are scaled and rounded half to even: Dx 5 with LookScale 0.5 gives 2.5,
                // which becomes 2.
                await looker.LookAsync(
                    (int)Math.Round(a.Dx * Profile.LookScale),
                    (int)Math.Round(a.Dy * Profile.LookScale), a.Wheel, a.DurationMs, ct);
                // Reported as asked, not as scaled.
                Log?.Invoke(a.Describe());
                break;
            }
            case ActionType.TeachItem:
            {
                // The slot to teach comes from the spoken From slot.
                int slot = SlotNumber(Fill(a.From, slots));
                // The item's known label, or else the spoken words in lower case.
                string label = ItemKinds.Label(Fill(a.Item, slots)) ?? Fill(a.Item, slots).Trim().ToLowerInvariant();
                // Learning needs the TeachItem delegate, checked after the label has been worked
                // out.
                if (TeachItem == null)
                {
                    throw new InvalidOperationException("Item learning isn't available");
                }
                // Whatever text the teaching delegate returns is logged and spoken.
                Hint(await TeachItem(slot, label, ct));
                break;
            }
            case ActionType.WhatItem:
            {
                int slot = SlotNumber(Fill(a.From, slots));
                // Only the one asked-about slot is read.
                IReadOnlyDictionary<int, string>? known = ItemsIn == null ? null : await ItemsIn(new[] { slot }, ct);
                Hint(known != null && known.TryGetValue(slot, out string? what)
                    ? $"Slot {slot} is {ItemKinds.Describe(what)}."
                    : $"I don't know slot {slot} yet. Say: slot {slot} is food, or wood, or guns.");
                break;
            }
            case ActionType.Drag:
            {
                int from = SlotNumber(Fill(a.From, slots));
                int to = SlotNumber(Fill(a.To, slots));
                // One reading serves both ends, so start and end come from the same screen.
                IReadOnlyList<SlotRegion> live = await SlotsNow(ct);
                (double X, double Y)? start = SlotLayout.Position(live, from);
                if (start is not var (sx, sy))
                {
                    throw new InvalidOperationException($"There is no slot {from}");
                }
                (double X, double Y)? end = SlotLayout.Position(live, to);
                if (end is not var (ex, ey))
                {
                    throw new InvalidOperationException($"There is no slot {to}");
                }
                Control button = a.Control ?? new Control(null, "MouseLeft");
                IControlOutput dragger = _outputs.FirstOrDefault(x => x.IsReady && x.CanClickAt) ?? throw new InvalidOperationException("Dragging needs keyboard & mouse output");
                // Both positions are resolved before the drag starts, so an unknown slot fails
                // without moving anything.
                await dragger.DragAsync((sx, sy), (ex, ey), button, ct);
                Log?.Invoke($"Dragged slot {from} to slot {to}");
                break;
            }
            case ActionType.Stop:
                // A stop step cancels the token this action runs under, so any later steps of the
                // same sequence throw on their cancellation check and end quietly in ExecuteAsync.
                await StopAllAsync(sweep: true);
                break;
            case ActionType.Mode:
            {
                IControlOutput stick = Pick(x => x.CanSendRaw) ?? throw new InvalidOperationException("Mode commands need a connected QuadStick");
                // Mode 1 is used when the action gives none.
                await stick.SendRawAsync(QuadStickCommands.Mode(a.Mode ?? 1), ct);
                Log?.Invoke($"Mode {a.Mode}");
                break;
            }
            case ActionType.Raw:
            {
                IControlOutput stick = Pick(x => x.CanSendRaw) ?? throw new InvalidOperationException("Raw commands need a connected QuadStick");
                // Slot words are filled in before the text is sent to the QuadStick as it stands.
                string text = Fill(a.Text, slots);
                await stick.SendRawAsync(text, ct);
                Log?.Invoke($"QuadStick: {text}");
                break;
            }
        }
    }

    private async Task ChatAsync(string text, bool send, CancellationToken ct)
    {
        // Only an output that can type text is used. The chat key and Enter are tapped on that
        // same output.
        IControlOutput output = _outputs.FirstOrDefault(x => x.IsReady && x.CanTypeText)
            ?? throw new InvalidOperationException("Typing in chat needs keyboard output");
        // Opens chat and waits ChatOpenDelayMs before typing, so the first characters are not
        // lost.
        await output.TapAsync(new Control(null, Profile.ChatKey), 0, ct);
        await Task.Delay(Profile.ChatOpenDelayMs, ct);
        await output.TypeTextAsync(text, Profile.KeyDelayMs, ct);
        if (send)
        {
            // Pauses one key delay after the last character before Enter sends the message.
            await Task.Delay(Profile.KeyDelayMs, ct);
            await output.TapAsync(new Control(null, "Enter"), 0, ct);
        }
        Log?.Invoke($"Chat: {text}");
    }

    private async Task PressHeld(Control c, IControlOutput o, VoiceCommand owner, CancellationToken ct, bool timed = false)
    {
        Held held;
        lock (_lock)
        {
            // A control that is already held is never pressed again.
            if (_held.TryGetValue(c.Id, out Held? existing))
            {
                // Asking again never replaces it — the owner only changes when asking
                // permanently asks for something that was being timed.
                if (!timed && existing.Timed)
                {
                    // The record copy makes a timed hold permanent and moves it to the new owner,
                    // so the pending ReleaseLater finds it no longer timed.
                    _held[c.Id] = existing with { Timed = false, Owner = owner };
                    Log?.Invoke($"{c.NameFor(o.Kind)} now held until released");
                }
                return;
            }
            // Registered before pressing, so a toggle or a second hold arriving during the press
            // sees it as held.
            _held[c.Id] = held = new Held(c.Id, c.NameFor(o.Kind), owner, () => o.ReleaseAsync(c), timed);
        }
        try
        {
            // The press is made outside the lock because it is awaited.
            await o.PressAsync(c, ct);
        }
        catch
        {
            // Never pressed, so not held: a toggle presses it next time instead of letting go.
            lock (_lock) if (_held.TryGetValue(c.Id, out Held? h) && ReferenceEquals(h, held)) _held.Remove(c.Id);
            // The exception is rethrown after the entry is removed, only if the entry is still
            // this one.
            throw;
        }
        // Logging and the change notice come only after the press has succeeded.
        Log?.Invoke($"Hold {c.NameFor(o.Kind)}");
        HeldChanged?.Invoke();
    }

    private async Task ReleaseLater(Control c, VoiceCommand owner, int ms, CancellationToken ct)
    {
        try
        {
            // A stop cancels this wait, and nothing is released by the timer then.
            await Task.Delay(ms, ct);
            bool stillTimed;
            lock (_lock)
            {
                // The entry must still exist and still be timed when the wait ends.
                stillTimed = _held.TryGetValue(c.Id, out Held? h) && h.Timed;
            }
            // "hold", not "hold for ...": only a timed hold is released on its notice.
            if (stillTimed)
            {
                // Goes through ReleaseControl, so the release is logged and announced.
                await ReleaseControl(c.Id);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReleaseControl(string id)
    {
        Held? h;
        lock (_lock)
        {
            // Removed under the lock first, so two releases of the same id cannot both call
            // Release.
            _held.Remove(id, out h);
        }
        if (h == null)
        {
            // An id that is not held is ignored.
            return;
        }
        await h.Release();
        Log?.Invoke($"Release {h.Label}");
        HeldChanged?.Invoke();
    }

    /// <summary>A repeat or macro running under the given command — "stop" cancels it,
    /// "release…" releases it by phrase.</summary>
    private CancellationTokenSource Track(VoiceCommand owner, CancellationToken ct)
    {
        // Linked to the command's token, so a stop cancels the job as well as a release by phrase.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_lock)
        {
            // Only one job runs per command: the earlier one is cancelled before the new one is
            // stored.
            if (_running.Remove(owner, out CancellationTokenSource? previous))
            {
                previous.Cancel();
            }
            _running[owner] = cts;
        }
        return cts;
    }

    private void Untrack(VoiceCommand owner, CancellationTokenSource cts)
    {
        lock (_lock)
        {
            // Compares against this very source, so a newer run of the same command is left
            // tracked.
            if (_running.TryGetValue(owner, out CancellationTokenSource? current) && current == cts)
            {
                _running.Remove(owner);
                cts.Dispose();   // no one else holds it now: its link to the stop token goes too
            }
        }
    }

    /// <summary>
    /// Release captures the output and control that pressed it. Timed marks a hold that
    /// ReleaseLater may still let go.
    /// </summary>
    private sealed record Held(string Id, string Label, VoiceCommand Owner, Func<Task> Release, bool Timed = false);

    /// <summary>Resolves an action's control and the output that can press it. Slot words are
    /// plugged in first — <c>press {player}</c> becomes <c>press f</c> when spoken as "player".</summary>
    private (Control Control, IControlOutput Output) Resolve(ActionSpec a, IReadOnlyDictionary<string, string> slots)
    {
        // Actions that press need a control. Without one the command fails with this message.
        Control control = a.Control ?? throw new InvalidOperationException($"{a.Type} action has no control");
        // With no spoken slots the control is used as written.
        if (slots.Count > 0)
        {
            // Slot words are filled into both the pad and the key name.
            control = new Control(control.Pad == null ? null : Fill(control.Pad, slots),
                control.Key == null ? null : Fill(control.Key, slots));
        }
        // The first ready output, in preference order, that says it can handle this control.
        IControlOutput output = Pick(x => x.CanHandle(control))
            ?? throw new InvalidOperationException($"No connected output can press '{control}'");
        return (control, output);
    }

    /// <summary>The ready output that can do what is asked, in the order the profile's
    /// output preference gives.</summary>
    private IControlOutput? Pick(Func<IControlOutput, bool> can) => Pick(_outputs, Profile.Output, can);

    /// <summary>Which output actually carries the action. A fixed preference uses only outputs
    /// of that kind; otherwise QuadStick outputs are tried first.</summary>
    internal static IControlOutput? Pick(IReadOnlyList<IControlOutput> outputs, OutputPreference preference,
        Func<IControlOutput, bool> can)
    {
        // Keyboard or QuadStick preference tries only outputs of that kind. Any other preference
        // puts QuadStick outputs first and keeps the original order within each kind, because
        // OrderBy is stable.
        IEnumerable<IControlOutput> order = preference switch
        {
            OutputPreference.QuadStick => outputs.Where(o => o.Kind == OutputKind.QuadStick),
            OutputPreference.Keyboard => outputs.Where(o => o.Kind == OutputKind.Keyboard),
            _ => outputs.OrderBy(o => o.Kind == OutputKind.QuadStick ? 0 : 1),
        };
        // An output must be ready as well as capable, so a disconnected one is passed over.
        return order.FirstOrDefault(o => o.IsReady && can(o));
    }

    /// <summary>A whole, positive slot number.</summary>
    private static int SlotNumber(string text) =>
        int.TryParse(text, out int n) && n > 0
            ? n
            : throw new InvalidOperationException($"'{text}' isn't a slot number");

    /// <summary>Words spoken into a named slot: <c>&lt;press {player}&gt;</c> becomes
    /// <c>press f</c> when "player" is heard. Unknown slots stay as written.</summary>
    private static string Fill(string? text, IReadOnlyDictionary<string, string> slots)
    {
        // Null text becomes empty, so actions without text are filled without error.
        string filled = text ?? "";
        foreach ((string name, string value) in slots)
        {
            // Names are matched ignoring case, so "{Player}" is filled by the slot "player".
            // Placeholders with no slot are left as they are.
            filled = filled.Replace("{" + name + "}", value, StringComparison.OrdinalIgnoreCase);
        }
        return filled;
    }
}
