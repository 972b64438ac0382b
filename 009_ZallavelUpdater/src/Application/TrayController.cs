/*
 * Shows the updater as a Windows tray icon and routes its WinForms events to WPF windows. A left
 * click or double click opens the main window, a right click opens a flyout through the WPF
 * dispatcher, and a balloon click opens the updates view. The constructor also makes the tray the
 * notification service's balloon handler. UpdateStatus rebuilds the tooltip from the orchestrator
 * and settings, and Dispose hides and releases the icon.
 */
using System.Windows;
using System.Drawing;
using System.IO;
using Zallavel.Updater.Domain;
using Zallavel.Updater.UI;
using DrawingIcon = System.Drawing.Icon;
using WinForms = System.Windows.Forms;

namespace Zallavel.Updater.Application;

public sealed class TrayController : IDisposable
{
    private readonly AppServices _services;
    private readonly WinForms.NotifyIcon _icon;
    /// <summary>
    /// Holds the icon from LoadIcon so that Dispose can release it after the NotifyIcon.
    /// </summary>
    private readonly DrawingIcon? _ownedIcon;
    /// <summary>
    /// Dispose sets this once; after that, further Dispose calls return at once and UpdateStatus
    /// skips its work.
    /// </summary>
    private bool _disposed;

    public TrayController(AppServices services)
    {
        _services = services;
        _ownedIcon = LoadIcon();
        _icon = new WinForms.NotifyIcon
        {
            Text = ProductIds.Updater,
            Visible = true,
            Icon = _ownedIcon
        };
        _icon.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) MainWindowHost.ShowMain(); };
        // NotifyIcon can swallow the left-click and fire DoubleClick instead.
        _icon.DoubleClick += (_, _) => MainWindowHost.ShowMain();
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button != WinForms.MouseButtons.Right)
                return;

            // The cursor position is read at mouse-up because the flyout is shown later on the
            // dispatcher, and by then the cursor may have moved.
            var pt = WinForms.Control.MousePosition;
            // With no running WPF application there is no dispatcher, so the right click is
            // ignored.
            if (System.Windows.Application.Current is null)
                return;

            _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                TrayFlyoutWindow.ShowNear(pt, _services)));
        };
        _icon.BalloonTipClicked += (_, _) => MainWindowHost.ShowMain("updates");

        // Shows app notifications as tray balloons for 5000 ms and first makes the icon visible
        // again if it was hidden.
        _services.Notifications.BalloonHandler = (title, body) =>
        {
            try
            {
                if (!_icon.Visible) _icon.Visible = true;
                _icon.ShowBalloonTip(5000, title, body, WinForms.ToolTipIcon.Info);
            }
            catch { /* notifications are advisory */ }
        };

        // NotifyIcon often never renders on its own; toggle once so it actually registers.
        _icon.Visible = false;
        _icon.Visible = true;
    }

    /// <summary>
    /// Chooses the tooltip in this order: a ready pending update, then an available remote version,
    /// then a message that no plugin is installed. Otherwise it shows the first non-blank installed
    /// version, or a dash if there is none.
    /// </summary>
    public void UpdateStatus()
    {
        if (_disposed) return;
        var pending = _services.Orchestrator.Pending;
        var lastRemote = _services.Orchestrator.LastManifest?.Version ?? _services.Settings.Current.LastKnownRemoteVersion;
        var installed = _services.Orchestrator.Targets.Where(t => t.IsPluginInstalled).Select(t => t.InstalledVersion)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "—";

        if (pending?.Ready == true)
            _icon.Text = Truncate("ZALLAVEL: обновление " + SemanticVersion.NormalizeDisplay(pending.Version) + " готово");
        else if (_services.Orchestrator.HasUpdateAvailable())
            _icon.Text = Truncate("ZALLAVEL: доступно " + SemanticVersion.NormalizeDisplay(lastRemote));
        else if (!_services.Orchestrator.Targets.Any(t => t.IsPluginInstalled))
            _icon.Text = "ZALLAVEL.BIM не установлен";
        else
            _icon.Text = Truncate("ZALLAVEL.BIM " + SemanticVersion.NormalizeDisplay(installed));

        // The NotifyIcon randomly disappears; re-show it whenever our state changes.
        if (!_icon.Visible) _icon.Visible = true;
    }

    /// <summary>
    /// Tries each candidate .ico at the system small-icon size and skips files that are missing or
    /// fail to load. It then tries the executable's associated icon and finally the stock
    /// application icon, so every path returns an icon.
    /// </summary>
    private static DrawingIcon? LoadIcon()
    {
        foreach (var path in EnumerateIconPaths())
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                var small = WinForms.SystemInformation.SmallIconSize;
                return new DrawingIcon(path, small.Width, small.Height);
            }
            catch { /* try next path */ }
        }

        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
                return DrawingIcon.ExtractAssociatedIcon(exe) ?? System.Drawing.SystemIcons.Application;
        }
        catch { /* final fallback below */ }

        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// Yields paths lazily, so LoadIcon stops at the first one that loads. The order is the app
    /// base directory, then the assembly directory, each also with an Assets subfolder, then the
    /// per-user local app data folder.
    /// </summary>
    private static IEnumerable<string> EnumerateIconPaths()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "zallavel.ico");
        yield return Path.Combine(baseDir, "Assets", "zallavel.ico");

        var asm = System.Reflection.Assembly.GetExecutingAssembly().Location;
        if (!string.IsNullOrWhiteSpace(asm))
        {
            var asmDir = Path.GetDirectoryName(asm);
            if (!string.IsNullOrWhiteSpace(asmDir))
            {
                yield return Path.Combine(asmDir, "zallavel.ico");
                yield return Path.Combine(asmDir, "Assets", "zallavel.ico");
            }
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(localAppData, "ZALLAVEL", "Apps", "Updater", "Assets", "zallavel.ico");
    }

    /// <summary>
    /// Keeps tooltip text to at most 63 characters, so a 70-character string becomes its first 60
    /// characters plus "...".
    /// </summary>
    private static string Truncate(string value) => value.Length > 63 ? value[..60] + "..." : value;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Queues the flyout close on the WPF dispatcher and skips it when no application exists.
        _ = System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(TrayFlyoutWindow.CloseIfOpen));

        _icon.Visible = false;
        _icon.Dispose();
        _ownedIcon?.Dispose();
    }
}
