/*
 * Turns launch at logon on or off for the current user by writing or deleting a value under the
 * per-user Run registry key, and reports whether that value exists. Failures are logged, or read
 * as disabled, rather than thrown.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Logging;

namespace Zallavel.Updater.Startup;

public sealed class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ZALLAVEL.UPDATER";
    private readonly FileLogger _log;

    public AutostartService(FileLogger log) => _log = log;

    public void Apply(bool enabled)
    {
        try
        {
            // Opens the key writable, creating it if it is absent.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (key == null)
                return;

            if (enabled)
            {
                var exe = ResolveExePath();
                // The executable path is quoted so spaces in it survive, and the --background
                // switch is appended.
                key.SetValue(ValueName, $"\"{exe}\" --background");
                _log.Info("Autostart enabled.");
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                _log.Info("Autostart disabled.");
            }
        }
        catch (Exception ex)
        {
            _log.Error("Failed to update autostart", ex);
        }
    }

    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            // Only the value's presence matters, so a value pointing at a different path still
            // reads as enabled.
            return key?.GetValue(ValueName) != null;
        }
        catch
        {
            return false;
        }
    }

    private static string ResolveExePath()
    {
        var processPath = Environment.ProcessPath;
        // Falls back to the installed app location when the process path is unavailable or the
        // file is missing on disk.
        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
            return processPath;

        return Path.Combine(AppPaths.UpdaterAppDir, "ZALLAVEL.UPDATER.exe");
    }
}
