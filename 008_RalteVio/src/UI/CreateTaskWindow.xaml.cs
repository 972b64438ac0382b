/*
 * The constructor fills the contact boxes from TaskCreatePreferencesStore and enables and ticks
 * the snapshot box only when the caller allows a snapshot. On load, a worker thread fetches the
 * catalog that fills the project and section lists. Picking a project switches the section list to
 * that project's sections, or back to the catalog's when the project has none. Create_Click checks
 * the title and hours, then sets Request, Project and Contacts, saves the contacts and closes with
 * DialogResult true. The caller then reads these properties and Files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI
{
    /// <summary>
    /// The fields of a new task, with the projects and sections of the server's catalog. On
    /// «Создать» it holds the request (without the model's context, which the command adds), the
    /// contacts (kept for the next task), whether to send a snapshot, and the files to attach.
    /// </summary>
    public partial class CreateTaskWindow : Window
    {
        private readonly TaskSubmissionService _service;
        private readonly TaskCreatePreferencesStore _preferences = new TaskCreatePreferencesStore();
        /// <summary>
        /// Holds the catalog's non-blank sections; it is the section list for projects without
        /// their own, and it stays empty if the catalog fails.
        /// </summary>
        private readonly List<string> _catalogSections = new List<string>();

        internal CreateTaskWindow(TaskSubmissionService service, bool canSnapshot)
        {
            InitializeComponent();
            _service = service;
            SnapshotBox.IsEnabled = canSnapshot;
            SnapshotBox.IsChecked = canSnapshot;
            var contacts = _preferences.Load();
            AnyDeskBox.Text = contacts.AnyDesk;
            DiscordBox.Text = contacts.Discord;
            WhatsAppBox.Text = contacts.WhatsApp;
            Loaded += async (_, _) => await LoadCatalogAsync();
        }

        /// <summary>
        /// Keeps an empty request until a successful Create_Click replaces it.
        /// </summary>
        internal TaskCreateRequest Request { get; private set; } = new TaskCreateRequest();

        /// <summary>The catalog's project, when one was picked rather than typed.</summary>
        internal TaskProjectOption? Project { get; private set; }

        internal TaskCreatePreferences Contacts { get; private set; } = new TaskCreatePreferences();

        internal bool IncludeSnapshot => SnapshotBox.IsChecked == true;

        /// <summary>
        /// Full paths of the attached files, filled by AddFiles_Click, with no path listed twice.
        /// </summary>
        internal List<string> Files { get; } = new List<string>();

        private async System.Threading.Tasks.Task LoadCatalogAsync()
        {
            try
            {
                var catalog = await System.Threading.Tasks.Task.Run(() => _service.GetCatalog());
                _catalogSections.AddRange((catalog.Sections ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)));
                // Only the projects of this Revit's year, as in «Статус задачи».
                ProjectBox.ItemsSource = (catalog.Projects ?? new List<TaskProjectOption>())
                    .Where(p => p != null && !string.IsNullOrWhiteSpace(p.DisplayName)
                        && RevitYear.Matches(RevitYear.FromProject(p), RevitYear.Current()))
                    .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // The section list is set after the project list, so it starts with all of the
                // catalog's sections.
                SectionBox.ItemsSource = _catalogSections;
            }
            catch (Exception ex)
            {
                // The catalog only fills the lists: the fields can still be typed.
                MessageText.Text = ApiErrorText.From(ex);
            }
        }

        private void Project_Changed(object sender, SelectionChangedEventArgs e)
        {
            var project = ProjectBox.SelectedItem as TaskProjectOption;
            // No selection (for example, a project name typed that is not in the list), a null
            // list or an empty list of sections all give back the catalog's sections.
            SectionBox.ItemsSource = project?.Sections?.Count > 0 ? project.Sections : _catalogSections;
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Прикрепить файлы к задаче",
                Filter = "Файлы|*.png;*.jpg;*.jpeg;*.webp;*.pdf;*.txt;*.docx|Все файлы|*.*",
                Multiselect = true
            };
            if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
            // Except drops paths that are already attached and repeats within one pick, comparing
            // the exact strings: a second pick of the same file adds nothing.
            Files.AddRange(dialog.FileNames.Except(Files));
            // The text shows only file names; Files keeps the full paths.
            FilesText.Text = string.Join(", ", Files.Select(Path.GetFileName));
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            string title = TitleBox.Text.Trim();
            // The title is trimmed first, so a title of only spaces is rejected too.
            if (title.Length == 0)
            {
                MessageText.Text = "Введите название задачи.";
                return;
            }
            // A comma becomes a point, so "1,5" reads as 1.5; NumberStyles.Float also accepts
            // "1e2" as 100, while empty or negative values are rejected.
            if (!double.TryParse(HoursBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double hours) || hours < 0)
            {
                MessageText.Text = "Плановые часы: введите число.";
                return;
            }

            // A project typed over the picked one counts as typed.
            Project = ProjectBox.SelectedItem is TaskProjectOption picked && picked.DisplayName == ProjectBox.Text ? picked : null;
            // The project is sent as the picked option's Name, which may differ from the
            // DisplayName shown, or else as the typed text. The due date is yyyy-MM-dd or null,
            // and Priority is null when no item is chosen.
            Request = new TaskCreateRequest
            {
                Title = title,
                Description = DescriptionBox.Text.Trim(),
                Project = Project?.Name ?? ProjectBox.Text.Trim(),
                Section = SectionBox.Text.Trim(),
                Subdivision = SubdivisionBox.Text.Trim(),
                TaskType = TaskTypeBox.Text.Trim(),
                Assignee = AssigneeBox.Text.Trim(),
                Reviewer = ReviewerBox.Text.Trim(),
                DueDate = DueDatePicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Priority = (PriorityBox.SelectedItem as ComboBoxItem)?.Content as string,
                Status = TaskSubmissionService.NewStatus,
                PlannedHours = hours,
                AcceptanceCriteria = AcceptanceBox.Text.Trim(),
                Checklist = ChecklistBox.Text.Trim()
            };
            Contacts = new TaskCreatePreferences
            {
                AnyDesk = AnyDeskBox.Text.Trim(),
                Discord = DiscordBox.Text.Trim(),
                WhatsApp = WhatsAppBox.Text.Trim()
            };
            // The contacts are saved on every successful create, before the dialog closes, so the
            // next task window starts with them.
            _preferences.Save(Contacts);
            DialogResult = true;
        }
    }
}
