/*
 * Provides a WPF dialog inside Revit where the user chooses an openings profile and a linked
 * model, sets coordinate, dimension and view-scope options, and then runs the insertion or marking
 * service. The constructor loads the shared config, fills the profile and link lists, and copies
 * the active profile into the radio buttons and checkbox. Before the Settings, Insert and Mark
 * actions run, PersistUiToProfile writes the control states back into the current profile and
 * saves the whole config, so the store follows the UI. Marking works on the active view or on
 * views the user picks while the window is hidden. Results and errors go to ResultText, and a
 * short summary goes to StatusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalteVio.Model.Openings;
using RalteVio.Services.Openings;
using MessageBox = System.Windows.MessageBox;

namespace RalteVio.UI
{
    public partial class OpeningsWindow : Window
    {
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;

        /// <summary>
        /// The single config root for the window. Profile edits here and in the settings window
        /// change it in place, and OpeningsConfigStore writes it back.
        /// </summary>
        private OpeningsConfigRoot _config;
        private readonly List<LinkItem> _links = new List<LinkItem>();
        /// <summary>
        /// Holds ids rather than View objects, so ResolveViews fetches the views again at run time.
        /// Each successful pick replaces the list, and it stays empty until the user picks.
        /// </summary>
        private List<ElementId> _selectedViewIds = new List<ElementId>();

        public OpeningsWindow(UIDocument uiDoc)
        {
            _uiDoc = uiDoc ?? throw new ArgumentNullException(nameof(uiDoc));
            _doc = uiDoc.Document;

            InitializeComponent();
            Theme.Apply(this);

            // InitializeComponent must run first so the named controls exist, and the config must
            // load before LoadProfiles and ApplyProfileUi read it.
            _config = OpeningsConfigStore.Load();
            LoadProfiles();
            LoadLinks();
            ApplyProfileUi(_config.GetActiveProfile());
        }

        private void LoadProfiles()
        {
            // Clearing ItemsSource first makes the combo rebind when the same Profiles list is
            // assigned again after the settings dialog may have changed it.
            ProfileCombo.ItemsSource = null;
            ProfileCombo.ItemsSource = _config.Profiles;

            ProfileCombo.SelectedItem = _config.GetActiveProfile();
        }

        private void LoadLinks()
        {
            _links.Clear();
            // Each link instance in the host document is sorted by name and wrapped in a LinkItem.
            // With no links the combo stays empty and Insert reports that no link is chosen.
            _links.AddRange(new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .OrderBy(l => l.Name)
                .Select(l => new LinkItem(l)));

            LinkCombo.ItemsSource = _links;
            if (_links.Count > 0)
            {
                LinkCombo.SelectedIndex = 0;
            }
        }

        private void ApplyProfileUi(OpeningsProfile profile)
        {
            // A null profile leaves the controls as they are.
            if (profile == null)
            {
                return;
            }

            SharedCoordsRadio.IsChecked = profile.CoordinateMode == OpeningCoordinateMode.SharedCoordinates;
            BasePointRadio.IsChecked = profile.CoordinateMode == OpeningCoordinateMode.ProjectBasePoint;

            NearestEdgeRadio.IsChecked = profile.DimensionMode == OpeningDimensionMode.NearestEdge;
            BothEdgesRadio.IsChecked = profile.DimensionMode == OpeningDimensionMode.BothEdges;
            MergeChainsCheck.IsChecked = profile.MergeDimensionChains;

            // Any scope other than SelectedViews checks the active-view radio, so that mode is the
            // fallback.
            ActiveViewRadio.IsChecked = profile.ViewScope != OpeningViewScope.SelectedViews;
            SelectedViewsRadio.IsChecked = profile.ViewScope == OpeningViewScope.SelectedViews;
            // The pick button is enabled only in selected-views mode, and ViewScope_OnChanged
            // keeps it in step after this.
            PickViewsButton.IsEnabled = SelectedViewsRadio.IsChecked == true;
        }

        /// <summary>
        /// Falls back to the config's active profile when the combo holds no profile selection.
        /// </summary>
        private OpeningsProfile CurrentProfile => ProfileCombo.SelectedItem as OpeningsProfile
                                                   ?? _config.GetActiveProfile();

        private void PersistUiToProfile()
        {
            var profile = CurrentProfile;
            if (profile == null)
            {
                return;
            }

            profile.CoordinateMode = SharedCoordsRadio.IsChecked == true
                ? OpeningCoordinateMode.SharedCoordinates
                : OpeningCoordinateMode.ProjectBasePoint;

            profile.DimensionMode = NearestEdgeRadio.IsChecked == true
                ? OpeningDimensionMode.NearestEdge
                : OpeningDimensionMode.BothEdges;

            profile.MergeDimensionChains = MergeChainsCheck.IsChecked == true;
            // Every save clears this flag, whatever the profile held before.
            profile.SelectedElementsOnly = false;
            profile.ViewScope = SelectedViewsRadio.IsChecked == true
                ? OpeningViewScope.SelectedViews
                : OpeningViewScope.ActiveView;

            // Marks the saved profile as active so the next load selects it again.
            _config.ActiveProfileId = profile.Id;
            OpeningsConfigStore.Save(_config);
        }

        private void ProfileCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProfileCombo.SelectedItem is OpeningsProfile profile)
            {
                // Switching profiles saves right away and reloads the controls from the new
                // profile. Control changes made for the previous profile are not written here,
                // because PersistUiToProfile is not called.
                _config.ActiveProfileId = profile.Id;
                ApplyProfileUi(profile);
                OpeningsConfigStore.Save(_config);
            }
        }

        private void ViewScope_OnChanged(object sender, RoutedEventArgs e)
        {
            // Radio Checked events can fire while InitializeComponent is still building the
            // window, before PickViewsButton exists, so this guard skips them.
            if (PickViewsButton == null)
            {
                return;
            }

            PickViewsButton.IsEnabled = SelectedViewsRadio?.IsChecked == true;
        }

        private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Persisting first means the settings dialog opens with the options currently shown.
            PersistUiToProfile();

            var window = new OpeningsSettingsWindow(_doc, _config, CurrentProfile)
            {
                Owner = this
            };

            // Only a true dialog result saves and rebinds the profile list, which may have gained
            // or lost profiles, and then refreshes the controls.
            var saved = window.ShowDialog() == true;
            if (saved)
            {
                OpeningsConfigStore.Save(_config);
                LoadProfiles();
                ApplyProfileUi(CurrentProfile);
                SetStatus("Конфигурация сохранена.");
            }
        }

        private void PickViewsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hiding the window lets the user click views in Revit. The finally block shows it
                // again after success, cancel or error.
                Hide();
                var refs = _uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new ViewSelectionFilter(),
                    "Выберите планы, разрезы или фасады. Finish.");

                // The filter already limits picks, but each element is checked again and only
                // supported View ids are kept.
                _selectedViewIds = refs
                    .Select(r => _doc.GetElement(r))
                    .OfType<View>()
                    .Where(IsSupportedView)
                    .Select(v => v.Id)
                    .ToList();

                SelectedViewsLabel.Text = _selectedViewIds.Count == 0
                    ? "Виды не выбраны."
                    : $"Выбрано видов: {_selectedViewIds.Count}";
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling with Esc leaves the earlier selection in place, because
                // _selectedViewIds is assigned only after PickObjects returns.
                SelectedViewsLabel.Text = "Выбор видов отменён.";
            }
            catch (Exception ex)
            {
                SelectedViewsLabel.Text = ex.Message;
            }
            finally
            {
                Show();
            }
        }

        private void InsertButton_OnClick(object sender, RoutedEventArgs e)
        {
            PersistUiToProfile();

            var link = (LinkCombo.SelectedItem as LinkItem)?.Link;
            if (link == null)
            {
                ShowResult("Выберите связанный файл.", isError: true);
                return;
            }

            var profile = CurrentProfile;
            if (profile.InsertionMappings == null || profile.InsertionMappings.Count == 0)
            {
                ShowResult("В конфигурации нет сопоставлений типов для внедрения.\nОткройте «Настройки».",
                    isError: true);
                return;
            }

            try
            {
                // Disables the whole window while the service runs, and finally re-enables it even
                // if Run throws.
                IsEnabled = false;
                var service = new OpeningInsertionService(_doc, profile);
                var coordinateMode = SharedCoordsRadio.IsChecked == true
                    ? OpeningCoordinateMode.SharedCoordinates
                    : OpeningCoordinateMode.ProjectBasePoint;

                // The coordinate mode read from the radio matches the value PersistUiToProfile
                // just saved.
                var report = service.Run(link, coordinateMode, null);
                ShowResult(report.ToDisplayText());
                // Set after ShowResult, because a non-error ShowResult clears the status line.
                SetStatus($"Внедрено: {report.Inserted} из {report.TotalAssignments}");
            }
            catch (Exception ex)
            {
                ShowResult(ex.Message, isError: true);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private void MarkButton_OnClick(object sender, RoutedEventArgs e)
        {
            PersistUiToProfile();

            var profile = CurrentProfile;
            if (profile.TagMappings == null || profile.TagMappings.Count == 0)
            {
                ShowResult("В конфигурации нет сопоставлений марок.\nОткройте «Настройки».", isError: true);
                return;
            }

            // Returns an empty list when the active view is unsupported, or when none of the
            // picked views still resolves to a supported view.
            var views = ResolveViews();
            if (views.Count == 0)
            {
                ShowResult("Нет видов для обработки.", isError: true);
                return;
            }

            try
            {
                IsEnabled = false;
                var service = new OpeningMarkingService(_doc, profile);
                var dimensionMode = NearestEdgeRadio.IsChecked == true
                    ? OpeningDimensionMode.NearestEdge
                    : OpeningDimensionMode.BothEdges;

                var report = service.Run(views, dimensionMode, MergeChainsCheck.IsChecked == true, null);
                ShowResult(report.ToDisplayText());
                SetStatus($"Марок: {report.TagsCreated}, размеров: {report.DimensionsCreated}");
            }
            catch (Exception ex)
            {
                ShowResult(ex.Message, isError: true);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private void ShowResult(string text, bool isError = false)
        {
            ResultText.Text = text ?? string.Empty;
            // Errors show in dark red. Normal text uses the same fixed brush that
            // ClearResult_OnClick restores.
            ResultText.Foreground = isError
                ? System.Windows.Media.Brushes.DarkRed
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 65, 60));
            // A non-error result clears the status, so callers set their own status afterwards.
            SetStatus(isError ? "Ошибка — см. результат." : string.Empty);
        }

        private void CopyResult_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can fail when another process holds the clipboard. The failure
                // is reported in the status line and not thrown.
                System.Windows.Clipboard.SetText(ResultText.Text ?? string.Empty);
                SetStatus("Результат скопирован.");
            }
            catch (Exception ex)
            {
                SetStatus("Не удалось скопировать: " + ex.Message);
            }
        }

        private void ClearResult_OnClick(object sender, RoutedEventArgs e)
        {
            ResultText.Text = string.Empty;
            ResultText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 65, 60));
            SetStatus(string.Empty);
        }

        private void SetStatus(string text)
        {
            StatusText.Text = text ?? string.Empty;
            // Empty or whitespace text hides the status line completely.
            StatusText.Visibility = string.IsNullOrWhiteSpace(text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private List<View> ResolveViews()
        {
            if (SelectedViewsRadio.IsChecked == true)
            {
                // Ids whose elements no longer exist resolve to null and are dropped by OfType,
                // and each remaining view is checked again with IsSupportedView.
                return _selectedViewIds
                    .Select(id => _doc.GetElement(id))
                    .OfType<View>()
                    .Where(IsSupportedView)
                    .ToList();
            }

            var active = _doc.ActiveView;
            return IsSupportedView(active)
                ? new List<View> { active }
                : new List<View>();
        }

        /// <summary>
        /// Rejects null and template views. It accepts floor plans, engineering plans, sections,
        /// elevations and any ViewSection instance. A 3D view or a schedule returns false.
        /// </summary>
        private static bool IsSupportedView(View view)
        {
            if (view == null || view.IsTemplate)
            {
                return false;
            }

            return view.ViewType == ViewType.FloorPlan
                || view.ViewType == ViewType.EngineeringPlan
                || view.ViewType == ViewType.Section
                || view.ViewType == ViewType.Elevation
                || view is ViewSection;
        }

        /// <summary>
        /// Used during PickObjects so only supported views can be picked. AllowReference returns
        /// true because picking works at element level.
        /// </summary>
        private sealed class ViewSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is View v && IsSupportedView(v);
            public bool AllowReference(Reference reference, XYZ position) => true;
        }
    }
}
