/*
 * Collects heat-loss calculation inputs for one linked Revit model and turns them into a
 * CalculationSettingsDto. The inputs are header numbers held as text, per-level building
 * composition flags, per-room temperature rows, construction K values, and the results of the
 * exclusion, typical-floor, classification and exterior-wall sub-dialogs. The constructor loads
 * saved UI and wall-type settings while _isConstructing suppresses rebuilds, then builds the level
 * rows and the room rows once. Afterwards, changing the link, the floor count, a level flag, the
 * exclusions or the composition rebuilds the room rows, and rows whose names stay visible keep
 * their edits. ToSettings parses every text field with the same fallback numbers the fields start
 * with.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;
using RalteVio.Services;
using Microsoft.Win32;

namespace RalteVio.UI
{
    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for SelectedLinkItem; its setter also rebuilds the level rows and the room
        /// rows.
        /// </summary>
        private LinkItem _selectedLinkItem;
        /// <summary>
        /// The header values are kept as strings so the text boxes can hold any text. ToSettings
        /// parses them with fallbacks equal to these initial values, for example -20.1 for the
        /// outdoor temperature.
        /// </summary>
        private string _outdoorTemperature = "-20.1";
        private string _buildingFloorsCount = "6";
        private string _defaultInfiltrationCoefficient = "1";
        private string _kitchenInfiltrationCoefficient = "1";
        private string _generalCoefficient = "1";
        private string _internalGainsPerM2 = "10";
        private string _excelOutputPath;
        private readonly ExteriorWallTypeSettingsService _exteriorWallTypeSettingsService = new ExteriorWallTypeSettingsService();
        private readonly HeatLossUiSettingsService _uiSettingsService = new HeatLossUiSettingsService();
        /// <summary>
        /// True only while the constructor runs. It makes the property setters and the level-row
        /// handler skip rebuilding, so rows are built once, after the saved settings are in place.
        /// </summary>
        private bool _isConstructing;
        /// <summary>
        /// Saved per-room temperatures keyed by room name. The constructor replaces this dictionary
        /// with the loaded one, and ResolveSavedOrDefaultTemperature reads it only for room names
        /// that have no row yet.
        /// </summary>
        private Dictionary<string, double> _savedRoomTemperatures = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Level names from the saved settings or from the last accepted composition dialog.
        /// RebuildBuildingLevels uses them to preset each level's flags, matching names directly or
        /// after normalization.
        /// </summary>
        private readonly HashSet<string> _savedResidentialLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _savedCommercialLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True when either saved level set is non-empty. When false, RebuildBuildingLevels marks
        /// every level as residential.
        /// </summary>
        private bool _hasSavedBuildingLevels;
        /// <summary>
        /// Set during RebuildBuildingLevels so that creating and adding rows does not trigger a
        /// room rebuild for each row.
        /// </summary>
        private bool _updatingBuildingLevels;
        private readonly LevelNormalizationService _levelNormalizer = new LevelNormalizationService();

        public string[] Scenarios { get; } = HeatLossScenario.All;

        /// <summary>
        /// Default scenario value; the setter also falls back to it when given null or whitespace.
        /// </summary>
        private string _selectedScenario = "Жилье";
        public string SelectedScenario
        {
            get { return _selectedScenario; }
            set
            {
                _selectedScenario = string.IsNullOrWhiteSpace(value) ? "Жилье" : value;
                OnPropertyChanged(nameof(SelectedScenario));
                // The status text embeds the scenario name in its building segment, so it has to
                // be refreshed whenever the scenario changes.
                OnPropertyChanged(nameof(RoomsFloorsStatusText));
            }
        }

        /// <summary>
        /// ExportRequested is set only by Export_Click just before it closes the dialog with a true
        /// result.
        /// </summary>
        public bool ExportRequested { get; private set; }
        /// <summary>
        /// Each of these flags is set only after the matching sub-dialog returns true.
        /// </summary>
        public bool ExclusionsWereOpened { get; private set; }
        public bool TypicalFloorsWereOpened { get; private set; }
        public bool ClassificationWereOpened { get; private set; }
        /// <summary>
        /// When false, Export_Click closes the dialog without asking for an Excel file path.
        /// </summary>
        public bool RequireExcelPath { get; set; } = true;

        /// <summary>
        /// Null until the classification dialog is accepted; until then the status text shows the
        /// automatic thermal class.
        /// </summary>
        public Dictionary<ElementId, string> ThermalClassByRoomId { get; private set; }

        private string _primaryActionText = "Экспорт в Excel";
        public string PrimaryActionText
        {
            get { return _primaryActionText; }
            set
            {
                _primaryActionText = value;
                OnPropertyChanged(nameof(PrimaryActionText));
            }
        }

        /// <summary>
        /// GetLinkDocument returns null for a link that is not loaded, so an unloaded link blocks
        /// export even when it is selected.
        /// </summary>
        public bool CanExport
        {
            get
            {
                return SelectedLinkItem != null &&
                       SelectedLinkItem.Link != null &&
                       SelectedLinkItem.Link.GetLinkDocument() != null;
            }
        }

        /// <summary>
        /// Builds a four-part summary of composition, thermal class, excluded rooms and typical
        /// floors, using a fixed word when a count is zero. For example, 3 excluded rooms, 2 active
        /// groups and 5 flagged levels give "…, 5 ур. · … · Помещения: 3 · Типовые: 2 групп".
        /// </summary>
        public string RoomsFloorsStatusText
        {
            get
            {
                string roomsStatus = ExcludedRoomIds.Count == 0
                    ? "нет"
                    : ExcludedRoomIds.Count.ToString(CultureInfo.InvariantCulture);
                int floorGroupCount = TypicalFloorSettings == null || TypicalFloorSettings.Groups == null
                    ? 0
                    : TypicalFloorSettings.Groups.Count(g => g.IsActive);
                string typicalStatus = floorGroupCount == 0
                    ? "нет"
                    : floorGroupCount.ToString(CultureInfo.InvariantCulture) + " групп";
                // A level flagged both residential and commercial is counted once.
                int selectedLevels = BuildingLevelRows.Count(row => row.Residential || row.Commercial);
                string buildingStatus = selectedLevels == 0
                    ? "нет"
                    : SelectedScenario + ", " + selectedLevels.ToString(CultureInfo.InvariantCulture) + " ур.";
                string thermalStatus = "авто";
                if (ThermalClassByRoomId != null && ThermalClassByRoomId.Count > 0)
                {
                    // Only the Heated and StaircaseAllFloors classes, compared case-insensitively,
                    // count as rooms included in the calculation.
                    int heated = ThermalClassByRoomId.Values.Count(value =>
                        string.Equals(value, "Heated", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(value, "StaircaseAllFloors", StringComparison.OrdinalIgnoreCase));
                    thermalStatus = heated.ToString(CultureInfo.InvariantCulture) + " в расчёте";
                }
                return "Состав: " + buildingStatus + " · Класс: " + thermalStatus +
                       " · Помещения: " + roomsStatus + " · Типовые: " + typicalStatus;
            }
        }

        public LinkItem SelectedLinkItem
        {
            get { return _selectedLinkItem; }
            // Levels are rebuilt before rooms because the room filter in
            // IsSelectedCalculationLevel reads the new level rows.
            set
            {
                _selectedLinkItem = value;
                OnPropertyChanged(nameof(SelectedLinkItem));
                OnPropertyChanged(nameof(CanExport));
                if (!_isConstructing)
                {
                    RebuildBuildingLevels();
                    RebuildRoomTemperatureRows();
                }
            }
        }

        public string OutdoorTemperature
        {
            get { return _outdoorTemperature; }
            set
            {
                _outdoorTemperature = value;
                OnPropertyChanged(nameof(OutdoorTemperature));
            }
        }

        public string BuildingFloorsCount
        {
            get { return _buildingFloorsCount; }
            set
            {
                _buildingFloorsCount = value;
                OnPropertyChanged(nameof(BuildingFloorsCount));
                // The floor count matters for room rows only when there are no level rows, because
                // IsWithinBuildingFloors is the fallback filter in that case.
                if (!_isConstructing) RebuildRoomTemperatureRows();
            }
        }

        public string DefaultInfiltrationCoefficient
        {
            get { return _defaultInfiltrationCoefficient; }
            set
            {
                _defaultInfiltrationCoefficient = value;
                OnPropertyChanged(nameof(DefaultInfiltrationCoefficient));
            }
        }

        public string KitchenInfiltrationCoefficient
        {
            get { return _kitchenInfiltrationCoefficient; }
            set
            {
                _kitchenInfiltrationCoefficient = value;
                OnPropertyChanged(nameof(KitchenInfiltrationCoefficient));
            }
        }

        public string GeneralCoefficient
        {
            get { return _generalCoefficient; }
            set
            {
                _generalCoefficient = value;
                OnPropertyChanged(nameof(GeneralCoefficient));
            }
        }

        public string InternalGainsPerM2
        {
            get { return _internalGainsPerM2; }
            set
            {
                _internalGainsPerM2 = value;
                OnPropertyChanged(nameof(InternalGainsPerM2));
            }
        }

        public ObservableCollection<LinkItem> LinkItems { get; } = new ObservableCollection<LinkItem>();
        public ObservableCollection<BuildingLevelRow> BuildingLevelRows { get; } = new ObservableCollection<BuildingLevelRow>();
        public ObservableCollection<RoomTemperatureRow> RoomRows { get; } = new ObservableCollection<RoomTemperatureRow>();
        public ObservableCollection<ConstructionKRow> ConstructionRows { get; } = new ObservableCollection<ConstructionKRow>();
        /// <summary>
        /// Replaced wholesale by the exclusion dialog's result. It filters the room rows, the
        /// classification input and the typical-floor input.
        /// </summary>
        public HashSet<ElementId> ExcludedRoomIds { get; private set; } = new HashSet<ElementId>();
        public TypicalFloorSettings TypicalFloorSettings { get; private set; } = new TypicalFloorSettings();
        public ExteriorWallTypeSettings ExteriorWallTypeSettings { get; private set; } = new ExteriorWallTypeSettings();

        public string ExcelOutputPath
        {
            get { return _excelOutputPath; }
            set
            {
                _excelOutputPath = value;
                OnPropertyChanged(nameof(ExcelOutputPath));
            }
        }

        /// <summary>
        /// Runs in a fixed order: UI and links first, then saved header values, saved temperatures,
        /// saved levels, K values and wall types. Only after all of these does it rebuild the
        /// levels and then the rooms.
        /// </summary>
        public SettingsWindow(IReadOnlyList<RevitLinkInstance> links)
        {
            InitializeComponent();
            DataContext = this;
            // Set after DataContext so the SelectedLinkItem assignment below does not rebuild rows
            // before the saved settings are known.
            _isConstructing = true;

            foreach (RevitLinkInstance link in links)
            {
                LinkItems.Add(new LinkItem(link));
            }

            // Null when no links were passed; the later rebuilds then return early, leaving the
            // level and room lists empty.
            SelectedLinkItem = LinkItems.FirstOrDefault();

            HeatLossUiSettings savedSettings = _uiSettingsService.Load();
            // This may set BuildingFloorsCount, whose setter would rebuild the room rows if
            // _isConstructing were not still true.
            ApplySavedHeaderValues(savedSettings);
            _savedRoomTemperatures = HeatLossUiSettingsService.ToDictionary(savedSettings.RoomTemperatures);
            _savedResidentialLevels.Clear();
            foreach (string levelName in savedSettings.ResidentialLevelNames ?? new List<string>())
                _savedResidentialLevels.Add(levelName);
            _savedCommercialLevels.Clear();
            foreach (string levelName in savedSettings.CommercialLevelNames ?? new List<string>())
                _savedCommercialLevels.Add(levelName);
            _hasSavedBuildingLevels = _savedResidentialLevels.Count > 0 || _savedCommercialLevels.Count > 0;
            // Each factory K row takes the saved value with the same code, if there is one. Saved
            // codes that have no factory row are dropped.
            Dictionary<string, double> savedK = HeatLossUiSettingsService.ToDictionary(savedSettings.ConstructionKValues);
            foreach (ConstructionKRow row in DefaultSettingsFactory.ConstructionRows())
            {
                double restoredK;
                if (savedK.TryGetValue(row.Code, out restoredK))
                {
                    row.K = restoredK;
                }

                ConstructionRows.Add(row);
            }

            ExteriorWallTypeSettings = _exteriorWallTypeSettingsService.Load();
            // The flag is cleared before these calls so they actually rebuild, levels first
            // because the room filtering depends on them.
            _isConstructing = false;
            RebuildBuildingLevels();
            RebuildRoomTemperatureRows();
        }

        /// <summary>
        /// Copies saved numbers into the text properties; a null settings object leaves the
        /// defaults. A saved scenario is applied only if it is one of HeatLossScenario.All, so an
        /// unknown value keeps the current scenario.
        /// </summary>
        private void ApplySavedHeaderValues(HeatLossUiSettings saved)
        {
            if (saved == null)
            {
                return;
            }

            OutdoorTemperature = FormatDouble(saved.OutdoorTemperature);
            BuildingFloorsCount = saved.BuildingFloorsCount.ToString(CultureInfo.InvariantCulture);
            DefaultInfiltrationCoefficient = FormatDouble(saved.DefaultInfiltrationCoefficient);
            KitchenInfiltrationCoefficient = FormatDouble(saved.KitchenInfiltrationCoefficient);
            GeneralCoefficient = FormatDouble(saved.GeneralCoefficient);
            InternalGainsPerM2 = FormatDouble(saved.InternalGainsPerM2);
            if (HeatLossScenario.All.Contains(saved.BuildingUseType))
                SelectedScenario = saved.BuildingUseType;
        }

        private void NotifyRoomsFloorsStatus()
        {
            OnPropertyChanged(nameof(RoomsFloorsStatusText));
        }

        /// <summary>
        /// Detaches the handler from the old rows before clearing them, then creates one row per
        /// level of the linked document, ordered by elevation. With no loaded document the list
        /// stays empty, and the finally block still resets the guard.
        /// </summary>
        private void RebuildBuildingLevels()
        {
            _updatingBuildingLevels = true;
            try
            {
                foreach (BuildingLevelRow row in BuildingLevelRows)
                    row.PropertyChanged -= BuildingLevelRow_PropertyChanged;
                BuildingLevelRows.Clear();
                Autodesk.Revit.DB.Document doc = GetSelectedLinkDocument();
                if (doc == null)
                    return;
                // In rental-only scenarios, saved commercial levels become residential rows and no
                // row is commercial. With saved residential {L1} and commercial {L2}, a
                // rental-only scenario gives L1 and L2 residential; any other scenario gives L1
                // residential and L2 commercial.
                bool rentalOnly = IsRentalOnly(SelectedScenario);
                foreach (LevelInfo level in new TypicalFloorService().CollectLevels(doc).OrderBy(l => l.Elevation))
                {
                    bool residential;
                    bool commercial = false;
                    if (_hasSavedBuildingLevels)
                    {
                        // && binds tighter than ||, so this reads as: saved residential, or
                        // (rental-only and saved commercial).
                        residential = ContainsLevel(_savedResidentialLevels, level.Name) ||
                                      rentalOnly && ContainsLevel(_savedCommercialLevels, level.Name);
                        commercial = !rentalOnly && ContainsLevel(_savedCommercialLevels, level.Name);
                    }
                    else
                        residential = true;
                    BuildingLevelRow row = new BuildingLevelRow { Name = level.Name, Residential = residential, Commercial = commercial };
                    row.PropertyChanged += BuildingLevelRow_PropertyChanged;
                    BuildingLevelRows.Add(row);
                }
            }
            finally
            {
                _updatingBuildingLevels = false;
            }
        }

        /// <summary>
        /// A user toggling a level's residential or commercial flag changes which rooms are in the
        /// calculation, so the room rows are rebuilt.
        /// </summary>
        private void BuildingLevelRow_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_isConstructing || _updatingBuildingLevels) return;
            if (e.PropertyName == nameof(BuildingLevelRow.Residential) ||
                e.PropertyName == nameof(BuildingLevelRow.Commercial))
                RebuildRoomTemperatureRows();
        }

        /// <summary>
        /// First tries an exact match through the set's case-insensitive comparer, then compares
        /// normalized names. Each call normalizes every saved item again.
        /// </summary>
        private bool ContainsLevel(HashSet<string> saved, string levelName)
        {
            if (saved == null || string.IsNullOrWhiteSpace(levelName))
                return false;
            if (saved.Contains(levelName))
                return true;
            string normalized = _levelNormalizer.NormalizeLevelName(levelName);
            return saved.Any(item => string.Equals(_levelNormalizer.NormalizeLevelName(item), normalized, StringComparison.OrdinalIgnoreCase));
        }

        private Document GetSelectedLinkDocument()
        {
            RevitLinkInstance link = SelectedLinkItem == null ? null : SelectedLinkItem.Link;
            return link == null ? null : link.GetLinkDocument();
        }

        /// <summary>
        /// The two scenarios in which every selected level is treated as residential in
        /// RebuildBuildingLevels.
        /// </summary>
        private static bool IsRentalOnly(string scenario)
        {
            return string.Equals(scenario, "Аренда", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(scenario, "Отдельно стоящая коммерция", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds the room rows as the distinct, non-blank room names on selected levels that are
        /// not excluded, sorted by name. A name that already had a row keeps its temperature, flags
        /// and coefficient; a new name gets a saved, factory or default temperature and coefficient
        /// 1.0.
        /// </summary>
        private void RebuildRoomTemperatureRows()
        {
            // The existing rows are snapshotted before clearing, keeping the first row for each
            // name case-insensitively. A name that drops out of the list and later comes back
            // loses its edits and is rebuilt from saved or default values.
            Dictionary<string, RoomTemperatureRow> existingByName = RoomRows
                .Where(r => !string.IsNullOrWhiteSpace(r.RoomName))
                .GroupBy(r => r.RoomName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Cleared before the document check, so an unloaded link leaves no room rows.
            RoomRows.Clear();
            Document doc = SelectedLinkItem == null || SelectedLinkItem.Link == null
                ? null
                : SelectedLinkItem.Link.GetLinkDocument();
            if (doc == null)
            {
                return;
            }

            RoomCollectorService collector = new RoomCollectorService();
            List<string> roomNames = collector.CollectRooms(doc)
                .Where(room => !ExcludedRoomIds.Contains(room.Id))
                .Where(room => IsSelectedCalculationLevel(room.LevelName))
                .Select(room => room.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .ToList();

            var factoryTemperatures = DefaultSettingsFactory.RoomTemperatures();
            foreach (string name in roomNames)
            {
                RoomTemperatureRow existing;
                if (existingByName.TryGetValue(name, out existing))
                {
                    RoomRows.Add(RoomTemperatureRow.Create(
                        name,
                        existing.Temperature,
                        existing.UseInfiltration,
                        existing.InfiltrationCoefficient,
                        existing.UseInternalGains));
                }
                else
                {
                    double temp = ResolveSavedOrDefaultTemperature(name, factoryTemperatures);
                    RoomRows.Add(RoomTemperatureRow.Create(
                        name,
                        temp,
                        DefaultSettingsFactory.UseInfiltrationByDefault(name),
                        1.0,
                        DefaultSettingsFactory.UseInternalGainsByDefault(name)));
                }
            }
        }

        /// <summary>
        /// Parses each header text, falling back to its initial value. Room use assignments are
        /// reloaded from RoomExclusionSettingsService on every call, and a null load gives an empty
        /// list. Comma decimals are accepted, so "1,5" becomes 1.5.
        /// </summary>
        public CalculationSettingsDto ToSettings()
        {
            CalculationSettingsDto settings = new CalculationSettingsDto
            {
                OutdoorTemperature = ParseDouble(OutdoorTemperature, -20.1),
                DefaultInfiltrationCoefficient = ParseDouble(DefaultInfiltrationCoefficient, 1.0),
                KitchenInfiltrationCoefficient = ParseDouble(KitchenInfiltrationCoefficient, 1.0),
                GeneralCoefficient = ParseDouble(GeneralCoefficient, 1.0),
                InternalGainsPerM2 = ParseDouble(InternalGainsPerM2, 10.0),
                BuildingFloorsCount = ParseInt(BuildingFloorsCount, 6),
                BuildingUseType = SelectedScenario,
                ResidentialLevelNames = BuildingLevelRows
                    .Where(row => row.Residential)
                    .Select(row => row.Name)
                    .ToList(),
                CommercialLevelNames = BuildingLevelRows
                    .Where(row => row.Commercial)
                    .Select(row => row.Name)
                    .ToList(),
                SelectedRevitLinkName = SelectedLinkItem != null ? SelectedLinkItem.DisplayName : null,
                ExcelOutputPath = ExcelOutputPath,
                ExteriorWallTypeSettings = ExteriorWallTypeSettings ?? new ExteriorWallTypeSettings(),
                RoomBuildingUseAssignments = new RoomExclusionSettingsService().Load()?.BuildingUseAssignments
                    ?? new List<RoomBuildingUseAssignment>()
            };
            settings.ExcludedElementTypeKeywords = new List<string>();

            foreach (ConstructionKRow row in ConstructionRows)
            {
                if (!string.IsNullOrWhiteSpace(row.Code))
                {
                    // The key is the trimmed code, so two rows whose codes differ only by
                    // surrounding spaces collapse, and the later row's K wins.
                    settings.ConstructionKValues[row.Code.Trim()] = row.K;
                }
            }

            foreach (RoomTemperatureRow row in RoomRows)
            {
                if (!string.IsNullOrWhiteSpace(row.RoomName))
                {
                    // Names are trimmed the same way, so the last row for a trimmed name sets all
                    // four per-room entries.
                    string name = row.RoomName.Trim();
                    settings.RoomTemperatures[name] = row.Temperature;
                    settings.RoomInfiltrationFlags[name] = row.UseInfiltration;
                    // The per-room coefficient comes from the header's kitchen or default value,
                    // chosen by IsKitchen for this name.
                    settings.RoomInfiltrationCoefficients[name] = DefaultSettingsFactory.IsKitchen(name)
                        ? settings.KitchenInfiltrationCoefficient
                        : settings.DefaultInfiltrationCoefficient;
                    settings.RoomInternalGainsFlags[name] = row.UseInternalGains;
                }
            }

            return settings;
        }

        /// <summary>
        /// Sets ExcelOutputPath only when the user confirms the dialog. Export_Click also calls
        /// this directly when the path is missing.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Сохранить расчёт теплопотерь",
                Filter = "Книга Excel (*.xlsx)|*.xlsx",
                FileName = "Теплопотери.xlsx"
            };

            if (dialog.ShowDialog(this) == true)
            {
                ExcelOutputPath = dialog.FileName;
            }
        }

        /// <summary>
        /// Any exception from the sub-dialog is shown in a message box instead of escaping the WPF
        /// event handler.
        /// </summary>
        private void RoomExclusions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (OpenRoomExclusionWindow())
                {
                    NotifyRoomsFloorsStatus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть настройку помещений:\n\n" + ex.Message,
                    "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BuildingComposition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (OpenBuildingCompositionWindow())
                    NotifyRoomsFloorsStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть состав здания:\n\n" + ex.Message,
                    "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Preselects the levels flagged in the current rows, or the saved sets when no row is
        /// flagged. On acceptance it sets the scenario first, so RebuildBuildingLevels applies the
        /// new scenario's rental-only rule, then applies the levels and rebuilds the rooms.
        /// </summary>
        private bool OpenBuildingCompositionWindow()
        {
            Document linkedDoc = GetSelectedLinkDocument();
            if (linkedDoc == null)
            {
                MessageBox.Show(this, "Выбранная АР-связь не загружена.", "ZALLAVEL BIM",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            List<string> residentialLevels = BuildingLevelRows
                .Where(row => row.Residential).Select(row => row.Name).ToList();
            List<string> commercialLevels = BuildingLevelRows
                .Where(row => row.Commercial).Select(row => row.Name).ToList();
            if (residentialLevels.Count == 0 && commercialLevels.Count == 0)
            {
                residentialLevels = _savedResidentialLevels.ToList();
                commercialLevels = _savedCommercialLevels.ToList();
            }

            BuildingUseSelectionWindow dialog = new BuildingUseSelectionWindow(
                new TypicalFloorService().CollectLevels(linkedDoc),
                SelectedScenario,
                residentialLevels,
                commercialLevels)
            {
                Owner = this
            };
            if (RevitDialog.Show(dialog, this) != true)
                return false;

            SelectedScenario = dialog.BuildingUseType;
            ApplyBuildingComposition(dialog.ResidentialLevels, dialog.CommercialLevels);
            RebuildRoomTemperatureRows();
            NotifyRoomsFloorsStatus();
            return true;
        }

        /// <summary>
        /// Replaces both saved sets with trimmed, non-blank names and rebuilds the level rows from
        /// them. If the dialog returned no levels at all, _hasSavedBuildingLevels becomes false and
        /// every level is marked residential.
        /// </summary>
        private void ApplyBuildingComposition(
            IEnumerable<string> residentialLevels,
            IEnumerable<string> commercialLevels)
        {
            _savedResidentialLevels.Clear();
            foreach (string levelName in residentialLevels ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(levelName))
                    _savedResidentialLevels.Add(levelName.Trim());
            }

            _savedCommercialLevels.Clear();
            foreach (string levelName in commercialLevels ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(levelName))
                    _savedCommercialLevels.Add(levelName.Trim());
            }

            _hasSavedBuildingLevels = _savedResidentialLevels.Count > 0 ||
                                      _savedCommercialLevels.Count > 0;
            RebuildBuildingLevels();
        }

        private void Classification_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (OpenClassificationWindow())
                {
                    NotifyRoomsFloorsStatus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть классификацию:\n\n" + ex.Message,
                    "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Classifies placed rooms that have a level, are on a selected level and are not excluded,
        /// and stops with a warning when none remain. The result comes from the dialog's
        /// ResultClassesByRoomId, or is converted from its rows when that is null.
        /// </summary>
        private bool OpenClassificationWindow()
        {
            Document linkedDoc = GetSelectedLinkDocument();
            if (linkedDoc == null)
            {
                MessageBox.Show(this, "Выбранная АР-связь не загружена.", "ZALLAVEL BIM",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            RoomCollectorService collector = new RoomCollectorService();
            List<Room> rooms = collector.GetPlacedRooms(linkedDoc)
                .Where(room => room.Level != null)
                .Where(room => IsSelectedCalculationLevel(room.Level.Name))
                .Where(room => !ExcludedRoomIds.Contains(room.Id))
                .ToList();
            if (rooms.Count == 0)
            {
                MessageBox.Show(this, "Нет помещений на выбранных уровнях состава здания.",
                    "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            ThermalZoneClassificationService classifier = new ThermalZoneClassificationService();
            ThermalZoneSettingsService settingsService = new ThermalZoneSettingsService();
            ThermalZoneClassificationWindow dialog = new ThermalZoneClassificationWindow(
                classifier.CreateRows(rooms, ExcludedRoomIds, settingsService.Load()), settingsService, classifier)
            {
                Owner = this
            };
            if (RevitDialog.Show(dialog, this) != true)
                return false;

            ThermalClassByRoomId = dialog.ResultClassesByRoomId ?? classifier.ToClassByRoomId(dialog.Rows);
            ClassificationWereOpened = true;
            NotifyRoomsFloorsStatus();
            return true;
        }

        /// <summary>
        /// Shows every collected room, without level filtering, so exclusions can cover any level.
        /// Accepting replaces ExcludedRoomIds and rebuilds the room rows. The classification result
        /// is kept as it was.
        /// </summary>
        public bool OpenRoomExclusionWindow()
        {
            Document linkedDoc = SelectedLinkItem == null || SelectedLinkItem.Link == null
                ? null
                : SelectedLinkItem.Link.GetLinkDocument();
            if (linkedDoc == null)
            {
                MessageBox.Show(this, "Выбранная АР-связь не загружена.", "ZALLAVEL BIM",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            RoomCollectorService collector = new RoomCollectorService();
            List<RoomInfo> rooms = collector.CollectRooms(linkedDoc);
            if (rooms.Count == 0)
            {
                MessageBox.Show(this, "В выбранной АР-связи не найдены размещённые Rooms.", "ZALLAVEL BIM",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            RoomExclusionWindow dialog = new RoomExclusionWindow(rooms,
                new RoomExclusionSettingsService()) { Owner = this };

            if (RevitDialog.Show(dialog, this) != true)
            {
                return false;
            }

            ExcludedRoomIds = dialog.ExcludedRoomIds;
            ExclusionsWereOpened = true;
            NotifyRoomsFloorsStatus();
            RebuildRoomTemperatureRows();
            return true;
        }

        /// <summary>
        /// Passes only rooms that are not excluded and lie on selected levels. A null dialog result
        /// becomes empty settings, so the status shows no typical groups.
        /// </summary>
        public bool OpenTypicalFloorsWindow()
        {
            Document linkedDoc = SelectedLinkItem == null || SelectedLinkItem.Link == null
                ? null
                : SelectedLinkItem.Link.GetLinkDocument();
            if (linkedDoc == null)
            {
                MessageBox.Show(this, "Выбранная АР-связь не загружена.", "ZALLAVEL BIM",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            List<RoomInfo> visibleRooms = new RoomCollectorService().CollectRooms(linkedDoc)
                .Where(room => !ExcludedRoomIds.Contains(room.Id))
                .Where(room => IsSelectedCalculationLevel(room.LevelName))
                .ToList();
            TypicalFloorsWindow dialog = new TypicalFloorsWindow(
                new TypicalFloorService().CollectLevels(linkedDoc), visibleRooms,
                new TypicalFloorSettingsService()) { Owner = this };

            if (RevitDialog.Show(dialog, this) != true)
            {
                return false;
            }

            TypicalFloorSettings = dialog.ResultSettings ?? new TypicalFloorSettings();
            TypicalFloorsWereOpened = true;
            UpdateTypicalFloorsStatus();
            return true;
        }

        private void UpdateTypicalFloorsStatus()
        {
            NotifyRoomsFloorsStatus();
        }

        private void TypicalFloors_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (OpenTypicalFloorsWindow())
                {
                    UpdateTypicalFloorsStatus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть окно настройки типовых этажей:\n\n" + ex.Message,
                    "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Offers every link instance with a non-null link, not only the selected one, and reuses
        /// the same settings service the constructor loaded from. Cancelling keeps the previous
        /// wall-type settings.
        /// </summary>
        private void ExteriorWallTypes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExteriorWallTypeSettingsWindow dialog = new ExteriorWallTypeSettingsWindow(
                    LinkItems.Select(i => i.Link).Where(l => l != null).ToList(),
                    _exteriorWallTypeSettingsService)
                {
                    Owner = this
                };

                if (RevitDialog.Show(dialog, this) == true)
                {
                    ExteriorWallTypeSettings = dialog.ResultSettings ?? new ExteriorWallTypeSettings();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть окно выбора типоразмеров наружных стен:\n\n" + ex.Message,
                    "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in order: a loaded link, at least one residential level, and a commercial
        /// level too for mixed rental-housing scenarios. A path is then requested if needed.
        /// Rental-only scenarios store their levels as residential, so they pass the second check.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!CanExport)
            {
                MessageBox.Show(
                    this,
                    "Выберите загруженную связанную АР-модель.",
                    "ZALLAVEL.BIM - Теплопотери",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            bool requiresMixedComposition = HeatLossScenario.IsMixedRentalHousing(SelectedScenario);
            bool hasResidentialLevels = BuildingLevelRows.Any(row => row.Residential);
            bool hasCommercialLevels = BuildingLevelRows.Any(row => row.Commercial);
            if (!hasResidentialLevels || requiresMixedComposition && !hasCommercialLevels)
            {
                MessageBox.Show(this,
                    requiresMixedComposition
                        ? "В составе здания выберите уровни жилья и аренды."
                        : "В составе здания выберите хотя бы один уровень.",
                    "ZALLAVEL.BIM - Теплопотери",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (RequireExcelPath && string.IsNullOrWhiteSpace(ExcelOutputPath))
            {
                // If the user cancels the file dialog, the path stays empty and the next check
                // keeps the window open.
                Browse_Click(sender, e);
            }

            if (RequireExcelPath && string.IsNullOrWhiteSpace(ExcelOutputPath))
            {
                return;
            }

            ExportRequested = true;
            // Setting DialogResult closes the window when it was shown as a dialog.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Looks up a temperature in order: saved value, then factory value, then
        /// DefaultTemperatureFor. A saved 22 wins over a factory 20 for the same name.
        /// </summary>
        private double ResolveSavedOrDefaultTemperature(string roomName, Dictionary<string, double> factoryTemperatures)
        {
            double saved;
            if (_savedRoomTemperatures != null && _savedRoomTemperatures.TryGetValue(roomName, out saved))
            {
                return saved;
            }

            double factory;
            if (factoryTemperatures != null && factoryTemperatures.TryGetValue(roomName, out factory))
            {
                return factory;
            }

            return DefaultSettingsFactory.DefaultTemperatureFor(roomName);
        }

        /// <summary>
        /// Uses up to three decimals with an invariant decimal point: -20.1 gives "-20.1", 1.23456
        /// gives "1.235" and 10 gives "10".
        /// </summary>
        private static string FormatDouble(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Commas become dots before an invariant parse, so "1,5" gives 1.5. Thousands separators
        /// are not allowed, so "1.000,5" turns into "1.000.5", fails to parse and returns the
        /// fallback.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
        {
            double value;
            string normalized = (text ?? string.Empty).Replace(',', '.');
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        /// <summary>
        /// With no level rows, the floor-count rule decides. Otherwise the level must match, after
        /// normalization, a row flagged residential or commercial.
        /// </summary>
        private bool IsSelectedCalculationLevel(string levelName)
        {
            if (BuildingLevelRows.Count == 0)
                return IsWithinBuildingFloors(levelName);
            string normalized = _levelNormalizer.NormalizeLevelName(levelName);
            return BuildingLevelRows.Any(row =>
                (row.Residential || row.Commercial) &&
                string.Equals(_levelNormalizer.NormalizeLevelName(row.Name), normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A level is kept when its FloorIndex is at most zero or does not exceed the parsed floor
        /// count. With "6", index 7 is dropped while 3 and 0 are kept.
        /// </summary>
        private bool IsWithinBuildingFloors(string levelName)
        {
            int level = RoomCollectorService.FloorIndex(levelName);
            int maxFloor = ParseInt(BuildingFloorsCount, 6);
            return level <= 0 || level <= maxFloor;
        }

        /// <summary>
        /// Trims the text and parses an invariant integer; "6 " gives 6, while "6.5" or blank text
        /// gives the fallback.
        /// </summary>
        private static int ParseInt(string text, int fallback)
        {
            int value;
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
