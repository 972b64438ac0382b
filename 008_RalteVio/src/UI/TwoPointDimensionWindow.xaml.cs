/*
 * Edits the settings of the two-point dimension tool in place. The constructor takes the last used
 * profile, or the first one, fills Categories for it and shows its reference mode. Changing the
 * profile reapplies its rules to the existing rows. The radio buttons set the binding mode of
 * every row, and «Связь…» adds each picked link's rows once. Ok_Click finds or creates a profile
 * by the typed name and writes the choices into the shared settings, which the caller saves.
 * _loading silences the handlers while the code itself sets the controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI
{
    /// <summary>
    /// The profile, the categories to dimension (of the model and of the links added with «Связь…»), each on
    /// or off and bound by axis or by surface. On «Построить» the choices are written into the settings
    /// (the chosen profile, or a new one under a typed name) for the command to save.
    /// </summary>
    public partial class TwoPointDimensionWindow : Window
    {
        private readonly TwoPointDimensionService _service;
        private readonly AlongLineDimensionSettings _settings;
        private readonly IList<RevitLinkInstance> _links;
        /// <summary>
        /// True during the constructor and during Profile_Changed. This keeps Mode_Checked, fired
        /// by ShowMode, from overwriting the per-row modes that ApplyRules just set.
        /// </summary>
        private bool _loading = true;

        internal TwoPointDimensionWindow(TwoPointDimensionService service, AlongLineDimensionSettings settings, IList<RevitLinkInstance> links)
        {
            InitializeComponent();
            _service = service;
            _settings = settings;
            _links = links;
            // With no link instances there is nothing to pick, so the button is disabled.
            LinkButton.IsEnabled = links.Count > 0;
            RepeatBox.IsChecked = settings.RepeatUntilEscape;
            SuppressZeroBox.IsChecked = settings.SuppressZeroSegments;

            // Falls back to Profiles[0], so Profiles must hold at least one profile.
            var profile = settings.Profiles.FirstOrDefault(p => p.Name == settings.LastProfile) ?? settings.Profiles[0];
            foreach (var option in service.CollectCategories(profile))
                Categories.Add(option);
            // An ObservableCollection lets the rows added by Link_Click appear without rebinding
            // the grid.
            CategoriesGrid.ItemsSource = Categories;
            ProfileBox.ItemsSource = settings.Profiles;
            // Set while _loading is true, so Profile_Changed returns without reapplying rules to
            // rows that were just built from this profile.
            ProfileBox.SelectedItem = profile;
            ShowMode(profile);
            _loading = false;
        }

        internal ObservableCollection<AlongLineCategoryOption> Categories { get; } = new ObservableCollection<AlongLineCategoryOption>();

        private void ShowMode(AlongLineDimensionProfile profile)
        {
            // Any mode other than Surface is shown as Axis.
            var surface = profile.ReferenceMode == AlongLineReferenceMode.Surface;
            AxisRadio.IsChecked = !surface;
            SurfaceRadio.IsChecked = surface;
        }

        private void Profile_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Also returns when the box holds typed text that matches no profile object.
            if (_loading || ProfileBox.SelectedItem is not AlongLineDimensionProfile profile) return;
            _loading = true;
            // Applies the rules to the existing rows, link rows included, rather than collecting
            // the categories again.
            TwoPointDimensionService.ApplyRules(profile, Categories);
            ShowMode(profile);
            _loading = false;
        }

        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // Both radio buttons share this handler, and the sender decides the mode. It overrides
            // every row's own binding mode.
            var mode = sender == SurfaceRadio ? AlongLineCategoryOption.BindingModeSurface : AlongLineCategoryOption.BindingModeAxis;
            foreach (var option in Categories)
                option.BindingMode = mode;
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            var picker = new LinkPickWindow(_links);
            // A cancelled picker or no chosen link leaves the list unchanged.
            if (RevitDialog.Show(picker, this) != true || picker.SelectedLink == null) return;
            // A link whose rows are already listed is not added a second time.
            if (Categories.Any(o => o.LinkInstanceId == picker.SelectedLink.Id)) return;

            // Uses the selected profile's rules, or the first profile's when nothing is selected.
            var options = _service.CollectCategories(ProfileBox.SelectedItem as AlongLineDimensionProfile ?? _settings.Profiles[0], picker.SelectedLink);
            // A link with no matching elements adds no rows, only a message.
            if (options.Count == 0)
            {
                MessageBox.Show(this, "В этой связи на виде нет элементов с осью.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            foreach (var option in options)
                Categories.Add(option);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // At least one enabled category is required; otherwise the window stays open.
            if (!Categories.Any(o => o.Enabled))
            {
                MessageBox.Show(this, "Отметьте хотя бы одну категорию.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A blank name becomes «Стандартная». The match ignores case in the current culture,
            // so «main» and «Main» reach the same profile, and an unmatched name adds a new
            // profile.
            var name = string.IsNullOrWhiteSpace(ProfileBox.Text) ? "Стандартная" : ProfileBox.Text.Trim();
            var profile = _settings.Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (profile == null)
            {
                profile = new AlongLineDimensionProfile { Name = name };
                _settings.Profiles.Add(profile);
            }
            // Stores the rows' choices as the profile's rules, so ApplyRules can restore them next
            // time.
            TwoPointDimensionService.KeepRules(profile, Categories);
            profile.ReferenceMode = SurfaceRadio.IsChecked == true ? AlongLineReferenceMode.Surface : AlongLineReferenceMode.Axis;
            _settings.LastProfile = profile.Name;
            _settings.RepeatUntilEscape = RepeatBox.IsChecked == true;
            _settings.SuppressZeroSegments = SuppressZeroBox.IsChecked == true;
            // Nothing is written to disk here; the settings object has only been changed in place.
            DialogResult = true;
        }
    }
}
