/*
 * Keeps a diagnostic trail for the two-point dimension command: each message is timestamped, kept
 * in an in-memory list and appended to a per-day log file under the local application data folder.
 * Callers start with BeginSession, which records the Revit version, document and view and captures
 * the main window handle. As work proceeds, SetStage records the current step so a later error
 * report names it. Reports built from these fields go to the log or to a notice window over Revit,
 * and almost every public method swallows its own failures so diagnostics never interrupt the
 * command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;

namespace RalteVio.Services
{
    public sealed class TwoPointDimensionDiagnosticService
    {
        public const string ToolName = "Размеры по двум точкам";
        /// <summary>
        /// The folder path is fixed per instance and only created on demand, by Write and
        /// OpenLogFolder, not by the constructor.
        /// </summary>
        private readonly string _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZALLAVEL",
            "Logs",
            "TwoPointDimension");
        /// <summary>
        /// One lock covers both the list and the file append, so concurrent Write calls keep the
        /// two in the same order.
        /// </summary>
        private readonly object _sync = new();
        private readonly List<string> _sessionLines = new();

        public string LogFilePath { get; private set; }
        /// <summary>
        /// Starts at the launch stage so a report built before any SetStage still names a stage;
        /// the context fields below stay a dash until BeginSession fills them.
        /// </summary>
        public string CurrentStage { get; private set; } = "Запуск команды";
        public string RevitVersion { get; private set; } = "—";
        public string DocumentName { get; private set; } = "—";
        public string ViewName { get; private set; } = "—";
        public string ViewTypeName { get; private set; } = "—";
        /// <summary>
        /// Zero until AttachOwner gets a non-null application; notice windows use whatever handle
        /// is current.
        /// </summary>
        public IntPtr OwnerHandle { get; private set; }

        public TwoPointDimensionDiagnosticService()
        {
            // The date is taken at construction, so a session crossing midnight keeps writing to
            // the earlier day's file, and runs on the same day append to one file.
            LogFilePath = Path.Combine(_directory, $"TwoPointDimension_{DateTime.Today:yyyy-MM-dd}.log");
        }

        public void BeginSession(UIApplication uiApplication, Document document, View view)
        {
            // Called before the try so the handle is captured even if reading the document or view
            // throws.
            AttachOwner(uiApplication);
            try
            {
                RevitVersion = uiApplication?.Application?.VersionNumber ?? "—";
                // Prefers the title and falls back to the file name of the path; for example, an
                // empty title with a path ending in Plan.rvt gives Plan.rvt. If both are empty,
                // the next line substitutes a fixed name.
                DocumentName = document == null ? "—" : string.IsNullOrWhiteSpace(document.Title) ? Path.GetFileName(document.PathName) : document.Title;
                if (string.IsNullOrWhiteSpace(DocumentName)) DocumentName = "без имени";
                ViewName = view?.Name ?? "—";
                ViewTypeName = view == null ? "—" : view.ViewType.ToString();

                Write("───── Новый запуск ─────");
                Write("Плагин: ZALLAVEL.BIM 1.0.20 (сборка " + AppInfo.FullAssemblyVersion + ")");
                Write("Revit: " + RevitVersion);
                Write("Документ: " + DocumentName);
                Write("Вид: " + ViewTypeName + " / " + ViewName);
                SetStage("Запуск команды");
            }
            catch { }
        }

        public void SetStage(string stage)
        {
            // Null or blank input becomes a dash; anything else is trimmed before it is stored and
            // logged.
            CurrentStage = string.IsNullOrWhiteSpace(stage) ? "—" : stage.Trim();
            Write("Этап: " + CurrentStage);
        }

        public void Write(string message)
        {
            try
            {
                // Local time to the millisecond; a null message leaves only the timestamp prefix.
                string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + (message ?? string.Empty);
                lock (_sync)
                {
                    _sessionLines.Add(line);
                    // Creating the directory on every write lets logging continue if the folder is
                    // removed mid-session; an I/O failure is swallowed after the line is already
                    // in the list.
                    Directory.CreateDirectory(_directory);
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, System.Text.Encoding.UTF8);
                }
            }
            catch { }
        }

        public void WriteException(string operation, Exception error, ElementId elementId = null)
        {
            try
            {
                var builder = new System.Text.StringBuilder();
                builder.Append("ERROR operation=").Append(operation ?? "—");
                // Null and invalid ids are left out; valid ones are written as a long number.
                if (elementId != null && elementId != ElementId.InvalidElementId)
                    builder.Append(" elementId=").Append(RevitElementId.Long(elementId));
                builder.Append(" type=").Append(error?.GetType().FullName ?? "—");
                builder.Append(" message=").Append(error?.Message ?? "—");
                if (error?.InnerException != null)
                    builder.Append(" inner=").Append(error.InnerException.GetType().Name).Append(": ").Append(error.InnerException.Message);
                Write(builder.ToString());
                // Written as a separate entry; ToString includes the inner exception again, along
                // with the full stack.
                if (error != null)
                    Write("STACK: " + error.ToString());
            }
            catch { }
        }

        public void WriteCategories(System.Collections.Generic.IEnumerable<AlongLineCategoryOption> categories)
        {
            try
            {
                // Null input becomes an empty sequence, and null or disabled options are dropped,
                // so the logged count covers enabled options only.
                var enabled = (categories ?? Enumerable.Empty<AlongLineCategoryOption>()).Where(o => o?.Enabled == true).ToList();
                Write("Выбранные категории (" + enabled.Count + "): " + string.Join("; ", enabled.Select(o => o.Name + (o.UseAxis ? " [ось]" : string.Empty) + (o.UseSurfaces ? " [поверхность]" : string.Empty))));
            }
            catch { }
        }

        public void WritePoint(string label, XYZ point)
        {
            if (point == null)
            {
                Write(label + ": отсутствует");
                return;
            }
            // Invariant culture keeps a dot separator on any locale, with at most three decimals;
            // for example, 1.23456 logs as 1.235 and 2.0 as 2.
            Write(label + ": X=" + point.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + "; Y=" + point.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + "; Z=" + point.Z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The full report uses fully qualified type names and adds the plugin version and the
        /// complete exception text after a blank line; TrimEnd drops the final line break.
        /// </summary>
        public string BuildTechnicalReport(Exception error)
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Инструмент: " + ToolName);
            builder.AppendLine("Этап: " + CurrentStage);
            builder.AppendLine("Ошибка: " + (error?.GetType().FullName ?? "—"));
            builder.AppendLine("Описание: " + (error?.Message ?? "отсутствует"));
            builder.AppendLine("Внутренняя ошибка: " + (error?.InnerException == null ? "отсутствует" : error.InnerException.GetType().FullName + ": " + error.InnerException.Message));
            builder.AppendLine("Revit: " + RevitVersion);
            builder.AppendLine("Документ: " + DocumentName);
            builder.AppendLine("Вид: " + ViewTypeName + " — " + ViewName);
            builder.AppendLine("Плагин: 1.0.20 / " + AppInfo.FullAssemblyVersion);
            builder.AppendLine("Лог: " + LogFilePath);
            builder.AppendLine();
            builder.AppendLine("Stack trace:");
            builder.AppendLine(error?.ToString() ?? "отсутствует");
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Сокращённый технический отчёт для окна пользователя.
        /// </summary>
        public string BuildUserFacingTechnicalSummary(Exception error)
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Инструмент: " + ToolName);
            builder.AppendLine("Этап: " + CurrentStage);
            // Compared with BuildTechnicalReport, this uses the short type name and leaves out the
            // inner type, the plugin version and the stack trace.
            builder.AppendLine("Ошибка: " + (error?.GetType().Name ?? "—"));
            builder.AppendLine("Описание: " + (error?.Message ?? "отсутствует"));
            builder.AppendLine("Внутренняя ошибка: " + (error?.InnerException == null ? "отсутствует" : error.InnerException.Message));
            builder.AppendLine("Revit: " + RevitVersion);
            builder.AppendLine("Документ: " + DocumentName);
            builder.AppendLine("Вид: " + ViewTypeName + " — " + ViewName);
            builder.AppendLine("Лог: " + LogFilePath);
            return builder.ToString().TrimEnd();
        }

        public void AttachOwner(UIApplication uiApplication)
        {
            // A null application keeps any handle captured earlier.
            if (uiApplication != null)
                OwnerHandle = uiApplication.MainWindowHandle;
        }

        /// <summary>
        /// Показать обычное сообщение пользователю без назначения «ошибка».
        /// Предназначен для штатных ситуаций: не выбрано направление,
        /// недостаточно элементов для построения размера и т.п.
        /// </summary>
        public void ShowExpectedMessage(string title, string message)
        {
            try
            {
                // Line breaks are flattened to keep one log line per message: a carriage return
                // becomes a space and a newline becomes a pipe separator.
                Write("USER MESSAGE: " + (message ?? string.Empty).Replace("\r", " ").Replace("\n", " | "));
                RalteVio.UI.NoticeWindow.Show(OwnerHandle, string.IsNullOrWhiteSpace(title) ? ToolName : title, message ?? string.Empty);
            }
            catch { }
        }

        public void ShowUnexpectedError(Exception error)
        {
            try
            {
                // The current stage doubles as the operation name, so earlier SetStage calls
                // decide where the log places the error.
                WriteException(CurrentStage, error);
                string technical = BuildUserFacingTechnicalSummary(error);
                string message = "Команда завершилась с ошибкой."
                    + "\n\n" + technical
                    + "\n\nПодробный технический лог сохранён на диск.";
                RalteVio.UI.NoticeWindow.Show(OwnerHandle, ToolName, message);
            }
            catch
            {
                // If composing or showing the full message failed, only the summary is shown; if
                // that also fails, nothing appears.
                try { RalteVio.UI.NoticeWindow.Show(OwnerHandle, ToolName, BuildUserFacingTechnicalSummary(error)); } catch { }
            }
        }

        public void OpenLogFolder()
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // UseShellExecute lets the shell open the folder in the default file browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _directory,
                    UseShellExecute = true
                });
            }
            catch (Exception error)
            {
                // A failure to open the folder is only logged, never shown to the user.
                WriteException("Открытие папки логов", error);
            }
        }
    }
}
