/*
 * Lists the user's tasks from a service in a Revit-hosted window and shows the selected task's
 * details plus a chat-like timeline of comments, status changes and attachments. ReloadAsync fills
 * _allTasks and _catalogProjects, RebuildFilters refills the status and project combos, and
 * ApplyFilters puts the filtered, sorted list into TasksList. Selecting a row fires
 * TasksList_SelectionChanged, which fills the header and calls LoadTimelineAsync. Comment, attach
 * and rework actions call the service and then RefreshSelectedAsync, while the view and element
 * buttons go through RunInModel against the UIDocument. Service calls run inside Task.Run and
 * their results are applied back on the UI thread after each await, with _selected as the one task
 * that every action reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalteVio.Model;
using RalteVio.Services;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace RalteVio.UI
{
    public partial class TaskStatusWindow : Window
    {
        /// <summary>
        /// One service instance serves every call in the window, including those made from Task.Run
        /// worker lambdas.
        /// </summary>
        private readonly TaskSubmissionService _service = new TaskSubmissionService();
        /// <summary>
        /// May be null, so every path that touches the model checks _uiDocument?.Document first,
        /// either directly or through RunInModel.
        /// </summary>
        private readonly global::Autodesk.Revit.UI.UIDocument _uiDocument;
        /// <summary>
        /// Frozen brushes are read-only, so one instance can be shared by every ChatEntry that
        /// binds to it.
        /// </summary>
        private readonly Brush _teamBubble = FrozenBrush("#EEF1EF");
        private readonly Brush _mineBubble = FrozenBrush("#E7EBE8");
        /// <summary>
        /// Holds only plugin-created tasks from the last load. Filtering never removes entries from
        /// it; RefreshSelectedAsync only swaps single entries in place.
        /// </summary>
        private readonly List<TaskStatusItem> _allTasks = new List<TaskStatusItem>();
        /// <summary>
        /// Catalog projects feed the project filter and FindCatalogProject. The list stays empty
        /// when the catalog call fails, and both then work from task data alone.
        /// </summary>
        private readonly List<TaskProjectOption> _catalogProjects = new List<TaskProjectOption>();
        /// <summary>
        /// Attachments with these extensions are opened with their default program. Any other
        /// extension is only revealed in Explorer.
        /// </summary>
        private static readonly string[] ViewerExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".pdf", ".txt", ".docx" };
        /// <summary>
        /// The task whose header and timeline are shown. It is set by selection changes and cleared
        /// by ClearDetail, and every action takes its Id.
        /// </summary>
        private TaskStatusItem _selected;
        /// <summary>
        /// Compared with comment authors to right-align the user's own messages. It is read again
        /// on each reload.
        /// </summary>
        private string _currentUserLabel = "";

        public TaskStatusWindow(global::Autodesk.Revit.UI.UIDocument uiDocument)
        {
            InitializeComponent();
            _uiDocument = uiDocument;
            _currentUserLabel = _service.CurrentUserLabel;
            // Loading waits for Loaded so that the named controls exist. ReloadAsync catches its
            // own exceptions, so this async lambda does not throw.
            Loaded += async (_, _) => await ReloadAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        /// <summary>
        /// Reloads everything: it fetches tasks, then the catalog, rebuilds filters, applies them
        /// and restores the previous selection when that task is still visible.
        /// </summary>
        private async Task ReloadAsync()
        {
            ShowInfo("Загружаем заявки…");
            try
            {
                _currentUserLabel = _service.CurrentUserLabel;
                // Captured before the list is replaced so the same task can be reselected. With
                // nothing selected, 0 is kept and the first visible task is chosen instead.
                int keepId = _selected?.Id ?? 0;
                var items = await global::System.Threading.Tasks.Task.Run(() => _service.ListMyTasks());
                _allTasks.Clear();
                // A null result counts as an empty list. Null entries and tasks not flagged
                // IsFromPlugin are dropped here, once, for every later filter.
                _allTasks.AddRange((items ?? new List<TaskStatusItem>()).Where(item => item != null && item.IsFromPlugin));
                // Must finish before RebuildFilters and ApplyFilters, because project options and
                // the Revit-year match both read _catalogProjects.
                await LoadCatalogProjectsAsync();
                RebuildFilters();
                ApplyFilters();
                var visible = VisibleTasks().ToList();
                // An empty _allTasks means the service returned nothing usable, while an empty
                // visible list means only the filters hid everything, so the messages differ.
                if (_allTasks.Count == 0)
                {
                    ShowInfo("Заявок из ZALLAVEL.BIM пока нет.");
                    ClearDetail();
                    return;
                }
                if (visible.Count == 0)
                {
                    string currentYear = RevitYear.Current();
                    // When the current year is known the message names it. For example, a year of
                    // "2024" gives "Нет заявок для Revit 2024.".
                    ShowInfo(string.IsNullOrWhiteSpace(currentYear)
                        ? "Нет заявок по текущим фильтрам."
                        : "Нет заявок для Revit " + currentYear + ".");
                    ClearDetail();
                    return;
                }
                ShowInfo("");
                // ApplyFilters has already picked a row. This assignment fires SelectionChanged
                // again only when it picks a different item, and that event loads the timeline.
                var selected = visible.FirstOrDefault(item => item.Id == keepId) ?? visible[0];
                TasksList.SelectedItem = selected;
            }
            catch (Exception ex)
            {
                // The error path clears the list and shows the error instead of leaving stale
                // tasks on screen.
                await HandleLoadErrorAsync(ex);
            }
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // Recomputes the visible list from the tasks already loaded, without calling the
            // service.
            ApplyFilters();
        }

        /// <summary>
        /// Loads the project catalog. A failure is swallowed so that a catalog problem never blocks
        /// the task list.
        /// </summary>
        private async Task LoadCatalogProjectsAsync()
        {
            try
            {
                var catalog = await global::System.Threading.Tasks.Task.Run(() => _service.GetCatalog());
                _catalogProjects.Clear();
                // A null catalog or project list becomes empty. Projects without a display name
                // are skipped because they could not be shown as filter labels.
                _catalogProjects.AddRange((catalog?.Projects ?? new List<TaskProjectOption>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DisplayName)));
            }
            catch
            {
                // В окне задач каталог вспомогательный. Сами задачи уже загружены.
            }
        }

        /// <summary>
        /// The current selections are read before the item sources are replaced, because replacing
        /// ItemsSource drops the selection. SelectFilter then restores each one by value, or falls
        /// back to the first entry if the value is gone.
        /// </summary>
        private void RebuildFilters()
        {
            string status = SelectedFilter(StatusFilterBox);
            string project = SelectedFilter(ProjectFilterBox);

            // Statuses come only from tasks that match the current Revit year, so statuses seen
            // only in other years never appear as options.
            StatusFilterBox.ItemsSource = BuildFilter("Все статусы",
                CurrentRevitTasks().Select(item => item.Status));
            ProjectFilterBox.ItemsSource = BuildProjectFilter();

            SelectFilter(StatusFilterBox, status);
            SelectFilter(ProjectFilterBox, project);
        }

        /// <summary>
        /// Builds the project options: "all" first, then catalog projects for the current Revit
        /// year sorted by name, then any task ProjectHeading or Project strings not already
        /// present. The case-insensitive set merges "Tower A" from the catalog and "tower a" from a
        /// task into one entry, and the catalog entry wins because it is added first.
        /// </summary>
        private List<FilterOption> BuildProjectFilter()
        {
            var result = new List<FilterOption>
            {
                new FilterOption { Label = "Все проекты", Value = "" }
            };
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            // Keeps only catalog projects whose year, as given by RevitYear.FromProject, passes
            // RevitYear.Matches against the current year.
            foreach (var project in _catalogProjects
                .Where(project => RevitYear.Matches(RevitYear.FromProject(project), RevitYear.Current()))
                .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                string label = project.DisplayName;
                // HashSet.Add returns false for a label already seen, so each label is added once.
                if (string.IsNullOrWhiteSpace(label) || !seen.Add(label)) continue;
                // Code and Name are kept so that MatchesProject can also match tasks that name the
                // project by code or full name rather than by display label.
                result.Add(new FilterOption { Label = label, Value = label, Code = project.Code, Name = project.Name });
            }

            // Heading values are enumerated before Project values. Each is added only if no
            // catalog or earlier task value has the same text.
            foreach (string value in CurrentRevitTasks().Select(item => item.ProjectHeading)
                .Concat(CurrentRevitTasks().Select(item => item.Project))
                .Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                if (!seen.Add(value)) continue;
                result.Add(new FilterOption { Label = value, Value = value });
            }

            return result;
        }

        /// <summary>
        /// Builds "all" plus the distinct non-blank values, sorted with the default comparer.
        /// Values "Done", "done", "" and "New" give "all", "Done" and "New"; Distinct keeps the
        /// first spelling it meets.
        /// </summary>
        private static List<FilterOption> BuildFilter(string allLabel, IEnumerable<string> values)
        {
            var result = new List<FilterOption> { new FilterOption { Label = allLabel, Value = "" } };
            result.AddRange(values
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value)
                .Select(value => new FilterOption { Label = value, Value = value }));
            return result;
        }

        private static string SelectedFilter(ComboBox box)
        {
            // Returns "" when the box is null or nothing is selected, and callers treat "" as no
            // filter.
            return (box?.SelectedItem as FilterOption)?.Value ?? "";
        }

        /// <summary>
        /// Selects the option whose Value equals value, ignoring case, or else the first option.
        /// The builders always put the "all" option first, so the fallback clears that filter.
        /// </summary>
        private static void SelectFilter(ComboBox box, string value)
        {
            var items = box?.ItemsSource as IEnumerable<FilterOption>;
            if (items == null) return;
            box.SelectedItem = items.FirstOrDefault(item =>
                string.Equals(item.Value, value, StringComparison.CurrentCultureIgnoreCase))
                ?? items.FirstOrDefault();
        }

        /// <summary>
        /// A task matches when its Project or ProjectHeading contains the selected value. Failing
        /// that, the code, name and label of the option currently selected in ProjectFilterBox are
        /// tried. For example, with option Code "TA-01", a task whose Project is "TA-01 stage 2"
        /// matches.
        /// </summary>
        private bool MatchesProject(TaskStatusItem item, string selected)
        {
            // A null task or a blank selection means no project filter applies.
            if (item == null || string.IsNullOrWhiteSpace(selected)) return true;
            if (ContainsIgnore(item.Project, selected) || ContainsIgnore(item.ProjectHeading, selected))
                return true;

            var option = ProjectFilterBox?.SelectedItem as FilterOption;
            if (option == null) return false;

            return ContainsIgnore(item.Project, option.Code) ||
                ContainsIgnore(item.ProjectHeading, option.Code) ||
                ContainsIgnore(item.Project, option.Name) ||
                ContainsIgnore(item.ProjectHeading, option.Name) ||
                ContainsIgnore(item.Project, option.Label) ||
                ContainsIgnore(item.ProjectHeading, option.Label);
        }

        private static bool ContainsIgnore(string value, string part)
        {
            // Blank parts are rejected because IndexOf with an empty string returns 0. Without
            // this check, an option with no Code or Name would match every task.
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(part)) return false;
            return value.IndexOf(part, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private IEnumerable<TaskStatusItem> CurrentRevitTasks()
        {
            string year = RevitYear.Current();
            // The current year is read once per call and then compared against each task.
            return _allTasks.Where(item => item.IsFromPlugin && MatchesCurrentRevit(item, year));
        }

        /// <summary>
        /// A blank current year lets every task through. A task with no detectable year is shown
        /// under any version; otherwise the years must be equal as exact ordinal strings.
        /// </summary>
        private bool MatchesCurrentRevit(TaskStatusItem item, string currentYear)
        {
            if (string.IsNullOrWhiteSpace(currentYear)) return true;
            var project = FindCatalogProject(item);
            string year = RevitYear.FromTask(item, project);
            return string.IsNullOrWhiteSpace(year) || string.Equals(year, currentYear, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the first catalog project whose Name or Code appears inside the task's Project
        /// or ProjectHeading, so catalog order decides which project wins when several match.
        /// </summary>
        private TaskProjectOption FindCatalogProject(TaskStatusItem item)
        {
            if (item == null) return null;
            return _catalogProjects.FirstOrDefault(project =>
                ContainsIgnore(item.Project, project.Name) ||
                ContainsIgnore(item.Project, project.Code) ||
                ContainsIgnore(item.ProjectHeading, project.Name) ||
                ContainsIgnore(item.ProjectHeading, project.Code) ||
                string.Equals(item.Project, project.Name, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(item.Project, project.Code, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Applies the status, project and search filters to the current-year tasks. The order is
        /// overdue first, then lower PriorityRank, then newer SortTime, then higher Id. The result
        /// is a lazy query, so the search text and filter values are captured when this method runs
        /// and the items are enumerated only when callers call ToList.
        /// </summary>
        private IEnumerable<TaskStatusItem> VisibleTasks()
        {
            string query = (SearchBox?.Text ?? "").Trim();
            string status = SelectedFilter(StatusFilterBox);
            string project = SelectedFilter(ProjectFilterBox);

            return CurrentRevitTasks()
                .Where(item =>
                {
                    // The status must match a whole value, ignoring case, while the project filter
                    // uses substring matching through MatchesProject.
                    if (!string.IsNullOrWhiteSpace(status) &&
                        !string.Equals(item.Status, status, StringComparison.CurrentCultureIgnoreCase))
                        return false;
                    if (!string.IsNullOrWhiteSpace(project) && !MatchesProject(item, project))
                        return false;
                    if (string.IsNullOrWhiteSpace(query)) return true;
                    // The fields are joined with spaces and searched as one string. "#42" finds
                    // task 42, but "#4" also finds 42 and 407, and a query such as "Tower New" can
                    // span Project and Status.
                    string haystack = string.Join(" ",
                        item.Title,
                        "#" + item.Id,
                        item.Project,
                        item.Section,
                        item.Status);
                    return haystack.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
                })
                .OrderByDescending(item => item.IsOverdue)
                .ThenBy(item => item.PriorityRank)
                .ThenByDescending(item => item.SortTime)
                .ThenByDescending(item => item.Id);
        }

        /// <summary>
        /// Rebuilds the list and keeps the same task selected when it is still visible. The kept id
        /// comes from the list selection first and then from _selected. With an empty list,
        /// SelectedItem becomes null and the selection handler clears the detail pane.
        /// </summary>
        private void ApplyFilters()
        {
            int keepId = (TasksList.SelectedItem as TaskStatusItem)?.Id ?? _selected?.Id ?? 0;
            var visible = VisibleTasks().ToList();
            TasksList.ItemsSource = visible;
            var selected = visible.FirstOrDefault(item => item.Id == keepId) ?? visible.FirstOrDefault();
            TasksList.SelectedItem = selected;
        }

        /// <summary>
        /// Runs for every selection change, including the ones made in code by ApplyFilters and
        /// ReloadAsync.
        /// </summary>
        private async void TasksList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selected = TasksList.SelectedItem as TaskStatusItem;
            if (_selected == null)
            {
                ClearDetail();
                return;
            }
            ApplyTaskHeader(_selected);
            // Input controls are enabled only while a task is selected; ClearDetail turns them off
            // again.
            CommentBox.IsEnabled = true;
            SendButton.IsEnabled = true;
            AttachButton.IsEnabled = true;
            await LoadTimelineAsync();
        }

        /// <summary>
        /// Fetches comments, attachments and history one after another on worker threads and binds
        /// them as one feed.
        /// </summary>
        private async Task LoadTimelineAsync()
        {
            if (_selected == null) return;
            ShowInfo("Загружаем переписку…");
            try
            {
                // The id is captured before any await because the user may select another task
                // while the calls run.
                int taskId = _selected.Id;
                // A failure here goes to the outer catch, which clears the chat and shows the
                // error.
                var comments = await global::System.Threading.Tasks.Task.Run(() => _service.ListComments(taskId));
                var attachments = new List<TaskAttachmentItem>();
                var history = new List<TaskHistoryItem>();
                // Attachment or history failures leave empty lists, so comments still show. If
                // attachments load and history then fails, the attachments are kept.
                try
                {
                    attachments = await global::System.Threading.Tasks.Task.Run(() => _service.ListAttachments(taskId));
                    history = await global::System.Threading.Tasks.Task.Run(() => _service.ListHistory(taskId));
                }
                catch
                {
                    // История/вложения — досборка переписки; сами фейлы не мешают посмотреть комментарии.
                }
                // Drops the result if the selection changed during the awaits, so an older task's
                // timeline cannot overwrite the one now shown.
                if (_selected == null || _selected.Id != taskId) return;
                BindTimeline(comments, attachments, history);
                ShowInfo("");
            }
            catch (Exception ex)
            {
                ChatList.ItemsSource = null;
                ChatEmpty.Visibility = Visibility.Visible;
                ShowError(ex);
            }
        }

        /// <summary>
        /// Sends the trimmed comment text. The box is cleared only after the service call succeeds,
        /// so the text survives a failure.
        /// </summary>
        private async void SendComment_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            string text = (CommentBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowErrorText("Введите текст комментария.");
                return;
            }
            try
            {
                ShowInfo("Отправляем комментарий…");
                // The lambda reads _selected when the worker runs, not when the click began.
                await global::System.Threading.Tasks.Task.Run(() => _service.AddComment(_selected.Id, text));
                CommentBox.Text = "";
                await RefreshSelectedAsync("Комментарий отправлен.");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Uploads the chosen files one by one inside a single worker task. If one upload throws,
        /// the files before it are already stored, the rest are skipped and the error is shown.
        /// </summary>
        private async void Attach_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            var dialog = new OpenFileDialog
            {
                Title = "Прикрепить файл к задаче",
                Filter = "Файлы|*.png;*.jpg;*.jpeg;*.webp;*.pdf;*.txt;*.docx|Все файлы|*.*",
                Multiselect = true
            };
            // ShowDialog returns bool?, and both null and false are treated as a cancel.
            if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
            try
            {
                ShowInfo("Загружаем файлы…");
                var paths = dialog.FileNames;
                // The id is copied before the await so that every file goes to the task selected
                // when the dialog closed.
                int taskId = _selected.Id;
                await global::System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (string path in paths)
                        _service.UploadAttachment(taskId, path);
                });
                await RefreshSelectedAsync("Файлы добавлены.");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Sends the task back for rework after the user confirms. Any text in the comment box
        /// becomes the reason, and a fixed reason is used when the box is blank.
        /// </summary>
        private async void Rework_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            string reason = (CommentBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(reason))
                reason = "Возврат на доработку из Revit";
            var confirm = MessageBox.Show(this,
                "Вернуть задачу #" + _selected.Id + " в статус «НА ДОРАБОТКЕ»?",
                "На доработку",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;
            try
            {
                ShowInfo("Меняем статус…");
                // A separate local is handed to the worker lambda as the reason.
                string finalReason = reason;
                await global::System.Threading.Tasks.Task.Run(() => _service.ReturnToRework(_selected.Id, finalReason));
                CommentBox.Text = "";
                await RefreshSelectedAsync("Статус изменён на «НА ДОРАБОТКЕ».");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Reloads the timeline, then fetches the task again so that status and header reflect the
        /// change. The fresh object replaces the old entry in _allTasks, so filters and list rows
        /// see the new status. For example, after a rework a task can drop out of the current
        /// status filter.
        /// </summary>
        private async Task RefreshSelectedAsync(string successMessage)
        {
            await LoadTimelineAsync();
            var refreshed = await global::System.Threading.Tasks.Task.Run(() => _service.GetTask(_selected.Id));
            if (refreshed != null)
            {
                int index = _allTasks.FindIndex(item => item.Id == refreshed.Id);
                if (index >= 0) _allTasks[index] = refreshed;
                _selected = refreshed;
                ApplyTaskHeader(refreshed);
                ApplyFilters();
                TasksList.SelectedItem = _allTasks.FirstOrDefault(item => item.Id == refreshed.Id);
            }
            // Sets the message line directly after the refresh, because the timeline load has just
            // cleared it through ShowInfo("").
            MessageText.Foreground = System.Windows.Media.Brushes.DimGray;
            MessageText.Text = successMessage;
            SignInButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the detail header from the task and switches sections on or off according to the
        /// task's flags.
        /// </summary>
        private void ApplyTaskHeader(TaskStatusItem task)
        {
            DetailTitle.Text = string.IsNullOrWhiteSpace(task.Title) ? "Без названия" : task.Title.Trim();
            DetailMeta.Text = "#" + task.Id;
            ProjectText.Text = task.ProjectHeading;
            SectionLevelText.Text = task.SectionLevelLine;
            DueText.Text = "Дедлайн: " + task.DueDisplay;
            PriorityText.Text = "Приоритет: " + (string.IsNullOrWhiteSpace(task.Priority) ? "—" : task.Priority.Trim());
            AssigneeText.Text = "Исполнитель: " + task.AssigneeDisplay;
            if (task.HasRelatedView)
            {
                RelatedViewText.Text = "Связанный вид: " + task.RelatedViewName;
                RelatedViewText.Visibility = Visibility.Visible;
            }
            else
            {
                RelatedViewText.Text = "";
                RelatedViewText.Visibility = Visibility.Collapsed;
            }
            if (task.HasRevitElements)
            {
                // Picks the Russian plural form for the count: 1 gives "1 элемент Revit", 3 gives
                // "3 элемента Revit" and 11 gives "11 элементов Revit".
                ElementsCountText.Text = RussianCount(task.RevitElementCount,
                    "элемент Revit", "элемента Revit", "элементов Revit");
                ElementsCountText.Visibility = Visibility.Visible;
            }
            else
            {
                ElementsCountText.Text = "";
                ElementsCountText.Visibility = Visibility.Collapsed;
            }
            // The Revit actions panel appears only with an open model and something to act on.
            // Each button inside it then follows its own task flag.
            bool showActions = _uiDocument?.Document != null && (task.HasRelatedView || task.HasRevitElements);
            RevitActionsPanel.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
            OpenViewButton.Visibility = task.HasRelatedView ? Visibility.Visible : Visibility.Collapsed;
            ShowElementsButton.Visibility = task.HasRevitElements ? Visibility.Visible : Visibility.Collapsed;
            SelectElementsButton.Visibility = task.HasRevitElements ? Visibility.Visible : Visibility.Collapsed;

            ApplyStatusBadge(task.Status);
            // Rework is offered only for statuses that TaskStatusItem.IsCompletedStatus accepts.
            ReworkButton.Visibility = TaskStatusItem.IsCompletedStatus(task.Status)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Asks Revit to switch to the task's related view, found by name. A missing view raises an
        /// error that RunInModel shows.
        /// </summary>
        private void OpenView_Click(object sender, RoutedEventArgs e)
        {
            RunInModel(() =>
            {
                var view = FindView(_selected?.RelatedViewName);
                if (view == null) throw new InvalidOperationException("Вид не найден в этой модели.");
                _uiDocument.RequestViewChange(view);
            });
        }

        /// <summary>
        /// Switches to the related view first when it exists, then asks Revit to show the task's
        /// elements. If no element resolves in this model, the action fails.
        /// </summary>
        private void ShowElements_Click(object sender, RoutedEventArgs e)
        {
            RunInModel(() =>
            {
                var ids = ResolveElementIds();
                if (ids.Count == 0) throw new InvalidOperationException("Элементы не найдены в этой модели.");
                var view = FindView(_selected?.RelatedViewName);
                if (view != null) _uiDocument.RequestViewChange(view);
                _uiDocument.ShowElements(ids);
            });
        }

        /// <summary>
        /// Replaces the current Revit selection with the task's elements and brings them into view.
        /// </summary>
        private void SelectInModel_Click(object sender, RoutedEventArgs e)
        {
            RunInModel(() =>
            {
                var ids = ResolveElementIds();
                if (ids.Count == 0) throw new InvalidOperationException("Элементы не найдены в этой модели.");
                _uiDocument.Selection.SetElementIds(ids);
                _uiDocument.ShowElements(ids);
            });
        }

        /// <summary>
        /// Hides the window while the action runs so the model is visible. The finally block shows
        /// and activates it again even when the action throws; errors go to the message line.
        /// </summary>
        private void RunInModel(Action action)
        {
            // Both checks are needed because every action reads _uiDocument.Document and
            // _selected.
            if (_uiDocument?.Document == null || _selected == null)
            {
                ShowErrorText("Нет активной модели Revit.");
                return;
            }
            Hide();
            try
            {
                action();
                ShowInfo("");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Resolves the task's elements in the open document. Unique ids are tried first, and
        /// numeric ids are used only when no unique id resolved. For example, if one of three
        /// unique ids is found, the result holds one id and the numeric list is ignored.
        /// </summary>
        private List<global::Autodesk.Revit.DB.ElementId> ResolveElementIds()
        {
            var result = new List<global::Autodesk.Revit.DB.ElementId>();
            var doc = _uiDocument.Document;
            foreach (string uniqueId in _selected.RevitUniqueIds)
            {
                var element = doc.GetElement(uniqueId);
                if (element != null) result.Add(element.Id);
            }
            if (result.Count > 0) return result;
            foreach (long id in _selected.RevitElementIds)
            {
                var element = doc.GetElement(RevitElementId.FromLong(id));
                if (element != null) result.Add(element.Id);
            }
            return result;
        }

        /// <summary>
        /// Returns the first non-template view whose name equals the given name, ignoring case, or
        /// null for a blank name or a missing document.
        /// </summary>
        private global::Autodesk.Revit.DB.View FindView(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (_uiDocument?.Document == null) return null;
            return new global::Autodesk.Revit.DB.FilteredElementCollector(_uiDocument.Document)
                .OfClass(typeof(global::Autodesk.Revit.DB.View))
                .Cast<global::Autodesk.Revit.DB.View>()
                .FirstOrDefault(item => !item.IsTemplate &&
                    string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Colours the status badge through StatusPalette and shows "—" for a blank status.
        /// </summary>
        private void ApplyStatusBadge(string status)
        {
            DetailStatusBadge.Visibility = Visibility.Visible;
            DetailStatusBadge.Background = StatusPalette.Background(status);
            DetailStatusBadge.BorderBrush = StatusPalette.Border(status);
            DetailStatusBadge.BorderThickness = new Thickness(1);
            DetailStatusBadgeText.Text = string.IsNullOrWhiteSpace(status) ? "—" : status.Trim();
            DetailStatusBadgeText.Foreground = StatusPalette.Foreground(status);
        }

        /// <summary>
        /// Merges comments, status-change history and attachments into one feed ordered by time,
        /// with each source's Id breaking ties. Unparsable times become DateTime.MinValue and so
        /// sort to the top. The view scrolls to the end so the newest entry is visible.
        /// </summary>
        private void BindTimeline(
            IEnumerable<TaskCommentItem> comments,
            IEnumerable<TaskAttachmentItem> attachments,
            IEnumerable<TaskHistoryItem> history)
        {
            var feed = new List<ChatEntry>();
            foreach (var comment in comments ?? Enumerable.Empty<TaskCommentItem>())
                feed.Add(FromComment(comment));
            foreach (var entry in history ?? Enumerable.Empty<TaskHistoryItem>())
                if (entry.IsStatusChange) feed.Add(FromHistory(entry));
            foreach (var attachment in attachments ?? Enumerable.Empty<TaskAttachmentItem>())
                feed.Add(FromAttachment(attachment));
            var ordered = feed.OrderBy(item => item.When).ThenBy(item => item.Sort).ToList();
            ChatList.ItemsSource = ordered;
            ChatEmpty.Visibility = ordered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (ordered.Count > 0) ChatScroll.ScrollToEnd();
        }

        /// <summary>
        /// System comments are never treated as the user's own. Own comments are right-aligned with
        /// their own bubble brush, and all others sit on the left.
        /// </summary>
        private ChatEntry FromComment(TaskCommentItem comment)
        {
            bool system = IsSystemComment(comment);
            bool mine = !system && IsMyComment(comment);
            return new ChatEntry
            {
                When = ParseWhen(comment.CreatedAt),
                Sort = comment.Id,
                IsSystem = system,
                Meta = system ? (comment.Author ?? "—") + " перевёл задачу" : (comment.Author ?? "—"),
                Text = comment.Text ?? "",
                Time = FormatWhen(comment.CreatedAt),
                Alignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                BubbleBrush = mine ? _mineBubble : _teamBubble
            };
        }

        /// <summary>
        /// Shows a status change as old → new, with blanks shown as "—". For example, "Новая" and
        /// "" give "Новая → —".
        /// </summary>
        private static ChatEntry FromHistory(TaskHistoryItem item)
        {
            string oldValue = string.IsNullOrWhiteSpace(item.OldValue) ? "—" : item.OldValue.Trim();
            string newValue = string.IsNullOrWhiteSpace(item.NewValue) ? "—" : item.NewValue.Trim();
            return new ChatEntry
            {
                When = ParseWhen(item.CreatedAt),
                Sort = item.Id,
                IsSystem = true,
                Meta = (item.UserName ?? "—") + " перевёл задачу",
                Text = oldValue + " → " + newValue,
                Time = FormatWhen(item.CreatedAt)
            };
        }

        /// <summary>
        /// Image attachments are downloaded while the feed is built and show only the picture.
        /// Other attachments show their name as text.
        /// </summary>
        private ChatEntry FromAttachment(TaskAttachmentItem attachment)
        {
            ImageSource image = null;
            if (attachment.IsImage) image = LoadAttachmentImage(attachment.Id);
            return new ChatEntry
            {
                When = ParseWhen(attachment.CreatedAt),
                Sort = attachment.Id,
                Meta = "Вложение · " + FormatWhen(attachment.CreatedAt),
                Text = attachment.IsImage ? "" : attachment.DisplayName,
                FileName = attachment.DisplayName,
                AttachmentId = attachment.Id,
                HasFile = true,
                Image = image,
                Alignment = HorizontalAlignment.Left,
                BubbleBrush = _teamBubble
            };
        }

        /// <summary>
        /// OnLoad caching makes EndInit read the whole stream, so the stream can be disposed right
        /// after. Freeze makes the bitmap read-only and shareable. Any failure returns null, and
        /// ImageVisibility then hides the picture.
        /// </summary>
        private ImageSource LoadAttachmentImage(int attachmentId)
        {
            try
            {
                byte[] bytes = _service.DownloadAttachment(attachmentId);
                var image = new BitmapImage();
                using (var stream = new MemoryStream(bytes))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        private void OpenAttachment_Click(object sender, RoutedEventArgs e)
        {
            // Expects the clicked element's Tag to be the ChatEntry. A missing entry or an id of 0
            // or less does nothing.
            var item = (sender as FrameworkElement)?.Tag as ChatEntry;
            if (item == null || item.AttachmentId <= 0) return;
            try
            {
                byte[] bytes = _service.DownloadAttachment(item.AttachmentId);
                string ext = Path.GetExtension(item.FileName ?? "");
                if (string.IsNullOrWhiteSpace(ext)) ext = ".bin";
                // The temp file is named after the attachment id, so reopening the same attachment
                // overwrites the earlier copy. For example, attachment 17 named "plan.dwg" is
                // written with the extension ".dwg", which is not in ViewerExtensions, so it is
                // revealed in Explorer.
                string path = Path.Combine(Path.GetTempPath(), "zallavel-task-" + item.AttachmentId + ext);
                File.WriteAllBytes(path, bytes);
                if (ViewerExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                else
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + path + "\"",
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private static bool IsSystemComment(TaskCommentItem comment)
        {
            // A comment counts as a system entry when its lower-cased type contains either the
            // "систем" or the "статус" stem.
            string type = (comment?.CommentType ?? "").ToLowerInvariant();
            return type.Contains("систем") || type.Contains("статус");
        }

        private bool IsMyComment(TaskCommentItem comment)
        {
            // Authors are trimmed and compared with the current user label, ignoring case. If
            // either is blank, the comment is not treated as the user's own.
            string author = (comment?.Author ?? "").Trim();
            if (string.IsNullOrWhiteSpace(author) || string.IsNullOrWhiteSpace(_currentUserLabel)) return false;
            return string.Equals(author, _currentUserLabel, StringComparison.CurrentCultureIgnoreCase);
        }

        private void ClearDetail()
        {
            // Resets _selected as well, so every action handler returns early until a new task is
            // selected.
            _selected = null;
            DetailTitle.Text = "Выберите заявку слева";
            DetailMeta.Text = "";
            ProjectText.Text = "";
            SectionLevelText.Text = "";
            DueText.Text = "";
            PriorityText.Text = "";
            AssigneeText.Text = "";
            RelatedViewText.Text = "";
            RelatedViewText.Visibility = Visibility.Collapsed;
            ElementsCountText.Visibility = Visibility.Collapsed;
            RevitActionsPanel.Visibility = Visibility.Collapsed;
            DetailStatusBadge.Visibility = Visibility.Collapsed;
            ChatList.ItemsSource = null;
            // The empty-chat placeholder is hidden rather than shown, because no task is selected.
            ChatEmpty.Visibility = Visibility.Collapsed;
            CommentBox.IsEnabled = false;
            CommentBox.Text = "";
            SendButton.IsEnabled = false;
            AttachButton.IsEnabled = false;
            ReworkButton.Visibility = Visibility.Collapsed;
        }

        private static DateTime ParseWhen(string value)
        {
            // Parsing uses the current culture; text that fails to parse gives MinValue, which
            // puts it first in the timeline.
            if (DateTime.TryParse(value, out var dt)) return dt;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Parsed times are converted with ToLocalTime, which treats values of unspecified kind as
        /// UTC. Unparsable non-blank text is shown as it is, and blank text shows as "—".
        /// </summary>
        private static string FormatWhen(string value)
        {
            if (DateTime.TryParse(value, out var dt))
                return dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            return !string.IsNullOrWhiteSpace(value) ? value : "—";
        }

        /// <summary>
        /// Chooses a Russian noun form from the last two digits. Values 11–19 take the many form, a
        /// last digit of 1 takes the one form, 2–4 take the few form, and all else takes many. For
        /// example, 21 gives one, 112 gives many and 25 gives many; Math.Abs makes negative counts
        /// follow the same rule.
        /// </summary>
        private static string RussianCount(int count, string one, string few, string many)
        {
            int mod = Math.Abs(count) % 100;
            int mod10 = mod % 10;
            string word;
            if (mod > 10 && mod < 20) word = many;
            else if (mod10 == 1) word = one;
            else if (mod10 >= 2 && mod10 <= 4) word = few;
            else word = many;
            return count + " " + word;
        }

        private static Brush FrozenBrush(string color)
        {
            // The colour text is parsed by ColorConverter, and a value it cannot parse throws.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Clears the loaded tasks so no stale rows stay visible. The filters then rebuild with
        /// only their "all" options, and the error stays on the message line because ClearDetail
        /// does not touch it.
        /// </summary>
        private async Task HandleLoadErrorAsync(Exception ex)
        {
            _allTasks.Clear();
            RebuildFilters();
            ApplyFilters();
            ShowError(ex);
            ClearDetail();
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            await PromptReloginAsync();
        }

        /// <summary>
        /// Opens the activation window through RevitDialog.Show and reloads only if
        /// activation.CanUseTools reports true afterwards.
        /// </summary>
        private async Task PromptReloginAsync()
        {
            var activation = new ActivationService();
            var window = new ActivationWindow(activation, true);
            RevitDialog.Show(window, this);
            if (activation.CanUseTools())
                await ReloadAsync();
        }

        /// <summary>
        /// ApiErrorText turns the exception into display text. The sign-in button appears only when
        /// the error is recognised as an expired session.
        /// </summary>
        private void ShowError(Exception ex)
        {
            MessageText.Foreground = System.Windows.Media.Brushes.Firebrick;
            MessageText.Text = ApiErrorText.From(ex);
            SignInButton.Visibility = ApiErrorText.IsSessionExpired(ex) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowErrorText(string text)
        {
            MessageText.Foreground = System.Windows.Media.Brushes.Firebrick;
            MessageText.Text = text ?? "";
            SignInButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Grey informational text; passing "" clears the message line and hides the sign-in
        /// button.
        /// </summary>
        private void ShowInfo(string text)
        {
            MessageText.Foreground = System.Windows.Media.Brushes.DimGray;
            MessageText.Text = text ?? "";
            if (SignInButton != null) SignInButton.Visibility = Visibility.Collapsed;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// One combo option: Value "" marks the "all" entry, and Code and Name are set only for
        /// options taken from the catalog.
        /// </summary>
        private sealed class FilterOption
        {
            public string Label { get; set; }
            public string Value { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// One timeline row. The read-only visibility properties derive from the other fields for
        /// binding: system rows show the system line instead of a bubble, and text, image and file
        /// parts appear only when present.
        /// </summary>
        private sealed class ChatEntry
        {
            public DateTime When { get; set; }
            public int Sort { get; set; }
            public bool IsSystem { get; set; }
            public string Meta { get; set; }
            public string Text { get; set; }
            public string Time { get; set; }
            public string FileName { get; set; }
            public int AttachmentId { get; set; }
            public bool HasFile { get; set; }
            public ImageSource Image { get; set; }
            public HorizontalAlignment Alignment { get; set; }
            public Brush BubbleBrush { get; set; }
            public Visibility SystemVisibility =>
                IsSystem ? Visibility.Visible : Visibility.Collapsed;
            public Visibility BubbleVisibility =>
                IsSystem ? Visibility.Collapsed : Visibility.Visible;
            public Visibility TextVisibility =>
                !string.IsNullOrWhiteSpace(Text) ? Visibility.Visible : Visibility.Collapsed;
            public Visibility ImageVisibility =>
                Image != null ? Visibility.Visible : Visibility.Collapsed;
            public Visibility FileVisibility =>
                HasFile ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
