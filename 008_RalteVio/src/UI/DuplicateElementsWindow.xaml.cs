using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Commands;
using RalteVio.Model;

namespace RalteVio.UI
{
    /// <summary>
    /// The duplicates found on the active view, one row per later copy; the three actions act on
    /// the later copies of every row, never on the originals.
    /// </summary>
    public partial class DuplicateElementsWindow : Window
    {
        private readonly UIDocument _uiDocument;
        private readonly View _view;
        private List<DuplicateElementRow> _rows;

        public DuplicateElementsWindow(UIDocument uiDocument, View view, IEnumerable<DuplicateElementRow> rows)
        {
            _uiDocument = uiDocument ?? throw new ArgumentNullException(nameof(uiDocument));
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _rows = (rows ?? Enumerable.Empty<DuplicateElementRow>()).ToList();
            InitializeComponent();
            ShowRows();
        }

        private void ShowRows()
        {
            RowsGrid.ItemsSource = _rows;
            SummaryText.Text = "Вид «" + _view.Name + "»: найдено дубликатов — " + _rows.Count + ". Оригинал — элемент с меньшим ID.";
            // Once the copies are deleted nothing is left to act on.
            SelectButton.IsEnabled = IsolateButton.IsEnabled = DeleteButton.IsEnabled = _rows.Count > 0;
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            Run(() => "Выбрано дубликатов: " + DuplicateElementsCommand.SelectLaterCopies(_uiDocument, _rows) + ".");
        }

        private void Isolate_Click(object sender, RoutedEventArgs e)
        {
            Run(() => "Временно изолировано на виде: " + DuplicateElementsCommand.IsolateLaterCopies(_uiDocument.Document, _view, _rows) + ".");
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                int deleted = DuplicateElementsCommand.DeleteLaterCopies(_uiDocument.Document, _rows);
                _rows = new List<DuplicateElementRow>();
                ShowRows();
                return "Удалено дубликатов: " + deleted + ".";
            });
        }

        /// <summary>A failed action is reported in the status line and leaves the window open.</summary>
        private void Run(Func<string> action)
        {
            try
            {
                StatusText.Text = action();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Ошибка: " + ex.Message;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
