using System.Linq;
using System.Windows;
using Zallavel.Updater.Application;
using Zallavel.Updater.Startup;
using Zallavel.Updater.UI;

namespace Zallavel.Updater;

/// <summary>
/// The tray updater's start: one copy per session, the services, the theme and the background
/// work; "--background" (autostart, installer, loader) opens no window. Only "Выход" in the tray
/// flyout or a self-update ends it.
/// </summary>
public partial class App : System.Windows.Application
{
    private readonly SingleInstanceService _single = new();

    public static AppServices Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second start only asks the running copy to show its window.
        if (!_single.TryAcquire())
        {
            SingleInstanceService.SignalShowMainWindow();
            Shutdown();
            return;
        }

        AppUserModel.Register();
        Services = new AppServices();
        ThemeManager.Apply(Services.Settings.Current.ParsedTheme);
        _single.ListenForShow(() => MainWindowHost.ShowMain());
        Services.StartBackground();

        if (!e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase))
            MainWindowHost.ShowMain();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Services?.Dispose();
        _single.Dispose();
        base.OnExit(e);
    }
}
