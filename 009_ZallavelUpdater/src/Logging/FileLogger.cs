/*
 * Writes timestamped lines tagged with a level through a single Write method. The lock keeps
 * appends from different threads apart. The folder is created again on every write, so a deleted
 * log folder is recreated.
 */
using System;
using System.Diagnostics;
using System.IO;
using Zallavel.Updater.Configuration;

namespace Zallavel.Updater.Logging;

/// <summary>
/// Appends one dated line per entry to updater.log under AppPaths.LogsRoot. A failed write is
/// dropped, so logging never breaks the caller.
/// </summary>
public sealed class FileLogger
{
    /// <summary>
    /// The lock belongs to this instance, so two loggers writing the same file are not serialized
    /// against each other.
    /// </summary>
    private readonly object _gate = new();

    public string LogFilePath => Path.Combine(AppPaths.LogsRoot, "updater.log");

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    /// <summary>
    /// Appends the exception's ToString, which carries its type, message and stack trace.
    /// </summary>
    public void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

    public void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogsRoot);
            // Shell execution opens the folder in its default handler; any failure is swallowed,
            // just as in Write.
            Process.Start(new ProcessStartInfo { FileName = AppPaths.LogsRoot, UseShellExecute = true });
        }
        catch { }
    }

    private void Write(string level, string message)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(AppPaths.LogsRoot);
                File.AppendAllText(LogFilePath,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
