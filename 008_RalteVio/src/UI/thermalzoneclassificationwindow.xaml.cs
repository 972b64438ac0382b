/*
 * Shows room rows for thermal zone classification in a dialog, lets the user copy each row's
 * automatic class into its final class, and on OK saves settings and builds a map of final classes
 * keyed by room id. Both conversions go through the classification service.
 */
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
    public partial class ThermalZoneClassificationWindow : Window
    {
        private readonly ThermalZoneSettingsService _settingsService;
        private readonly ThermalZoneClassificationService _classificationService;

        public ObservableCollection<ThermalZoneRoomRow> Rows { get; }

        /// <summary>
        /// Stays null unless OK is clicked, so callers can treat null as cancelled.
        /// </summary>
        public Dictionary<ElementId, string>? ResultClassesByRoomId { get; private set; }

        public ThermalZoneClassificationWindow(
            IEnumerable<ThermalZoneRoomRow> rows,
            ThermalZoneSettingsService settingsService,
            ThermalZoneClassificationService classificationService)
        {
            InitializeComponent();
            // A null row sequence yields an empty collection.
            Rows = new ObservableCollection<ThermalZoneRoomRow>(rows ?? Enumerable.Empty<ThermalZoneRoomRow>());
            _settingsService = settingsService;
            _classificationService = classificationService;
            // XAML bindings resolve against this window, so they reach Rows directly.
            DataContext = this;
        }

        private void Auto_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in Rows)
            {
                row.FinalClass = row.AutoClass;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved before the result map is built and before the dialog closes.
            _settingsService.Save(_classificationService.ToSettings(Rows));
            ResultClassesByRoomId = _classificationService.ToClassByRoomId(Rows);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
