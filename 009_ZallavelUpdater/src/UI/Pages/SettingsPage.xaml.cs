/*
 * Shows the updater's settings (check interval, theme, autostart, auto-download, auto-install and
 * notifications) and saves them as soon as the user changes any control. Reload fills the controls
 * from the stored settings, and the _loading flag keeps the change events raised by that filling
 * from writing values back. Persist saves every setting at once and then applies autostart. A
 * theme change also applies the chosen theme right away.
 */
using Zallavel.Updater.Domain;
using Zallavel.Updater.UI;
using System.Windows;
using System.Windows.Controls;

namespace Zallavel.Updater.UI.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// True while controls are filled from stored settings, so the change events raised by setting
    /// SelectedIndex or IsChecked are ignored.
    /// </summary>
    private bool _loading;

    public SettingsPage()
    {
        InitializeComponent();
        _loading = true;
        // Item order matters: positions 0 to 3 stand for 1, 4, 12 and 24 hours in both Reload and
        // Persist.
        IntervalCombo.ItemsSource = new[] { "Каждый час", "Каждые 4 часа", "Каждые 12 часов", "Раз в день" };
        ThemeCombo.ItemsSource = new[] { "Как в Windows", "Светлая", "Тёмная" };
        Reload();
    }

    public void Reload()
    {
        _loading = true;
        try
        {
            var current = App.Services.Settings.Current;
            // Hours with no matching item fall back to index 1; for example, a stored 6 shows as
            // every 4 hours and is saved as 4 by the next Persist.
            IntervalCombo.SelectedIndex = current.CheckIntervalHours switch
            {
                1 => 0,
                12 => 2,
                24 => 3,
                _ => 1
            };
            ThemeCombo.SelectedIndex = current.ParsedTheme switch
            {
                ThemePreference.Light => 1,
                ThemePreference.Dark => 2,
                _ => 0
            };
            AutostartCheck.IsChecked = current.LaunchWithWindows;
            AutoDownloadCheck.IsChecked = current.AutoDownload;
            AutoInstallCheck.IsChecked = current.AutoInstallAfterRevitClose;
            NotifyNewCheck.IsChecked = current.NotifyNewVersions;
            NotifyInstalledCheck.IsChecked = current.NotifyAfterInstall;
        }
        finally
        {
            // Runs even if reading settings throws, so later edits are still saved.
            _loading = false;
        }
    }

    private void ThemeCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 means nothing is selected, so nothing is saved and the System fallback is
        // not applied.
        if (_loading || ThemeCombo.SelectedIndex < 0)
        {
            return;
        }
        Persist();
        ThemeManager.Apply(ReadTheme());
    }

    private void IntervalChanged(object sender, SelectionChangedEventArgs e) => Persist();

    private void SettingChanged(object sender, RoutedEventArgs e) => Persist();

    private ThemePreference ReadTheme() => ThemeCombo.SelectedIndex switch
    {
        1 => ThemePreference.Light,
        2 => ThemePreference.Dark,
        _ => ThemePreference.System
    };

    private void Persist()
    {
        if (_loading)
        {
            return;
        }
        var interval = IntervalCombo.SelectedIndex switch
        {
            0 => 1,
            2 => 12,
            3 => 24,
            _ => 4
        };
        var theme = ReadTheme();
        var autostart = AutostartCheck.IsChecked == true;
        // Writes every setting from the current state of the controls, not only the one that
        // changed.
        App.Services.Settings.Update(s =>
        {
            s.CheckIntervalHours = interval;
            s.Theme = theme.ToString();
            s.LaunchWithWindows = autostart;
            s.AutoDownload = AutoDownloadCheck.IsChecked == true;
            s.AutoInstallAfterRevitClose = AutoInstallCheck.IsChecked == true;
            s.NotifyNewVersions = NotifyNewCheck.IsChecked == true;
            s.NotifyAfterInstall = NotifyInstalledCheck.IsChecked == true;
        });
        // Applies autostart after saving, using the same value that was written to
        // LaunchWithWindows.
        App.Services.Autostart.Apply(autostart);
        SavedHint.Text = "Сохранено";
    }
}
