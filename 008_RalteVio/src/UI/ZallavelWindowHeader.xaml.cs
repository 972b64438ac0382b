/*
 * Draws a title bar with an optional icon, a title, an optional subtitle and a close button, and
 * lets the user drag the window by it. Title and subtitle are dependency properties whose change
 * callbacks copy the text into named text blocks, and a blank subtitle collapses its block. The
 * constructor loads the icon once and hides the image when none comes back. Closing tries to set
 * DialogResult to false before calling Close, so a caller of ShowDialog sees the same result as
 * Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RalteVio.UI
{
    /// <summary>
    /// Thanh tiêu đề cửa sổ ZALLAVEL — đóng kiểu web, fallback khi <see cref="System.Windows.Shell.WindowChrome"/>
    /// không hiển thị caption.
    /// </summary>
    public partial class ZallavelWindowHeader : UserControl
    {
        /// <summary>
        /// Defaults to an empty string; on change the callback writes the new value to
        /// TitleTextBlock, turning null into empty.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(ZallavelWindowHeader),
                new PropertyMetadata(string.Empty, OnTitleChanged));

        public static readonly DependencyProperty SubtitleTextProperty =
            DependencyProperty.Register(nameof(SubtitleText), typeof(string), typeof(ZallavelWindowHeader),
                new PropertyMetadata(string.Empty, OnSubtitleChanged));

        public ZallavelWindowHeader()
        {
            InitializeComponent();
            // A null icon collapses the image instead of leaving an empty slot beside the title.
            ImageSource icon = BrandLogoLoader.LoadWindowIcon();
            if (icon != null)
            {
                this.MarkImage.Source = icon;
            }
            else
            {
                this.MarkImage.Visibility = Visibility.Collapsed;
            }
        }
        public string TitleText
        {
            get => (string)GetValue(TitleTextProperty);
            set => SetValue(TitleTextProperty, value);
        }

        public string SubtitleText
        {
            get => (string)GetValue(SubtitleTextProperty);
            set => SetValue(SubtitleTextProperty, value);
        }

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Writes only when TitleTextBlock exists, so a change arriving without it is skipped
            // rather than throwing.
            if (d is ZallavelWindowHeader header && header.TitleTextBlock != null)
            {
                header.TitleTextBlock.Text = e.NewValue as string ?? string.Empty;
            }
        }

        private static void OnSubtitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ZallavelWindowHeader header) || header.SubtitleTextBlock == null)
            {
                return;
            }

            string text = e.NewValue as string ?? string.Empty;
            header.SubtitleTextBlock.Text = text;
            // Whitespace counts as blank, so a subtitle of " " hides the line just as null or ""
            // does.
            header.SubtitleTextBlock.Visibility = string.IsNullOrWhiteSpace(text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }

            // Modal dùng ShowDialog → DialogResult=false (như Cancel). Modeless (preset fix) → chỉ Close.
            try
            {
                // This throws InvalidOperationException on a window not opened with ShowDialog;
                // the catch lets Close still run for modeless windows.
                window.DialogResult = false;
            }
            catch (System.InvalidOperationException)
            {
                // Không phải dialog — bỏ qua DialogResult.
            }

            window.Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // Bỏ qua khi bấm trên nút X (đã có Click riêng).
            DependencyObject source = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element, so a press anywhere inside a
            // Button, even on its inner text, is left to the button's Click.
            while (source != null)
            {
                if (source is Button)
                {
                    return;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            try
            {
                Window window = Window.GetWindow(this);
                // DragMove throws InvalidOperationException when the left button is no longer
                // held, which the catch swallows.
                window?.DragMove();
            }
            catch (System.InvalidOperationException)
            {
                // DragMove ném nếu không phải primary button đang giữ — lặng.
            }
        }
    }
}
