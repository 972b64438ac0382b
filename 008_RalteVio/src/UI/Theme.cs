using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Window = System.Windows.Window;

namespace RalteVio.UI
{
    /// <summary>
    /// Theme loader + window provisioning for the ZALLAVEL UI.
    ///
    /// <see cref="Apply"/> merges the shared theme dictionary, applies window-level defaults and
    /// calls <see cref="EnsureCentered"/>, which sets the window icon, attaches the custom chrome via
    /// <see cref="ZallavelWindowChrome"/> and centers the window on the primary work area.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// Cached after first access so every window merges the same dictionary instance, which
        /// keeps the Contains check in Apply meaningful.
        /// </summary>
        private static ResourceDictionary? _theme;

        /// <summary>Returns the shared ZALLAVEL theme dictionary (resources in Themes/Theme.xaml).</summary>
        public static ResourceDictionary Dictionary
        {
            get
            {
                if (_theme == null)
                {
                    _theme = new ResourceDictionary
                    {
                        Source = new Uri("pack://application:,,,/RALTEVIO;component/Themes/Theme.xaml", UriKind.Absolute)
                    };
                }

                return _theme;
            }
        }

        /// <summary>Merges the theme into a window and applies window-level defaults.</summary>
        public static void Apply(Window window)
        {
            if (window == null) return;

            if (!window.Resources.MergedDictionaries.Contains(Dictionary))
            {
                // Inserted at index 0 so dictionaries the window merged itself come later and win
                // resource lookups over the shared theme.
                window.Resources.MergedDictionaries.Insert(0, Dictionary);
            }

            // Keeps the existing background when the theme defines no Brush.WindowBg.
            window.Background = (Brush?)window.TryFindResource("Brush.WindowBg") ?? window.Background;
            window.FontFamily = new FontFamily("Segoe UI");
            window.FontSize = 13;
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;

            EnsureCentered(window);
        }

        public static void EnsureCentered(Window window)
        {
            if (window == null) return;
            BrandLogoLoader.ApplyWindowIcon(window);
            ZallavelWindowChrome.Attach(window);
            // Manual startup location lets the computed Left/Top take effect instead of being
            // overridden by WPF placement.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            if (window.IsLoaded)
            {
                CenterOnWorkArea(window);
                return;
            }

            // Before the window has a handle its size may be unknown, so centering waits for
            // SourceInitialized.
            window.SourceInitialized += OnSourceInitializedCenter;
        }

        private static void OnSourceInitializedCenter(object? sender, EventArgs e)
        {
            if (sender is not Window w) return;
            // Unsubscribes so centering runs once and the static handler does not keep a reference
            // to the window.
            w.SourceInitialized -= OnSourceInitializedCenter;
            CenterOnWorkArea(w);
        }

        /// <summary>Centers the window on the primary work area.</summary>
        private static void CenterOnWorkArea(Window window)
        {
            var wa = SystemParameters.WorkArea;
            // ActualWidth is 0 before layout; falls back to Width, which is NaN when unset.
            var w = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            var h = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            if (double.IsNaN(w) || w <= 0) w = window.MinWidth > 0 ? window.MinWidth : 400;
            if (double.IsNaN(h) || h <= 0) h = window.MinHeight > 0 ? window.MinHeight : 300;
            // Math.Max keeps a window larger than the work area pinned to its top-left instead of
            // going off-screen. Example: work area 1920 wide, window 800 gives Left = 560.
            window.Left = wa.Left + Math.Max(0, (wa.Width - w) / 2);
            window.Top = wa.Top + Math.Max(0, (wa.Height - h) / 2);
        }
    }
}
