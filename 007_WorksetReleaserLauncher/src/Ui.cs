/*
 * Gives the launcher's windows a shared look: a borderless frame with a custom header, factories
 * for styled cards, combo boxes, segmented buttons, primary and secondary buttons and tree items,
 * small drawn icons, and a frozen colour palette. ApplyWindow sets the window's basics and icon,
 * then swaps the system frame for a WindowChrome. It then wraps the window's content in a bordered
 * grid whose top row is a header with the title, a logo and a close button, either at once or on
 * Loaded. Templates and styles are built lazily, from XAML strings or element factories, and
 * cached in static fields, so every control shares one instance. Images are searched across
 * several disk and resource paths, and a missing image simply leaves nothing shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace WorksetReleaser.Launcher;

/// <summary>
/// Static helpers shared by all launcher windows; nothing here holds per-window state except the
/// Uid marker placed on each wrapped window's root.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Uid stamped on the outer Border made by WrapChromeContentCore; finding it on window.Content
    /// means the window is already wrapped.
    /// </summary>
    private const string ChromeRootUid = "ZallavelChromeRoot";

    /// <summary>
    /// Lazily built, cached templates and styles. Each is null until its builder first runs and is
    /// then reused by every control that asks for it.
    /// </summary>
    private static ControlTemplate? _comboTemplate;
    private static ControlTemplate? _buttonTemplate;
    private static ControlTemplate? _primaryButtonTemplate;
    private static ControlTemplate? _segmentButtonTemplate;
    private static ControlTemplate? _closeButtonTemplate;
    private static Style? _comboItemStyle;
    private static Style? _treeItemStyle;
    /// <summary>
    /// Cached once a candidate loads. A failed lookup stays null, so the next call searches every
    /// path again.
    /// </summary>
    private static ImageSource? _windowIcon;

    /// <summary>
    /// Parses a colour string with ColorConverter and returns a new frozen brush on every call,
    /// with no caching. An unparsable string throws.
    /// </summary>
    internal static SolidColorBrush Brush(string hex) => Solid((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Call order matters: the title must be set before AttachChrome, because the header text is
    /// taken from window.Title when the content is wrapped.
    /// </summary>
    internal static void ApplyWindow(Window window, string title)
    {
        window.Title = title;
        window.Background = WindowBgBrush;
        window.FontFamily = new FontFamily("Segoe UI");
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
        ApplyWindowIcon(window);

        AttachChrome(window);
    }

    /// <summary>
    /// Sets the icon only when one was found, so a window keeps its existing icon if every
    /// candidate path fails.
    /// </summary>
    internal static void ApplyWindowIcon(Window window)
    {
        var icon = LoadWindowIcon();
        if (icon is not null) window.Icon = icon;
    }

    /// <summary>
    /// Replaces the system caption and border with a WindowChrome that has no caption area, so the
    /// header built here must handle dragging and closing itself.
    /// </summary>
    private static void AttachChrome(Window window)
    {
        try
        {
            // If any of these settings throws, the catch below returns without wrapping content,
            // and settings already applied stay in place. Setting AllowsTransparency on a window
            // that is already shown, for example, throws.
            window.WindowStyle = WindowStyle.None;
            window.AllowsTransparency = false;
            // Only resizable windows get a 6-pixel resize border; any other ResizeMode gets zero,
            // so its edges cannot be dragged.
            var canResize = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = 0,
                CornerRadius = new CornerRadius(0),
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = canResize ? new Thickness(6) : new Thickness(0),
                UseAeroCaptionButtons = false
            });
        }
        catch
        {
            return;
        }

        // Content set before this call is wrapped at once. Otherwise the wrap waits for Loaded, by
        // which time XAML or code has usually assigned the content.
        if (window.Content is not null)
        {
            WrapChromeContent(window);
            return;
        }

        // Removing before adding keeps exactly one subscription even if ApplyWindow runs twice on
        // the same window.
        window.Loaded -= OnChromeLoaded;
        window.Loaded += OnChromeLoaded;
    }

    /// <summary>
    /// One-shot Loaded handler. It unsubscribes itself first, so a window that is unloaded and
    /// loaded again is not wrapped again by this path.
    /// </summary>
    private static void OnChromeLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window) return;
        window.Loaded -= OnChromeLoaded;
        WrapChromeContent(window);
    }

    /// <summary>
    /// Wraps the core so that any exception while building the header leaves the window as it was
    /// instead of failing its load.
    /// </summary>
    private static void WrapChromeContent(Window window)
    {
        try { WrapChromeContentCore(window); }
        catch { /* chrome is decorative */ }
    }

    /// <summary>
    /// Rebuilds the content as a two-row grid: an auto-height header on top and the original
    /// content filling the star-sized second row, all inside a 1-pixel bordered root.
    /// </summary>
    private static void WrapChromeContentCore(Window window)
    {
        // Makes wrapping idempotent: a window whose content is already the marked root gets no
        // second header.
        if (window.Content is FrameworkElement { Uid: ChromeRootUid }) return;
        // Non-element content, such as a plain string, is left unwrapped and no header is added.
        if (window.Content is not UIElement original) return;

        // The header is built from the title as it is at this moment; a later change to
        // window.Title does not update it.
        var header = CreateHeader(CleanTitle(window.Title));
        // Detaching first is required: an element can have only one logical parent, so adding it
        // to the grid while it is still the window's content would throw.
        window.Content = null;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // Only FrameworkElement content can carry Grid.Row here; any other UIElement stays in row
        // 0, under the header.
        if (original is FrameworkElement originalElement)
            Grid.SetRow(originalElement, 1);

        root.Children.Add(original);

        // The root Border repeats the window background and draws the 1-pixel outline the removed
        // system frame used to draw. Its Uid is what the idempotence check looks for.
        window.Content = new Border
        {
            Uid = ChromeRootUid,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1),
            Background = WindowBgBrush,
            SnapsToDevicePixels = true,
            Child = root
        };
    }

    /// <summary>
    /// Strips a brand prefix/suffix from the window title for the in-window
    /// header; falls back to the trimmed title when nothing else remains.
    /// </summary>
    internal static string CleanTitle(string title)
    {
        // Empty or whitespace titles get a fixed brand label, because the regexes below would
        // otherwise leave nothing to show.
        if (string.IsNullOrWhiteSpace(title)) return "ZALLAVEL.BIM";
        var cleaned = title.Trim();
        // The leading brand word, with an optional ".BIM" and any dash, colon or bar separators,
        // is removed case-insensitively. For example, "Zallavel.BIM — Release" becomes "Release".
        cleaned = Regex.Replace(cleaned, @"^\s*ZALLAVEL(?:\.BIM)?\s*[—–\-:|]*\s*", string.Empty, RegexOptions.IgnoreCase);
        // Mirrors the first pattern for a trailing brand word, for example stripping a "— brand"
        // suffix from "Release — " followed by the brand.
        cleaned = Regex.Replace(cleaned, @"\s*[—–\-:|]*\s*ZALLAVEL(?:\.BIM)?\s*$", string.Empty, RegexOptions.IgnoreCase);
        // Clears separators and spaces left at either end after the brand is removed, so "Release
        // |" becomes "Release".
        cleaned = cleaned.Trim(' ', '—', '–', '-', ':', '|');
        // A title made only of the brand word strips to empty, so the trimmed original title is
        // returned unchanged instead of a blank header.
        return !string.IsNullOrWhiteSpace(cleaned)
            ? cleaned
            : title.Trim();
    }

    /// <summary>
    /// Builds a DockPanel with the close button docked right and the logo plus title filling the
    /// rest. A press anywhere else on the panel drags the window.
    /// </summary>
    private static FrameworkElement CreateHeader(string title)
    {
        var close = new Button
        {
            Width = 32,
            Height = 32,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            ToolTip = "Закрыть",
            Template = CloseButtonTemplate()
        };
        // Since WindowChrome owns the non-client area, elements need this flag to receive mouse
        // input inside it.
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        // The host window is resolved at click time, so one header instance works for whichever
        // window it ends up in.
        close.Click += (_, _) =>
        {
            var host = Window.GetWindow(close);
            if (host is null) return;
            // Setting DialogResult to false gives a ShowDialog caller a false result. For a window
            // opened with Show, WPF throws InvalidOperationException, which is swallowed so Close
            // still runs.
            try { host.DialogResult = false; }
            catch (InvalidOperationException) { /* non-dialog window: closing without OK */ }
            host.Close();
        };
        DockPanel.SetDock(close, Dock.Right);

        var logo = new Image
        {
            Width = 32,
            Height = 32,
            Margin = new Thickness(0, 0, 12, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
        // The lookup is repeated for every header; only the final window-icon fallback is cached.
        logo.Source = LoadHeaderMark();
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);

        // With no image found, the logo is collapsed so the 32-pixel slot and its 12-pixel right
        // margin take no space and the title starts at the left margin.
        if (logo.Source is null)
            logo.Visibility = Visibility.Collapsed;

        var titleBlock = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        titleBlock.Children.Add(logo);
        titleBlock.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#102018"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var content = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(24, 16, 16, 12),
            Background = Brushes.Transparent
        };
        // The walk goes from the element actually hit up the visual tree. Any Button ancestor,
        // such as the close button, cancels the drag so its Click still fires.
        content.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Presses that start on a button are left to the button;
            // anywhere else on the header drags the window.
            for (DependencyObject? node = e.OriginalSource as DependencyObject;
                 node != null;
                 node = VisualTreeHelper.GetParent(node))
            {
                if (node is Button)
                    return;
            }
            // DragMove needs the left button held down, which is why it is called only from this
            // mouse-down handler; a null window skips it.
            Window.GetWindow(content)?.DragMove();
        };
        // Order matters for LastChildFill: close is added first and docked right, so titleBlock,
        // added last, takes the remaining width and its text can trim with an ellipsis.
        content.Children.Add(close);
        content.Children.Add(titleBlock);
        // Marks the whole header, not just the close button, as input-visible in the chrome area
        // so the drag handler receives presses.
        WindowChrome.SetIsHitTestVisibleInChrome(content, true);
        return content;
    }

    /// <summary>
    /// Builds the close glyph once from XAML: two crossing strokes in a rounded border whose
    /// background changes on hover and again on press.
    /// </summary>
    private static ControlTemplate CloseButtonTemplate()
    {
        // Returns the cached template, so every header shares one parsed instance.
        if (_closeButtonTemplate is not null) return _closeButtonTemplate;
        const string xaml = @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                 TargetType=""Button"">
  <Border x:Name=""Bd"" Background=""Transparent"" CornerRadius=""8"">
    <Path Data=""M0,0 L10,10 M10,0 L0,10"" Stroke=""#60706A""
          StrokeThickness=""1.6"" StrokeStartLineCap=""Round""
          Width=""10"" Height=""10"" Stretch=""Uniform""
          HorizontalAlignment=""Center"" VerticalAlignment=""Center"" />
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property=""IsMouseOver"" Value=""True"">
      <Setter TargetName=""Bd"" Property=""Background"" Value=""#EAF0EE"" />
    </Trigger>
    <Trigger Property=""IsPressed"" Value=""True"">
      <Setter TargetName=""Bd"" Property=""Background"" Value=""#D8DFDC"" />
    </Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>";
        // Assigns the cache and returns it in one step. A parse failure throws here and the field
        // stays null.
        return _closeButtonTemplate = (ControlTemplate)XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Returns the first image that loads from the candidates in order, or the cached window icon
    /// when none does, which may itself be null.
    /// </summary>
    private static ImageSource? LoadHeaderMark()
    {
        // Header mark: disk assets first, then the packed resource,
        // finally the window icon.
        var baseDir = AppContext.BaseDirectory;
        // Paths are relative to the application base directory, not the working directory, so the
        // launch location does not matter.
        var diskCandidates = new[]
        {
            Path.Combine(baseDir, "assets", "window-icon.png"),
            Path.Combine(baseDir, "assets", "logo.png")
        };
        foreach (var path in diskCandidates)
        {
            var s = TryBitmap(path);
            if (s is not null) return s;
        }
        // Pack URIs resolve against the application's embedded resources. A missing resource
        // throws inside TryBitmapUri and counts as no image.
        var uriCandidates = new[]
        {
            "pack://application:,,,/assets/window-icon.png"
        };
        foreach (var uri in uriCandidates)
        {
            var s = TryBitmapUri(uri);
            if (s is not null) return s;
        }
        // Last resort: the window icon, which may come from an .ico file and so can differ from
        // the PNG marks above.
        return LoadWindowIcon();
    }

    /// <summary>
    /// Checks existence first so a missing file returns null without an exception. Any decode error
    /// also yields null.
    /// </summary>
    private static ImageSource? TryBitmap(string path)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            // OnLoad reads the whole file during creation, so the file is not kept open after this
            // returns.
            var frame = BitmapFrame.Create(new Uri(path, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Freezing makes the bitmap immutable and shareable across threads and elements.
            frame.Freeze();
            return frame;
        }
        catch { return null; }
    }

    /// <summary>
    /// Same as TryBitmap but without a file check, because pack URIs cannot be tested with
    /// File.Exists; every failure surfaces as an exception caught below.
    /// </summary>
    private static ImageSource? TryBitmapUri(string uri)
    {
        try
        {
            var frame = BitmapFrame.Create(new Uri(uri, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch { return null; }
    }

    /// <summary>
    /// Search order: three disk .ico paths, then two pack resources. The first that decodes is
    /// cached in _windowIcon and returned on every later call.
    /// </summary>
    private static ImageSource? LoadWindowIcon()
    {
        // Once cached, later windows reuse the same ImageSource without touching the disk again.
        if (_windowIcon is not null) return _windowIcon;

        foreach (var icoPath in IconCandidatePaths())
        {
            try
            {
                // A missing file is skipped without an exception; only a file that exists but
                // fails to decode reaches the catch.
                if (!System.IO.File.Exists(icoPath)) continue;
                _windowIcon = BitmapFrame.Create(new Uri(icoPath, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                return _windowIcon;
            }
            catch { /* try next candidate */ }
        }

        // Tried without an existence check; each missing resource throws and the loop moves to the
        // next.
        var pack = new[] { "pack://application:,,,/assets/icon.ico", "pack://application:,,,/assets/window-icon.png" };
        foreach (var candidate in pack)
        {
            try
            {
                _windowIcon = BitmapFrame.Create(new Uri(candidate, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                return _windowIcon;
            }
            catch { /* try next candidate */ }
        }

        // Null is not cached, so a later call retries the whole search.
        return null;
    }

    /// <summary>
    /// Lazy sequence, checked in order by LoadWindowIcon: assets folder first, then two names
    /// beside the executable.
    /// </summary>
    private static IEnumerable<string> IconCandidatePaths()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return System.IO.Path.Combine(baseDir, "assets", "icon.ico");
        yield return System.IO.Path.Combine(baseDir, "icon.ico");
        yield return System.IO.Path.Combine(baseDir, "app.ico");
    }

    /// <summary>
    /// Returns a new bordered container with 10-pixel rounded corners on each call. Only the margin
    /// varies per use.
    /// </summary>
    internal static Border Card(Thickness margin) => new()
    {
        Background = SurfaceBrush,
        BorderBrush = LineBrush,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Margin = margin
    };

    /// <summary>
    /// Builds a fixed 38-pixel-high combo box on the shared template and item style. Editable
    /// combos also get their text box restyled once it exists.
    /// </summary>
    internal static ComboBox ComboBox(bool editable = false)
    {
        var combo = new ComboBox
        {
            MinHeight = 38,
            Height = 38,
            Padding = new Thickness(8, 0, 28, 0),
            Background = SurfaceSoftBrush,
            BorderBrush = BorderStrongBrush,
            Foreground = InkBodyBrush,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsEditable = editable,
            StaysOpenOnEdit = true,
            Template = ComboTemplate(),
            ItemContainerStyle = ComboItemStyle()
        };
        // The template part exists only after the template is applied, so its setup waits for
        // Loaded. If the part is not found, nothing changes.
        if (editable)
        {
            combo.Loaded += (_, _) =>
            {
                if (combo.Template.FindName("PART_EditableTextBox", combo) is TextBox tb)
                {
                    tb.TextAlignment = TextAlignment.Center;
                    tb.VerticalContentAlignment = VerticalAlignment.Center;
                    tb.Background = Brushes.Transparent;
                    tb.BorderThickness = new Thickness(0);
                    tb.Padding = new Thickness(0);
                }
            };
        }
        return combo;
    }

    /// <summary>
    /// Gives each button an equal star column, so three buttons in a 300-pixel-wide grid each get
    /// 100 pixels. With no buttons the grid is empty but the border still renders.
    /// </summary>
    internal static Border SegmentHost(params Button[] buttons)
    {
        var grid = new Grid { Height = 32, VerticalAlignment = VerticalAlignment.Center };
        // Columns are added in argument order, so the first button is the leftmost.
        for (var i = 0; i < buttons.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(buttons[i], i);
            grid.Children.Add(buttons[i]);
        }
        return new Border
        {
            Background = SurfaceSoftBrush,
            BorderBrush = BorderStrongBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(3),
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid
        };
    }

    /// <summary>
    /// Segment buttons start with no background of their own; StyleSegment sets the colours that
    /// mark selection.
    /// </summary>
    internal static Button SegmentButton(string text)
    {
        return new Button
        {
            Content = text,
            Height = 32,
            MinHeight = 32,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Template = SegmentButtonTemplate()
        };
    }

    /// <summary>
    /// Callers must run this for every button in a segment group whenever the selection changes;
    /// nothing here clears the others automatically.
    /// </summary>
    internal static void StyleSegment(Button button, bool selected)
    {
        button.Background = selected ? AccentBrush : Brushes.Transparent;
        button.Foreground = selected ? AccentInkBrush : InkSubtleBrush;
    }

    /// <summary>
    /// Outlined button using the bordered template, with radius 8 and bound border brush and
    /// thickness.
    /// </summary>
    internal static Button SecondaryButton(string text) => new()
    {
        Content = text,
        MinWidth = 120,
        MinHeight = 36,
        Padding = new Thickness(14, 7, 14, 7),
        Background = SurfaceBrush,
        Foreground = InkBrush,
        BorderBrush = BorderStrongBrush,
        BorderThickness = new Thickness(1),
        FontWeight = FontWeights.SemiBold,
        FontSize = 13,
        Cursor = Cursors.Hand,
        Template = ButtonTemplate(includeBorder: true)
    };

    /// <summary>
    /// Filled accent button using the borderless template, with a larger radius of 12 and more
    /// padding than SecondaryButton.
    /// </summary>
    internal static Button PrimaryButton(string text) => new()
    {
        Content = text,
        MinWidth = 150,
        MinHeight = 42,
        Padding = new Thickness(18, 10, 18, 10),
        Background = AccentBrush,
        Foreground = AccentInkBrush,
        BorderThickness = new Thickness(0),
        FontWeight = FontWeights.Bold,
        FontSize = 13,
        Cursor = Cursors.Hand,
        Template = ButtonTemplate(includeBorder: false)
    };

    /// <summary>
    /// Parsed once and shared by every tree. The hover trigger comes after the selected trigger, so
    /// when both are true the later one wins and a hovered selected item shows the hover
    /// background.
    /// </summary>
    internal static Style TreeItemStyle()
    {
        if (_treeItemStyle is not null) return _treeItemStyle;
        const string xaml = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""TreeViewItem"">
  <Setter Property=""Background"" Value=""Transparent""/>
  <Setter Property=""Foreground"" Value=""#15201C""/>
  <Setter Property=""FontFamily"" Value=""Segoe UI""/>
  <Setter Property=""FontSize"" Value=""13""/>
  <Setter Property=""Padding"" Value=""2,3""/>
  <Setter Property=""HorizontalContentAlignment"" Value=""Stretch""/>
  <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
  <Setter Property=""FocusVisualStyle"" Value=""{x:Null}""/>
  <Style.Triggers>
    <Trigger Property=""IsSelected"" Value=""True"">
      <Setter Property=""Background"" Value=""#EAF6D4""/>
    </Trigger>
    <Trigger Property=""IsMouseOver"" Value=""True"">
      <Setter Property=""Background"" Value=""#F7FAF8""/>
    </Trigger>
  </Style.Triggers>
</Style>";
        return _treeItemStyle = (Style)XamlReader.Parse(xaml);
    }

    /// <summary>
    /// The ToggleButton fills the whole control and its IsChecked is bound two-way to
    /// IsDropDownOpen, so a click anywhere opens the list. ContentSite ignores hits so clicks pass
    /// through it. The PART_ names are the ones ComboBox looks up, and the 32-pixel right margins
    /// keep text clear of the 28-pixel arrow column.
    /// </summary>
    private static ControlTemplate ComboTemplate()
    {
        if (_comboTemplate is not null) return _comboTemplate;
        const string xaml = @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                 TargetType=""ComboBox"">
  <Grid SnapsToDevicePixels=""True"">
    <Border x:Name=""Bd""
            Background=""#F7F9F8""
            BorderBrush=""#C9D1CE""
            BorderThickness=""1""
            CornerRadius=""8""/>
    <ToggleButton x:Name=""ToggleButton""
                  Focusable=""False""
                  ClickMode=""Press""
                  Background=""Transparent""
                  BorderThickness=""0""
                  IsChecked=""{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"">
      <ToggleButton.Template>
        <ControlTemplate TargetType=""ToggleButton"">
          <Grid Background=""Transparent"">
            <Grid.ColumnDefinitions>
              <ColumnDefinition Width=""*""/>
              <ColumnDefinition Width=""28""/>
            </Grid.ColumnDefinitions>
            <Path Grid.Column=""1""
                  Data=""M 0,0 L 7,0 L 3.5,4 Z""
                  Fill=""#15201C""
                  HorizontalAlignment=""Center""
                  VerticalAlignment=""Center""/>
          </Grid>
        </ControlTemplate>
      </ToggleButton.Template>
    </ToggleButton>
    <ContentPresenter x:Name=""ContentSite""
                      IsHitTestVisible=""False""
                      Margin=""10,0,32,0""
                      HorizontalAlignment=""Center""
                      VerticalAlignment=""Center""
                      Content=""{TemplateBinding SelectionBoxItem}""
                      ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                      ContentStringFormat=""{TemplateBinding SelectionBoxItemStringFormat}""/>
    <TextBox x:Name=""PART_EditableTextBox""
             Visibility=""Collapsed""
             Margin=""10,0,32,0""
             HorizontalContentAlignment=""Center""
             VerticalContentAlignment=""Center""
             TextAlignment=""Center""
             Background=""Transparent""
             BorderThickness=""0""
             Padding=""0""
             FontSize=""13""
             Foreground=""#1C2924""/>
    <Popup x:Name=""PART_Popup""
           Placement=""Bottom""
           IsOpen=""{TemplateBinding IsDropDownOpen}""
           AllowsTransparency=""True""
           PopupAnimation=""Fade""
           Focusable=""False"">
      <Border Background=""White""
              BorderBrush=""#D8DFDC""
              BorderThickness=""1""
              CornerRadius=""8""
              Margin=""0,4,0,0""
              Padding=""4""
              MinWidth=""{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}"">
        <ScrollViewer MaxHeight=""{TemplateBinding MaxDropDownHeight}"" CanContentScroll=""True"">
          <ItemsPresenter KeyboardNavigation.DirectionalNavigation=""Contained""/>
        </ScrollViewer>
      </Border>
    </Popup>
  </Grid>
  <ControlTemplate.Triggers>
    <Trigger Property=""IsEditable"" Value=""True"">
      <Setter TargetName=""PART_EditableTextBox"" Property=""Visibility"" Value=""Visible""/>
      <Setter TargetName=""ContentSite"" Property=""Visibility"" Value=""Hidden""/>
    </Trigger>
    <Trigger Property=""IsEnabled"" Value=""False"">
      <Setter TargetName=""Bd"" Property=""Background"" Value=""#E7ECEA""/>
    </Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>";
        // Parsed once; every combo box from the ComboBox factory shares this template.
        return _comboTemplate = (ControlTemplate)XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Item template with a rounded highlight. Highlighted and selected items use the same fill, so
    /// keyboard focus and selection look alike in the list.
    /// </summary>
    private static Style ComboItemStyle()
    {
        if (_comboItemStyle is not null) return _comboItemStyle;
        const string xaml = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""ComboBoxItem"">
  <Setter Property=""HorizontalContentAlignment"" Value=""Center""/>
  <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
  <Setter Property=""Padding"" Value=""8,8""/>
  <Setter Property=""Foreground"" Value=""#1C2924""/>
  <Setter Property=""FontSize"" Value=""13""/>
  <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""ComboBoxItem"">
        <Border x:Name=""Bd"" Background=""Transparent"" CornerRadius=""6"" Padding=""{TemplateBinding Padding}"">
          <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsHighlighted"" Value=""True"">
            <Setter TargetName=""Bd"" Property=""Background"" Value=""#EAF6D4""/>
          </Trigger>
          <Trigger Property=""IsSelected"" Value=""True"">
            <Setter TargetName=""Bd"" Property=""Background"" Value=""#EAF6D4""/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
        return _comboItemStyle = (Style)XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Built in code with FrameworkElementFactory. Background and Padding are template-bound, so
    /// StyleSegment's Background change shows directly. RecognizesAccessKey lets an underscore in
    /// the text mark an access key.
    /// </summary>
    private static ControlTemplate SegmentButtonTemplate()
    {
        if (_segmentButtonTemplate is not null) return _segmentButtonTemplate;
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        border.AppendChild(content);
        template.VisualTree = border;
        // Cached before returning, so later segment buttons share this template.
        _segmentButtonTemplate = template;
        return template;
    }

    /// <summary>
    /// Two separate caches keyed by includeBorder, so secondary and primary buttons each build
    /// their template only once.
    /// </summary>
    private static ControlTemplate ButtonTemplate(bool includeBorder)
    {
        if (includeBorder)
            return _buttonTemplate ??= MakeButtonTemplate(true);
        return _primaryButtonTemplate ??= MakeButtonTemplate(false);
    }

    /// <summary>
    /// Builds a Border named Bd around a centred ContentPresenter. Corner radius, and whether
    /// border brush and thickness are bound, depend on includeBorder.
    /// </summary>
    private static ControlTemplate MakeButtonTemplate(bool includeBorder)
    {
        var template = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        // Secondary templates get radius 8, primary ones 12.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(includeBorder ? 8 : 12));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        // Without these bindings a primary button shows no outline even if BorderBrush is set on
        // it.
        if (includeBorder)
        {
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        }

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        // The trigger's background setter targets the border by name, so the name "Bd" above must
        // match.
        template.Triggers.Add(DisabledTrigger("Bd"));
        return template;
    }

    /// <summary>
    /// While the control is disabled, the trigger overrides the template-bound background of the
    /// named element with a fixed fill.
    /// </summary>
    private static Trigger DisabledTrigger(string target)
    {
        var trigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#E7ECEA"), target));
        // This setter has no target name, so it sets the button's own Foreground, which the
        // ContentPresenter's text inherits.
        trigger.Setters.Add(new Setter(Control.ForegroundProperty, InkFaintBrush));
        return trigger;
    }

    /// <summary>
    /// Returns a new horizontal panel with an 18-pixel image followed by text; the icon is not
    /// scaled to the font size.
    /// </summary>
    internal static FrameworkElement IconLabel(ImageSource icon, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Image
        {
            Source = icon,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 8, 0),
            SnapsToDevicePixels = true
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            Foreground = InkBrush
        });
        return panel;
    }

    /// <summary>
    /// Draws a folder outline with a tab from vector paths. The image size comes from the
    /// geometry's bounds, and a second stroke marks the line under the tab.
    /// </summary>
    private static ImageSource MakeFolderIcon()
    {
        var group = new DrawingGroup();
        var border = new SolidColorBrush(Color.FromRgb(0x10, 0x20, 0x18));
        var fill = new SolidColorBrush(Color.FromRgb(0xD8, 0xDF, 0xDC));
        group.Children.Add(new GeometryDrawing(fill, new Pen(border, 1), Geometry.Parse("M 2,7 L 2,4 L 8,4 L 9.5,7 L 16,7 L 16,16 L 2,16 Z")));
        group.Children.Add(new GeometryDrawing(null, new Pen(border, 1), Geometry.Parse("M 2,7 L 16,7")));
        return new DrawingImage(group);
    }

    /// <summary>
    /// Rounded 15-pixel square offset by 1.5 so its 1.2-pixel stroke stays inside the drawing.
    /// Selected boxes are filled with the accent brush and get a round-capped tick.
    /// </summary>
    private static ImageSource MakeCheckIcon(bool selected)
    {
        var group = new DrawingGroup();
        var border = new SolidColorBrush(Color.FromRgb(0x10, 0x20, 0x18));
        var fill = selected ? AccentBrush : SurfaceBrush;
        group.Children.Add(new GeometryDrawing(fill, new Pen(border, 1.2),
            new RectangleGeometry(new Rect(1.5, 1.5, 15, 15), 4, 4)));
        if (selected)
        {
            group.Children.Add(new GeometryDrawing(null, new Pen(border, 1.8)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            }, Geometry.Parse("M 5,9.5 L 8,12.5 L 13.5,6")));
        }
        return new DrawingImage(group);
    }

    /// <summary>
    /// Frozen brushes cannot be changed afterwards, so the shared static brushes cannot be altered
    /// by any control that uses them; changing one throws.
    /// </summary>
    private static SolidColorBrush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Static readonly fields initialise in textual order when the type first loads, and a literal
    /// that fails to parse fails the whole type's initialisation.
    /// </summary>
    internal static readonly Color WindowBg = (Color)ColorConverter.ConvertFromString("#F4F6F5");
    internal static readonly Color Surface = Colors.White;
    internal static readonly Color SurfaceSoft = (Color)ColorConverter.ConvertFromString("#F7F9F8");
    internal static readonly Color Ink = (Color)ColorConverter.ConvertFromString("#15201C");
    internal static readonly Color InkBody = (Color)ColorConverter.ConvertFromString("#1C2924");
    internal static readonly Color InkMuted = (Color)ColorConverter.ConvertFromString("#5F6B66");
    internal static readonly Color InkSubtle = (Color)ColorConverter.ConvertFromString("#6B7772");
    internal static readonly Color InkFaint = (Color)ColorConverter.ConvertFromString("#9AA6A0");
    internal static readonly Color BorderColor = (Color)ColorConverter.ConvertFromString("#D8DFDC");
    internal static readonly Color BorderStrong = (Color)ColorConverter.ConvertFromString("#C9D1CE");
    internal static readonly Color Accent = (Color)ColorConverter.ConvertFromString("#BDF553");
    internal static readonly Color AccentInk = (Color)ColorConverter.ConvertFromString("#101713");
    internal static readonly Color Select = (Color)ColorConverter.ConvertFromString("#EAF6D4");

    /// <summary>
    /// Must stay after the colour fields they read; if moved above them, they would be built from
    /// default (transparent black) colours.
    /// </summary>
    internal static readonly SolidColorBrush WindowBgBrush = Solid(WindowBg);
    internal static readonly SolidColorBrush SurfaceBrush = Solid(Surface);
    internal static readonly SolidColorBrush SurfaceSoftBrush = Solid(SurfaceSoft);
    internal static readonly SolidColorBrush InkBrush = Solid(Ink);
    internal static readonly SolidColorBrush InkBodyBrush = Solid(InkBody);
    internal static readonly SolidColorBrush InkMutedBrush = Solid(InkMuted);
    internal static readonly SolidColorBrush InkSubtleBrush = Solid(InkSubtle);
    internal static readonly SolidColorBrush InkFaintBrush = Solid(InkFaint);
    internal static readonly SolidColorBrush LineBrush = Solid(BorderColor);
    internal static readonly SolidColorBrush BorderStrongBrush = Solid(BorderStrong);
    internal static readonly SolidColorBrush AccentBrush = Solid(Accent);
    internal static readonly SolidColorBrush AccentInkBrush = Solid(AccentInk);
    internal static readonly SolidColorBrush SelectBrush = Solid(Select);

    /// <summary>
    /// Built once at type load and must stay after AccentBrush and SurfaceBrush, which
    /// MakeCheckIcon reads; declared earlier, those brushes would still be null here.
    /// </summary>
    internal static readonly ImageSource FolderIcon = MakeFolderIcon();
    internal static readonly ImageSource CheckOnIcon = MakeCheckIcon(true);
    internal static readonly ImageSource CheckOffIcon = MakeCheckIcon(false);
}
