using System;
using Microsoft.Win32;

namespace TelveTor.App;

/// <summary>
/// "Run at login" through the HKCU Run key. HKCU, not HKLM, so no
/// elevation is needed.
/// </summary>
public static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "QuadGameAssistant";

    public const string MinimizedArg = "--minimized";

    public static void Set(bool enabled)
    {
        // OpenSubKey returns null when the Run key does not exist yet.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                      ?? Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" {MinimizedArg}");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
