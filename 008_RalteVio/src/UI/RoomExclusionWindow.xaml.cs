/*
 * Hosts the room exclusion dialog: it loads saved settings through the settings service, builds
 * the view model from them and the rooms, and forwards button clicks to it. OK stores the excluded
 * room ids for the caller and saves the settings; Cancel closes without saving.
 */
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using RalteVio.Services;
using RalteVio.Model;

namespace RalteVio.UI
{
    public partial class RoomExclusionWindow : Window
    {
        private readonly RoomExclusionSettingsService _settingsService;
        private readonly RoomExclusionViewModel _viewModel;

        /// <summary>
        /// Stays empty unless OK is pressed; callers read it after the dialog closes.
        /// </summary>
        public HashSet<ElementId> ExcludedRoomIds { get; private set; } = new HashSet<ElementId>();

        public RoomExclusionWindow(
            IEnumerable<RoomInfo> rooms,
            RoomExclusionSettingsService settingsService)
        {
            InitializeComponent();

            _settingsService = settingsService;
            // If Load returns null, the view model seeds the typical exclusions.
            _viewModel = new RoomExclusionViewModel(
                rooms,
                _settingsService.Load());

            DataContext = _viewModel;
        }

        private void SelectTypical_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SelectTypicalExclusions();
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ClearAll();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SelectAll();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Both this call and ToSettings capture the current rows first, so the returned ids
            // and the saved settings agree.
            ExcludedRoomIds = _viewModel.GetExcludedRoomIds();
            _settingsService.Save(_viewModel.ToSettings());
            // Setting DialogResult closes a window opened with ShowDialog and reports the choice
            // to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
