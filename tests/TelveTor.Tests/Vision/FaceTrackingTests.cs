using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TelveTor.Core.Engine;
using TelveTor.Windows.Vision;

namespace TelveTor.Tests.Vision;

/// <summary>FaceTrackingClient running the companion stand-in (stubs/vision) with python3.</summary>
public sealed class FaceTrackingTests : IDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    private readonly string _dir = Directory.CreateTempSubdirectory("telvetor-vision-").FullName;
    private string LogFile => Path.Combine(_dir, "vision.log");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A client on a copy of the stand-in with <paramref name="poses"/> beside it
    /// (null: no pose file, so the stand-in's camera can't open).</summary>
    private FaceTrackingClient Client(string? poses, int? port = null)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "vision", "vision_server.py"))) dir = dir.Parent!;
        var stub = Path.Combine(dir.FullName, "stubs", "vision", "vision_server.py");
        var script = Path.Combine(_dir, "vision_server.py");
        File.Copy(stub, script);
        if (poses is not null) File.WriteAllText(Path.Combine(_dir, "poses.txt"), poses);
        var settings = new FaceTrackingSettings { Port = port ?? FreePortPair(), Camera = 3, ScriptPath = script, PythonPath = "python3" };
        return new FaceTrackingClient(settings) { LogFile = LogFile };
    }

    /// <summary>A loopback UDP port that is free together with the one above it (the control port).</summary>
    private static int FreePortPair()
    {
        while (true)
        {
            using var data = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint)data.Client.LocalEndPoint!).Port;
            try { using var control = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1)); return port; }
            catch (Exception e) when (e is SocketException or ArgumentOutOfRangeException) { }
        }
    }

    private string Log()
    {
        using var stream = new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    private static void WaitFor(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < Patience) Thread.Sleep(50);
        Assert.True(done());
    }

    [Fact]
    public void Companion_frames_turn_the_head_camera_and_hold_a_gesture_and_quit_stops_it()
    {
        var camera = new HeadCamera(new HeadCameraSettings
            { Enabled = true, Smoothing = 1, Curve = 1, DeadZoneDegrees = 4, YawRangeDegrees = 20, MaxSpeedX = 1000 });
        var gestures = new GestureDetector { Bindings = [new GestureBinding { Gesture = "mouthOpen", Command = "fire" }] };
        var moves = new ConcurrentQueue<(double, double)>();
        var events = new List<string>();
        var statuses = new ConcurrentQueue<string>();
        using var ended = new ManualResetEventSlim();
        gestures.Started += b => events.Add("+" + b.Command);
        gestures.Ended += b => { events.Add("-" + b.Command); ended.Set(); };

        // Straight ahead, then a turn 12 degrees left with the mouth open, then the mouth shut.
        using var client = Client("""
            400 0 0 0
            700 -12 1 0 jawOpen=0.9
            100 -12 1 0 jawOpen=0.1
            """);
        client.Status += statuses.Enqueue;
        client.Frame += f =>
        {
            camera.Update(f.Face, f.Yaw, f.Pitch);
            moves.Enqueue(camera.Velocity());      // what HeadMouseDriver turns into mouse moves
            gestures.Update(f.Face, f.Blend, f.TimeMs);
        };
        client.Start();

        Assert.True(ended.Wait(Patience));
        Assert.Contains("started", statuses);
        // The first pose is the centre; 12 left, past a 4 degree still zone, is half of full speed
        // leftwards; 1 degree of pitch stays inside it.
        Assert.Equal([(0, 0), (-500, 0)], moves.ToArray().Distinct());
        Assert.Equal(["+fire", "-fire"], events);

        client.SetPreview(true);
        WaitFor(() => Log().Contains(" preview on"));
        var pid = int.Parse(Regex.Match(Log(), @"\(pid (\d+)\)").Groups[1].Value);
        client.Stop();
        WaitFor(() => Log().Contains(" quit: "));      // it left on "quit", not on the kill after it
        WaitFor(() => { try { using var p = Process.GetProcessById(pid); return p.HasExited; } catch (ArgumentException) { return true; } });
        Assert.False(client.Running);
    }

    [Fact]
    public void A_camera_that_will_not_open_is_explained_with_the_retry_delay()
    {
        using var said = new BlockingCollection<string>();
        using var client = Client(poses: null);
        client.Status += said.Add;
        client.Start();

        string? status = null;
        while (status?.StartsWith("Can't", StringComparison.Ordinal) != true)
            Assert.True(said.TryTake(out status, Patience));
        Assert.Matches(@"^Can't open camera 3: .*another app may be using it .*Trying again every 10 s$", status);
    }

    [Fact]
    public void A_port_in_use_fails_Start_and_leaves_the_client_stopped_so_it_can_start_later()
    {
        var port = FreePortPair();
        using var client = Client(poses: null, port);
        using (new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
        {
            Assert.Throws<SocketException>(client.Start);
            Assert.False(client.Running);
        }
        client.Start();
        Assert.True(client.Running);
    }
}
