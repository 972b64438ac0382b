/*
 * Tray popup that shows update status near a screen point and offers buttons that open pages of
 * the main window, start a check or exit the app. ShowNear closes any open flyout, creates a new
 * one off-screen, shows and measures it, then positions it against the working area of the monitor
 * under the point, converting physical pixels to DIPs with that monitor's DPI. The static _current
 * holds the open instance, and the Closed handler clears it only while it still refers to that
 * window, so an older window closing after its replacement opened leaves the new reference intact.
 * Losing focus closes the flyout only once it is armed.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Zallavel.Updater.Application;
using Zallavel.Updater.Domain;
using MediaBrush = System.Windows.Media.Brush;
using Point = System.Drawing.Point;
using Screen = System.Windows.Forms.Screen;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Zallavel.Updater.UI;

public partial class TrayFlyoutWindow
{
    private static TrayFlyoutWindow? _current;

    private readonly AppServices _services;
    /// <summary>
    /// Set 220 ms after the window handle exists, so a deactivation while the window is first shown
    /// and activated does not close it at once.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// Cleared before every explicit close so the Deactivated event that can follow does not call
    /// Close again.
    /// </summary>
    private bool _closeOnDeactivate = true;

    private TrayFlyoutWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        Bind();

        SourceInitialized += (_, _) => Dispatcher.BeginInvoke(async () =>
        {
            await System.Threading.Tasks.Task.Delay(220);
            _armed = true;
        });
        Closed += (_, _) =>
        {
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }
        };
    }

    public static void ShowNear(Point screenPoint, AppServices services)
    {
        if (_current is not null)
        {
            _current._closeOnDeactivate = false;
            _current.Close();
        }

        var next = new TrayFlyoutWindow(services);
        _current = next;
        // Shown off-screen first so that layout produces ActualWidth and ActualHeight for Place
        // without the window flashing at a default position.
        next.Left = -2000;
        next.Top = -2000;
        next.Show();
        next.UpdateLayout();
        Place(next, screenPoint);
        next.Activate();
        next.OpenButton.Focus();
    }

    public static void CloseIfOpen()
    {
        if (_current is not null)
        {
            _current._closeOnDeactivate = false;
            _current.Close();
        }
    }

    private void Bind()
    {
        var orchestrator = _services.Orchestrator;
        // Uses the first non-blank version among installed targets, or a dash when there is none.
        var current = SemanticVersion.NormalizeDisplay(orchestrator.Targets
            .Where(t => t.IsPluginInstalled)
            .Select(t => t.InstalledVersion)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
            ?? "—");
        // Falls back from the manifest version to the last known remote version in settings, and
        // then to the installed version.
        var available = orchestrator.LastManifest?.Version
            ?? _services.Settings.Current.LastKnownRemoteVersion
            ?? current;
        var next = SemanticVersion.NormalizeDisplay(available);

        // Both tags are reset, then each branch below gives the "current" tag to exactly one of
        // the two buttons.
        StatusButton.Tag = null;
        UpdateButton.Tag = null;
        StatusDot.Fill = (MediaBrush)FindResource("Brush.Accent");

        var pending = orchestrator.Pending;
        // Priority: a ready pending install, then an available update, then no installed plugin,
        // else up to date.
        if (pending is { Ready: true })
        {
            StatusLine.Text = $"Готово {SemanticVersion.NormalizeDisplay(pending.Version)}";
            UpdateLabel.Text = $"Установить {SemanticVersion.NormalizeDisplay(pending.Version)}";
            UpdateButton.Tag = "current";
        }
        else if (orchestrator.HasUpdateAvailable())
        {
            StatusLine.Text = $"{current} → {next}";
            UpdateLabel.Text = $"Обновить до {next}";
            UpdateButton.Tag = "current";
        }
        else if (!orchestrator.Targets.Any(t => t.IsPluginInstalled))
        {
            StatusLine.Text = "Не установлен";
            UpdateLabel.Text = "Проверить обновления";
            StatusButton.Tag = "current";
        }
        else
        {
            StatusLine.Text = $"{current} · актуально";
            UpdateLabel.Text = "Проверить обновления";
            StatusButton.Tag = "current";
        }
    }

    private static void Place(Window window, Point screenPoint)
    {
        // Example at 144 DPI (scale 1.5): point (1800, 1050) becomes (1200, 700) DIPs, and a 300
        // by 400 window gets left 928 and top 310, so it opens above and to the left of the cursor
        // before clamping.
        var scale = DipScale(screenPoint);
        var cursorX = screenPoint.X / scale;
        var cursorY = screenPoint.Y / scale;
        var width = window.ActualWidth;
        var height = window.ActualHeight;
        var screen = Screen.FromPoint(screenPoint);
        var bounds = screen.WorkingArea;
        var left = cursorX - width + 28;
        var top = cursorY - height + 10;
        var leftLimit = bounds.Left / scale;
        var topLimit = bounds.Top / scale;
        var rightLimit = bounds.Right / scale;
        var bottomLimit = bounds.Bottom / scale;
        // Keeps an 8-DIP margin inside the working area; the left and top checks run last, so they
        // win when the window is larger than the area.
        if (left + width > rightLimit - 8) left = rightLimit - width - 8;
        if (left < leftLimit + 8) left = leftLimit + 8;
        if (top + height > bottomLimit - 8) top = bottomLimit - height - 8;
        // If the window would go above the top edge, it is moved below the cursor instead, but no
        // lower than the bottom limit.
        if (top < topLimit + 8) top = Math.Min(cursorY + 8, bottomLimit - height - 8);
        window.Left = left;
        window.Top = top;
    }

    private void Dismiss()
    {
        _closeOnDeactivate = false;
        Close();
    }

    private void Status_Click(object sender, RoutedEventArgs e)
    {
        Dismiss();
        MainWindowHost.ShowMain("updates");
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        Dismiss();
        MainWindowHost.ShowMain(null);
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        var orchestrator = _services.Orchestrator;
        // Evaluated before Dismiss: with an update or a ready install it opens the updates page,
        // otherwise it forces a background check.
        var hasUpdate = orchestrator.HasUpdateAvailable() || orchestrator.Pending?.Ready == true;
        Dismiss();
        if (hasUpdate)
        {
            MainWindowHost.ShowMain("updates");
        }
        else
        {
            await _services.RunCheckCycleAsync(force: true, interactive: false);
        }
    }

    private void Changelog_Click(object sender, RoutedEventArgs e)
    {
        Dismiss();
        MainWindowHost.ShowMain("changelog");
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Dismiss();
        MainWindowHost.ShowMain("settings");
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Dismiss();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Closes on focus loss only after arming and only when no explicit close is under way.
    /// </summary>
    private void Window_Deactivated(object sender, EventArgs e)
    {
        if (_armed && _closeOnDeactivate)
        {
            Close();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Dismiss();
            e.Handled = true;
        }
    }

    /// <summary>
    /// MonitorFromPoint flag 2 picks the nearest monitor, and dpiType 0 requests the effective DPI;
    /// a zero HRESULT means success. Any failure, including a missing Shcore.dll, falls back to
    /// 1.0, so 144 DPI gives 1.5 and a failure gives 1.0.
    /// </summary>
    private static double DipScale(Point point)
    {
        try
        {
            var monitor = MonitorFromPoint(new PointInt { X = point.X, Y = point.Y }, 2);
            if (GetDpiForMonitor(monitor, 0, out var x, out _) == 0 && x > 0)
            {
                return x / 96.0;
            }
        }
        catch
        {
        }
        return 1.0;
    }

    /// <summary>
    /// Sequential pair of ints laid out like the Win32 POINT, which MonitorFromPoint takes by
    /// value.
    /// </summary>
    private struct PointInt
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(PointInt pt, uint flags);

    [DllImport("Shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);
}
