/*
 * Sets the version line when the window is built, then on load and on each check-button click runs
 * RefreshAsync, which reads the licence on a worker thread and asks UpdateService for the
 * manifest's latest version. The check button stays disabled for the whole refresh, so a click
 * cannot start a second refresh while one is running. An update check that fails in any way
 * collapses the changes panel and shows the check as unavailable; ReadLicense turns its own
 * failures into a status line. The diagnostics button reports the package path or the error in a
 * notice dialog.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using RalteVio.Services;

namespace RalteVio.UI;

/// <summary>
/// Version, licence and update state, the latest version's changes and the site; the licence and
/// update lines are worked out as the ribbon's About button does.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Версия: " + AppInfo.FullAssemblyVersion;
        // The first refresh waits for Loaded, so the window opens without waiting on the licence
        // read or the network.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        CheckButton.IsEnabled = false;
        LicenseText.Text = "Лицензия: проверяется";
        UpdateText.Text = "Обновления: проверяются";
        // There is no ConfigureAwait(false), so the code after each await resumes on the UI
        // thread, where setting control text is allowed.
        LicenseText.Text = await Task.Run(ReadLicense);
        try
        {
            // A failure to reach the server, an HTTP error or a manifest without a version throws
            // here and ends in the catch below.
            var update = await new UpdateService().CheckAsync();
            UpdateText.Text = update.IsNewer ? "Доступно обновление: " + update.Version : "Установлена последняя версия";
            // Without a release date the parentheses are left out, so the title ends at the
            // version.
            ChangesTitle.Text = "Изменения версии " + update.Version + (string.IsNullOrWhiteSpace(update.ReleaseDate) ? string.Empty : " (" + update.ReleaseDate + ")");
            ChangesList.ItemsSource = update.Changes;
            ChangesPanel.Visibility = update.Changes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            UpdateText.Text = "Обновления: проверка недоступна";
            ChangesPanel.Visibility = Visibility.Collapsed;
        }
        // Runs after both outcomes, because the catch does not rethrow.
        CheckButton.IsEnabled = true;
    }

    /// <summary>
    /// Runs through Task.Run, so it reads no controls and only returns the text; any exception from
    /// ActivationService becomes the "status unavailable" line.
    /// </summary>
    private static string ReadLicense()
    {
        try
        {
            var activation = new ActivationService();
            if (!activation.IsActivated()) return "Лицензия: не активна";
            var until = activation.ActiveUntil();
            return "Лицензия: активна" + (until.HasValue ? " до " + until.Value.ToString("dd.MM.yyyy") : string.Empty);
        }
        catch
        {
            return "Лицензия: статус недоступен";
        }
    }

    private async void Check_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = new DiagnosticPackageService().Create();
            RevitDialog.Show(new NoticeWindow("Пакет диагностики", "Пакет диагностики сохранён:\n" + path), this);
        }
        catch (Exception ex)
        {
            RevitDialog.Show(new NoticeWindow("Пакет диагностики", "Не удалось создать пакет диагностики: " + ex.Message), this);
        }
    }

    private void Site_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the system open the URL in the default browser instead of starting
        // it as a program.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
