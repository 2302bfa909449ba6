using System.Diagnostics;

namespace TelveTor.App;

/// <summary>
/// Detailed diagnostics log, started only with <c>--debug</c>. Each event is written and flushed line by line to a
/// timestamped file in the logs folder, with local and UTC timestamps.
/// </summary>
public static class DebugLog
{
    public const string Arg = "--debug";

    private static readonly object Lock = new();
    private static StreamWriter? _writer;

    public static bool Enabled => _writer is not null;

    /// <summary>The file the log is being written to, or null if it was never started.</summary>
    public static string? FilePath { get; private set; }

    /// <summary>Opens the log, keeps every earlier run by using a timestamped name, and notes the environment up front.</summary>
    public static void Start()
    {
        var dir = Path.Combine(AssistantController.DataDir, "logs");
        // Unlike ActivityLog.Start, failures here are not caught and reach the caller.
        Directory.CreateDirectory(dir);
        // The name has one-second resolution, so two starts in the same second share a name and
        // FileMode.Create overwrites the earlier file.
        FilePath = Path.Combine(dir, $"debug-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
        // FileShare.ReadWrite lets the file be opened and read while the app still holds it.
        _writer = new StreamWriter(new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        { AutoFlush = true };
        Write("app", $"Debug log started. Version {typeof(DebugLog).Assembly.GetName().Version}, Windows {Environment.OSVersion.Version}, PID {Environment.ProcessId}");
    }

    /// <summary>Records one event. Safe to call from any thread, no-op unless the app was started with --debug.</summary>
    public static void Write(string area, string message)
    {
        if (_writer is null)
        {
            return;
        }
        var now = DateTime.Now;
        lock (Lock)
        {
            try
            {
                // The UTC time is written next to local time so lines can be matched across
                // machines and clock changes.
                _writer.WriteLine($"{now:HH:mm:ss.fff} ({now.ToUniversalTime():HH:mm:ss.fff}Z) [{area,-8}] {message}");
            }
            catch
            {
                // full disk, read-only profile, antivirus holding the file: diagnostics must never break the app
            }
        }
    }

    public static void Stop()
    {
        lock (Lock)
        {
            // Write takes the same lock again. Monitor locks are re-entrant, so this does not
            // deadlock, and the last line is written before the writer is disposed.
            Write("app", "Debug log stopped");
            _writer?.Dispose();
            _writer = null;
        }
    }
}
