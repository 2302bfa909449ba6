using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TelveTor.Windows.Audio;

/// <summary>
/// One shared capture of the microphone, in the format both recognisers want (16 kHz, 16-bit, mono).
/// Windows Speech and Whisper hear the same samples, so they can never disagree about which mic is live.
/// </summary>
public sealed class MicrophoneHub : IDisposable
{
    private static readonly WaveFormat Format = new(16000, 16, 1);
    private readonly string? _chosenId;
    private readonly object _lock = new();
    private readonly object _feedLock = new();
    private WasapiRecorder? _capture;
    private bool _running;
    private bool _useDefault;

    /// <param name="deviceId">The device picked in settings; null follows the Windows default.</param>
    public MicrophoneHub(string? deviceId) => _chosenId = deviceId;

    public string DeviceName { get; private set; } = "";

    /// <summary>Listening to the device picked in settings, not a fallback to the default.</summary>
    public bool OnChosenDevice => _chosenId is not null && !_useDefault;

    /// <summary>0..100 peak of each block, for the meter; 1 or more means there is sound.</summary>
    public event Action<int>? Level;

    /// <summary>Device changes and losses, for the log.</summary>
    public event Action<string>? Status;

    /// <summary>Every block of 16 kHz mono samples, heard or injected, in order.</summary>
    internal event Action<short[]>? Samples;

    public static IReadOnlyList<MicrophoneInfo> List()
    {
        try
        {
            using var devices = new MMDeviceEnumerator();
            var defaultId = WindowsDefault()?.Id;
            return devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => new MicrophoneInfo(d.ID, d.FriendlyName, d.ID == defaultId)).ToList();
        }
        catch (Exception) { return []; }   // no audio service: no microphones, not a crash at start-up
    }

    /// <summary>The microphone Windows hands to apps that don't choose one (and to Windows Speech).</summary>
    public static MicrophoneInfo? WindowsDefault()
    {
        try
        {
            using var devices = new MMDeviceEnumerator();
            if (!devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)) return null;
            var d = devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            return new MicrophoneInfo(d.ID, d.FriendlyName, true);
        }
        catch (Exception) { return null; }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_running) return;
            Open();
            _running = true;
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _running = false;
            Close();
        }
    }

    /// <summary>Captures from the Windows default from now on, leaving the setting as it is.</summary>
    public void SwitchToDefault()
    {
        lock (_lock)
        {
            _useDefault = true;
            if (_running) Reopen();
        }
    }

    /// <summary>Closes the capture and opens it again. Called from timers and device events, so a
    /// failure is reported rather than thrown.</summary>
    private void Reopen()
    {
        Close();
        try { Open(); }
        catch (Exception ex) { Status?.Invoke("⚠ No microphone to listen to: " + ex.Message); }
    }

    /// <summary>Samples fed in as if the microphone had heard them.</summary>
    public void Inject(short[] samples) => Deliver(samples);

    private void Open()
    {
        using var devices = new MMDeviceEnumerator();
        MMDevice? device = null;
        if (_chosenId is not null && !_useDefault)
        {
            try { device = devices.GetDevice(_chosenId); }
            catch (Exception) { device = null; }
            if (device is null || device.State != DeviceState.Active)
            {
                device = null;
                _useDefault = true;
                Status?.Invoke("The chosen microphone isn't connected: listening to the Windows default");
            }
        }
        if (device is null && !devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
            throw new InvalidOperationException("no microphone is connected");
        device ??= devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);

        // Shared mode converts to the requested format, whatever the device's own rate and channels.
        var capture = new WasapiRecorderBuilder().WithDevice(device).WithFormat(Format).WithBufferLength(50).Build();
        capture.DataAvailable += OnData;
        capture.RecordingStopped += OnStopped;
        try { capture.StartRecording(); }
        catch { capture.Dispose(); throw; }
        _capture = capture;
        DeviceName = device.FriendlyName;
        Status?.Invoke("Microphone: " + DeviceName);
    }

    private void Close()
    {
        if (_capture is not { } capture) return;
        _capture = null;
        capture.DataAvailable -= OnData;
        capture.RecordingStopped -= OnStopped;
        try { capture.StopRecording(); } catch (Exception) { /* already gone with its device */ }
        capture.Dispose();
    }

    // A packet flagged silent holds no valid samples: it is heard as silence.
    private void OnData(ReadOnlySpan<byte> data, AudioClientBufferFlags flags, long devicePosition, long qpcPosition) =>
        Deliver(flags.HasFlag(AudioClientBufferFlags.Silent)
            ? new short[data.Length / 2]
            : System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(data).ToArray());

    // A device that is unplugged or disabled stops the capture with an error: open it again after a
    // moment, or the default when it is gone, so speech keeps working.
    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is null) return;
        Status?.Invoke($"Lost the microphone ({DeviceName}): {e.Exception.Message}");
        Task.Delay(2000).ContinueWith(_ =>
        {
            lock (_lock)
            {
                if (_running && ReferenceEquals(sender, _capture)) Reopen();   // the default, if the chosen one is gone
            }
        });
    }

    private void Deliver(short[] samples)
    {
        lock (_feedLock)
        {
            var peak = 0;
            foreach (var s in samples) peak = Math.Max(peak, Math.Abs((int)s));
            Level?.Invoke(Math.Min(100, (peak * 100 + 32767) / 32768));   // rounded up: any sound reads 1 or more
            Samples?.Invoke(samples);
        }
    }

    public void Dispose() => Stop();
}
