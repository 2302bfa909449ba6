using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TelveTor.Windows.Vision;

// Runs the head-tracking companion (vision/vision_server.py or its packaged build) and
// exposes the pose it sends. The companion owns the camera; this class owns its process
// and a UDP loop.
//
// The companion is supervised: if it exits it is started again, with a growing delay
// after repeated failures.
public sealed class FaceTrackingClient : IDisposable
{
    // One instance owns the process and the port.
    private readonly FaceTrackingSettings _settings;
    private UdpClient? _udp;
    private Process? _process;
    private CancellationTokenSource? _cts;
    private readonly object _lock = new();
    /// <summary>
    /// MinValue makes the elapsed time since the last start huge, so the first start is never
    /// delayed.
    /// </summary>
    private DateTime _lastStart = DateTime.MinValue;
    private int _openFailures;
    // Backs off after repeated failures so a busy camera is a gentle retry, not a hot
    // spin.
    private TimeSpan RetryAfter => TimeSpan.FromSeconds(Math.Min(60, 5 << Math.Min(_openFailures, 4)));

    public FaceTrackingClient(FaceTrackingSettings settings) => _settings = settings;

    /// <summary>
    /// True while the receive and supervise loops run, whether or not the companion process is up.
    /// </summary>
    public bool Running { get { lock (_lock) return _cts is not null; } }

    /// <summary>File the companion's output is appended to; when null its output is not
    /// redirected.</summary>
    public string? LogFile { get; set; }

    /// <summary>
    /// Written on the receive task and reset to null by Stop.
    /// </summary>
    public FaceFrame? Latest { get; private set; }

    // Frames arrive on the receive task; the UI marshals. Status is about the tracker
    // itself ("camera started", "not found") — frames are the data.
    public event Action<FaceFrame>? Frame;
    public event Action<string>? Status;

    public void Start()
    {
        lock (_lock)
        {
            if (_cts is not null) return;
            // The port first: if it is taken, Start throws and the client stays stopped, so it can be tried again.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, _settings.Port));
            _cts = new CancellationTokenSource();
        }
        var ct = _cts.Token;
        _ = Task.Run(() => ReceiveLoop(ct));
        _ = Task.Run(() => SuperviseLoop(ct));
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        lock (_lock) { cts = _cts; _cts = null; }
        if (cts is null) return;
        // Cancelling first stops the supervise loop from starting a new companion while this one
        // is being ended.
        cts.Cancel();
        // Ask the companion to quit before falling back to killing it.
        SendControl("quit");
        var process = _process;
        _process = null;
        // The companion gets up to 2 s to quit, then its whole process tree is killed. Errors are
        // swallowed because it may exit between the check and the kill.
        try { if (process is { HasExited: false } && !process.WaitForExit(2000)) process.Kill(entireProcessTree: true); } catch { }
        process?.Dispose();
        // Disposing the socket ends a pending ReceiveAsync, which the receive loop treats as a
        // stop.
        try { _udp?.Dispose(); } catch { }
        _udp = null;
        Latest = null;
        Status?.Invoke("stopped");
    }

    // Pushed to the companion: it is the process that owns the camera and the preview.
    public void SetPreview(bool on) => SendControl(on ? "preview on" : "preview off");

    /// <summary>
    /// A throwaway socket per message, sent once with no reply expected.
    /// </summary>
    private void SendControl(string message)
    {
        try
        {
            using var udp = new UdpClient();
            var bytes = System.Text.Encoding.UTF8.GetBytes(message);
            udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, _settings.Port + 1));
        }
        catch { /* nothing listening, or no permission to send loopback datagrams: both are ignorable */ }
    }

    /// <summary>
    /// Checks the companion once a second until cancelled.
    /// </summary>
    private async Task SuperviseLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_process is null || _process.HasExited)
            {
                // The first start is immediate; later ones wait out RetryAfter.
                if (DateTime.UtcNow - _lastStart > RetryAfter) StartCompanion();
                // Stop may have run while the companion was starting, before it was stored: end it here.
                if (ct.IsCancellationRequested) try { _process?.Kill(entireProcessTree: true); } catch { }
            }
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
        }
    }

    private void StartCompanion()
    {
        // _lastStart is set before locating the companion, so a missing companion is also retried
        // only every RetryAfter, and so is its "not found" status.
        _lastStart = DateTime.UtcNow;
        var (exe, script) = Locate();
        if (exe is null)
        {
            Status?.Invoke("face tracking companion not found (src/TelveTor.Vision)");
            return;
        }
        try
        {
            // The working directory is the script's folder in development, or the packaged
            // executable's folder.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = LogFile != null,
                RedirectStandardError = LogFile != null,
                WorkingDirectory = Path.GetDirectoryName(script ?? exe)!,
            };
            if (script is not null)
                psi.ArgumentList.Add(script);
            else
            {
                // The packaged build is told where its model sits next to it.
                var model = Path.Combine(Path.GetDirectoryName(exe)!, "models", "face_landmarker.task");
                psi.ArgumentList.Add("--model");
                psi.ArgumentList.Add(model);
            }
            // Both builds take the camera, the port and the parent's pid as flags.
            foreach (var a in new[] { "--camera", _settings.Camera.ToString(), "--port", _settings.Port.ToString(),
                                      "--parent-pid", Environment.ProcessId.ToString() })
                psi.ArgumentList.Add(a);
            _process?.Dispose();   // the one that exited
            _process = Process.Start(psi);
            if (_process != null)
            {
                // LogFile is copied, so the handlers keep writing to the path this process was
                // started with.
                var logPath = LogFile;
                if (logPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                    _process.ErrorDataReceived  += (_, e) => ForwardFaceLog(logPath, e.Data);
                    _process.OutputDataReceived += (_, e) => ForwardFaceLog(logPath, e.Data);
                    // Asynchronous reading must begin after Start and drains both pipes. Without
                    // it, a full pipe could block the companion.
                    _process.BeginErrorReadLine();
                    _process.BeginOutputReadLine();
                    ForwardFaceLog(logPath, $"--- started {exe} {script} (pid {_process.Id})");
                }
            }
            // Reported only while no can't-open failures are counted, so a retry loop against a
            // busy camera does not repeat it.
            if (_openFailures == 0) Status?.Invoke("starting camera…");
        }
        catch (Exception e) { Status?.Invoke("couldn't start face tracking: " + e.Message); }
    }

    /// <summary>Locate the companion: either a packaged binary next to the app, or a Python
    /// interpreter plus the script for development. The packaged binary is used only when
    /// neither ScriptPath nor PythonPath is set. Without a PythonPath the interpreter is
    /// taken from a .venv beside the script.</summary>
    private (string? Exe, string? Script) Locate()
    {
        var packaged = Path.Combine(AppContext.BaseDirectory, "vision", "vision_server.exe");
        if (_settings.ScriptPath is null && _settings.PythonPath is null && File.Exists(packaged))
            return (packaged, null);

        var script = _settings.ScriptPath;
        if (script is null)
        {
            // Walks from the app folder up toward the root, trying both layouts at each level. The
            // nearest match wins.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null && script is null; dir = dir.Parent)
                foreach (var candidate in new[] { Path.Combine(dir.FullName, "vision", "vision_server.py"),
                                                  Path.Combine(dir.FullName, "src", "TelveTor.Vision", "vision_server.py") })
                    if (File.Exists(candidate)) { script = candidate; break; }
            // nothing found
            if (script is null) return (null, null);
        }
        var python = _settings.PythonPath;
        if (python is null)
        {
            // python.exe first, then pythonw.exe; the process is started without a window
            // either way.
            var venvScripts = Path.Combine(Path.GetDirectoryName(script)!, ".venv", "Scripts");
            // Without either interpreter, python stays null and the caller reports the companion
            // as not found.
            python = File.Exists(Path.Combine(venvScripts, "python.exe")) ? Path.Combine(venvScripts, "python.exe")
                   : File.Exists(Path.Combine(venvScripts, "pythonw.exe")) ? Path.Combine(venvScripts, "pythonw.exe")
                   : null;
        }
        return (python, script);
    }

    /// <summary>Appends a timestamped line to the log file, under this object's own lock.</summary>
    private void ForwardFaceLog(string logPath, string? line)
    {
        if (line is null) return;
        // The stdout and stderr callbacks arrive on different threads. The lock keeps their lines
        // from interleaving within the file.
        lock (_lock)
        {
            try { File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}"); } catch { }
        }
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                // Taken into a local so a concurrent Stop setting _udp to null cannot cause a null
                // dereference mid-call.
                var udp = _udp;
                if (udp is null) break;
                result = await udp.ReceiveAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            // A socket error on one receive should not end the loop, or head tracking
            // would stop for good.
            catch (SocketException) { continue; }

            JsonElement root;
            // Cloned because the document, and every element borrowed from it, is disposed when
            // the using ends.
            try { using var document = JsonDocument.Parse(result.Buffer); root = document.RootElement.Clone(); }
            catch (JsonException) { continue; }
            if (root.TryGetProperty("status", out var st))
            {
                // "started" clears the failure count, so the backoff falls back to 5 s.
                if (st.GetString() == "started") _openFailures = 0;
                Status?.Invoke(st.GetString() ?? "");
                continue;
            }
            if (root.TryGetProperty("error", out var e))
            {
                // Can't-open is the one error with an automatic cure: something else is
                // holding the camera, and releasing it is usually all it takes. Say so,
                // rate-limited.
                var msg = e.GetString() ?? "error";
                // The first can't-open error and every tenth after it are reported. The same count
                // also lengthens RetryAfter.
                if (!msg.StartsWith("Can't open camera", StringComparison.Ordinal))
                {
                    Status?.Invoke(msg);
                }
                else if (_openFailures++ % 10 == 0)
                {
                    Status?.Invoke($"{msg}: another app may be using it (stream software, the camera's own app). Trying again every {RetryAfter.TotalSeconds:0} s");
                }
                continue;
            }

            // When no face is seen, blend stays empty but the pose fields are still read.
            var face = root.TryGetProperty("face", out var f) && f.GetBoolean();
            var blend = new Dictionary<string, double>();
            if (face && root.TryGetProperty("b", out var bl))
                foreach (var p in bl.EnumerateObject()) blend[p.Name] = p.Value.GetDouble();

            // A missing or non-numeric field becomes 0. The "t" value is truncated to whole
            // milliseconds.
            var frame = new FaceFrame(
                Face: face,
                Yaw: Num("yaw", in root), Pitch: Num("pitch", in root), Roll: Num("roll", in root),
                Fps: Num("fps", in root), Blend: blend, TimeMs: (long)Num("t", in root));
            Latest = frame;
            Frame?.Invoke(frame);
        }
    }

    public void Dispose() => Stop();

    private static double Num(string name, in JsonElement root) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
