/*
 * Edits stored Revit-related settings in a dialog. The constructor loads them from
 * RevitUiSettingsStore and copies them into the controls, snapping the mass-delete threshold and
 * local-copy retention to the nearest preset offered in their combo boxes. Save_Click builds a new
 * settings object from the controls, carrying over the fields the window does not show from the
 * loaded copy. It passes that object to LocalBackupDiskService.Apply and then stores it. Checkbox
 * handlers keep the breakdown option enabled only while a confirmation is on, and refresh the
 * backup-folder label.
 */
using System;
using System.Linq;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI
{
    public partial class RevitSettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// Allowed mass-delete thresholds; values are snapped to the nearest of these both when
        /// loaded and when read back.
        /// </summary>
        private static readonly int[] ThresholdPresets = { 10, 20, 50, 100, 1000 };

        private readonly RalteVio.Services.RevitUiSettingsStore _store = new RalteVio.Services.RevitUiSettingsStore();
        /// <summary>
        /// Kept for the two fields the window never edits and for the alt-disk flag as it was
        /// before this edit.
        /// </summary>
        private readonly RalteVio.Model.RevitUiSettings _loaded;

        public RevitSettingsWindow()
        {
            InitializeComponent();
            _loaded = _store.Load();

            ConfirmGroupsBox.IsChecked = _loaded.ConfirmDeleteGroupsAndAssemblies;
            ConfirmManyBox.IsChecked = _loaded.ConfirmDeleteManyElements;
            ConfirmSheetedViewsBox.IsChecked = _loaded.ConfirmDeleteSheetedViews;
            ProtectFloorPlansBox.IsChecked = _loaded.ProtectSheetedFloorPlans;
            ProtectSectionsBox.IsChecked = _loaded.ProtectSheetedSections;
            ProtectSchedulesBox.IsChecked = _loaded.ProtectSheetedSchedules;
            ShowBreakdownBox.IsChecked = _loaded.ShowDeleteBreakdown;
            RelinquishAfterSyncBox.IsChecked = _loaded.RelinquishElementsAfterSync;
            StampLocalCopyBox.IsChecked = _loaded.StampLocalCopyOnConflict;
            SaveLocalCopyToAltDiskBox.IsChecked = _loaded.SaveLocalCopyToAltDisk;

            ApplyThreshold(_loaded.ResolvedMassDeleteThreshold());
            ApplyRetention(_loaded.ResolvedLocalCopyRetentionDays());

            // These two calls run after every checkbox is filled, so the label and the breakdown
            // box's enabled state match the loaded values.
            UpdateAltDiskPathLabel();
            UpdateDependentState();
        }

        /// <summary>
        /// Selects the item whose text equals the snapped value under ordinal comparison; if no
        /// item matches, the first item is selected.
        /// </summary>
        private void ApplyThreshold(int value)
        {
            var snapped = SnapThreshold(value).ToString();
            foreach (System.Windows.Controls.ComboBoxItem item in ThresholdCombo.Items.OfType<System.Windows.Controls.ComboBoxItem>())
            {
                if (string.Equals(item.Content as string, snapped, StringComparison.Ordinal))
                {
                    ThresholdCombo.SelectedItem = item;
                    return;
                }
            }
            ThresholdCombo.SelectedIndex = 0;
        }

        private void ApplyRetention(int value)
        {
            var snapped = SnapRetention(value).ToString();
            foreach (System.Windows.Controls.ComboBoxItem item in RetentionDaysCombo.Items.OfType<System.Windows.Controls.ComboBoxItem>())
            {
                if (string.Equals(item.Content as string, snapped, StringComparison.Ordinal))
                {
                    RetentionDaysCombo.SelectedItem = item;
                    return;
                }
            }
            // Without a matching item the fourth entry is selected.
            RetentionDaysCombo.SelectedIndex = 3;
        }

        /// <summary>
        /// Parses the selected item's text and snaps it again, so item text outside the presets
        /// still yields a preset. No selection or unparsable text gives 10.
        /// </summary>
        private int ReadThreshold()
        {
            if (ThresholdCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item
                && int.TryParse(System.Convert.ToString(item.Content), out var v))
            {
                return SnapThreshold(v);
            }
            return 10;
        }

        private int ReadRetention()
        {
            if (RetentionDaysCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item
                && int.TryParse(System.Convert.ToString(item.Content), out var v))
            {
                return SnapRetention(v);
            }
            return 14;
        }

        /// <summary>
        /// Picks the preset at the smallest distance, and OrderBy is stable, so a tie goes to the
        /// earlier, smaller preset. For example, 15 is 5 from both 10 and 20 and becomes 10, while
        /// 500 becomes 100 because it is 400 from 100 but 500 from 1000.
        /// </summary>
        private static int SnapThreshold(int value)
            => ThresholdPresets.OrderBy(preset => Math.Abs(preset - value)).First();

        private static int SnapRetention(int value)
            => RalteVio.Model.RevitUiSettings.LocalCopyRetentionPresets.OrderBy(preset => Math.Abs(preset - value)).First();

        private void ParentConfirm_Changed(object sender, System.Windows.RoutedEventArgs e) => UpdateDependentState();

        private void AltDisk_Changed(object sender, System.Windows.RoutedEventArgs e) => UpdateAltDiskPathLabel();

        /// <summary>
        /// Disabling the breakdown box keeps its checked state, and Save_Click stores that state
        /// regardless.
        /// </summary>
        private void UpdateDependentState()
        {
            var anyParent = ConfirmGroupsBox.IsChecked == true
                || ConfirmManyBox.IsChecked == true
                || ConfirmSheetedViewsBox.IsChecked == true;
            ShowBreakdownBox.IsEnabled = anyParent;
        }

        private void UpdateAltDiskPathLabel()
        {
            // Resolved again on each call, so toggling the checkbox shows the folder for the disks
            // present at that moment.
            var path = RalteVio.Services.LocalBackupPathResolver.TryResolveBackupFolder();
            AltDiskPathText.Text = string.IsNullOrEmpty(path) ? "Нет подходящего диска (кроме C:)" : path;
        }

        /// <summary>
        /// Unchecks every box and resets retention to 14 days. The mass-delete threshold selection
        /// is left as it was.
        /// </summary>
        private void ClearAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ConfirmGroupsBox.IsChecked = false;
            ConfirmManyBox.IsChecked = false;
            ConfirmSheetedViewsBox.IsChecked = false;
            ProtectFloorPlansBox.IsChecked = false;
            ProtectSectionsBox.IsChecked = false;
            ProtectSchedulesBox.IsChecked = false;
            ShowBreakdownBox.IsChecked = false;
            RelinquishAfterSyncBox.IsChecked = false;
            StampLocalCopyBox.IsChecked = false;
            SaveLocalCopyToAltDiskBox.IsChecked = false;
            ApplyRetention(14);
            UpdateAltDiskPathLabel();
            UpdateDependentState();
        }

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var altDisk = SaveLocalCopyToAltDiskBox.IsChecked == true;
            // When no folder resolves, the alt-disk option is turned off before saving, both in
            // the new settings and on screen.
            if (altDisk && string.IsNullOrEmpty(RalteVio.Services.LocalBackupPathResolver.TryResolveBackupFolder()))
            {
                System.Windows.MessageBox.Show(
                    this,
                    "Нет подходящего диска (кроме C:). Опция сохранения локальных копий на другой диск не будет включена.",
                    "Настройки Revit",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                altDisk = false;
                SaveLocalCopyToAltDiskBox.IsChecked = false;
            }

            // Captured before saving so the message below can tell a newly enabled option from one
            // that was already on.
            var wasEnabled = _loaded.SaveLocalCopyToAltDisk;

            var updated = new RalteVio.Model.RevitUiSettings
            {
                ConfirmDeleteGroupsAndAssemblies = ConfirmGroupsBox.IsChecked == true,
                ConfirmDeleteManyElements = ConfirmManyBox.IsChecked == true,
                MassDeleteThreshold = ReadThreshold(),
                ConfirmDeleteSheetedViews = ConfirmSheetedViewsBox.IsChecked == true,
                ProtectSheetedFloorPlans = ProtectFloorPlansBox.IsChecked == true,
                ProtectSheetedSections = ProtectSectionsBox.IsChecked == true,
                ProtectSheetedSchedules = ProtectSchedulesBox.IsChecked == true,
                ShowDeleteBreakdown = ShowBreakdownBox.IsChecked == true,
                RelinquishElementsAfterSync = RelinquishAfterSyncBox.IsChecked == true,
                StampLocalCopyOnConflict = StampLocalCopyBox.IsChecked == true,
                SaveLocalCopyToAltDisk = altDisk,
                LocalCopyRetentionDays = ReadRetention(),
                PreviousRevitProjectPath = _loaded.PreviousRevitProjectPath,
                LastLocalBackupCleanupDate = _loaded.LastLocalBackupCleanupDate
            };

            // Runs on the new settings before they are stored and may return a warning text
            // through its out parameter.
            RalteVio.Services.LocalBackupDiskService.Apply(updated, out var warning);
            _store.Save(updated);

            // A warning is shown as information only when the alt-disk option has just been turned
            // on. With the option off, it is shown as a warning only if its text contains the
            // no-suitable-disk phrase. Any other warning is not shown.
            if (!string.IsNullOrEmpty(warning) && altDisk && !wasEnabled)
            {
                System.Windows.MessageBox.Show(
                    this,
                    warning,
                    "Настройки Revit",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else if (!string.IsNullOrEmpty(warning) && !altDisk
                     && warning.IndexOf("Нет подходящего", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                System.Windows.MessageBox.Show(
                    this,
                    warning,
                    "Настройки Revit",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Nothing is stored on cancel.
            DialogResult = false;
            Close();
        }
    }
}
