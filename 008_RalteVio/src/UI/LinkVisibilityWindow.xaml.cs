/*
 * Runs a dialog where the user ticks views, then the Revit links found on those views, then the
 * categories found in those links, and finally chooses to hide or show them. Each tier is rebuilt
 * from the tier above: ticking a view rebuilds links and categories, ticking a link rebuilds
 * categories, and ticking a category only updates the status line and chips. The _updating flag is
 * raised during rebuilds and bulk ticks so the PropertyChanged handlers do not start the refresh
 * chain again. Search boxes, a CAD toggle and view-kind chips narrow what is listed, and they also
 * limit what the select-all and clear buttons touch. On Hide or Show the ticked items and the
 * choice go into the Apply properties, the category keys are saved, and the dialog closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI
{
    public partial class LinkVisibilityWindow
    {
        /// <summary>
        /// Chip buttons show their active state through these two brushes and a semi-bold font
        /// weight, set in UpdateChipPanel.
        /// </summary>
        private static readonly System.Windows.Media.Brush ChipIdleBackground = System.Windows.Media.Brushes.White;
        private static readonly System.Windows.Media.Brush ChipActiveBackground =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xe8, 0xf2, 0xec));

        private readonly UIApplication _uiApplication;
        private readonly Document _document;
        /// <summary>
        /// _views is collected once in the constructor and never rebuilt. _links and _categories
        /// are cleared and refilled in place, so their handlers and bindings are reattached on
        /// every refresh.
        /// </summary>
        private readonly List<LinkVisibilityViewItem> _views;
        private readonly List<LinkVisibilityLinkItem> _links = new List<LinkVisibilityLinkItem>();
        private readonly List<LinkVisibilityCategoryItem> _categories = new List<LinkVisibilityCategoryItem>();
        private readonly CollectionViewSource _viewSource = new CollectionViewSource();
        private readonly CollectionViewSource _categorySource = new CollectionViewSource();
        /// <summary>
        /// Category StableKeys from the saved settings. They are merged into the tick set on every
        /// RefreshCategories call, so a saved category is ticked again whenever categories are
        /// rebuilt, even after the user cleared it.
        /// </summary>
        private readonly HashSet<string> _savedKeys;
        /// <summary>
        /// View kinds whose chips are switched on. An empty set means no kind filter, so every view
        /// passes.
        /// </summary>
        private readonly HashSet<string> _viewKinds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Raised while code sets IsSelected in bulk, so the change handlers ignore those changes
        /// and the caller runs the refresh once.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Default chips are ticked only on the first category build. That build happens in the
        /// constructor even when it yields no categories, which uses up the defaults.
        /// </summary>
        private bool _defaultsApplied;

        /// <summary>
        /// These stay null until Apply succeeds. ApplyHide is true for hide and false for show, and
        /// the caller reads all four after DialogResult is true.
        /// </summary>
        internal bool? ApplyHide { get; private set; }
        internal List<View> ApplyViews { get; private set; }
        internal List<RevitLinkType> ApplyLinks { get; private set; }
        internal List<LinkVisibilityCategoryItem> ApplyCategories { get; private set; }

        public LinkVisibilityWindow(
            UIApplication uiApplication,
            Document document,
            View activeView)
        {
            InitializeComponent();

            _uiApplication = uiApplication;
            _document = document;
            // A missing CategoryKeys list in the loaded settings becomes an empty set.
            _savedKeys = new HashSet<string>(
                LinkVisibilitySettingsStore.Load().CategoryKeys ?? new List<string>(),
                StringComparer.Ordinal);
            _views = LinkVisibilityService.CollectViews(document, activeView);
            // Handlers are attached before the first refresh, so later ticks on a view cascade
            // into links and categories.
            foreach (var view in _views)
                view.PropertyChanged += OnViewChanged;

            // Views are grouped by BrowserPath. The filter is attached before Source is set, so
            // the first view created is already filtered.
            _viewSource.GroupDescriptions.Add(
                new PropertyGroupDescription(nameof(LinkVisibilityViewItem.BrowserPath)));
            _viewSource.Filter += OnViewFilter;
            _viewSource.Source = _views;
            ViewsList.ItemsSource = _viewSource.View;

            // Source is not set here. RefreshCategories assigns it after each rebuild.
            _categorySource.GroupDescriptions.Add(
                new PropertyGroupDescription(nameof(LinkVisibilityCategoryItem.GroupTitle)));
            _categorySource.Filter += OnCategoryFilter;

            // Links must be built before categories, because categories are collected from the
            // ticked links.
            RefreshLinks();
            RefreshCategories();
            UpdateStatus();
            UpdateViewKindChips();
        }

        private IList<View> SelectedViews()
        {
            // This reads the full list, ignoring search and kind filters, so ticked views hidden
            // by a filter still count and are still applied.
            return _views.Where(item => item.IsSelected).Select(item => item.View).ToList();
        }

        private IList<RevitLinkType> SelectedLinkTypes()
        {
            return _links.Where(item => item.IsSelected).Select(item => item.LinkType).ToList();
        }

        private IList<LinkVisibilityCategoryItem> SelectedCategories()
        {
            return _categories.Where(item => item.IsSelected).ToList();
        }

        private void OnViewChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes made by the user trigger a rebuild. Changes made while
            // _updating is set are ignored.
            if (_updating || e.PropertyName != nameof(LinkVisibilityViewItem.IsSelected))
                return;

            RefreshLinks();
            RefreshCategories();
            UpdateStatus();
        }

        private void OnLinkChanged(object sender, PropertyChangedEventArgs e)
        {
            // A link tick only rebuilds categories. Views do not depend on links.
            if (_updating || e.PropertyName != nameof(LinkVisibilityLinkItem.IsSelected))
                return;

            RefreshCategories();
            UpdateStatus();
        }

        private void OnCategoryChanged(object sender, PropertyChangedEventArgs e)
        {
            // A category tick rebuilds nothing, because nothing below categories depends on it.
            if (_updating || e.PropertyName != nameof(LinkVisibilityCategoryItem.IsSelected))
                return;

            UpdateStatus();
            UpdateChips();
        }

        private void RefreshLinks()
        {
            _updating = true;
            // This set holds every link listed before the refresh, ticked or not. The loop below
            // uses it to tell links the user has already seen apart from new ones.
            var listedLinks = new HashSet<long>(_links.Select(item => RevitElementId.Long(item.LinkTypeId)));
            // Links ticked before the refresh, kept by type id.
            var savedLinks = new HashSet<long>(
                _links.Where(item => item.IsSelected).Select(item => RevitElementId.Long(item.LinkTypeId)));

            // The old items are unsubscribed so that discarded objects no longer drive refreshes.
            foreach (var link in _links)
                link.PropertyChanged -= OnLinkChanged;

            _links.Clear();
            _links.AddRange(LinkVisibilityService.CollectLinks(_document, SelectedViews()));
            foreach (var link in _links)
            {
                var id = RevitElementId.Long(link.LinkTypeId);
                // A link is ticked if it was ticked before or was not listed before. Example:
                // before, A is ticked and B is not; after a refresh that returns A, B and C, A and
                // C are ticked and B stays unticked. On the first call the old list is empty, so
                // every link starts ticked.
                link.IsSelected = savedLinks.Contains(id) || !listedLinks.Contains(id);
                link.PropertyChanged += OnLinkChanged;
            }

            ApplyLinkFilter();
            // The flag is lowered only after rebinding, so nothing set during the rebuild reaches
            // OnLinkChanged.
            _updating = false;
        }

        private void RefreshCategories()
        {
            _updating = true;
            // These are the keys to re-tick: the current ticks plus the saved keys.
            var selectedKeys = new HashSet<string>(
                _categories.Where(item => item.IsSelected).Select(item => item.StableKey),
                StringComparer.Ordinal);
            selectedKeys.UnionWith(_savedKeys);

            foreach (var category in _categories)
                category.PropertyChanged -= OnCategoryChanged;

            _categories.Clear();
            _categories.AddRange(LinkVisibilityService.CollectCategories(_document, SelectedLinkTypes()));
            foreach (var category in _categories)
            {
                // A CAD import category is dropped while ShowCad is off, even if its key was
                // ticked or saved.
                var keep = selectedKeys.Contains(category.StableKey) && (!category.IsCadImport || ShowCad);
                var defaultChip = !_defaultsApplied && IsDefaultChip(category);
                category.IsSelected = keep || defaultChip;
                category.PropertyChanged += OnCategoryChanged;
            }

            _defaultsApplied = true;
            // Source is reassigned and refreshed because the same list object was refilled in
            // place, and the existing view would not notice.
            _categorySource.Source = _categories;
            CategoriesList.ItemsSource = _categorySource.View;
            _categorySource.View?.Refresh();
            _updating = false;
            // Chips are updated after the flag is lowered, from the final tick state.
            UpdateChips();
        }

        /// <summary>
        /// Matches by BuiltInId against OST_Grids and one literal id. These two categories are the
        /// ones ticked by default on the first build.
        /// </summary>
        private static bool IsDefaultChip(LinkVisibilityCategoryItem item)
        {
            var grids = Convert.ToInt64(BuiltInCategory.OST_Grids);
            var other = -2006040L;
            return item.BuiltInId == grids || item.BuiltInId == other;
        }

        private void SearchChanged(object sender, TextChangedEventArgs e)
        {
            // Typing in any search box reruns every filter, the same as the other filter controls.
            FilterChanged(sender, e);
        }

        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            // All three lists are refreshed together because one handler serves every filter
            // control. After that come the empty-state hints and the kind chips.
            _viewSource.View?.Refresh();
            ApplyLinkFilter();
            _categorySource.View?.Refresh();
            UpdateEmptyStates();
            UpdateViewKindChips();
        }

        private void ApplyLinkFilter()
        {
            // A new list is bound each time, filtered when searching. Rebinding the same list or
            // refreshing the view would not pick up rebuilt links because LinksList does not use a
            // CollectionViewSource.
            LinksList.ItemsSource = VisibleLinks().ToList();
        }

        private void OnViewFilter(object sender, FilterEventArgs e)
        {
            var item = e.Item as LinkVisibilityViewItem;
            // Any item that is not a view item is hidden.
            if (item == null)
            {
                e.Accepted = false;
                return;
            }

            e.Accepted = ViewPasses(item);
        }

        private bool ViewPasses(LinkVisibilityViewItem item)
        {
            var query = SearchQuery(ViewSearchBox);
            if (!string.IsNullOrEmpty(query) && !Matches(item, query))
                return false;

            // The search is checked first, then the kind. A null Kind is compared as an empty
            // string.
            return _viewKinds.Count == 0 || _viewKinds.Contains(item.Kind ?? string.Empty);
        }

        private void OnCategoryFilter(object sender, FilterEventArgs e)
        {
            var item = e.Item as LinkVisibilityCategoryItem;
            if (item == null)
            {
                e.Accepted = false;
                return;
            }

            e.Accepted = CategoryPasses(item);
        }

        private bool CategoryPasses(LinkVisibilityCategoryItem item)
        {
            // The CAD check comes first, so hidden CAD imports stay hidden whatever the search.
            if (item.IsCadImport && !ShowCad)
                return false;

            var query = SearchQuery(CategorySearchBox);
            return string.IsNullOrEmpty(query) || Matches(item, query);
        }

        /// <summary>
        /// This is false while the checkbox is unchecked or not yet created.
        /// </summary>
        private bool ShowCad => ShowCadBox?.IsChecked == true;

        private static string SearchQuery(System.Windows.Controls.TextBox box)
        {
            // A missing box reads as an empty query, and an empty query matches everything.
            return (box?.Text ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static bool Matches(LinkVisibilityPickItem item, string query)
        {
            // string.Contains is ordinal and case-sensitive, while the query has been lowercased.
            // Matching therefore depends on SearchText containing lowercase text.
            return (item.SearchText ?? string.Empty).Contains(query);
        }

        private void SelectViews_Click(object sender, RoutedEventArgs e)
        {
            // Only views passing the current filters are ticked. SetAll suppresses the handlers,
            // so the cascade runs here once instead of once per view.
            SetAll(VisibleViews(), true);
            RefreshLinks();
            RefreshCategories();
            UpdateStatus();
        }

        private void ClearViews_Click(object sender, RoutedEventArgs e)
        {
            SetAll(VisibleViews(), false);
            RefreshLinks();
            RefreshCategories();
            UpdateStatus();
        }

        private void SelectLinks_Click(object sender, RoutedEventArgs e)
        {
            // This acts only on links matching the link search. Views are unaffected, so only
            // categories are rebuilt.
            SetAll(VisibleLinks(), true);
            RefreshCategories();
            UpdateStatus();
        }

        private void ClearLinks_Click(object sender, RoutedEventArgs e)
        {
            SetAll(VisibleLinks(), false);
            RefreshCategories();
            UpdateStatus();
        }

        private void SelectCategories_Click(object sender, RoutedEventArgs e)
        {
            // Category bulk ticks need no rebuild, only the status line and chip states.
            SetAll(VisibleCategories(), true);
            UpdateStatus();
            UpdateChips();
        }

        private void ClearCategories_Click(object sender, RoutedEventArgs e)
        {
            SetAll(VisibleCategories(), false);
            UpdateStatus();
            UpdateChips();
        }

        private IEnumerable<LinkVisibilityViewItem> VisibleViews()
        {
            return _views.Where(ViewPasses);
        }

        private IEnumerable<LinkVisibilityLinkItem> VisibleLinks()
        {
            var query = SearchQuery(LinkSearchBox);
            return string.IsNullOrEmpty(query)
                ? _links
                : _links.Where(item => Matches(item, query));
        }

        private IEnumerable<LinkVisibilityCategoryItem> VisibleCategories()
        {
            return _categories.Where(CategoryPasses);
        }

        /// <summary>
        /// Callers must do their own refresh afterwards, because handlers are muted for the whole
        /// loop.
        /// </summary>
        private void SetAll<T>(IEnumerable<T> items, bool selected)
            where T : LinkVisibilityPickItem
        {
            _updating = true;
            foreach (var item in items)
                item.IsSelected = selected;
            _updating = false;
        }

        private void UpdateStatus()
        {
            // The counts cover the full lists, filtered or not, matching what Apply would use.
            var views = _views.Count(item => item.IsSelected);
            var links = _links.Count(item => item.IsSelected);
            var categories = _categories.Count(item => item.IsSelected);
            SelectionStatusText.Text =
                "выбрано: " + LinkVisibilityService.RuCount(views, "вид", "вида", "видов") + ", " +
                LinkVisibilityService.RuCount(links, "связь", "связи", "связей") + ", " +
                LinkVisibilityService.RuCount(categories, "категория", "категории", "категорий");
            // Hide and Show are enabled only when each tier has at least one tick. The null checks
            // guard against calls that come before the buttons exist.
            var ready = views > 0 && links > 0 && categories > 0;
            if (HideButton != null)
                HideButton.IsEnabled = ready;
            if (ShowButton != null)
                ShowButton.IsEnabled = ready;
            UpdateEmptyStates();
        }

        private void UpdateEmptyStates()
        {
            var noLinks = _links.Count == 0;
            // The links hint separates having no ticked view from ticked views that have no links.
            LinksEmptyHint.Text = SelectedViews().Count == 0
                ? "Сначала отметьте вид."
                : "На выбранных видах нет загруженных связей.";
            LinksEmptyHint.Visibility = noLinks ? Visibility.Visible : Visibility.Collapsed;
            LinksList.Visibility = noLinks ? Visibility.Collapsed : Visibility.Visible;

            // The category list is hidden when no category passes the filters. The chip row,
            // however, depends only on whether any categories exist at all.
            var visibleCategories = _categories.Count(CategoryPasses);
            var noCategories = visibleCategories == 0;
            // Hint priority: no ticked link first, then everything filtered out by the CAD toggle,
            // then no categories at all.
            if (SelectedLinkTypes().Count == 0)
                CategoriesEmptyHint.Text = "Сначала отметьте связь.";
            else if (_categories.Count > 0 && visibleCategories == 0)
                CategoriesEmptyHint.Text = "Категории модели скрыты. Включите «Показать импорты CAD», если нужны слои DWG.";
            else
                CategoriesEmptyHint.Text = "В выбранных связях нет категорий.";
            CategoriesEmptyHint.Visibility = noCategories ? Visibility.Visible : Visibility.Collapsed;
            CategoriesList.Visibility = noCategories ? Visibility.Collapsed : Visibility.Visible;
            CategoryChips.Visibility = _categories.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateChips()
        {
            // A chip is active only when it has at least one matching category and all of its
            // matches are ticked. It is enabled when it has any match.
            UpdateChipPanel(CategoryChips, tag =>
            {
                var matches = ChipMatches(tag);
                return matches.Count > 0 && matches.All(item => item.IsSelected);
            }, tag => ChipMatches(tag).Count > 0);
        }

        private void UpdateViewKindChips()
        {
            // Kind chips are always enabled and are active while their tag is in _viewKinds.
            UpdateChipPanel(ViewKindChips, tag => _viewKinds.Contains(tag ?? string.Empty),
                _ => true);
        }

        private void UpdateChipPanel(System.Windows.Controls.Panel panel, Func<string, bool> isActive, Func<string, bool> isEnabled)
        {
            if (panel == null)
                return;

            foreach (var element in panel.Children)
            {
                // Non-button children are skipped, and a button without a string tag passes null
                // to both callbacks.
                if (!(element is Button button))
                    continue;
                var tag = button.Tag as string;
                button.IsEnabled = isEnabled(tag);
                var active = isActive(tag);
                button.Background = active ? ChipActiveBackground : ChipIdleBackground;
                button.FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
            }
        }

        private List<LinkVisibilityCategoryItem> ChipMatches(string tag)
        {
            // The tag must be a BuiltInCategory name. A blank or unknown tag yields no matches,
            // which disables the chip.
            if (string.IsNullOrWhiteSpace(tag) ||
                !Enum.TryParse(tag, out BuiltInCategory builtIn))
                return new List<LinkVisibilityCategoryItem>();

            // Convert.ToInt64 gives the enum's numeric value, which is what BuiltInId holds.
            var id = Convert.ToInt64(builtIn);
            return _categories.Where(item => item.BuiltInId == id).ToList();
        }

        private void CategoryChip_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button))
                return;
            var matches = ChipMatches(button.Tag as string);
            if (matches.Count == 0)
                return;

            // If any match is unticked, all matches are ticked; otherwise all are unticked.
            // Example: with two matches and one ticked, both end up ticked.
            SetAll(matches, matches.Any(item => !item.IsSelected));
            UpdateStatus();
            UpdateChips();
            // The list scrolls to the first match so the effect of the chip can be seen.
            ScrollToCategory(matches[0]);
        }

        private void ViewKindChip_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is string kind))
                return;

            // HashSet.Add returns false when the kind is already present, so a second click
            // removes it. This toggles the filter without changing any ticks.
            if (!_viewKinds.Add(kind))
                _viewKinds.Remove(kind);
            _viewSource.View?.Refresh();
            UpdateViewKindChips();
            UpdateStatus();
        }

        private void ScrollToCategory(LinkVisibilityCategoryItem item)
        {
            // The scroll is deferred to Background priority so it runs after the list has laid out
            // any changes. Exceptions are ignored so a failed scroll cannot affect the toggle
            // already made.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    CategoriesList.UpdateLayout();
                    CategoriesList.ScrollIntoView(item);
                }
                catch
                {
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void PickItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBoxItem item && item.DataContext is LinkVisibilityPickItem pick)
            {
                // Clicking anywhere on a row toggles its tick, which fires the cascade through the
                // PropertyChanged handlers. Marking the event handled keeps the ListBox from
                // processing the click itself.
                pick.IsSelected = !pick.IsSelected;
                e.Handled = true;
            }
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            Apply(true);
        }

        private void Show_Click(object sender, RoutedEventArgs e)
        {
            Apply(false);
        }

        private void Apply(bool hide)
        {
            var views = SelectedViews().ToList();
            var links = SelectedLinkTypes().ToList();
            var categories = SelectedCategories().ToList();
            // This guard repeats the button enable rule for calls that bypass the disabled state.
            if (views.Count == 0 || links.Count == 0 || categories.Count == 0)
            {
                RevitDialog.Show(new NoticeWindow(
                    "Видимость связей",
                    "Отметьте хотя бы один вид, одну связь и одну категорию."), this);
                return;
            }

            // Only the ticked category keys are saved. The constructor reloads them next time as
            // _savedKeys.
            LinkVisibilitySettingsStore.Save(new LinkVisibilitySettings
            {
                CategoryKeys = categories.Select(item => item.StableKey).ToList()
            });

            ApplyHide = hide;
            ApplyViews = views;
            ApplyLinks = links;
            ApplyCategories = categories;
            // Setting DialogResult closes a modal dialog, and the caller then reads the Apply
            // properties.
            DialogResult = true;
            Close();
        }
    }
}
