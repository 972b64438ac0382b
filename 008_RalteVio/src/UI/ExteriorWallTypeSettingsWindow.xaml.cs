using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI;

/// <summary>
/// The wall types of the AR link that are exterior walls, and the tolerance their walls are matched to room
/// boundaries with. With nothing saved, the types whose names hold an auto keyword (insulation) are ticked.
/// </summary>
public partial class ExteriorWallTypeSettingsWindow : Window
{
    private readonly ExteriorWallTypeSettingsService _service;
    private readonly ExteriorWallTypeSettings _saved;
    private List<WallTypeInfo> _wallTypes = new List<WallTypeInfo>();

    public ExteriorWallTypeSettings ResultSettings { get; private set; } = null!;

    public ExteriorWallTypeSettingsWindow(IEnumerable<RevitLinkInstance> links, ExteriorWallTypeSettingsService service)
    {
        InitializeComponent();
        _service = service;
        _saved = service.Load();
        var items = links.Select(link => new LinkItem(link)).ToList();
        LinkBox.ItemsSource = items;
        LinkBox.SelectedItem = items.FirstOrDefault(i => string.Equals(i.DisplayName, _saved.SelectedLinkName, StringComparison.OrdinalIgnoreCase))
            ?? items.FirstOrDefault();
        LinkBox.SelectionChanged += (_, _) => ShowWallTypes();
        ToleranceBox.Text = _saved.ToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
        ShowWallTypes();
    }

    private void ShowWallTypes()
    {
        var document = (LinkBox.SelectedItem as LinkItem)?.Link?.GetLinkDocument();
        var walls = document == null
            ? new List<Wall>()
            : new FilteredElementCollector(document).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>().ToList();
        bool hasSaved = _saved.SelectedWallTypeNames.Count > 0;
        _wallTypes = walls
            .Where(wall => wall.WallType != null)
            .GroupBy(wall => wall.WallType.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new WallTypeInfo
            {
                TypeName = group.Key,
                InstanceCount = group.Count(),
                IsSelected = hasSaved
                    ? _saved.SelectedWallTypeNames.Contains(group.Key, StringComparer.OrdinalIgnoreCase)
                    : _saved.AutoKeywords.Any(keyword => group.Key.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            })
            .ToList();
        WallTypesList.ItemsSource = _wallTypes;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A comma reads as the decimal point; text that is no number keeps the saved tolerance.
        double tolerance = double.TryParse((ToleranceBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var parsed) ? parsed : _saved.ToleranceMm;
        ResultSettings = new ExteriorWallTypeSettings
        {
            SelectedLinkName = (LinkBox.SelectedItem as LinkItem)?.DisplayName,
            SelectedWallTypeNames = _wallTypes.Where(type => type.IsSelected).Select(type => type.TypeName).ToList(),
            AutoKeywords = _saved.AutoKeywords,
            ToleranceMm = tolerance
        };
        // Saved before closing; the service cleans the names and replaces a tolerance of 0 or less with 100 mm.
        _service.Save(ResultSettings);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
