/*
 * Picks a logo bitmap for the updater's UI by trying image files on disk in a fixed order and, if
 * none loads, falling back to a copy packed into the assembly. The small mark is looked up under
 * Assets next to the executable (plain, then Dark file), then in the per-user LocalAppData Assets
 * folder. The wordmark uses one variant chosen by the dark-theme test, read from the settings
 * preference or from the Windows registry. If no wordmark loads, the mark is used instead. Every
 * returned image is frozen, so it is read-only and can be shared across threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Zallavel.Updater.Domain;
using Microsoft.Win32;

namespace Zallavel.Updater.UI;

/// <summary>
/// Загрузка логотипа: файлы рядом с exe и в LocalAppData, затем пак в сборке.
/// </summary>
internal static class BrandLogoLoader
{
    /// <summary>
    /// A null target is ignored, and if nothing loads the control keeps its current Source.
    /// </summary>
    public static void Apply(Image? target, bool wordmark = false)
    {
        if (target == null)
            return;

        var source = wordmark ? LoadWordmark() : LoadMark();
        if (source != null)
            target.Source = source;
    }

    public static BitmapImage? LoadMark()
        => LoadFirst(EnumerateMarkCandidates(), "ZallavelLogo.png");

    public static BitmapImage? LoadWordmark()
    {
        bool dark = IsDarkTheme();
        // Example: in dark mode this tries both Dark wordmark files, then the packed
        // ZallavelWordmark.Dark.png; only if that also fails does it fall back to the whole
        // LoadMark chain, which ends at the packed ZallavelLogo.png.
        return LoadFirst(EnumerateWordmarkCandidates(dark), dark ? "ZallavelWordmark.Dark.png" : "ZallavelWordmark.png")
               ?? LoadMark();
    }

    private static BitmapImage? LoadFirst(IEnumerable<string> paths, string packName)
    {
        foreach (var path in paths)
        {
            // Any failure on one file, such as a corrupt or locked image, is swallowed and the
            // next candidate is tried.
            try
            {
                if (!File.Exists(path))
                    continue;

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit so the file is not held open
                // afterwards, and IgnoreImageCache makes a replaced file be read again instead of
                // served from WPF's cache.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
            }
        }

        // Reached only when no candidate file loaded; if the packed resource cannot be built or
        // frozen, null is returned.
        try
        {
            var image = new BitmapImage(new Uri(
                $"pack://application:,,,/ZALLAVEL.UPDATER;component/Assets/{packName}",
                UriKind.Absolute));
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An explicit Dark or Light setting wins, while any other preference, or an exception while
    /// reading settings, defers to the Windows setting.
    /// </summary>
    private static bool IsDarkTheme()
    {
        try
        {
            return App.Services.Settings.Current.ParsedTheme switch
            {
                ThemePreference.Dark => true,
                ThemePreference.Light => false,
                _ => IsSystemDark()
            };
        }
        catch
        {
            return IsSystemDark();
        }
    }

    private static bool IsSystemDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme equal to 0 means dark; a missing key, a non-integer value or any
            // other number counts as light.
            return key?.GetValue("AppsUseLightTheme") is int lightTheme && lightTheme == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The iterator is lazy, and LoadFirst stops at the first file that loads, so later paths are
    /// not even built.
    /// </summary>
    private static IEnumerable<string> EnumerateMarkCandidates()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Assets", "ZallavelLogo.png");
        yield return Path.Combine(baseDir, "Assets", "ZallavelLogo.Dark.png");

        var local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZALLAVEL", "Apps", "Updater", "Assets");
        yield return Path.Combine(local, "ZallavelLogo.png");
    }

    private static IEnumerable<string> EnumerateWordmarkCandidates(bool dark)
    {
        var baseDir = AppContext.BaseDirectory;
        var local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZALLAVEL", "Apps", "Updater", "Assets");

        if (dark)
        {
            yield return Path.Combine(baseDir, "Assets", "ZallavelWordmark.Dark.png");
            yield return Path.Combine(local, "ZallavelWordmark.Dark.png");
        }
        else
        {
            yield return Path.Combine(baseDir, "Assets", "ZallavelWordmark.png");
            yield return Path.Combine(local, "ZallavelWordmark.png");
        }
    }
}
