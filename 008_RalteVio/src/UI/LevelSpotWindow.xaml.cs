/*
 * Shows a dialog for picking levels, a spot elevation type, an optional text type for level names
 * and per-corner millimetre offsets, and returns the choices through read-only properties once
 * Place succeeds. The constructor first fills the controls with built-in defaults and then
 * overlays settings loaded from the store. Only after that does it attach event handlers, so the
 * initial values do not fire them. The four variant cards and the leader radios pick a spot type
 * through the resolver, and picking a spot type by hand updates the cards; a shared guard flag
 * stops these two paths from triggering each other. On Place the inputs are checked in order,
 * copied into the result properties and saved for the next opening.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using RalteVio.Model.LevelSpot;

namespace RalteVio.UI
{
    public partial class LevelSpotWindow : Window
    {
        /// <summary>
        /// Guard flag shared by the card/radio and combo box sync paths. While it is true, each
        /// path returns early, so a change one path makes cannot trigger the other and loop.
        /// </summary>
        private bool _syncingRadios;

        /// <summary>
        /// Filled once in the constructor, sorted by ascending project elevation. The list view
        /// binds to it and the selection buttons change items in place.
        /// </summary>
        public ObservableCollection<LevelItem> Levels { get; }

        public DimensionType SelectedSpotType => SpotTypeComboBox.SelectedItem as DimensionType;

        public TextNoteType SelectedTextType => TextTypeComboBox.SelectedItem as TextNoteType;

        /// <summary>
        /// Builds a new list on each read: only checked items, ordered by ascending elevation,
        /// whatever order the checks were made in.
        /// </summary>
        public IReadOnlyList<Level> SelectedLevels =>
            Levels.Where(x => x.IsSelected)
                .Select(x => x.Level)
                .OrderBy(x => x.ProjectElevation)
                .ToList();

        /// <summary>
        /// These result properties keep their initial values until PlaceButton_Click passes
        /// validation, so callers should read them only after a true DialogResult.
        /// </summary>
        public VariantOffsets NumberOffsets { get; private set; } = VariantOffsets.CreateNumberDefaults();
        public VariantOffsets NameOffsets { get; private set; } = VariantOffsets.CreateNameDefaults();
        public bool PlaceLevelNames { get; private set; } = true;
        public bool UseLeader { get; private set; } = true;
        public bool SymbolToRight { get; private set; } = true;
        public bool HookUp { get; private set; } = true;

        public LevelSpotWindow(IEnumerable<LevelItem> levels, IEnumerable<DimensionType> spotTypes,
            IEnumerable<TextNoteType> textTypes)
        {
            InitializeComponent();

            // Sorting here also decides the order of level names in the saved settings, because
            // CaptureSettings walks this collection.
            Levels = new ObservableCollection<LevelItem>(levels.OrderBy(x => x.ProjectElevation));
            LevelsListView.ItemsSource = Levels;
            SpotTypeComboBox.ItemsSource = spotTypes.OrderBy(x => x.Name).ToList();
            TextTypeComboBox.ItemsSource = textTypes.OrderBy(x => x.Name).ToList();

            // Runs before saved settings are applied, so a saved text type name found in the list
            // replaces this choice.
            SelectPreferredTextType();

            var defaults = DialogSettings.CreateShippedDefaults();
            WithLeaderRadio.IsChecked = defaults.UseLeader;
            NoLeaderRadio.IsChecked = !defaults.UseLeader;
            SetSelectedVariant(defaults.SymbolToRight, defaults.HookUp);
            PlaceFloorNamesCheckBox.IsChecked = defaults.PlaceLevelNames;
            WriteOffsets(defaults.NumberOffsets, NumLeftUpDxBox, NumLeftUpDyBox, NumLeftDownDxBox, NumLeftDownDyBox,
                NumRightUpDxBox, NumRightUpDyBox, NumRightDownDxBox, NumRightDownDyBox);
            WriteOffsets(defaults.NameOffsets, LeftUpDxBox, LeftUpDyBox, LeftDownDxBox, LeftDownDyBox,
                RightUpDxBox, RightUpDyBox, RightDownDxBox, RightDownDyBox);

            // If Load returns null, ApplySavedSettings does nothing and the shipped defaults
            // written above stay.
            ApplySavedSettings(DialogSettingsStore.Load());
            // Runs after the saved type name is selected, so the resolver receives that type as
            // the current selection.
            SelectPreferredSpotTypeFromRadios();

            // Handlers are attached only after all initial values are set, so the default and
            // saved values do not trigger spot type resolution or name control updates.
            SpotTypeComboBox.SelectionChanged += (_, _) => SyncRadiosFromSpotType();
            VariantLeftUp.Click += VariantCard_Click;
            VariantLeftDown.Click += VariantCard_Click;
            VariantRightUp.Click += VariantCard_Click;
            VariantRightDown.Click += VariantCard_Click;
            WithLeaderRadio.Checked += (_, _) => SelectPreferredSpotTypeFromRadios();
            NoLeaderRadio.Checked += (_, _) => SelectPreferredSpotTypeFromRadios();
            PlaceFloorNamesCheckBox.Checked += (_, _) => UpdateNameControls();
            PlaceFloorNamesCheckBox.Unchecked += (_, _) => UpdateNameControls();
            UpdateNameControls();
            SelectAllButton.Click += (_, _) => SetSelection(true);
            ClearAllButton.Click += (_, _) => SetSelection(false);
            CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
            PlaceButton.Click += PlaceButton_Click;
        }

        /// <summary>Карточка выбора варианта — эксклюзивный выбор.</summary>
        private void VariantCard_Click(object sender, RoutedEventArgs e)
        {
            // The tag's first letter gives the side and its second the hook direction. For
            // example, "RU" gives lookRight = true and hookUp = true. "LD", or any other non-empty
            // tag, gives false for both.
            var tag = (sender as ToggleButton)?.Tag as string;
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }

            var lookRight = tag == "RU" || tag == "RD";
            var hookUp = tag == "LU" || tag == "RU";
            // Re-setting all four cards keeps the choice exclusive; clicking an already checked
            // card toggles it off, and this call checks it again.
            SetSelectedVariant(lookRight, hookUp);
            SelectPreferredSpotTypeFromRadios();
        }

        private void GetSelectedVariant(out bool lookRight, out bool hookUp)
        {
            // Checked in a fixed order. When no card is checked, or only right-up is, the result
            // falls through to right-up.
            if (VariantLeftUp.IsChecked == true)    { lookRight = false; hookUp = true;  return; }
            if (VariantLeftDown.IsChecked == true)  { lookRight = false; hookUp = false; return; }
            if (VariantRightDown.IsChecked == true) { lookRight = true;  hookUp = false; return; }
            lookRight = true;
            hookUp = true;
        }

        private void SetSelectedVariant(bool lookRight, bool hookUp)
        {
            // Keeps the earlier flag value instead of clearing it, because this is also called
            // from inside SyncRadiosFromSpotType while the guard is already set.
            var previous = _syncingRadios;
            _syncingRadios = true;
            try
            {
                VariantLeftUp.IsChecked = !lookRight && hookUp;
                VariantLeftDown.IsChecked = !lookRight && !hookUp;
                VariantRightUp.IsChecked = lookRight && hookUp;
                VariantRightDown.IsChecked = lookRight && !hookUp;
            }
            finally
            {
                _syncingRadios = previous;
            }
        }

        private void SelectPreferredSpotTypeFromRadios()
        {
            if (_syncingRadios)
            {
                return;
            }

            GetSelectedVariant(out var lookRight, out var hookUp);
            var withLeader = WithLeaderRadio.IsChecked == true;
            // The candidates are every DimensionType in the combo box, and the current selection
            // is passed along as well.
            var match = SpotTypeResolver.Resolve(SpotTypeComboBox.Items.OfType<DimensionType>(),
                hookUp, lookRight, withLeader, SelectedSpotType);

            // If nothing matches, the current spot type is kept; the first entry is chosen only
            // when nothing is selected yet.
            if (match is null)
            {
                if (SpotTypeComboBox.SelectedItem is null && SpotTypeComboBox.Items.Count > 0)
                {
                    SpotTypeComboBox.SelectedIndex = 0;
                }

                return;
            }

            // Setting SelectedItem raises SelectionChanged; the flag makes SyncRadiosFromSpotType
            // ignore it, so the chosen type does not overwrite the cards.
            _syncingRadios = true;
            try
            {
                SpotTypeComboBox.SelectedItem = match;
            }
            finally
            {
                // Resets to false rather than to an earlier value; this code is reached only when
                // the flag was false on entry.
                _syncingRadios = false;
            }
        }

        private void SyncRadiosFromSpotType()
        {
            if (_syncingRadios)
            {
                return;
            }

            var spotType = SelectedSpotType;
            if (spotType?.Name is null)
            {
                return;
            }

            _syncingRadios = true;
            try
            {
                // Starts from the current card, so each axis the type name does not match keeps
                // its current value.
                GetSelectedVariant(out var lookRight, out var hookUp);
                // The hook-down test comes before hook-up, so a name the resolver matches both
                // ways counts as hook-down. The same applies to the right side below.
                if (SpotTypeResolver.MatchesHook(spotType.Name, false))
                {
                    hookUp = false;
                }
                else if (SpotTypeResolver.MatchesHook(spotType.Name, true))
                {
                    hookUp = true;
                }

                if (SpotTypeResolver.MatchesSide(spotType.Name, isRight: true))
                {
                    lookRight = true;
                }
                else if (SpotTypeResolver.MatchesSide(spotType.Name, isRight: false))
                {
                    lookRight = false;
                }

                SetSelectedVariant(lookRight, hookUp);
            }
            finally
            {
                _syncingRadios = false;
            }
        }

        private void SelectPreferredTextType()
        {
            // Looks for an exact case-insensitive name match first, then any name containing that
            // text, and otherwise falls back to the first entry.
            var preferred = TextTypeComboBox.Items
                .OfType<TextNoteType>()
                .FirstOrDefault(type => string.Equals(type.Name, "BI_основной_текст_2,5",
                        System.StringComparison.OrdinalIgnoreCase));

            if (preferred is null)
            {
                preferred = TextTypeComboBox.Items
                    .OfType<TextNoteType>()
                    .FirstOrDefault(type => type.Name is not null &&
                        type.Name.IndexOf("BI_основной_текст_2,5",
                            System.StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (preferred is not null)
            {
                TextTypeComboBox.SelectedItem = preferred;
            }
            else if (TextTypeComboBox.Items.Count > 0)
            {
                TextTypeComboBox.SelectedIndex = 0;
            }
        }

        private void UpdateNameControls()
        {
            // Only the text type and the name offset boxes depend on this check box; the number
            // offset boxes stay enabled.
            var enabled = PlaceFloorNamesCheckBox.IsChecked == true;
            TextTypeComboBox.IsEnabled = enabled;
            LeftUpDxBox.IsEnabled = enabled;
            LeftUpDyBox.IsEnabled = enabled;
            LeftDownDxBox.IsEnabled = enabled;
            LeftDownDyBox.IsEnabled = enabled;
            RightUpDxBox.IsEnabled = enabled;
            RightUpDyBox.IsEnabled = enabled;
            RightDownDxBox.IsEnabled = enabled;
            RightDownDyBox.IsEnabled = enabled;
        }

        private void SetSelection(bool value)
        {
            foreach (var item in Levels)
            {
                item.IsSelected = value;
            }
        }

        private void PlaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedSpotType is null)
            {
                // Checks run in this order and stop at the first failure, leaving the dialog open.
                // The text type is required only when level names are on.
                MessageBox.Show(this, "Выберите тип высотной отметки.", "ZALLAVEL",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (PlaceFloorNamesCheckBox.IsChecked == true && SelectedTextType is null)
            {
                MessageBox.Show(this, "Выберите тип текста для наименования уровня.", "ZALLAVEL",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!Levels.Any(x => x.IsSelected))
            {
                MessageBox.Show(this, "Выберите хотя бы один уровень.", "ZALLAVEL",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Number offsets are always read. A bad box has already shown its own warning, so this
            // only returns.
            if (!TryReadVariant("числа", NumLeftUpDxBox, NumLeftUpDyBox, NumLeftDownDxBox, NumLeftDownDyBox,
                    NumRightUpDxBox, NumRightUpDyBox, NumRightDownDxBox, NumRightDownDyBox,
                    out var number))
            {
                return;
            }

            // When names are off, the name boxes are not read, and the name defaults are stored
            // and saved in place of whatever the boxes show.
            var name = VariantOffsets.CreateNameDefaults();
            if (PlaceFloorNamesCheckBox.IsChecked == true &&
                !TryReadVariant("имени", LeftUpDxBox, LeftUpDyBox, LeftDownDxBox, LeftDownDyBox,
                    RightUpDxBox, RightUpDyBox, RightDownDxBox, RightDownDyBox, out name))
            {
                return;
            }

            // The results are set before CaptureSettings because it reads these properties, not
            // the controls.
            NumberOffsets = number;
            NameOffsets = name;
            PlaceLevelNames = PlaceFloorNamesCheckBox.IsChecked == true;
            UseLeader = WithLeaderRadio.IsChecked == true;
            GetSelectedVariant(out var lookRight, out var hookUp);
            SymbolToRight = lookRight;
            HookUp = hookUp;
            DialogSettingsStore.Save(CaptureSettings());
            DialogResult = true;
            Close();
        }

        private void ApplySavedSettings(DialogSettings settings)
        {
            if (settings is null)
            {
                return;
            }

            WithLeaderRadio.IsChecked = settings.UseLeader;
            NoLeaderRadio.IsChecked = !settings.UseLeader;
            SetSelectedVariant(settings.SymbolToRight, settings.HookUp);
            PlaceFloorNamesCheckBox.IsChecked = settings.PlaceLevelNames;

            // The saved type is selected by name, then the resolver may replace it to fit the
            // restored cards and leader radios.
            SelectTypeByName(SpotTypeComboBox, settings.SpotTypeName);
            SelectPreferredSpotTypeFromRadios();
            SelectTypeByName(TextTypeComboBox, settings.TextTypeName);

            WriteOffsets(settings.NumberOffsets, NumLeftUpDxBox, NumLeftUpDyBox, NumLeftDownDxBox, NumLeftDownDyBox,
                NumRightUpDxBox, NumRightUpDyBox, NumRightDownDxBox, NumRightDownDyBox);
            WriteOffsets(settings.NameOffsets, LeftUpDxBox, LeftUpDyBox, LeftDownDxBox, LeftDownDyBox,
                RightUpDxBox, RightUpDyBox, RightDownDxBox, RightDownDyBox);

            // Saved level names are compared case-insensitively. They replace the current checks
            // only if at least one saved name still matches a level here; otherwise the current
            // checks stay.
            if (settings.SelectedLevelNames.Count > 0)
            {
                var saved = new HashSet<string>(settings.SelectedLevelNames,
                    System.StringComparer.OrdinalIgnoreCase);
                if (Levels.Any(item => saved.Contains(item.Name)))
                {
                    foreach (var item in Levels)
                    {
                        item.IsSelected = saved.Contains(item.Name);
                    }
                }
            }
        }

        private DialogSettings CaptureSettings()
        {
            // Type names and not element objects are stored, so the next session looks them up
            // again by name in SelectTypeByName.
            var settings = new DialogSettings
            {
                SpotTypeName = SelectedSpotType?.Name,
                TextTypeName = SelectedTextType?.Name,
                UseLeader = UseLeader,
                SymbolToRight = SymbolToRight,
                HookUp = HookUp,
                PlaceLevelNames = PlaceLevelNames,
                NumberOffsets = NumberOffsets,
                NameOffsets = NameOffsets
            };

            foreach (var item in Levels)
            {
                if (item.IsSelected)
                {
                    settings.SelectedLevelNames.Add(item.Name);
                }
            }

            return settings;
        }

        private static void SelectTypeByName(ComboBox combo, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || combo?.Items is null)
            {
                return;
            }

            // Items that are not an ElementType are skipped. If no name matches, the current
            // selection is left as it is.
            var match = combo.Items.Cast<object>().FirstOrDefault(item =>
            {
                var elementName = (item as ElementType)?.Name;
                return elementName is not null &&
                    string.Equals(elementName, name, System.StringComparison.OrdinalIgnoreCase);
            });

            if (match is not null)
            {
                combo.SelectedItem = match;
            }
        }

        private static void WriteOffsets(VariantOffsets offsets,
            TextBox luXBox, TextBox luYBox, TextBox ldXBox, TextBox ldYBox,
            TextBox ruXBox, TextBox ruYBox, TextBox rdXBox, TextBox rdYBox)
        {
            // A null offsets object leaves the boxes with their earlier text, which is how shipped
            // defaults survive a saved setting that has none.
            if (offsets is null)
            {
                return;
            }

            luXBox.Text = FormatMm(offsets.LeftUpDxMm);
            luYBox.Text = FormatMm(offsets.LeftUpDyMm);
            ldXBox.Text = FormatMm(offsets.LeftDownDxMm);
            ldYBox.Text = FormatMm(offsets.LeftDownDyMm);
            ruXBox.Text = FormatMm(offsets.RightUpDxMm);
            ruYBox.Text = FormatMm(offsets.RightUpDyMm);
            rdXBox.Text = FormatMm(offsets.RightDownDxMm);
            rdYBox.Text = FormatMm(offsets.RightDownDyMm);
        }

        /// <summary>
        /// Up to three decimals with no trailing zeros and a dot separator: 2.5 gives "2.5",
        /// 1.23456 gives "1.235" and 3.0 gives "3".
        /// </summary>
        private static string FormatMm(double value) =>
            value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        private bool TryReadVariant(string kind,
            TextBox luXBox, TextBox luYBox, TextBox ldXBox, TextBox ldYBox,
            TextBox ruXBox, TextBox ruYBox, TextBox rdXBox, TextBox rdYBox,
            out VariantOffsets offsets)
        {
            // Short-circuit evaluation stops at the first bad box, so the user sees one warning at
            // a time. On failure the caller gets a fresh VariantOffsets, not partly filled values.
            offsets = new VariantOffsets();
            if (!TryReadMm(luXBox, "ВЛВХ гориз. " + kind, out var luX) ||
                !TryReadMm(luYBox, "ВЛВХ верт. " + kind, out var luY) ||
                !TryReadMm(ldXBox, "ВЛВЗ гориз. " + kind, out var ldX) ||
                !TryReadMm(ldYBox, "ВЛВЗ верт. " + kind, out var ldY) ||
                !TryReadMm(ruXBox, "ВПВХ гориз. " + kind, out var ruX) ||
                !TryReadMm(ruYBox, "ВПВХ верт. " + kind, out var ruY) ||
                !TryReadMm(rdXBox, "ВПВЗ гориз. " + kind, out var rdX) ||
                !TryReadMm(rdYBox, "ВПВЗ верт. " + kind, out var rdY))
            {
                return false;
            }

            offsets.LeftUpDxMm = luX;
            offsets.LeftUpDyMm = luY;
            offsets.LeftDownDxMm = ldX;
            offsets.LeftDownDyMm = ldY;
            offsets.RightUpDxMm = ruX;
            offsets.RightUpDyMm = ruY;
            offsets.RightDownDxMm = rdX;
            offsets.RightDownDyMm = rdY;
            return true;
        }

        private bool TryReadMm(TextBox box, string label, out double value)
        {
            value = 0;
            // A comma is turned into a dot so that "2,5" parses as 2.5. Text with a thousands
            // separator, such as "1,000.5", becomes "1.000.5" and fails.
            var normalized = (box.Text ?? string.Empty).Trim().Replace(',', '.');
            // NumberStyles.Float also accepts exponents, so "1e2" reads as 100 and passes. The
            // bounds are inclusive, so -100 and 100 are allowed and 100.001 is rejected, as is
            // empty text.
            if (!double.TryParse(normalized, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value) || value < -100 || value > 100)
            {
                MessageBox.Show(this, label + ": число от −100 до 100 мм.", "ZALLAVEL",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }
    }
}
