/*
 * Gathers the settings for the envelope analysis in a modal window and returns them in Options
 * once OK is pressed. The source list holds the current model first, then one entry per given
 * link. Choosing a source rebuilds the levels list from that source's document. The controls start
 * from the defaults of a fresh ExteriorEnvelopeOptions. Ok_Click reads every control into a new
 * options object, so Options changes only on OK.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using RalteVio.Model;

namespace RalteVio.UI;

/// <summary>
/// The inputs of the envelope analysis: the current model or one of its loaded links, its levels, what to report,
/// the wall package tolerance, whether to write parameters and make the check view, and the CSV report's file.
/// </summary>
public partial class ExteriorEnvelopeWindow : Window
{
    /// <summary>
    /// The host document, which SourceDocument falls back to when no link is chosen or the link's
    /// document is not loaded.
    /// </summary>
    private readonly Document _document;

    /// <summary>
    /// Its default values fill the checkboxes and the tolerance in the constructor. Only Ok_Click
    /// replaces it, and always with a whole new object.
    /// </summary>
    public ExteriorEnvelopeOptions Options { get; private set; } = new ExteriorEnvelopeOptions();

    public ExteriorEnvelopeWindow(Document document, List<RevitLinkInstance> links)
    {
        InitializeComponent();
        _document = document;
        // This first item has no Link, which SourceDocument and Ok_Click read as the current
        // model.
        var sources = new List<SourceItem> { new SourceItem { DisplayName = "Текущая модель" } };
        sources.AddRange(links.Select(link => new SourceItem { Link = link, DisplayName = "Связь: " + new LinkItem(link).DisplayName }));
        SourceBox.ItemsSource = sources;
        // The handler is attached before SelectedIndex is set, so selecting index 0 below already
        // fills the levels of the current model.
        SourceBox.SelectionChanged += (_, _) => ShowLevels();
        SourceBox.SelectedIndex = 0;

        WallsBox.IsChecked = Options.IncludeWalls;
        WindowsBox.IsChecked = Options.IncludeWindows;
        DoorsBox.IsChecked = Options.IncludeDoors;
        PanelsBox.IsChecked = Options.IncludeCurtainPanels;
        RoomsBox.IsChecked = Options.UseRooms;
        WriteParametersBox.IsChecked = Options.WriteParameters;
        CheckViewBox.IsChecked = Options.CreateCheckView;
        ToleranceBox.Text = Options.WallPackageToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
        // The default report goes to My Documents with the current time in its name. The time uses
        // hyphens rather than colons, which Windows file names cannot hold.
        ReportBox.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"Наружные конструкции {DateTime.Now:yyyy-MM-dd HH-mm}.csv");
    }

    /// <summary>
    /// GetLinkDocument gives null for a link that is not loaded, so such a link falls back to the
    /// host document just like the first item.
    /// </summary>
    private Document SourceDocument => (SourceBox.SelectedItem as SourceItem)?.Link?.GetLinkDocument() ?? _document;

    private void ShowLevels()
    {
        // Levels are sorted by elevation, lowest first. Each is wrapped unticked, so a source
        // change clears any earlier level choice.
        LevelsList.ItemsSource = new FilteredElementCollector(SourceDocument)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(level => level.Elevation)
            .Select(level => new LevelChoice { Level = level, Name = level.Name })
            .ToList();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Отчёт по наружным конструкциям",
            Filter = "CSV (*.csv)|*.csv",
            FileName = Path.GetFileName(ReportBox.Text)
        };
        // ShowDialog returns a nullable bool; only true, from Save, replaces the path.
        if (dialog.ShowDialog(this) == true)
            ReportBox.Text = dialog.FileName;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var link = (SourceBox.SelectedItem as SourceItem)?.Link;
        // SourceToHost maps link coordinates into the host; the current model gets the identity
        // transform, so one code path serves both.
        var options = new ExteriorEnvelopeOptions
        {
            SourceDocument = SourceDocument,
            SourceToHost = link?.GetTotalTransform() ?? Transform.Identity,
            IncludeWalls = WallsBox.IsChecked == true,
            IncludeWindows = WindowsBox.IsChecked == true,
            IncludeDoors = DoorsBox.IsChecked == true,
            IncludeCurtainPanels = PanelsBox.IsChecked == true,
            UseRooms = RoomsBox.IsChecked == true,
            WriteParameters = WriteParametersBox.IsChecked == true,
            CreateCheckView = CheckViewBox.IsChecked == true,
            ReportPath = ReportBox.Text?.Trim()
        };
        // A comma reads as the decimal point; text that is no number keeps the default tolerance.
        if (double.TryParse((ToleranceBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var tolerance))
            options.WallPackageToleranceMm = tolerance;
        // Only ticked levels are added; with none ticked LevelIds stays empty.
        options.LevelIds.AddRange((LevelsList.ItemsSource as IEnumerable<LevelChoice> ?? Enumerable.Empty<LevelChoice>())
            .Where(choice => choice.IsSelected)
            .Select(choice => choice.Level.Id));
        // Options is assigned before DialogResult because setting DialogResult closes the window.
        Options = options;
        DialogResult = true;
    }

    /// <summary>
    /// Cancel leaves Options at its defaults.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Link is null for the current-model entry.
    /// </summary>
    private sealed class SourceItem
    {
        public RevitLinkInstance Link { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// IsSelected is the tick that Ok_Click filters on; Name is the text shown for the level.
    /// </summary>
    private sealed class LevelChoice
    {
        public Level Level { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }
    }
}
