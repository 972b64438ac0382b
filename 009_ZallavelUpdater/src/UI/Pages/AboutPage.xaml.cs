/*
 * About page that shows the brand logo and the running updater version, and opens the vendor
 * website, the support page or the local log folder.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Zallavel.Updater.UI.Pages;

public partial class AboutPage : System.Windows.Controls.UserControl
{
    public AboutPage()
    {
        InitializeComponent();
        BrandLogoLoader.Apply(Logo, false);
        Reload();
    }

    /// <summary>
    /// Reapplies the logo and rereads the version from the self-update service, so calling it after
    /// the constructor refreshes both.
    /// </summary>
    public void Reload()
    {
        BrandLogoLoader.Apply(Logo, false);
        VersionText.Text = $"Версия {App.Services.SelfUpdate.CurrentVersion}";
    }

    private void Website_Click(object sender, RoutedEventArgs e) => Open("https://vendor.example");
    private void Support_Click(object sender, RoutedEventArgs e) => Open("https://vendor.example/contacts.html");
    private void Logs_Click(object sender, RoutedEventArgs e) => App.Services.Log.OpenLogFolder();

    private static void Open(string url)
    {
        // UseShellExecute hands the address to the shell, which opens it in the default browser
        // instead of starting it as an executable.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
