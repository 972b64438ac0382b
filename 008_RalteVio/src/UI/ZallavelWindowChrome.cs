using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace RalteVio.UI
{
    /// <summary>
    /// Khung cửa sổ ZALLAVEL dùng chung: tiêu đề / đóng kiểu web, viền phẳng, không glow.
    /// Gắn khi cửa sổ có nội dung ngay lúc khởi tạo (preset, settings); placeholder &lt;Window/&gt; dùng <see cref="Attach"/>.
    /// </summary>
    internal static class ZallavelWindowChrome
    {
        /// <summary>
        /// Uid marking the wrapping Border, so a second WrapContent call on an already wrapped
        /// window returns without nesting a second header.
        /// </summary>
        private const string RootUid = "ZallavelChromeRoot";

        /// <summary>Cao mặc định vùng header (Row Auto ước tính).</summary>
        private const double HeaderExtra = 56;

        /// <summary>Có phụ đề — thêm một dòng nhỏ.</summary>
        private const double HeaderExtraWithSubtitle = 72;

        /// <summary>Gọi ngay khi window khởi tạo nếu đã có <see cref="Window.Content"/>.</summary>
        public static void Attach(Window window)
        {
            if (window == null)
            {
                return;
            }

            // The frame is applied before any early return, so a window with no content still
            // loses its system title bar right away.
            ApplyChromeFrame(window);
            if (window.Content != null)
            {
                WrapContent(window);
                return;
            }

            // Removing before adding keeps a single handler when Attach runs more than once on the
            // same window before it loads.
            window.Loaded -= OnWindowLoaded;
            window.Loaded += OnWindowLoaded;
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Window window)
            {
                // Detached after the first Loaded so a later Loaded does not wrap again.
                window.Loaded -= OnWindowLoaded;
                WrapContent(window);
            }
        }

        private static void ApplyChromeFrame(Window window)
        {
            window.WindowStyle = WindowStyle.None;
            window.AllowsTransparency = false;

            // Only resizable windows get a resize border; NoResize and CanMinimize get zero
            // thickness so edges cannot be dragged.
            bool isResizable = window.ResizeMode == ResizeMode.CanResize
                               || window.ResizeMode == ResizeMode.CanResizeWithGrip;

            WindowChrome.SetWindowChrome(
                window,
                new WindowChrome
                {
                    CaptionHeight = 0,
                    CornerRadius = new CornerRadius(0),
                    GlassFrameThickness = new Thickness(0),
                    ResizeBorderThickness = isResizable ? new Thickness(6) : new Thickness(0),
                    UseAeroCaptionButtons = false
                });
        }

        /// <summary>
        /// Bọc root Border + header ZALLAVEL + nội dung hiện có.
        /// </summary>
        private static void WrapContent(Window window)
        {
            if (window.Content is FrameworkElement existingRoot && existingRoot.Uid == RootUid)
            {
                return;
            }

            UIElement content = window.Content as UIElement;
            if (content == null)
            {
                return;
            }

            // Content is cleared before the element is re-parented into the grid, since a WPF
            // element can have only one logical parent.
            window.Content = null;

            var header = new ZallavelWindowHeader
            {
                TitleText = CleanTitle(window.Title),
                SubtitleText = window.TryFindResource("ZallavelHeaderSubtitle") as string ?? string.Empty
            };

            // Cửa sổ auto-fit (SizeToContent != Manual): row nội dung cũng Auto.
            // Ngược lại: row nội dung Star để chấp nhận co giãn.
            bool sizeToContentFit = window.SizeToContent != SizeToContent.Manual;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = sizeToContentFit ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
            });

            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // A UIElement that is not a FrameworkElement keeps row 0 and overlaps the header.
            if (content is FrameworkElement elem)
            {
                Grid.SetRow(elem, 1);
            }

            grid.Children.Add(content);

            var frame = new Border
            {
                Uid = RootUid,
                BorderBrush = TryBrush(window, "Brush.Border", "#D8DFDC"),
                BorderThickness = new Thickness(1),
                Background = TryBrush(window, "Brush.WindowBg", "#F4F6F5"),
                SnapsToDevicePixels = true,
                Child = grid
            };

            window.Content = frame;

            // Uses the subtitle actually set on the header, so a whitespace-only resource counts
            // as no subtitle and the 56 height applies.
            GrowForHeader(window, !string.IsNullOrWhiteSpace(header.SubtitleText));
        }

        /// <summary>
        /// Cộng chiều cao header vào Height / MinHeight / MaxHeight
        /// (bỏ qua khi <see cref="SizeToContent"/> tự nở theo chiều cao).
        /// </summary>
        private static void GrowForHeader(Window window, bool withSubtitle)
        {
            double extra = withSubtitle ? HeaderExtraWithSubtitle : HeaderExtra;
            // With SizeToContent covering height the window already grows to fit the header, and
            // adding extra would double count. Width-only fit still adds it.
            if (window.SizeToContent == SizeToContent.Height || window.SizeToContent == SizeToContent.WidthAndHeight)
            {
                return;
            }

            // Height is NaN or 0 when unset; growing it would turn an automatic height into a
            // fixed one.
            if (!double.IsNaN(window.Height) && window.Height > 0)
            {
                window.Height += extra;
            }

            // Chỉ cộng vào MinHeight khi đã > 0.
            if (window.MinHeight > 0)
            {
                window.MinHeight += extra;
            }

            // MaxHeight defaults to infinity, which is not NaN. The 100000 bound leaves that
            // unbounded value alone. For example, a finite 600 becomes 656.
            if (!double.IsNaN(window.MaxHeight) && window.MaxHeight < 100000)
            {
                window.MaxHeight += extra;
            }
        }

        /// <summary>Bỏ tiền tố / hậu tố thương hiệu khỏi tiêu đề; null hoặc trống → "ZALLAVEL.BIM".</summary>
        internal static string CleanTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return "ZALLAVEL.BIM";
            }

            // For example, "ZALLAVEL.BIM — Cấu hình" and "Cấu hình | Zallavel" both give "Cấu
            // hình". Matching ignores case.
            string t = title.Trim();
            // Bỏ prefix/suffix lặp: "ZALLAVEL BIM — Cấu hình" → "Cấu hình".
            t = System.Text.RegularExpressions.Regex.Replace(t, @"^\s*ZALLAVEL(?:\.BIM)?\s*[—–\-:|]*\s*", string.Empty,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // This is the trailing counterpart of the leading pass. A title that is only the brand
            // is emptied by these passes.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s*[—–\-:|]*\s*ZALLAVEL(?:\.BIM)?\s*$", string.Empty,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            t = t.Trim(' ', '—', '–', '-', ':', '|');
            // If stripping removes everything, the trimmed original title is returned rather than
            // an empty header.
            return string.IsNullOrWhiteSpace(t) ? title.Trim() : t;
        }

        private static Brush TryBrush(Window window, string key, string fallback)
        {
            if (window.TryFindResource(key) is Brush brush)
            {
                return brush;
            }

            // The fallback is a fresh brush for each call and comes from a fixed hex string, so
            // the conversion always succeeds.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
        }
    }
}
