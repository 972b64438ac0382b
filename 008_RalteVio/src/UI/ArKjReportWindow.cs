/*
 * Collects the inputs for an AR–KJ report run and starts it. The constructor builds the model
 * choices and the list of prepared analysis views, pre-selects the two models and fills the status
 * line. The select and clear handlers change IsSelected on the shared _views items. Run_Click
 * checks models, views and tolerance, asks for an output folder, packs an ArKjReportSettings and
 * hands everything to ArKjReportEngine.Run, whose progress callback writes StatusText. On success
 * Result holds the engine output and the dialog closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services.ArKjReport;

namespace RalteVio.UI;

public partial class ArKjReportWindow : Window
{
    private readonly Document _document;
    /// <summary>
    /// Both combo boxes use this one list as ItemsSource, so they can select the same instance;
    /// Run_Click rejects that case with SameModel.
    /// </summary>
    private readonly List<ArKjModelRef> _models;
    /// <summary>
    /// The select and clear handlers change these items in place; Run_Click and UpdateStatus read
    /// IsSelected back from them.
    /// </summary>
    private readonly List<ArKjAnalysisViewInfo> _views;

    /// <summary>
    /// Stays null until ArKjReportEngine.Run returns without throwing.
    /// </summary>
    public ArKjReportResult Result { get; private set; }

    public ArKjReportWindow(Document document, IList<RevitLinkInstance> links)
    {
        InitializeComponent();
        _document = document;
        _models = ArKjModelRoleService.BuildChoices(document, links);
        _views = ArKjAnalysisViewService.FindPreparedViews(document);
        ArModelBox.ItemsSource = _models;
        KjModelBox.ItemsSource = _models;
        ViewsList.ItemsSource = _views;

        // If auto-assignment fails, the first and second models are used; with a single model the
        // KJ box stays empty and Run_Click refuses to run.
        if (ArKjModelRoleService.TryAutoAssign(_models, out var ar, out var kj))
        {
            ArModelBox.SelectedItem = ar;
            KjModelBox.SelectedItem = kj;
        }
        else
        {
            ArModelBox.SelectedIndex = 0;
            if (_models.Count > 1)
            {
                KjModelBox.SelectedIndex = 1;
            }
        }

        // Called directly so PreviousPathBox starts enabled or disabled to match the initial state
        // of CompareBox; the handler ignores its arguments, so nulls are fine.
        CompareBox_Changed(null, null);
        UpdateStatus();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var v in _views)
        {
            v.IsSelected = true;
        }
        // Refresh makes the list re-read the flags changed on the existing items.
        ViewsList.Items.Refresh();
        UpdateStatus();
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var v in _views)
        {
            v.IsSelected = false;
        }
        ViewsList.Items.Refresh();
        UpdateStatus();
    }

    private void CompareBox_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers calls made before PreviousPathBox has been assigned.
        if (PreviousPathBox != null)
        {
            PreviousPathBox.IsEnabled = CompareBox.IsChecked == true;
        }
    }

    private void BrowsePrevious_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            Title = "Предыдущий отчёт АР–КЖ"
        };
        if (dlg.ShowDialog(this) == true)
        {
            PreviousPathBox.Text = dlg.FileName;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        // A null SelectedItem fails the type pattern, so an empty box lands here as well.
        if (ArModelBox.SelectedItem is not ArKjModelRef ar ||
            KjModelBox.SelectedItem is not ArKjModelRef kj)
        {
            MessageBox.Show(this, "Выберите модели АР и КЖ.", "Отчёт АР–КЖ");
            return;
        }

        if (ArKjModelRoleService.SameModel(ar, kj))
        {
            MessageBox.Show(this, "АР и КЖ не могут быть одной и той же моделью.", "Отчёт АР–КЖ");
            return;
        }

        var selected = _views.Where(v => v.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Выберите хотя бы один вид визуального анализа.", "Отчёт АР–КЖ");
            return;
        }

        // A comma is accepted as decimal separator: "2,5" becomes "2.5" and gives 2.5. Text that
        // does not parse falls back to 10 mm, and values below 1 are raised to 1, so "0,4" ends up
        // as 1.
        if (!double.TryParse(ToleranceBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var tol))
        {
            tol = 10;
        }
        if (tol < 1)
        {
            tol = 1;
        }

        string output;
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog
               {
                   Description = "Папка для отчёта АР–КЖ и скриншотов"
               })
        {
            // Cancelling the folder dialog returns with the window still open and nothing run.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            output = dialog.SelectedPath;
        }

        var settings = new ArKjReportSettings
        {
            ToleranceMm = tol,
            OutputFolder = output,
            ComparePrevious = CompareBox.IsChecked == true,
            PreviousReportPath = PreviousPathBox.Text,
            HostTitle = _document.Title,
            ArModelName = ar.DisplayName,
            KjModelName = kj.DisplayName,
            ProjectPath = _document.PathName,
            RevitVersion = _document.Application.VersionNumber
        };

        // The button is disabled because DoEvents in the progress callback pumps messages while
        // the engine runs, and a second click could otherwise start a second run.
        RunButton.IsEnabled = false;
        try
        {
            Result = ArKjReportEngine.Run(
                _document,
                selected,
                ar,
                kj,
                settings,
                text =>
                {
                    StatusText.Text = text;
                    // The engine runs on the UI thread, so DoEvents is what lets the new status
                    // text paint between steps.
                    System.Windows.Forms.Application.DoEvents();
                });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Отчёт АР–КЖ");
            // After a failure the button is enabled again so the user can retry with other inputs;
            // the window stays open.
            RunButton.IsEnabled = true;
            return;
        }

        var summary =
            $"Замечаний: {Result.IssueCount}\n" +
            $"Новых: {Result.NewCount}\n" +
            $"Исправлено: {Result.FixedCount}\n" +
            Result.ExcelPath;
        var open = MessageBox.Show(this, summary + "\n\nОткрыть отчёт?", "Отчёт АР–КЖ", MessageBoxButton.YesNo);
        // The shell opens the workbook with whatever application handles .xlsx; a missing file is
        // skipped without a message.
        if (open == MessageBoxResult.Yes && File.Exists(Result.ExcelPath))
        {
            Process.Start(new ProcessStartInfo(Result.ExcelPath) { UseShellExecute = true });
        }

        // Set whether or not the user chose to open the report; this closes the modal dialog as a
        // success.
        DialogResult = true;
    }

    private void UpdateStatus()
    {
        // With no views found, a fixed hint replaces the "selected of total" count.
        StatusText.Text = _views.Count == 0
            ? "Виды «Визуальный анализ АР-КЖ_*» не найдены."
            : $"Найдено видов: {_views.Count(v => v.IsSelected)} из {_views.Count}";
    }
}
