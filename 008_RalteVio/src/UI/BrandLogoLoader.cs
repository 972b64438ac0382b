/*
 * Loads branding images, trying files in the plugin directory first and embedded assembly
 * resources second. Load returns the first logo it can read from a fixed preference list.
 * LoadWindowIcon does the same for the window icon and caches the first hit in _windowIcon, so
 * later windows reuse one frozen image. FromFile and FromResource decode the image completely
 * during EndInit, freeze it and turn any failure into null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalteVio.Services;

namespace RalteVio.UI;

internal static class BrandLogoLoader
{
    /// <summary>
    /// Assigned only when an image is found, so a failed lookup is retried on the next call.
    /// </summary>
    private static ImageSource _windowIcon;

    public static BitmapImage Load()
    {
        // With no plugin directory the bare names are checked against the working directory, and
        // the absolute-Uri step then throws and is caught, so lookup moves on to the resources.
        var dir = PluginPaths.Directory ?? string.Empty;
        // The order is the preference: the first readable file wins.
        string[] names = { "ZallavelLogo.Dark.png", "ZallavelLogo.White.png", "ZallavelLogo.png", "LogoIcon.png" };
        foreach (var name in names)
        {
            var image = FromFile(Path.Combine(dir, name), decodeHeight: 0);
            if (image != null)
            {
                return image;
            }
        }

        // These are manifest resource names, that is, the default namespace plus the folder plus
        // the file name; a name that does not match gives a null stream.
        foreach (var resource in new[]
                 {
                     "RalteVio.Assets.ZallavelLogo.Dark.png",
                     "RalteVio.Assets.ZallavelLogo.White.png",
                     "RalteVio.Assets.ZallavelLogo.png",
                     "RalteVio.Assets.LogoIcon.png"
                 })
        {
            var image = FromResource(resource, decodeHeight: 0);
            if (image != null)
            {
                return image;
            }
        }

        return null;
    }

    /// <summary>
    /// A null window is ignored, and a window keeps its existing icon when none is found.
    /// </summary>
    public static void ApplyWindowIcon(Window window)
    {
        if (window == null)
        {
            return;
        }

        var icon = LoadWindowIcon();
        if (icon != null)
        {
            window.Icon = icon;
        }
    }

    public static ImageSource LoadWindowIcon()
    {
        if (_windowIcon != null)
        {
            return _windowIcon;
        }

        var dir = PluginPaths.Directory ?? string.Empty;
        string[] names = { "WindowIcon.png", "LogoIcon.png", "AboutIcon.png" };
        foreach (var name in names)
        {
            var image = FromFile(Path.Combine(dir, name), decodeHeight: 0);
            if (image != null)
            {
                _windowIcon = image;
                return _windowIcon;
            }
        }

        foreach (var resource in new[]
                 {
                     "RalteVio.Assets.WindowIcon.png",
                     "RalteVio.Assets.LogoIcon.png",
                     "RalteVio.Assets.AboutIcon.png"
                 })
        {
            var image = FromResource(resource, decodeHeight: 0);
            if (image != null)
            {
                _windowIcon = image;
                return _windowIcon;
            }
        }

        return null;
    }

    private static BitmapImage FromFile(string path, int decodeHeight)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not kept open.
            // IgnoreImageCache makes it read from disk instead of reusing a cached image for the
            // same URI.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreImageCache;
            // Every caller passes 0, so images are decoded at full size.
            if (decodeHeight > 0)
            {
                bitmap.DecodePixelHeight = decodeHeight;
            }

            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap immutable and usable from other threads, which lets the
            // cached icon be shared.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage FromResource(string resourceName, int decodeHeight)
    {
        try
        {
            // Disposing the stream when the method returns is fine because OnLoad has already
            // decoded it during EndInit.
            using var stream = typeof(BrandLogoLoader).Assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            if (decodeHeight > 0)
            {
                bitmap.DecodePixelHeight = decodeHeight;
            }

            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
}
