/*
 * Shows a single main window on the UI thread, reusing an existing one where it can, and forces it
 * to the foreground. Calls from other threads are re-dispatched synchronously. If showing a stale
 * window fails, a new one is built and the page is applied again. AppUserModel sets the process's
 * explicit AppUserModelID and ignores any failure.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Zallavel.Updater.UI;

namespace Zallavel.Updater.Application;

public static class MainWindowHost
{
    private static MainWindow? _window;

    public static void ShowMain(string? page = null)
    {
        var app = System.Windows.Application.Current;
        if (app is null)
            return;

        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(() => ShowMain(page));
            return;
        }

        // A MainWindow already open in app.Windows takes priority over the cached one.
        var existing = app.Windows.OfType<MainWindow>().FirstOrDefault();
        if (existing is not null)
            _window = existing;

        if (_window is null)
            _window = CreateWindow();
        if (!string.IsNullOrWhiteSpace(page))
            _window.Navigate(page);

        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;

        try
        {
            _window.Show();
        }
        catch (InvalidOperationException)
        {
            _window = CreateWindow();
            if (!string.IsNullOrWhiteSpace(page))
                _window.Navigate(page);
            _window.Show();
        }

        _window.Activate();
        // Activate alone may not bring the window to the front, so SetForegroundWindow is also
        // called; its result is ignored.
        var handle = new WindowInteropHelper(_window).Handle;
        if (handle != IntPtr.Zero)
            _ = SetForegroundWindow(handle);
    }

    private static MainWindow CreateWindow()
    {
        var window = new MainWindow();
        window.Closed += (_, _) =>
        {
            // The check keeps an older window's close from clearing a newer replacement.
            if (ReferenceEquals(_window, window))
                _window = null;
        };
        return window;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}

internal static class AppUserModel
{
    public const string Id = "ZALLAVEL.Updater";

    /// <summary>
    /// Any exception is swallowed and the HRESULT is ignored.
    /// </summary>
    public static void Register()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID(Id);
        }
        catch
        {
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);
}
