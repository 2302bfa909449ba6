using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelveTor.App;

/// <summary>
/// Sends the activity logs to the relay when the player has switched diagnostics on. Uploads run every ten minutes,
/// shortly after an error, and once more at exit. Files are read through a read-share handle, so the running app can keep
/// appending, and only what was not sent before goes up.
/// </summary>
internal sealed partial class DiagnosticsUploader : IDisposable
{
    private const string Token = "<diagnostics-upload-token>";
    // Files are small; anything bigger goes up in chunks of at most 4 MB.
    private const long MaxChunk = 4_000_000;
    // Check domain first, then the raw IP, then plain http, in case TLS or name resolution is what's in the way.
    private static readonly string[] Endpoints =
    {
        "https://relay.example/diag/upload", "https://203.0.113.10/diag/upload",
        "http://relay.example/diag/upload", "http://203.0.113.10/diag/upload",
    };

    private sealed record State(string? File, long Offset);

    private readonly AssistantController _controller;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly Timer _timer;
    private Timer? _soon;
    private readonly string _statePath = Path.Combine(ActivityLog.Folder, "diag-sent.json");
    private string? _lastProblem;

    public DiagnosticsUploader(AssistantController controller)
    {
        _controller = controller;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BraleVik/" + AssistantController.AppVersion.ToString(3));
        _timer = new Timer(_ => UploadAsync(), null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10));
    }

    /// <summary>Status of the last attempt.</summary>
    public string? LastStatus { get; private set; }

    /// <summary>Queues an upload after an error, so the log left behind is collected as close to the problem as possible.</summary>
    public void SendSoon()
    {
        if (!_controller.Settings.SendDiagnostics)
        {
            return;
        }
        _soon?.Dispose();
        _soon = new Timer(_ => UploadAsync(), null, TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
    }

    public async Task UploadAsync(CancellationToken ct = default)
    {
        if (!_controller.Settings.SendDiagnostics || !await _busy.WaitAsync(0, ct))
        {
            return;
        }
        try
        {
            var state = LoadState();
            // Oldest daily log first, so a backlog usually goes up before the current day's.
            foreach (var path in Directory.GetFiles(ActivityLog.Folder, "assistant-*.log").Order())
            {
                var name = Path.GetFileName(path);
                // With nothing sent yet, only today's log starts the upload; after that every file from the last one sent
                // onward, the last one from where it stopped.
                if (state.File is null && name != $"assistant-{DateTime.Now:yyyy-MM-dd}.log")
                {
                    continue;
                }
                if (state.File is not null && string.CompareOrdinal(name, state.File) < 0)
                {
                    continue;
                }
                long offset = name == state.File ? state.Offset : 0;
                byte[] chunk;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length < offset)
                    {
                        offset = 0; // the file is shorter than what was sent: start it over
                    }
                    if (fs.Length == offset)
                    {
                        state = state with { File = name, Offset = offset }; // nothing new
                        continue;
                    }
                    fs.Position = offset;
                    chunk = new byte[Math.Min(fs.Length - offset, MaxChunk)];
                    await fs.ReadExactlyAsync(chunk, ct);
                }
                if (!await SendAsync(name, chunk, ct))
                {
                    SaveState(state);
                    return;
                }
                state = state with { File = name, Offset = offset + chunk.Length };
                SaveState(state);
                if (chunk.Length == MaxChunk)
                {
                    break; // the rest of this file goes next time, before any newer file moves the state past it
                }
            }
            SaveState(state);
        }
        catch (Exception ex)
        {
            LastStatus = "Couldn't send logs: " + ex.Message;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>Replaces the user profile path with %USERPROFILE% and the account name with %USERNAME% before sending.</summary>
    internal static string Redact(string text)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (home.Length > 3)
        {
            text = text.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }
        var user = Environment.UserName;
        if (user.Length >= 3)
        {
            text = Regex.Replace(text, @"\\" + Regex.Escape(user) + @"\\", @"\%USERNAME%\", RegexOptions.IgnoreCase);
        }
        return text;
    }

    private static string SafeMachine()
    {
        var name = new string(Environment.MachineName.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return name.Length == 0 ? "pc" : name[..Math.Min(40, name.Length)];
    }

    private State LoadState()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                return JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath)) ?? new State(null, 0);
            }
        }
        catch
        {
            // a damaged state file just starts over
        }
        return new State(null, 0);
    }

    private void SaveState(State s)
    {
        try
        {
            File.WriteAllText(_statePath, JsonSerializer.Serialize(s));
        }
        catch
        {
        }
    }

    /// <summary>Best-effort final flush at exit, capped so closing the app never hangs on the network.</summary>
    public void Flush()
    {
        try
        {
            Task.Run(() => UploadAsync()).Wait(TimeSpan.FromSeconds(4));
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _soon?.Dispose();
        _http.Dispose();
    }
}
