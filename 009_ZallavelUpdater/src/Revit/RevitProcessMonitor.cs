/*
 * Polls every five seconds whether each watched Revit year is still running. When a year is no
 * longer found, it raises RevitYearClosed once for that year and drops it. WatchYears replaces the
 * watched set and starts the timer, and the timer stops itself once no years remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zallavel.Updater.Logging;

namespace Zallavel.Updater.Revit;

public sealed class RevitProcessMonitor : IDisposable
{
    private readonly RevitDetector _detector;
    private readonly FileLogger _log;
    private readonly Timer _timer;
    private readonly HashSet<string> _watchedYears = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    public event Action<string>? RevitYearClosed;

    public RevitProcessMonitor(RevitDetector detector, FileLogger log)
    {
        _detector = detector;
        _log = log;
        // Created dormant: nothing is polled until WatchYears arms the timer.
        _timer = new Timer(OnTick, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void WatchYears(IEnumerable<string> years)
    {
        _watchedYears.Clear();
        foreach (var year in years)
            _watchedYears.Add(year);

        _timer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public void Stop() => _timer.Change(Timeout.Infinite, Timeout.Infinite);

    private void OnTick(object? state)
    {
        if (_watchedYears.Count == 0) return;

        // Iterates over a copy because years are removed inside the loop.
        foreach (var year in _watchedYears.ToArray())
        {
            if (_detector.IsRevitYearRunning(year)) continue;

            _log.Info("Revit " + year + " closed — ready for install.");
            _watchedYears.Remove(year);
            try
            {
                // Handler exceptions are logged so that one failing subscriber does not stop the
                // remaining years from being checked.
                RevitYearClosed?.Invoke(year);
            }
            catch (Exception ex)
            {
                _log.Error("RevitYearClosed handler failed", ex);
            }
        }

        if (_watchedYears.Count == 0)
            Stop();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
    }
}
