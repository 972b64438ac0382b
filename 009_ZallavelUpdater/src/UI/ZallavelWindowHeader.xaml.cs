/*
 * Custom title bar control for windows drawn with WindowChrome. It shows a title bound through the
 * TitleText dependency property and the brand mark from BrandLogoLoader. Its close button closes
 * the host window, and pressing elsewhere on the header drags the window. Once loaded, the close
 * button is made hit-testable inside the chrome caption so its clicks are not taken as caption
 * drags.
 */
using System.Windows;
using System.Windows.Input;

namespace Zallavel.Updater.UI;

public partial class ZallavelWindowHeader : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to an empty string; changes are copied into TitleTextBlock by OnTitleChanged.
    /// </summary>
    public static readonly DependencyProperty TitleTextProperty =
        DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(ZallavelWindowHeader),
            new PropertyMetadata(string.Empty, OnTitleChanged));

    public ZallavelWindowHeader()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            ReloadMark();
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(CloseButton, true);
        };
    }

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    /// <summary>
    /// With no image at all the mark is collapsed, so it takes no layout space.
    /// </summary>
    public void ReloadMark()
    {
        var image = BrandLogoLoader.LoadMark();
        if (image != null)
        {
            MarkImage.Source = image;
            MarkImage.Visibility = Visibility.Visible;
        }
        else
        {
            MarkImage.Visibility = Visibility.Collapsed;
        }
    }

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Skips the copy while TitleTextBlock is not yet assigned; a null new value shows as empty
        // text.
        if (d is ZallavelWindowHeader header && header.TitleTextBlock != null)
            header.TitleTextBlock.Text = e.NewValue as string ?? string.Empty;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
        => System.Windows.Window.GetWindow(this)?.Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        // Walks up the visual parents of the clicked element, and any Button ancestor means the
        // press belongs to that button, so no drag starts.
        for (DependencyObject? src = e.OriginalSource as DependencyObject; src != null;
             src = System.Windows.Media.VisualTreeHelper.GetParent(src))
        {
            if (src is System.Windows.Controls.Button)
                return;
        }

        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // that case is ignored.
            System.Windows.Window.GetWindow(this)?.DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }
}
