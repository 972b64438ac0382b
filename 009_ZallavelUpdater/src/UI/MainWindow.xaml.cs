/*
 * Main window that swaps four page instances, created once, into PageHost and keeps a sidebar
 * status in step with the update orchestrator. Navigate is the single path for switching pages: it
 * records the page name, sets content and header title, marks the nav button and reloads the page.
 * Orchestrator state changes and theme changes are queued onto the window's dispatcher. A theme
 * change reloads the header mark and re-navigates to the current page. A custom WindowChrome
 * replaces the system frame, and its caption height is kept equal to the bottom edge of the header
 * so that strip acts as the draggable title area.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Domain;
using Zallavel.Updater.UI.Pages;

namespace Zallavel.Updater.UI;

public partial class MainWindow : Window
{
    private readonly UpdatesPage _updates = new();
    private readonly ChangelogPage _changelog = new();
    private readonly SettingsPage _settings = new();
    private readonly AboutPage _about = new();
    private System.Windows.Shell.WindowChrome? _chrome;
    /// <summary>
    /// Read by the theme handler to re-show the same page and by RefreshSidebar to decide whether
    /// the updates page needs a redraw.
    /// </summary>
    private string _currentPage = "updates";

    public MainWindow()
    {
        InitializeComponent();
        ApplyChrome();
        Navigate("updates");

        // At startup the updates page therefore reloads twice: once from Navigate with target
        // detection, then here without it.
        RefreshSidebar();
        App.Services.Orchestrator.StateChanged += () =>
            Dispatcher.BeginInvoke(new Action(RefreshSidebar));
        ThemeManager.ThemeChanged += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            WindowHeader.ReloadMark();
            Navigate(_currentPage);
        }));
    }

    private void ApplyChrome()
    {
        // Caption height starts at 0 and is set by SyncCaptionHeight; the 6-unit border keeps
        // resizing possible without a system frame.
        _chrome = new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 0,
            CornerRadius = new CornerRadius(0),
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(6),
            UseAeroCaptionButtons = false
        };
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, _chrome);
        // Header resizes, Loaded and a dispatcher callback at Loaded priority each trigger a sync,
        // so the caption is set once layout has given the header a real height.
        WindowHeader.SizeChanged += (_, _) => SyncCaptionHeight();
        Loaded += (_, _) => SyncCaptionHeight();
        Dispatcher.BeginInvoke(new Action(SyncCaptionHeight),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void SyncCaptionHeight()
    {
        // Before layout ActualHeight is 0, and syncing then would shrink the caption to nothing.
        if (_chrome == null || WindowHeader.ActualHeight <= 0)
            return;

        double shadowOffset = WindowHeader
            .TranslatePoint(new Point(0, 0), this).Y;
        // Example: a header placed 8 units below the window top with height 40 gives a caption of
        // 48, covering everything down to the header's bottom edge; a negative offset is clamped
        // to 0.
        double caption = Math.Max(0, shadowOffset) + WindowHeader.ActualHeight;
        if (Math.Abs(_chrome.CaptionHeight - caption) > 0.5)
            _chrome.CaptionHeight = caption;
    }

    public void Navigate(string page)
    {
        _currentPage = page;
        // Any name other than the three listed shows the updates page and title; the selection and
        // reload steps below compare exact names only.
        PageHost.Content = page switch
        {
            "changelog" => _changelog,
            "settings" => _settings,
            "about" => _about,
            _ => _updates
        };
        WindowHeader.TitleText = page switch
        {
            "changelog" => "История изменений",
            "settings" => "Настройки",
            "about" => "О программе",
            _ => "Обновления"
        };
        SetNavSelected(page);

        if (page == "changelog")
            _changelog.Reload();
        // Opening the updates page re-detects the targets; sidebar refreshes only redraw.
        if (page == "updates")
            _updates.Reload(refreshTargets: true);
        if (page == "settings")
            _settings.Reload();
        if (page == "about")
            _about.Reload();
    }

    private void SetNavSelected(string page)
    {
        ApplyNav(NavUpdates, page == "updates");
        ApplyNav(NavChangelog, page == "changelog");
        ApplyNav(NavSettings, page == "settings");
        ApplyNav(NavAbout, page == "about");
    }

    private static void ApplyNav(System.Windows.Controls.Button button, bool selected)
    {
        // Selection is marked both by the Tag string and by semi-bold weight; unselected buttons
        // get a null Tag.
        button.Tag = selected ? "selected" : null;
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Each nav button carries its page name in Uid; an empty Uid is ignored.
        if (sender is System.Windows.Controls.Button button && !string.IsNullOrEmpty(button.Uid))
            Navigate(button.Uid);
    }

    private void RefreshSidebar()
    {
        var settings = App.Services.Settings.Current;
        // The error state is detected only by a case-insensitive search for that phrase in the
        // status text; a null status counts as no error.
        bool hasError = (App.Services.Orchestrator.StatusText ?? "")
            .Contains("Не удалось", StringComparison.OrdinalIgnoreCase);

        // "Never checked" takes priority over the error state; the other two branches show the
        // last check in local time as day.month hours:minutes.
        if (!settings.LastCheckUtc.HasValue)
        {
            SidebarDot.Fill = (Brush)FindResource("Brush.InkMuted");
            SidebarStatus.Text = "Ожидание проверки";
            SidebarLastCheck.Text = "Ещё не проверяли";
        }
        else if (hasError)
        {
            SidebarDot.Fill = (Brush)FindResource("Brush.DangerMark");
            SidebarStatus.Text = "Нет соединения";
            SidebarLastCheck.Text = "Проверено: " + settings.LastCheckUtc.Value.ToLocalTime().ToString("dd.MM HH:mm");
        }
        else
        {
            SidebarDot.Fill = (Brush)FindResource("Brush.Ok");
            SidebarStatus.Text = "Соединение с сервером";
            SidebarLastCheck.Text = "Проверено: " + settings.LastCheckUtc.Value.ToLocalTime().ToString("dd.MM HH:mm");
        }

        // Redraws the updates page without re-detecting targets.
        if (_currentPage == "updates")
            _updates.Reload(refreshTargets: false);
    }
}
