/*
 * Switches the application between light and dark looks at runtime by replacing the app-level
 * merged resource dictionaries. A System preference is resolved from the Windows AppsUseLightTheme
 * registry value. After the swap, each open window that does not allow transparency gets its
 * brushes reassigned and is re-laid out. ThemeChanged is then raised, and MainWindow listens to
 * it.
 */
using System;
using System.Windows;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Domain;
using Microsoft.Win32;

namespace Zallavel.Updater.UI;

public static class ThemeManager
{
    public static event Action? ThemeChanged;

    public static void Apply(ThemePreference preference)
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;

        bool dark = preference switch
        {
            ThemePreference.Dark => true,
            ThemePreference.Light => false,
            _ => IsSystemDark()
        };

        var themeUri = dark
            ? "pack://application:,,,/ZALLAVEL.UPDATER;component/UI/Themes/Dark.xaml"
            : "pack://application:,,,/ZALLAVEL.UPDATER;component/UI/Themes/Light.xaml";
        var controlsUri = "pack://application:,,,/ZALLAVEL.UPDATER;component/UI/Themes/Controls.xaml";

        var theme = new ResourceDictionary { Source = new Uri(themeUri, UriKind.Absolute) };
        var controls = new ResourceDictionary { Source = new Uri(controlsUri, UriKind.Absolute) };

        // Clearing also drops any other merged dictionary added elsewhere. Controls goes last, so
        // for a key defined in both dictionaries lookups return the Controls entry.
        app.Resources.MergedDictionaries.Clear();
        app.Resources.MergedDictionaries.Add(theme);
        app.Resources.MergedDictionaries.Add(controls);

        foreach (Window window in app.Windows)
        {
            // A failure on one window is swallowed so the remaining windows are still updated.
            try
            {
                // Transparent windows keep their own resources and colours untouched.
                if (window.AllowsTransparency)
                {
                    continue;
                }
                // Emptying the window's own merged dictionaries lets resource lookups fall through
                // to the new app-level ones.
                window.Resources.MergedDictionaries.Clear();
                window.Background = (System.Windows.Media.Brush)app.FindResource("Brush.WindowBg");
                window.Foreground = (System.Windows.Media.Brush)app.FindResource("Brush.Ink");
                window.InvalidateVisual();
                window.UpdateLayout();
            }
            catch
            {
            }
        }

        // Raised on the calling thread only after all windows are updated.
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// A missing key, a non-integer value or any exception counts as light.
    /// </summary>
    private static bool IsSystemDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var val = key?.GetValue("AppsUseLightTheme");
            if (val is int i) return i == 0;
        }
        catch
        {
        }
        return false;
    }
}
