/*
 * Keeps one updater per session by holding two named mutexes, and lets a second launch ask the
 * first to show its window. The first instance calls TryAcquire, then ListenForShow. ListenForShow
 * waits on a named event in a background task and hands the show callback to the WPF dispatcher. A
 * later instance calls SignalShowMainWindow, which sets that event and also sends SHOW over a
 * named pipe. Dispose stops the listener and releases the mutexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zallavel.Updater.Startup;

public sealed class SingleInstanceService : IDisposable
{

    public const string MutexName = @"Local\ZALLAVEL.UPDATER.SingleInstance";
    public const string LegacyMutexName = @"Global\ZALLAVEL.UPDATER.SingleInstance";
    public const string ShowEventName = @"Local\ZALLAVEL.UPDATER.Show";
    public const string PipeName = "ZALLAVEL.UPDATER.IPC";

    private readonly List<Mutex> _ownedMutexes = new();
    private EventWaitHandle? _showEvent;
    private ManualResetEvent? _stop;
    private bool _disposed;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>
    /// True когда мы — единственная копия. False — где-то уже запущен другой экземпляр.
    /// </summary>
    public bool TryAcquire()
    {
        // Both names must be owned, and the Global one is tried first. If either fails, any mutex
        // already taken is released so nothing stays locked.
        if (!TryOwn(LegacyMutexName) || !TryOwn(MutexName))
        {
            ReleaseOwned();
            return false;
        }

        // Only the winning instance creates this event. It is manual-reset, so it stays set until
        // the listener resets it.
        _showEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ShowEventName);
        return true;
    }

    /// <summary>Слушать событие показа — главный экземпляр поднимет окно.</summary>
    public void ListenForShow(Action show)
    {
        if (_showEvent == null) return;

        _stop ??= new ManualResetEvent(false);

        var showLocal = _showEvent;
        // The stop handle is index 0, and WaitAny reports the lowest signaled index, so a Dispose
        // signal wins over a pending show.
        var handles = new WaitHandle[] { _stop, showLocal! };

        _ = System.Threading.Tasks.Task.Run(() =>
        {
            while (!_disposed)
            {
                var idx = WaitHandle.WaitAny(handles);
                if (idx == 0 || _disposed) break;
                try
                {
                    // Resets before dispatching; a manual-reset event would otherwise wake WaitAny
                    // again at once.
                    showLocal.Reset();
                }
                catch { }
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(show);
            }
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _stop?.Set(); } catch { }
        ReleaseOwned();
        try { _showEvent?.Dispose(); } catch { }
        try { _stop?.Dispose(); } catch { }
        _showEvent = null;
        _stop = null;
    }

    public static void SignalShowMainWindow()
    {
        // Passing -1 lets any process take the foreground, so the first instance is able to raise
        // its window.
        try { AllowSetForegroundWindow(-1); } catch { }

        try
        {
            using var ev = EventWaitHandle.OpenExisting(ShowEventName);
            ev.Set();
        }
        catch
        {
        }

        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 500 ms for a pipe server. If none answers, the failure is ignored.
            client.Connect(500);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine("SHOW");
        }
        catch
        {
        }
    }

    private bool TryOwn(string name)
    {
        Mutex mutex;
        try
        {
            mutex = new Mutex(initiallyOwned: false, name: name);
        }
        catch (UnauthorizedAccessException)
        {
            // Старый экземпляр создал mutex в другом namespace — считаем, что конфликта нет.
            return true;
        }
        catch (IOException)
        {
            return false;
        }

        bool acquired;
        try
        {
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // A mutex left abandoned by an exited process is still acquired by this wait, so it
            // counts as owned.
            acquired = true;
        }

        if (!acquired)
        {
            mutex.Dispose();
            return false;
        }

        _ownedMutexes.Add(mutex);
        return true;
    }

    private void ReleaseOwned()
    {
        foreach (var mutex in _ownedMutexes)
        {
            try { mutex.ReleaseMutex(); } catch { }
            try { mutex.Dispose(); } catch { }
        }
        _ownedMutexes.Clear();
    }
}
