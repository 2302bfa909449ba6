using TelveTor.Core.Engine;
using TelveTor.Core.Model;
using TelveTor.Core.Output;
using TelveTor.Core.Parsing;

namespace TelveTor.Tests.Core;

public sealed class EngineTests
{
    private readonly RecordingOutput _pad = new(OutputKind.QuadStick, "cross", "right two");
    private readonly RecordingOutput _keys = new(OutputKind.Keyboard, "Space", "MouseLeft", "MouseRight", "A", "D", "T", "Enter", "1", "2", "3");

    private static Profile Game(params VoiceCommand[] commands) => new()
    {
        Name = "game",
        Commands = [.. commands],
        Slots =
        [
            new() { Name = "belt", First = 1, Grid = new() { Left = 0.3, Top = 0.9, ColumnStep = 0.05, RowStep = 0.08, Columns = 6, Rows = 1 } },
            new() { Name = "inventory", First = 7, Grid = new() { Left = 0.3, Top = 0.5, ColumnStep = 0.05, RowStep = 0.08, Columns = 6, Rows = 4 } },
            new() { Name = "wheel", Wheel = new() { CenterX = 0.5, CenterY = 0.5, RadiusX = 0.1, RadiusY = 0.2, Segments = 4 } },
        ],
    };

    private static VoiceCommand Cmd(string phrase, ActionType type, Control? control = null, string? group = null) =>
        new() { Phrase = phrase, Group = group, Action = new() { Type = type, Control = control } };

    private async Task Say(ActionEngine engine, string heard)
    {
        var matches = new CommandMatcher(engine.Profile.Commands).Match(heard);
        Assert.NotEmpty(matches);
        await engine.ExecuteAsync(matches);
    }

    [Fact]
    public async Task Matched_commands_run_into_the_outputs_and_stop_lets_go_of_everything()
    {
        var engine = new ActionEngine([_pad, _keys], Game(
            Cmd("jump", ActionType.Tap, new("cross", "Space")),
            Cmd("fire", ActionType.Hold, new(null, "MouseLeft")),
            Cmd("hotbar {n}", ActionType.Tap, new(null, "{n}"))));

        await Say(engine, "jump");
        await Say(engine, "hold fire");
        Assert.Equal(["MouseLeft"], engine.HeldControls);
        await Say(engine, "release fire");
        await Say(engine, "hotbar two");
        await Say(engine, "fire and jump");
        await Say(engine, "stop");

        Assert.Equal(["tap cross"], _pad.Done.Take(1));
        Assert.Equal(["press MouseLeft", "release MouseLeft", "tap 2", "press MouseLeft", "release all"], _keys.Done);
        Assert.Equal("release all", _pad.Done[^1]);
        Assert.Empty(engine.HeldControls);
        Assert.False(engine.IsBusy);
    }

    [Fact]
    public async Task The_output_preference_decides_which_device_presses()
    {
        var jump = Cmd("jump", ActionType.Tap, new("cross", "Space"));
        var engine = new ActionEngine([_pad, _keys], Game(jump));
        engine.Profile.Output = OutputPreference.Keyboard;
        await Say(engine, "jump");
        Assert.Equal(["tap Space"], _keys.Done);

        engine.Profile.Output = OutputPreference.QuadStick;
        _pad.IsReady = false;
        await engine.ExecuteAsync(new CommandMatcher([jump]).Match("jump"));
        Assert.Empty(_pad.Done);
        Assert.Single(_keys.Done);
    }

    [Fact]
    public async Task Commands_of_a_group_let_go_of_each_other_and_a_mode_only_hears_its_release()
    {
        var left = Cmd("left", ActionType.Hold, new(null, "A"), "move");
        var right = Cmd("right", ActionType.Hold, new(null, "D"), "move");
        var aim = Cmd("aim", ActionType.Hold, new(null, "MouseRight"));
        aim.Exclusive = true;
        var engine = new ActionEngine([_keys], Game(left, right, aim));

        await Say(engine, "left");
        await Say(engine, "right");
        Assert.Equal(["press A", "press D", "release A"], _keys.Done);
        await Say(engine, "stop left");                   // left holds nothing: the group is let go
        Assert.Equal("release D", _keys.Done[^1]);

        await Say(engine, "aim");
        Assert.Same(aim, engine.ModeHeld);
        var matcher = new CommandMatcher(engine.Profile.Commands);
        Assert.Empty(engine.AllowedInMode(matcher.Match("left")));
        Assert.Single(engine.AllowedInMode(matcher.Match("release aim")));
        Assert.Single(engine.AllowedInMode(matcher.Match("stop")));
    }

    [Fact]
    public async Task A_timed_hold_lets_go_by_itself_and_a_repeat_presses_its_count()
    {
        var dodge = Cmd("dodge", ActionType.Hold, new(null, "Space"));
        dodge.Action.DurationMs = 50;
        var spam = Cmd("spam", ActionType.Repeat, new(null, "1"));
        spam.Action.Count = 3;
        spam.Action.IntervalMs = 5;
        var engine = new ActionEngine([_keys], Game(dodge, spam));

        await Say(engine, "dodge");
        await Say(engine, "spam");
        await WaitFor(() => !engine.IsBusy);
        Assert.Equal(["press Space", "release Space"], _keys.Done.Where(d => d.EndsWith("Space")));
        Assert.Equal(3, _keys.Done.Count(d => d == "tap 1"));
    }

    [Fact]
    public async Task Fair_play_skips_turbo_and_macros()
    {
        var spam = Cmd("spam", ActionType.Repeat, new(null, "1"));
        var macro = new VoiceCommand { Phrase = "combo", Action = new() { Type = ActionType.Sequence, Steps = [new() { Control = new(null, "2") }] } };
        var engine = new ActionEngine([_keys], Game(spam, macro));
        engine.Profile.FairPlay = true;
        var log = new List<string>();
        engine.Log += log.Add;

        await Say(engine, "spam");
        await Say(engine, "combo");
        Assert.Empty(_keys.Done);
        Assert.Equal(2, log.Count(l => l.StartsWith("Skipped")));
    }

    [Fact]
    public async Task Slots_wheels_chat_and_sticks_reach_the_right_device()
    {
        var engine = new ActionEngine([_pad, _keys], Game(
            new() { Phrase = "slot {n}", Action = new() { Type = ActionType.ClickSlot, From = "{n}" } },
            new() { Phrase = "move {a} to {b}", Action = new() { Type = ActionType.Drag, From = "{a}", To = "{b}" } },
            new() { Phrase = "pick {n}", Action = new() { Type = ActionType.WheelPick, From = "{n}" } },
            new() { Phrase = "say hi", Action = new() { Type = ActionType.Chat, Text = "hi all", Send = true } },
            new() { Phrase = "walk", Action = new() { Type = ActionType.Stick, Stick = "move", Direction = "up", Percent = 80 } }));

        await Say(engine, "slot eight");                  // inventory row 0, column 1
        await Say(engine, "move two to seven");
        await Say(engine, "pick two");                    // a quarter turn clockwise from the top
        await Say(engine, "say hi");
        Assert.Equal(["click MouseLeft 0.35,0.5", "drag 0.35,0.9 0.3,0.5", "move 0.6,0.5",
            "click MouseLeft 0.6,0.5", "tap T", "type hi all", "tap Enter"], _keys.Done);
        var log = new List<string>();
        engine.Log += log.Add;
        await Say(engine, "slot ninety");
        Assert.Contains("There is no slot 90", log.Single());

        await Say(engine, "walk");
        Assert.Equal(["move up"], engine.HeldControls);
        await Say(engine, "stop");
        Assert.Equal(["stick move up 80", "release all"], _pad.Done);
    }

    [Fact]
    public void The_vocabulary_keeps_only_what_a_connected_device_can_do()
    {
        var profile = Game(
            Cmd("jump", ActionType.Tap, new("cross", null)),
            Cmd("hotbar {n}", ActionType.Tap, new(null, "{n}")),
            new() { Phrase = "walk", Action = new() { Type = ActionType.Stick } },
            new() { Phrase = "pick {n}", Action = new() { Type = ActionType.WheelPick, From = "{n}" } });

        var keyboardOnly = CommandReach.ForVocabulary(profile.Commands, profile, [_keys]);
        Assert.Equal(["hotbar {n}", "pick {n}"], keyboardOnly.Select(c => c.Phrase));
        Assert.Equal(["one", "first", "two", "second", "three", "third"], keyboardOnly[0].Options["n"]);
        Assert.Equal(4, keyboardOnly[1].Options["n"].Count / 2);   // the wheel's four segments
        Assert.Empty(profile.Commands[1].Options);                  // the profile's command is left as it was

        var both = CommandReach.ForVocabulary(profile.Commands, profile, [_pad, _keys]);
        Assert.Equal(4, both.Count);
    }

    private static async Task WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }
}
