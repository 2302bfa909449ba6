namespace TelveTor.App;

/// <summary>
/// Permanent, always-on activity log: one plain-text file per day in the logs folder under the app's data folder, kept
/// for 7 days. Writing never throws.
/// </summary>
public static class ActivityLog
{
    private static readonly object Lock = new();
    private static string? _dir;

    /// <summary>
    /// Before Start this still returns the default path, so the location can be shown even when
    /// logging never started.
    /// </summary>
    public static string Folder => _dir ?? Path.Combine(AssistantController.DataDir, "logs");

    /// <summary>Prepares the folder and removes anything older than a week so the log never grows without bound.</summary>
    public static void Start()
    {
        _dir = Path.Combine(AssistantController.DataDir, "logs");
        try
        {
            Directory.CreateDirectory(_dir);
            // Age is judged by last write time, not by the date in the name. Only assistant-*.log
            // files are pruned; debug logs in the same folder are left alone.
            foreach (var old in Directory.GetFiles(_dir, "assistant-*.log").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7)))
            {
                File.Delete(old);
            }
        }
        catch
        {
            // a locked-down profile must not prevent the app from running
        }
    }

    /// <summary>Appends one line stamped with the local time to the current day's file.</summary>
    public static void Write(string area, string message)
    {
        // Calls made before Start are dropped silently.
        if (_dir is null)
        {
            return;
        }
        // The same timestamp names the file and stamps the line, so an entry made just after
        // midnight lands in the new day's file.
        var now = DateTime.Now;
        lock (Lock)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(_dir, $"assistant-{now:yyyy-MM-dd}.log"),
                    $"{now:HH:mm:ss.fff} [{area,-7}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
