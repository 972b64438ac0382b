/*
 * Builds a list of sheets and views to export, lets the user tick entries and choose the formats,
 * DWG setup and folder, then runs the export. RevitExportSelectionService fills and enriches the
 * list each time the source changes. PdfDwgExportService supplies the DWG setup names and performs
 * the export. The shared ExportProfile is edited both by the PDF settings window and by
 * Export_Click before exporting, so both sets of choices reach the export. The _loaded flag keeps
 * Source_Changed idle until the constructor has bound the controls it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI
{
    /// <summary>
    /// The export list (all sheets, the active view, the project browser's selection or a print set,
    /// with sections by the chosen parameter), the formats, the DWG setup and the folder; Export runs
    /// PdfDwgExportService on the ticked items and closes with its Result.
    /// </summary>
    public partial class PdfDwgExportWindow : Window
    {
        private readonly UIDocument _uiDocument;
        private readonly Document _document;
        private readonly ExportProfile _profile;
        private readonly RevitExportSelectionService _selection = new RevitExportSelectionService();
        private readonly PdfDwgExportService _export = new PdfDwgExportService();
        private List<ExportItem> _items = new List<ExportItem>();
        /// <summary>
        /// Stays false until the print sets, DWG setups and folder are bound. Source_Changed
        /// returns early while it is false, including any selection change raised during
        /// InitializeComponent.
        /// </summary>
        private bool _loaded;

        public PdfDwgExportResult? Result { get; private set; }

        public PdfDwgExportWindow(UIDocument uiDocument, ExportProfile profile)
        {
            InitializeComponent();
            _uiDocument = uiDocument;
            _document = uiDocument.Document;
            _profile = profile;

            // The print set is chosen before the source kind because the PrintSet source reads
            // PrintSetBox.SelectedItem.
            PrintSetBox.ItemsSource = _selection.GetPrintSetNames(_document);
            PrintSetBox.SelectedIndex = 0;
            DwgSetupBox.ItemsSource = _export.GetDwgSetupNames(_document);
            // A saved setup name that is absent from this document leaves SelectedIndex at -1, so
            // the first setup is picked instead.
            DwgSetupBox.SelectedItem = _profile.DwgSetupName;
            if (DwgSetupBox.SelectedIndex < 0) DwgSetupBox.SelectedIndex = 0;
            PdfBox.IsChecked = _profile.ExportPdf;
            DwgBox.IsChecked = _profile.ExportDwg;
            FolderBox.Text = string.IsNullOrWhiteSpace(_profile.OutputFolder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), string.IsNullOrWhiteSpace(_document.Title) ? "Экспорт" : _document.Title)
                : _profile.OutputFolder;

            _loaded = true;
            // Set after _loaded so the selection change builds the first list. The cast means the
            // box's entries follow the ExportSourceKind order.
            SourceBox.SelectedIndex = (int)ExportSourceKind.All;
            // Section parameter names are offered from the items the list build just produced.
            SectionBox.ItemsSource = _selection.GetParameterNames(_document, _items);
        }

        /// <summary>
        /// Trimmed text of the section box; an empty string when nothing is typed.
        /// </summary>
        private string SectionParameter => SectionBox.Text?.Trim() ?? string.Empty;

        /// <summary>The list of the chosen source, with sections, revisions and paper filled.</summary>
        private void Source_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_loaded) return;
            // Math.Max maps -1 (no selection) to index 0, so the cast always gets a valid index.
            var kind = (ExportSourceKind)Math.Max(0, SourceBox.SelectedIndex);
            PrintSetBox.IsEnabled = kind == ExportSourceKind.PrintSet;
            // Ids are only gathered for the Active, Selected and PrintSet sources. Active yields
            // nothing when the document has no active view.
            IEnumerable<ElementId> ids = kind switch
            {
                ExportSourceKind.Active => _document.ActiveView == null ? Array.Empty<ElementId>() : new[] { _document.ActiveView.Id },
                ExportSourceKind.Selected => _selection.GetSelectedIds(_uiDocument),
                ExportSourceKind.PrintSet => _selection.GetPrintSetIds(_document, PrintSetBox.SelectedItem as string),
                _ => Array.Empty<ElementId>()
            };
            // All takes the service's whole list in one call; every other kind turns only the
            // gathered ids into items.
            _items = kind == ExportSourceKind.All
                ? _selection.Collect(_document, SectionParameter)
                : _selection.CreateMissingItems(_document, ids, SectionParameter, new HashSet<ElementId>());
            // Metadata and paper sizes are filled into the same list in place before it is bound
            // to the grid.
            _selection.EnsureExportMetadata(_document, _items, SectionParameter);
            _selection.DetectPaperSizes(_document, _items);
            ItemsGrid.ItemsSource = _items;
            StatusText.Text = "В списке: " + _items.Count + ".";
        }

        private void ApplySection_Click(object sender, RoutedEventArgs e)
        {
            // Re-sections the current items with the typed parameter without rebuilding the list.
            // Refresh redraws the rows changed in place.
            _selection.ApplySections(_document, _items, SectionParameter);
            ItemsGrid.Items.Refresh();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e) => Tick(true);

        private void DeselectAll_Click(object sender, RoutedEventArgs e) => Tick(false);

        private void Tick(bool selected)
        {
            // Changes the items in place, so the grid is refreshed to show the new ticks.
            _items.ForEach(x => x.IsSelected = selected);
            ItemsGrid.Items.Refresh();
        }

        private void PdfSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings window edits the same _profile object, so its changes reach Export
            // without being copied.
            RevitDialog.Show(new PdfExportSettingsWindow(_profile), this);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // Opens at the folder currently typed in the box.
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Папка для выгрузки", InitialDirectory = FolderBox.Text };
            if (dialog.ShowDialog(this) == true)
                FolderBox.Text = dialog.FolderName;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var chosen = _items.Where(x => x.IsSelected).ToList();
            // With nothing ticked, a message is shown, the profile is left unchanged and the
            // window stays open.
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, "Отметьте листы или виды для выгрузки.", "ZALLAVEL.BIM", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The profile is updated before exporting, so these choices stay in it even when the
            // export throws.
            _profile.ExportPdf = PdfBox.IsChecked == true;
            _profile.ExportDwg = DwgBox.IsChecked == true;
            _profile.DwgSetupName = DwgSetupBox.SelectedItem as string;
            _profile.OutputFolder = FolderBox.Text?.Trim() ?? string.Empty;
            try
            {
                // Only InvalidOperationException is caught here; any other exception leaves the
                // click handler.
                Result = _export.Export(_document, chosen, _profile);
            }
            catch (InvalidOperationException ex)
            {
                // A missing format, folder or DWG setup: the window stays open to set it.
                MessageBox.Show(this, ex.Message, "ZALLAVEL.BIM", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Reached only after a successful export, so Result is always set when the dialog
            // returns true.
            DialogResult = true;
        }
    }
}
