using System.Collections.Concurrent;
using System.Diagnostics;
using TelveTor.Core.Engine;
using TelveTor.Core.Model;
using TelveTor.Core.Parsing;
using TelveTor.Windows.Input;
using TelveTor.Windows.QuadStick;

namespace TelveTor.Tests.Windows;

public sealed class QuadStickSerialOutputTests : IDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    private readonly List<StandIn> _standIns = [];
    private readonly QuadStickLinkSettings _settings = new() { ReconnectIntervalMs = 200 };
    private readonly BlockingCollection<bool> _connections = [];
    private readonly BlockingCollection<string> _received = [];
    private QuadStickSerialOutput? _output;

    public void Dispose()
    {
        _output?.Dispose();
        foreach (var standIn in _standIns) standIn.Dispose();
    }

    private StandIn StartStandIn()
    {
        var standIn = new StandIn();
        _standIns.Add(standIn);
        return standIn;
    }

    private QuadStickSerialOutput Connect(StandIn standIn)
    {
        _settings.PortName = standIn.Path;
        _output = new QuadStickSerialOutput(_settings);
        _output.ConnectionChanged += _connections.Add;
        _output.Received += _received.Add;
        Assert.True(Next(_connections));
        return _output;
    }

    private static T Next<T>(BlockingCollection<T> items) =>
        items.TryTake(out var item, Patience) ? item : throw new TimeoutException("nothing arrived");

    [Fact]
    public async Task Spoken_commands_reach_the_QuadStick_as_command_lines_and_its_answers_come_back()
    {
        var device = StartStandIn();
        var quadStick = Connect(device);
        var profile = new Profile
        {
            Name = "game",
            Commands =
            [
                new() { Phrase = "jump", Action = new() { Type = ActionType.Tap, Control = new("cross", "Space") } },
                new() { Phrase = "crouch", Action = new() { Type = ActionType.Hold, Control = new("circle", "LeftCtrl") } },
            ],
        };
        var engine = new ActionEngine([quadStick, new KeyboardMouseOutput()], profile);
        var errors = new List<string>();
        engine.Log += m => { if (m.StartsWith("Error")) errors.Add(m); };
        var matcher = new CommandMatcher(profile.Commands);

        foreach (var heard in new[] { "jump", "crouch", "release crouch", "stop" })
            await engine.ExecuteAsync(matcher.Match(heard));

        string[] sent = ["cross", "hold circle", "release circle", "stop"];
        Assert.Equal(sent, sent.Select(_ => device.NextLine()));
        Assert.Equal(sent.Select(s => "got " + s), sent.Select(_ => Next(_received)));
        Assert.Empty(errors);
        Assert.Equal($"QuadStick ({device.Path})", quadStick.Name);
    }

    [Fact]
    public async Task It_handles_only_the_buttons_the_firmware_knows_and_sends_nothing_while_away()
    {
        using var away = new QuadStickSerialOutput(new() { PortName = "/dev/no-such-quadstick", ReconnectIntervalMs = 60000 });

        Assert.True(away.CanHandle(new("cross", null)));
        Assert.True(away.CanHandle(new("Left_Two", "Q")));       // written with an underscore, any case
        Assert.False(away.CanHandle(new(null, "Space")));        // a key only: the keyboard's job
        Assert.False(away.CanHandle(new("banana", null)));
        Assert.False(away.CanHandle(new("{n}", null)));          // a slot not yet filled in
        Assert.False(away.IsReady);
        await Assert.ThrowsAsync<InvalidOperationException>(() => away.PressAsync(new("cross", null), default));
    }

    [Fact]
    public async Task When_the_device_goes_away_it_reconnects_on_the_port_named_next()
    {
        var first = StartStandIn();
        var quadStick = Connect(first);
        var second = StartStandIn();

        first.Dispose();
        _settings.PortName = second.Path;                       // picked in the settings while it was away
        Assert.False(Next(_connections));
        Assert.False(quadStick.IsReady);
        Assert.True(Next(_connections));

        await quadStick.SendRawAsync("mode 2", default);
        Assert.Equal("mode 2", second.NextLine());
        Assert.Equal($"QuadStick ({second.Path})", quadStick.Name);
    }

    /// <summary>stubs/quadstick run with the python3 on PATH: the first line it prints is its
    /// terminal's path, every later one a command it received.</summary>
    private sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = [];

        public StandIn()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(System.IO.Path.Combine(dir.FullName, "TelveTor.slnx"))) dir = dir.Parent!;
            var start = new ProcessStartInfo("python3", System.IO.Path.Combine(dir.FullName, "stubs", "quadstick", "quadstick_standin.py"))
            {
                RedirectStandardInput = true,            // it ends when this closes, should the test host die
                RedirectStandardOutput = true,
            };
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            Path = NextLine();
        }

        public string Path { get; }

        public string NextLine() => Next(_lines);

        public void Dispose()
        {
            if (_process.HasExited) return;
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
