/*
 * Changelog page that builds a master-detail view from the orchestrator's last manifest: a list of
 * versions and, for the selected one, a header and grouped change notes. Reload fills _entries and
 * VersionList in the same order, and the selection handler indexes _entries by the list's selected
 * index, so both must stay aligned. When the manifest has no changelog but carries top-level
 * release notes, those are shown as a single entry. The check button forces a check cycle and then
 * rebuilds the page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zallavel.Updater.Domain;
using Brush = System.Windows.Media.Brush;
using FontFamily = System.Windows.Media.FontFamily;

namespace Zallavel.Updater.UI.Pages;

public partial class ChangelogPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Entries in display order; item i of VersionList is built from entry i.
    /// </summary>
    private List<ChangelogEntry> _entries = new();

    public ChangelogPage()
    {
        InitializeComponent();
        Reload();
    }

    public void Reload()
    {
        var manifest = App.Services.Orchestrator.LastManifest;
        // A missing manifest or a missing changelog both give an empty list, never null.
        _entries = manifest?.Changelog?.ToList() ?? new List<ChangelogEntry>();

        // Falls back to one entry built from the manifest's own version, date and notes, so a
        // manifest with only release notes still shows something.
        if (_entries.Count == 0 && manifest?.ReleaseNotes is not null)
        {
            _entries = new List<ChangelogEntry>
            {
                new()
                {
                    Version = manifest.Version,
                    ReleaseDate = manifest.ReleaseDate,
                    Notes = manifest.ReleaseNotes
                }
            };
        }

        // Both panels are cleared first because the empty branch returns without selecting
        // anything, and stale details would otherwise stay visible.
        VersionList.Items.Clear();
        DetailsPanel.Children.Clear();
        if (_entries.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            VersionList.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        VersionList.Visibility = Visibility.Visible;
        foreach (var entry in _entries)
        {
            var item = new StackPanel();
            item.Children.Add(new TextBlock
            {
                Text = SemanticVersion.NormalizeDisplay(entry.Version),
                FontWeight = FontWeights.SemiBold,
                Foreground = Ink()
            });
            if (!string.IsNullOrWhiteSpace(entry.ReleaseDate))
            {
                item.Children.Add(new TextBlock
                {
                    Text = UiText.FormatDate(entry.ReleaseDate),
                    FontSize = 11,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = InkMuted()
                });
            }
            VersionList.Items.Add(item);
        }
        // Items were just cleared, so setting index 0 raises SelectionChanged, which fills the
        // details panel for the first entry.
        VersionList.SelectedIndex = 0;
    }

    private void VersionList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DetailsPanel.Children.Clear();
        // Guards the -1 raised when the list is cleared and any index past _entries.
        if (VersionList.SelectedIndex < 0 || VersionList.SelectedIndex >= _entries.Count) return;

        var entry = _entries[VersionList.SelectedIndex];

        DetailsPanel.Children.Add(new TextBlock
        {
            Text = SemanticVersion.NormalizeDisplay(entry.Version),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = Ink()
        });

        // A non-empty date, formatted or left raw when it does not parse, is prefixed to the fixed
        // channel label; otherwise the label stands alone.
        var dateStr = "Стабильный канал · BIM";
        var formatted = UiText.FormatDate(entry.ReleaseDate);
        if (!string.IsNullOrEmpty(formatted))
        {
            dateStr = formatted + " · " + dateStr;
        }

        DetailsPanel.Children.Add(new TextBlock
        {
            Text = dateStr,
            Foreground = InkMuted(),
            Margin = new Thickness(0, 0, 0, 16)
        });

        var notes = entry.Notes;
        // A null notes object or all three lists empty shows a single muted message instead of
        // section headings.
        if (notes is null || (notes.New.Count == 0 && notes.Improvements.Count == 0 && notes.Fixes.Count == 0))
        {
            DetailsPanel.Children.Add(new TextBlock
            {
                Text = "Для этой версии нет подробного списка изменений.",
                Style = (Style)FindResource("MutedText")
            });
            return;
        }

        // Sections appear in this fixed order; AddSection skips any that are null or empty.
        AddSection("Новое", "new", notes.New);
        AddSection("Улучшения", "improve", notes.Improvements);
        AddSection("Исправления", "fix", notes.Fixes);
    }

    /// <summary>
    /// Adds a heading with an icon, then a card holding one dot-and-text row per item.
    /// </summary>
    private void AddSection(string title, string kind, List<string>? items)
    {
        if (items is null || items.Count == 0) return;

        // Cards are Borders, so any Border already in the panel means an earlier section exists
        // and this heading gets a 22-unit gap; the first section gets 6.
        var head = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(2, DetailsPanel.Children.OfType<Border>().Any() ? 22 : 6, 0, 10)
        };
        head.Children.Add(SectionIcon(kind));
        head.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Foreground = Ink()
        });
        DetailsPanel.Children.Add(head);

        var list = new StackPanel();
        for (var i = 0; i < items.Count; i++)
        {
            // The first row has no top gap and each later row is spaced 12 units down.
            var row = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The auto column fits the dot; the star column gives the text the remaining width so
            // it wraps.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 6, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Fill = Ok()
            };
            var label = new TextBlock
            {
                Text = items[i],
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 20,
                Foreground = Ink()
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(dot);
            row.Children.Add(label);
            list.Children.Add(row);
        }

        DetailsPanel.Children.Add(new Border
        {
            Style = (Style)FindResource("ProductCard"),
            Padding = new Thickness(16, 14, 16, 14),
            Child = list
        });
    }

    /// <summary>
    /// "fix" gets a font glyph; "new" gets a stroked, unfilled path; any other kind gets a filled
    /// path.
    /// </summary>
    private FrameworkElement SectionIcon(string kind)
    {
        if (kind == "fix")
        {
            return new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Text = "\uE90F",
                FontSize = 15,
                Width = 16,
                Foreground = Ink(),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        var path = new System.Windows.Shapes.Path
        {
            Stretch = Stretch.Uniform,
            Width = 24,
            Height = 24,
            Fill = kind == "new" ? null : Ink(),
            Stroke = kind == "new" ? Ink() : null,
            StrokeThickness = kind == "new" ? 1.8 : 0,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Data = Geometry.Parse(kind == "new"
                ? "M12,21 A9,9 0 1 0 12,3 A9,9 0 1 0 12,21 M12,8 L12,16 M8,12 L16,12"
                : "M12,1.6 L13.6,8.2 L20.4,9.8 L13.6,11.4 L12,18 L10.4,11.4 L3.6,9.8 L10.4,8.2 Z M18.6,13.8 L19.3,16.1 L21.6,16.8 L19.3,17.5 L18.6,19.8 L17.9,17.5 L15.6,16.8 L17.9,16.1 Z")
        };
        // The path is drawn on a 24-unit grid, and the Viewbox scales it to 16 to match the
        // glyph's width.
        return new Viewbox
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Child = path
        };
    }

    /// <summary>
    /// Brushes are looked up in application resources on each call; FindResource throws if a key is
    /// missing.
    /// </summary>
    private static Brush Ink() => (Brush)System.Windows.Application.Current.FindResource("Brush.Ink");
    private static Brush InkMuted() => (Brush)System.Windows.Application.Current.FindResource("Brush.InkMuted");
    private static Brush Ok() => (Brush)System.Windows.Application.Current.FindResource("Brush.Ok");

    /// <summary>
    /// Reloads after the cycle finishes so the page picks up a manifest the check may have
    /// replaced.
    /// </summary>
    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        await App.Services.RunCheckCycleAsync(force: true, interactive: false);
        Reload();
    }
}
