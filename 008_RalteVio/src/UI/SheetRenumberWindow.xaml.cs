/*
 * Shows the sheets of a Revit document in groups, lets the user tick sheets and set prefix,
 * suffix, start, step and width, and previews the new numbers before applying them. Reload fetches
 * rows from SheetRenumberService and fills the group list. ShowGroups puts the rows of the
 * selected groups into one grid. Almost every handler ends in Preview, which copies the controls
 * into the shared settings object, has the service recompute, and updates the summary texts. Drag
 * and drop reorders rows inside one group of _rows, and Apply passes the rows to the service and
 * then reloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI;

/// <summary>
/// Window: dynamic sheet renumbering.
/// </summary>
public partial class SheetRenumberWindow : Window
{
    private readonly Document _document;
    private readonly SheetRenumberService _service = new();
    private readonly SheetRenumberSettings _settings = new();
    /// <summary>
    /// Holds the rows of every group, not just the visible ones. The drop handler rewrites each
    /// group's order here in place.
    /// </summary>
    private List<SheetRenumberRow> _rows = new();
    private System.Windows.Point _dragStart;
    /// <summary>
    /// Set on mouse press over a row. Cleared when the press lands on a checkbox, so ticking never
    /// starts a drag.
    /// </summary>
    private SheetRenumberRow? _dragged;
    /// <summary>
    /// True while Reload rebuilds the lists, so the selection events raised by that rebuild don't
    /// run ShowGroups or Preview on half-built state.
    /// </summary>
    private bool _loading;

    public SheetRenumberWindow(Document document)
    {
        InitializeComponent();
        _document = document;
        Reload();
    }

    /// <summary>
    /// Only index 1 means ungrouped; any other index, including -1 for no selection, counts as
    /// grouped.
    /// </summary>
    private bool IsGrouped => DisplayModeBox.SelectedIndex != 1;
    /// <summary>
    /// Rebuilt on each access, so every use reads the list box's current selection.
    /// </summary>
    private List<string> SelectedGroups => GroupsList.SelectedItems.Cast<string>().ToList();

    private void Reload()
    {
        _loading = true;
        _rows = _service.Load(_document, IsGrouped);
        // Groups are distinct and sorted case-insensitively under the current culture.
        var groups = _rows.Select(row => row.GroupName).Distinct().OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToList();
        GroupsList.ItemsSource = groups;
        AdjustGroupsListHeight(groups.Count);
        // This selection change is ignored by Groups_Changed because _loading is still true;
        // ShowGroups is called explicitly once the flag clears.
        if (groups.Count > 0) GroupsList.SelectedIndex = 0;
        // A fresh load discards any manual reordering, so the reload button and order warning are
        // reset.
        ReloadButton.IsEnabled = false;
        OrderWarning.Visibility = Visibility.Collapsed;
        _loading = false;
        ShowGroups();
    }

    // by the number of groups: short lists hug their content, long ones are capped and scroll
    private void AdjustGroupsListHeight(int groupCount)
    {
        // Examples: 3 groups gives 8 + 84 = 92, raised to 120. 12 groups gives 344, capped at 280.
        // 0 groups counts as one.
        var wanted = 8 + Math.Max(1, groupCount) * 28;
        GroupsList.Height = Math.Max(120, Math.Min(280, wanted));
    }

    private void ShowGroups()
    {
        var groups = SelectedGroups;
        // Groups follow their order in SelectedItems, and each group's rows keep their order in
        // _rows.
        var rows = groups.Count == 0
            ? new List<SheetRenumberRow>()
            : groups.SelectMany(group => _rows.Where(row => row.GroupName == group)).ToList(); // grid stays one flat list
        // Removing before adding leaves at most one handler per row, however often ShowGroups runs
        // for the same rows.
        foreach (var row in rows) row.PropertyChanged -= SheetRow_PropertyChanged;
        SheetsGrid.ItemsSource = rows;
        foreach (var row in rows) row.PropertyChanged += SheetRow_PropertyChanged;
        Preview();
    }

    private void SheetRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only tick changes trigger a new preview.
        if (!_loading && e.PropertyName == nameof(SheetRenumberRow.IsSelected)) Preview();
    }

    private void Preview()
    {
        // With no group selected, the summary and footer keep their last text.
        if (_loading || SelectedGroups.Count == 0) return;
        CaptureSettings();
        _service.Preview(_rows, SelectedGroups, _settings, SheetsGrid.SelectedItem as SheetRenumberRow);
        // Forces the grid to re-read every row after the service has updated them.
        SheetsGrid.Items.Refresh();
        // Ticked rows are counted only in the selected groups, but conflicts are counted over all
        // loaded rows.
        var selectedCount = SelectedGroups.Sum(group => _rows.Count(row => row.GroupName == group && row.IsSelected));
        var conflictCount = _rows.Count(row => row.IsSelected && row.HasConflict);
        PreviewSummary.Text = $"Выбрано листов: {selectedCount}" + (conflictCount > 0 ? $" · конфликтов: {conflictCount}" : " · номера уникальны");
        // Conflicts take priority over an empty selection, which takes priority over the ready
        // message.
        FooterStatus.Text = conflictCount > 0 ? "Применение заблокировано: есть совпадающие номера." :
            selectedCount == 0 ? "Отметьте листы галочками для перенумерации." :
            "Отмеченные листы будут пронумерованы одним непрерывным рядом.";
    }

    private void CaptureSettings()
    {
        _settings.Prefix = PrefixBox.Text ?? string.Empty;
        _settings.Suffix = SuffixBox.Text ?? string.Empty;
        _settings.StartNumber = Dec(StartBox.Text, 1m);
        // Unparsable or non-positive widths become 1.
        _settings.NumberWidth = Math.Max(1, Int(WidthBox.Text, 1));
        _settings.StartFromSelected = StartSelectedBox.IsChecked == true;
        ResolveStep(out var step, out var places);
        _settings.Step = step;
        _settings.DecimalPlaces = places;
    }

    // the dropdown gives the step; "Свой…" takes it from the text box
    private void ResolveStep(out decimal step, out int places)
    {
        // With no item selected, the step preset is taken as "1".
        var preset = (StepBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1";
        if (string.Equals(preset, "Свой…", StringComparison.Ordinal))
        {
            // A comma is accepted as the decimal separator.
            var custom = (CustomStepBox.Text ?? "").Trim().Replace(',', '.');
            if (!decimal.TryParse(custom, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
                out step) || step <= 0m) step = 0.1m;
            places = CountDecimalPlaces(custom);
            return;
        }
        if (!decimal.TryParse(preset, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
            out step) || step <= 0m) step = 1m;
        places = CountDecimalPlaces(preset);  // 0.5 → 1 digit after the point
    }

    private static int CountDecimalPlaces(string text)
    {
        var point = text.IndexOf('.');
        // Counts the characters after the first point, e.g. "0.25" has the point at index 1 and
        // length 4, giving 2.
        return point < 0 ? 0 : Math.Max(0, text.Length - point - 1);
    }

    /// <summary>
    /// Unlike Dec, this neither trims nor maps commas, and it parses with the current culture.
    /// </summary>
    private static int Int(string text, int fallback) => int.TryParse(text, out var value) ? value : fallback;
    private static decimal Dec(string text, decimal fallback) =>
        decimal.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var row in VisibleRows()) row.IsSelected = true; Preview(); }
    private void DeselectAll_Click(object sender, RoutedEventArgs e) { foreach (var row in VisibleRows()) row.IsSelected = false; Preview(); }
    /// <summary>
    /// Only the rows currently bound to the grid, i.e. the selected groups.
    /// </summary>
    private IEnumerable<SheetRenumberRow> VisibleRows() => SheetsGrid.ItemsSource as IEnumerable<SheetRenumberRow> ?? Enumerable.Empty<SheetRenumberRow>();

    private void StepPreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection events raised before the window has loaded or during Reload.
        if (!IsLoaded || _loading) return;
        var custom = string.Equals((StepBox.SelectedItem as ComboBoxItem)?.Content?.ToString(), "Свой…", StringComparison.Ordinal);
        CustomStepBox.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        Preview();
    }

    /// <summary>
    /// Runs before the checkbox toggles itself.
    /// </summary>
    private void SheetCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CheckBox checkbox || checkbox.DataContext is not SheetRenumberRow row) return;
        var on = !row.IsSelected;
        var selection = SheetsGrid.SelectedItems.OfType<SheetRenumberRow>().ToList(); // selection is on the grid
        // If the clicked row is part of a multi-row grid selection, every selected row gets the
        // clicked row's new state.
        if (selection.Count > 1 && selection.Contains(row)) foreach (var other in selection) other.IsSelected = on;
        else row.IsSelected = on;
        // Marking the event handled stops the checkbox's own toggle, so the state isn't flipped
        // twice.
        e.Handled = true;
        Preview();
    }

    private void SheetsGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<CheckBox>(e.OriginalSource as DependencyObject) != null) { _dragged = null; return; }
        _dragStart = e.GetPosition(SheetsGrid);
        _dragged = FindRow(e.OriginalSource as DependencyObject)?.Item as SheetRenumberRow;
    }

    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source != null && source is not T) source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        return source as T;
    }

    private void SheetsGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && _dragged != null)
        {
            var point = e.GetPosition(SheetsGrid);
            // The drag starts only once the pointer moves past the system minimum drag distance.
            if (Math.Abs(point.X - _dragStart.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(point.Y - _dragStart.Y) >= SystemParameters.MinimumVerticalDragDistance)
                DragDrop.DoDragDrop(SheetsGrid, _dragged, DragDropEffects.Move);
        }
    }

    private void SheetsGrid_Drop(object sender, DragEventArgs e)
    {
        var source = e.Data.GetData(typeof(SheetRenumberRow)) as SheetRenumberRow;
        var target = FindRow(e.OriginalSource as DependencyObject)?.Item as SheetRenumberRow;
        // Rows move only within their own group, and dropping a row onto itself does nothing.
        if (source == null || target == null || ReferenceEquals(source, target) || source.GroupName != target.GroupName) return;
        var group = _rows.Where(row => row.GroupName == source.GroupName).ToList();
        // Selected rows of the group move as one block, kept in their current group order.
        var dragged = SheetsGrid.SelectedItems.Cast<SheetRenumberRow>().Where(row => row.GroupName == source.GroupName)
            .OrderBy(row => group.IndexOf(row)).ToList();  // move the selected sheets as one block
        // If the grabbed row isn't in the grid selection, only that row moves.
        if (!dragged.Contains(source)) dragged = new List<SheetRenumberRow> { source };
        // Dropping the block onto one of its own rows does nothing.
        if (dragged.Contains(target)) return;
        foreach (var row in dragged) group.Remove(row);
        // Target's index is read after removal, so the block lands just before it. Example: group
        // A B C D, drag B onto D gives A C D, index 2, so A C B D.
        group.InsertRange(group.IndexOf(target), dragged);
        var index = 0;
        // Writes the reordered group back into only the slots its rows occupied, so other groups
        // keep their positions.
        for (var i = 0; i < _rows.Count; i++) if (_rows[i].GroupName == source.GroupName) _rows[i] = group[index++];
        // The manual order can be discarded by reloading.
        ReloadButton.IsEnabled = true;
        OrderWarning.Visibility = Visibility.Visible;
        ShowGroups();
    }

    private static DataGridRow? FindRow(DependencyObject? source)
    {
        while (source != null && source is not DataGridRow) source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        return source as DataGridRow;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Preview runs first so Apply works from the current control values.
            Preview(); _service.Apply(_document, _rows, SelectedGroups);
            MessageBox.Show(this, "Нумерация выбранных листов применена.", "ZALLAVEL.BIM", MessageBoxButton.OK, MessageBoxImage.Information);
            // After success the rows are re-read from the document.
            Reload();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Не удалось применить", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// CaptureSettings never touches PreviewEnabled, so this choice persists across later previews.
    /// </summary>
    private void HidePreview_Click(object sender, RoutedEventArgs e) { _settings.PreviewEnabled = false; Preview(); }
    private void ShowPreview_Click(object sender, RoutedEventArgs e) { _settings.PreviewEnabled = true; Preview(); }
    private void Reload_Click(object sender, RoutedEventArgs e) => Reload();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Settings_Changed(object sender, RoutedEventArgs e) => Preview();
    /// <summary>
    /// A second overload covers text boxes, whose change events use a different argument type.
    /// </summary>
    private void Settings_Changed(object sender, TextChangedEventArgs e) => Preview();
    private void SheetsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => Preview();
    private void Groups_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading) ShowGroups(); }
    /// <summary>
    /// The grouping mode changes what Load returns, so the rows are fetched again.
    /// </summary>
    private void DisplayMode_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded && !_loading) Reload(); }
}
