/*
 * Dialog for picking one source view and any number of target views. All items live in one
 * observable collection. A filtered collection view over it, grouped by sheet, feeds TargetsList;
 * type checkboxes and a debounced search box decide which rows are visible. Choosing a source
 * through its radio button flags that item and makes every other item selectable. The selection
 * count and Align button state are recomputed when an item's IsSelected changes. Apply closes with
 * DialogResult true only when a source and at least one target exist, after which callers read
 * Source and SelectedTargets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.UI
{
    public partial class ViewAlignmentWindow : Window
    {
        private readonly ObservableCollection<ViewAlignmentItem> _items;
        private readonly CollectionViewSource _targetSource;
        private readonly ICollectionView _targetView;
        /// <summary>
        /// Debounces the search: each keystroke restarts the 80 ms interval, so the view refreshes
        /// only once typing pauses.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;

        public ViewAlignmentItem Source
        {
            get { return _items.FirstOrDefault(item => item.IsSource); }
        }

        public IReadOnlyList<ViewAlignmentItem> SelectedTargets
        {
            // Builds a new list on every read. CanSelect excludes the source even if its
            // IsSelected flag is still set from before it became the source.
            get { return _items.Where(item => item.CanSelect && item.IsSelected).ToList(); }
        }

        public ViewAlignmentWindow(IEnumerable<ViewAlignmentItem> items)
        {
            // The timer is created before InitializeComponent, so the TextChanged handler, which
            // uses it, never sees null if it fires while the markup loads.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _searchTimer.Tick += SearchTimer_Tick;
            InitializeComponent();
            // A null argument yields an empty list instead of throwing.
            _items = new ObservableCollection<ViewAlignmentItem>(items ?? Enumerable.Empty<ViewAlignmentItem>());
            _targetSource = new CollectionViewSource { Source = _items };
            _targetView = _targetSource.View;
            _targetView.Filter = IsTargetVisible;
            // Grouping resolves SheetDisplay by name at runtime, so renaming that property
            // silently drops the grouping.
            _targetView.GroupDescriptions.Add(new PropertyGroupDescription("SheetDisplay"));
            TargetsList.ItemsSource = _targetView;
            foreach (ViewAlignmentItem item in _items)
                item.PropertyChanged += Item_PropertyChanged;
            // Initializes the caption, count and button state from whatever flags the incoming
            // items already carry.
            UpdateSourceCaption();
            UpdateSelectionText();
            Loaded += delegate { SearchBox.Focus(); };
        }

        private bool IsTargetVisible(object value)
        {
            var item = value as ViewAlignmentItem;
            if (item == null)
                return false;
            if (!IsTypeVisible(item))
                return false;
            // The query is trimmed before matching; for example, " wall " becomes "wall" and
            // matches "Section Wall A" regardless of case.
            string query = (SearchBox?.Text ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(query) ||
                   item.DisplayName.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private bool IsTypeVisible(ViewAlignmentItem item)
        {
            switch (Classify(item))
            {
                case ViewKind.Plan:
                    // The test is != false, so only an explicitly unchecked box hides a kind; an
                    // indeterminate (null) box or a missing control keeps it visible.
                    return FilterPlan == null || FilterPlan.IsChecked != false;
                case ViewKind.Section:
                    return FilterSection == null || FilterSection.IsChecked != false;
                case ViewKind.Detail:
                    return FilterDetail == null || FilterDetail.IsChecked != false;
                case ViewKind.ThreeD:
                    return FilterThreeD == null || FilterThreeD.IsChecked != false;
                case ViewKind.Drafting:
                    return FilterDrafting == null || FilterDrafting.IsChecked != false;
                case ViewKind.Schedule:
                    return FilterSchedule == null || FilterSchedule.IsChecked != false;
                case ViewKind.Legend:
                    return FilterLegend == null || FilterLegend.IsChecked != false;
                case ViewKind.Elevation:
                    return FilterElevation == null || FilterElevation.IsChecked != false;
                default:
                    return true;
            }
        }

        private enum ViewKind
        {
            Plan,
            Section,
            Detail,
            ThreeD,
            Drafting,
            Schedule,
            Legend,
            Elevation,
            Other
        }

        private static ViewKind Classify(ViewAlignmentItem item)
        {
            if (item == null)
                return ViewKind.Other;
            // The schedule-instance flag wins over the item's ViewType.
            if (item.IsScheduleInstance)
                return ViewKind.Schedule;

            switch (item.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                    return ViewKind.Plan;
                case ViewType.Elevation:
                    return ViewKind.Elevation;
                case ViewType.ThreeD:
                    return ViewKind.ThreeD;
                case ViewType.Section:
                    return ViewKind.Section;
                case ViewType.Detail:
                    return ViewKind.Detail;
                case ViewType.DraftingView:
                    return ViewKind.Drafting;
                case ViewType.Legend:
                    // A legend whose name reads like a schedule is filtered with schedules; for
                    // example, "Door Schedule Key" lands under the Schedule checkbox.
                    return LooksLikeSchedule(item.ViewName) ? ViewKind.Schedule : ViewKind.Legend;
                case ViewType.Walkthrough:
                case ViewType.Schedule:
                case ViewType.Report:
                case ViewType.CostReport:
                case ViewType.LoadsReport:
                case ViewType.PanelSchedule:
                case ViewType.ColumnSchedule:
                    return ViewKind.Schedule;
                default:
                    // Unlisted view types become Other, which IsTypeVisible always shows, unless
                    // the name reads like a schedule.
                    return LooksLikeSchedule(item.ViewName) ? ViewKind.Schedule : ViewKind.Other;
            }
        }

        private static bool LooksLikeSchedule(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            // Matches two Russian word stems or the English word, ignoring case under the current
            // culture.
            return ContainsIgnoreCase(name, "спецификац") ||
                   ContainsIgnoreCase(name, "ведомост") ||
                   ContainsIgnoreCase(name, "schedule");
        }

        private static bool ContainsIgnoreCase(string text, string value)
        {
            return text.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private IEnumerable<ViewAlignmentItem> VisibleSelectableItems()
        {
            // Limits bulk actions to rows that pass the current type and search filters and are
            // not the source, so Select All and Clear act only on what the user can see.
            return _items.Where(delegate(ViewAlignmentItem item) { return item.CanSelect && IsTargetVisible(item); });
        }

        private void TypeFilter_Click(object sender, RoutedEventArgs e)
        {
            // Checkbox clicks do not notify the view, so the filter must be re-run explicitly.
            if (_targetView != null)
                _targetView.Refresh();
        }

        private void SourceRadio_Click(object sender, RoutedEventArgs e)
        {
            // Each row's radio button has that row's item as its DataContext.
            var item = (sender as FrameworkElement)?.DataContext as ViewAlignmentItem;
            if (item != null)
                SetSource(item);
        }

        private void TargetsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Drops the list's own row selection at once. Targets are therefore marked only
            // through each item's IsSelected, not through row highlighting.
            if (TargetsList.SelectedItem != null)
                TargetsList.SelectedItem = null;
        }

        private void SetSource(ViewAlignmentItem source)
        {
            foreach (ViewAlignmentItem item in _items)
            {
                // The item matched by reference becomes the only source, and the previous source
                // becomes selectable again.
                item.IsSource = ReferenceEquals(item, source);
                item.CanSelect = !item.IsSource;
            }
            UpdateSourceCaption();
            UpdateSelectionText();
        }

        private void UpdateSourceCaption()
        {
            if (SourceCaption != null)
                SourceCaption.Text = Source == null
                    ? "Эталон не выбран — отметьте точку слева от вида"
                    : "Эталон: " + Source.DisplayName;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stop followed by Start resets the countdown on every keystroke.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void SearchTimer_Tick(object sender, EventArgs e)
        {
            // Stopping here makes the tick fire once per pause rather than every 80 ms.
            _searchTimer.Stop();
            if (_targetView != null)
                _targetView.Refresh();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (ViewAlignmentItem item in VisibleSelectableItems())
                item.IsSelected = true;
            UpdateSelectionText();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            foreach (ViewAlignmentItem item in VisibleSelectableItems())
                item.IsSelected = false;
            UpdateSelectionText();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the same conditions that enable AlignButton before closing.
            if (Source == null)
            {
                MessageBox.Show(this, "Выберите эталонный лист и вид.", "ZALLAVEL.BIM");
                return;
            }
            if (SelectedTargets.Count == 0)
            {
                MessageBox.Show(this, "Отметьте хотя бы один выравниваемый вид.", "ZALLAVEL.BIM");
                return;
            }
            // Setting DialogResult closes a window that was shown with ShowDialog.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This handler also fires for each item changed by Select All or Clear, so the text
            // updates per item before their final explicit call.
            if (e.PropertyName == "IsSelected")
                UpdateSelectionText();
        }

        private void UpdateSelectionText()
        {
            int count = SelectedTargets.Count;
            SelectionText.Text = "Выбрано: " + count;
            if (AlignButton != null)
                AlignButton.IsEnabled = count > 0 && Source != null;
        }
    }
}
