/*
 * Runs one model export job inside a Revit session, and only when an environment variable names a
 * job file that exists. Startup hooks the Idling, dialog and failure events, and the first Idling
 * call reads the JSON job and passes it to ProcessFast. ProcessFast takes one of three routes:
 * upload to a Revit Server, a two-step isolated staging when a cleaned RVT and an NWC are both
 * wanted, or a single pass that opens, filters, cleans, saves and exports. Every stage writes a
 * progress JSON and adds a timing, and the outcome goes to the job's result JSON. The static job
 * path and last stage label are shared by all handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ObsaNia
{
    /// <summary>
    /// Only the two interface callbacks are instance members, so every registered handler reads and
    /// writes the same static job path and stage label.
    /// </summary>
    public sealed class ExportProcessorApplication : IExternalApplication
    {
        /// <summary>
        /// Job file path taken from the environment at startup; OnIdling sets it back to null
        /// before processing, so one session runs the job at most once.
        /// </summary>
        private static string _jobPath;
        /// <summary>
        /// Label of the most recent progress stage, kept even when no progress file is configured,
        /// so FormatExportError can tell which stage failed.
        /// </summary>
        private static string _lastStage;

        /// <summary>
        /// Subscribes the handlers only when a job is pending; with no variable or no file, the
        /// add-in loads and does nothing.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // A null, blank or missing path fails the check below and leaves every event unhooked.
            _jobPath = Environment.GetEnvironmentVariable("ZALLAVEL_MODEL_EXPORT_JOB");
            if (!string.IsNullOrWhiteSpace(_jobPath) && File.Exists(_jobPath))
            {
                application.Idling += OnIdling;
                application.DialogBoxShowing += OnDialogBoxShowing;
                application.ControlledApplication.FailuresProcessing += OnFailuresProcessing;
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Detaches the same three handlers that OnStartup attaches, whether or not a job was
        /// found.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            application.Idling -= OnIdling;
            application.DialogBoxShowing -= OnDialogBoxShowing;
            application.ControlledApplication.FailuresProcessing -= OnFailuresProcessing;
            return Result.Succeeded;
        }

        /// <summary>
        /// Deletes every warning-severity failure message so warnings raised while opening,
        /// deleting or saving do not stop the unattended run; error-severity messages stay for
        /// Revit to handle.
        /// </summary>
        private static void OnFailuresProcessing(object sender, FailuresProcessingEventArgs args)
        {
            FailuresAccessor failuresAccessor = args.GetFailuresAccessor();
            if (failuresAccessor == null)
            {
                return;
            }

            // Severity is checked per message, so errors pass through untouched and only warnings
            // reach DeleteWarning.
            foreach (FailureMessageAccessor warning in failuresAccessor.GetFailureMessages().Where(message =>
                message.GetSeverity() == FailureSeverity.Warning))
            {
                try
                {
                    // A warning that cannot be deleted is skipped, so the remaining warnings are
                    // still removed.
                    failuresAccessor.DeleteWarning(warning);
                }
                catch { }
            }

            // Continue lets the transaction go on after the warnings are removed.
            args.SetProcessingResult(FailureProcessingResult.Continue);
        }

        /// <summary>
        /// Answers only the dialog about missing third-party updaters, so it does not block the
        /// headless job; every other dialog is left to Revit.
        /// </summary>
        private static void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs args)
        {
            if (!IsMissingThirdPartyUpdaterDialog(args))
            {
                return;
            }

            try
            {
                // The override can throw for dialogs that reject this result code, and such a
                // failure is ignored so the event still returns.
                args.OverrideResult(1001);
            }
            catch { }
        }

        /// <summary>
        /// Matches by dialog id first, then by message text, because the id alone may not identify
        /// the dialog.
        /// </summary>
        private static bool IsMissingThirdPartyUpdaterDialog(DialogBoxShowingEventArgs args)
        {
            if (args == null)
            {
                return false;
            }

            // A null DialogId becomes empty, so IndexOf is never called on null.
            string dialogId = args.DialogId ?? string.Empty;
            if (dialogId.IndexOf("Missing_Third_Party_Updater", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Only task dialogs carry a Message; for any other dialog type the message is empty
            // and every text check below returns false.
            TaskDialogShowingEventArgs taskDialog = args as TaskDialogShowingEventArgs;
            string message = taskDialog?.Message ?? string.Empty;
            return ContainsIgnoreCase(message, "средств обновления") ||
                ContainsIgnoreCase(message, "third-party updater") ||
                ContainsIgnoreCase(message, "MEPUpdater") ||
                ContainsIgnoreCase(message, "GloryHoleUpdater");
        }

        /// <summary>
        /// Case-insensitive substring test that returns false for null or empty text instead of
        /// throwing.
        /// </summary>
        private static bool ContainsIgnoreCase(string text, string value)
        {
            return !string.IsNullOrEmpty(text) &&
                text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Runs the job on the first Idling event, when a document can be opened from the UI
        /// thread.
        /// </summary>
        private static void OnIdling(object sender, IdlingEventArgs args)
        {
            UIApplication uiApplication = sender as UIApplication;
            if (uiApplication == null || string.IsNullOrWhiteSpace(_jobPath))
            {
                return;
            }

            // The path is copied and the field cleared before any work starts, so a nested Idling
            // during the long export sees null and returns.
            string jobPath = _jobPath;
            _jobPath = null;
            // Unsubscribing here means later idle cycles cost nothing once the job has been taken.
            uiApplication.Idling -= OnIdling;
            // The file is checked again because it may have been removed after startup; if it is
            // gone, no result is written.
            if (File.Exists(jobPath))
            {
                ProcessJobInCurrentSession(uiApplication, jobPath);
            }
        }

        /// <summary>
        /// Reads the job, runs it with warning and dialog suppression attached to this
        /// UIApplication, and always tries to write a result file whose Success flag and Error text
        /// reflect the outcome.
        /// </summary>
        public static void ProcessJobInCurrentSession(UIApplication uiApplication, string jobPath)
        {
            ExportJobResult result = new ExportJobResult();
            ExportJob job = null;
            try
            {
                // A read or deserialization failure is caught below and reported as a failed
                // result.
                job = Read<ExportJob>(jobPath);
                // Clears the stage label from any earlier call so an error message names only a
                // stage of this job.
                _lastStage = null;
                // The handlers are attached only around ProcessFast, and the finally block removes
                // them even when it throws.
                uiApplication.DialogBoxShowing += OnDialogBoxShowing;
                uiApplication.Application.FailuresProcessing += OnFailuresProcessing;
                try
                {
                    ProcessFast(uiApplication.Application, job, result);
                }
                finally
                {
                    uiApplication.Application.FailuresProcessing -= OnFailuresProcessing;
                    uiApplication.DialogBoxShowing -= OnDialogBoxShowing;
                }
                // Success is set only after ProcessFast returns and the handlers are detached; any
                // exception skips this line.
                result.Success = true;
            }
            catch (Exception error)
            {
                // FormatExportError adds the last stage label and the full exception text to the
                // message.
                result.Success = false;
                result.Error = FormatExportError(error);
            }

            try
            {
                // When the first read failed, it is tried again so the error can still be written
                // to the job's ResultPath.
                if (job == null)
                {
                    job = Read<ExportJob>(jobPath);
                }
                // If the job still cannot be read or the result cannot be written, the failure is
                // swallowed and no result file appears.
                Write(job.ResultPath, result);
            }
            catch { }
        }

        /// <summary>
        /// Picks a route from the job flags, then runs the stages in a fixed order: open, unload
        /// links, remove references, collect or filter links, clean, save RVT, copy links, export
        /// NWC.
        /// </summary>
        private static void ProcessFast(Application application, ExportJob job, ExportJobResult result)
        {
            // A server upload needs both the upload path and the host, and it replaces all other
            // outputs of the job.
            if (!string.IsNullOrWhiteSpace(job.ServerUploadPath) && !string.IsNullOrWhiteSpace(job.ServerHost))
            {
                ProcessUploadToServer(application, job, result);
                return;
            }

            // Resolved before the try block, so a missing Source throws straight to the caller
            // with no document to close.
            ModelPath modelPath = ResolveModelPath(job);
            Document document = null;
            List<ExternalSource> externalSources = new List<ExternalSource>();
            string isolatedPath = null;
            Stopwatch total = Stopwatch.StartNew();
            try
            {
                bool hasRvt = !string.IsNullOrWhiteSpace(job.RvtDestination);
                bool hasNwc = !string.IsNullOrWhiteSpace(job.NwcDestination);
                // Cleanup is needed when links or DWG are removed, or when an RVT is saved without
                // all Revit or CAD links. Example: RVT with IncludeCadLinks false sets it to true.
                bool hasCleanupDestination = job.RemoveLinks || job.RemoveDwg ||
                    (hasRvt && (!job.IncludeRevitLinks || !job.IncludeCadLinks));
                // The cleaned RVT and the NWC need different states of the model, so this
                // combination goes to the isolated staging route.
                bool hasDedicatedNwc = hasNwc && hasRvt && hasCleanupDestination;
                // Worksets are dropped at open only for an RVT-only job; with an NWC requested
                // they are kept.
                bool discardWorksetsDuringOpen = hasRvt && job.DisableWorksets && !hasNwc;
                bool closeWithoutSync = hasCleanupDestination || discardWorksetsDuringOpen;
                // Worksets open unless the job is cleanup or discard only. Example: RVT-only with
                // RemoveDwg gives closeWithoutSync true and no NWC, so all worksets stay closed.
                bool openAllWorksets = hasNwc || !closeWithoutSync;
                // This route is taken only when an NWC, an RVT and a cleanup are all requested.
                if (hasDedicatedNwc)
                {
                    ProcessWithIsolatedStaging(application, modelPath, job, result, hasRvt);
                    return;
                }

                Stopwatch stage = Stopwatch.StartNew();
                // The label says the model opens without links or worksets whenever
                // closeWithoutSync is true.
                ReportProgress(job, closeWithoutSync ? "Открытие модели (без связей / worksets)" : "Открытие модели");
                document = OpenDetachedFast(application, modelPath, discardWorksetsDuringOpen, openAllWorksets);
                // Linked models are unloaded before an NWC export, and when Revit links are
                // removed or excluded.
                if (hasNwc || job.RemoveLinks || !job.IncludeRevitLinks)
                {
                    ReportProgress(job, "Выгрузка связей");
                    UnloadLinkedFiles(document);
                }
                AddTiming(result, "Открытие модели", stage);

                // With no RVT to save, removed links and DWG are deleted here as external
                // references, because the RVT branch below is skipped.
                if (hasCleanupDestination && !hasRvt)
                {
                    stage.Restart();
                    ReportProgress(job, "Удаление внешних связей");
                    RemoveCleanupExternalReferences(document, job, result);
                    AddTiming(result, "Удаление внешних связей", stage);
                }

                if (hasRvt)
                {
                    // Link files are collected for copying only when some include flag is set and
                    // nothing is removed; otherwise the excluded links are deleted from the open
                    // model.
                    if ((job.IncludeRevitLinks || job.IncludeCadLinks || job.IncludeKeynotes || job.IncludeDecalImages ||
                        job.IncludeDwfMarkups || job.IncludeReports) && !job.RemoveLinks && !job.RemoveDwg)
                    {
                        stage.Restart();
                        ReportProgress(job, "Сбор связанных файлов");
                        externalSources = CollectExternalSources(document);
                        AddTiming(result, "Сбор связанных файлов", stage);
                    }
                    else if (!job.Clean)
                    {
                        // Reached only when Clean is false, because Cleanup already handles
                        // RemoveLinks and RemoveDwg when it runs.
                        stage.Restart();
                        ReportProgress(job, "Фильтрация связей");
                        RemoveExcludedExternalLinks(document, job, result);
                        RemoveCleanupExternalReferences(document, job, result);
                        AddTiming(result, "Фильтрация связей", stage);
                    }
                }

                // Cleanup runs after link filtering and before the save, so the saved RVT and the
                // NWC both lack the removed elements.
                if (job.Clean)
                {
                    stage.Restart();
                    ReportProgress(job, "Очистка модели");
                    Cleanup(document, job, result);
                    AddTiming(result, "Очистка модели", stage);
                }

                if (hasRvt)
                {
                    stage.Restart();
                    ReportProgress(job, "Сохранение RVT");
                    SaveRvtTo(document, job.RvtDestination);
                    AddTiming(result, "Сохранение RVT", stage);
                    result.RvtPath = job.RvtDestination;
                    // The list is non-empty only when the collection branch above ran and found
                    // existing files.
                    if (externalSources.Count > 0)
                    {
                        stage.Restart();
                        ReportProgress(job, "Копирование связей");
                        result.LinkedRvtPaths = CopyExternalFiles(externalSources, job, job.RvtDestination);
                        AddTiming(result, "Копирование связей", stage);
                    }
                }

                if (hasNwc)
                {
                    stage.Restart();
                    ReportProgress(job, "Экспорт NWC");
                    ExportNwc(document, job);
                    AddTiming(result, "Экспорт NWC", stage);
                    result.NwcPath = job.NwcDestination;
                }

                // Closing without saving leaves the source model unchanged; the null stops the
                // finally block from closing it again.
                document.Close(false);
                document = null;
                total.Stop();
                result.TotalSeconds = total.Elapsed.TotalSeconds;
                ReportProgress(job, "Готово");
            }
            finally
            {
                // Runs when any stage throws, so the open document is always released before the
                // exception reaches the caller.
                try { document?.Close(false); } catch { }
                if (!string.IsNullOrWhiteSpace(isolatedPath))
                {
                    try { File.Delete(isolatedPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Opens a local RVT, enables worksharing if needed, and saves it as a central model on the
        /// Revit Server named by the job.
        /// </summary>
        private static void ProcessUploadToServer(Application application, ExportJob job, ExportJobResult result)
        {
            Document document = null;
            Stopwatch total = Stopwatch.StartNew();
            try
            {
                // Source must be an existing local file; a blank or missing path throws, and the
                // exception text includes the path.
                string localPath = (job.Source ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                    throw new InvalidOperationException("Локальный файл модели не найден: " + localPath);
                // Normalizes the server path. Example: "\Projects\A.rvt " becomes
                // "Projects/A.rvt"; a path that does not end in .rvt is rejected.
                string serverPath = job.ServerUploadPath.Replace('\\', '/').Trim().Trim('/');
                if (string.IsNullOrWhiteSpace(serverPath) || !serverPath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Некорректный путь на сервере: " + job.ServerUploadPath);

                Stopwatch stage = Stopwatch.StartNew();
                ReportProgress(job, "Открытие локальной модели");
                ModelPath localModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(localPath);
                // Opens detached with worksets preserved and all worksets open, so the content
                // keeps its worksets on the server.
                document = OpenDetachedFast(application, localModelPath, false, true);
                AddTiming(result, "Открытие локальной модели", stage);

                // A non-workshared model gets a levels-and-grids workset and a default workset
                // first, because it is saved below as a central model.
                if (!document.IsWorkshared)
                {
                    stage.Restart();
                    ReportProgress(job, "Включение совместной работы");
                    document.EnableWorksharing("Shared Levels and Grids", "Workset1");
                    AddTiming(result, "Включение совместной работы", stage);
                }

                stage.Restart();
                ReportProgress(job, "Сохранение на Revit Server");
                // The server path is relative to the server root and the host is trimmed.
                ServerPath serverModelPath = new ServerPath(job.ServerHost.Trim(), serverPath);
                SaveAsOptions saveOptions = new SaveAsOptions { Compact = false, MaximumBackups = 1, OverwriteExistingFile = true };
                // SaveAsCentral makes the saved file a central model on the server.
                saveOptions.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
                document.SaveAs(serverModelPath, saveOptions);
                AddTiming(result, "Сохранение на Revit Server", stage);

                result.RvtPath = "RSN://" + job.ServerHost.Trim() + "/" + serverPath;
            }
            finally
            {
                // IsValidObject stops a close on a document that is already closed; TotalSeconds
                // is recorded even when a stage threw.
                if (document != null && document.IsValidObject) document.Close(false);
                result.TotalSeconds = total.Elapsed.TotalSeconds;
            }
        }

        /// <summary>
        /// Cleans a detached copy, saves it to a temporary RVT, reopens that file with all
        /// worksets, then cleans, saves and exports from it, and deletes the temporary file in
        /// every case.
        /// </summary>
        private static void ProcessWithIsolatedStaging(Application application, ModelPath modelPath, ExportJob job, ExportJobResult result, bool hasRvt)
        {
            Document document = null;
            // A new GUID gives each run its own temp file name, so parallel or leftover runs never
            // share a file.
            string isolatedPath = Path.Combine(Path.GetTempPath(), "ZALLAVEL-Isolated-" + Guid.NewGuid().ToString("N") + ".rvt");
            List<ExternalSource> externalSources = new List<ExternalSource>();
            Stopwatch total = Stopwatch.StartNew();
            try
            {
                Stopwatch stage = Stopwatch.StartNew();
                ReportProgress(job, "Открытие модели без загрузки связей");
                // Worksets stay closed at this open because the first document only needs its
                // references edited; worksets are dropped only when DisableWorksets is set and an
                // RVT is requested.
                document = OpenDetachedFast(application, modelPath, job.DisableWorksets && !string.IsNullOrWhiteSpace(job.RvtDestination), false);
                ReportProgress(job, "Выгрузка связей");
                UnloadLinkedFiles(document);
                AddTiming(result, "Открытие модели без загрузки связей", stage);

                stage.Restart();
                ReportProgress(job, "Удаление внешних связей");
                if (hasRvt)
                {
                    // Sources are collected before the excluded links are deleted, so the copy
                    // list still holds files that CopyExternalFiles later filters by type.
                    externalSources = CollectExternalSources(document);
                    RemoveExcludedExternalLinks(document, job, result);
                }
                // Runs on both branches, so RemoveLinks and RemoveDwg take effect even when no RVT
                // is saved.
                RemoveCleanupExternalReferences(document, job, result);
                AddTiming(result, "Удаление внешних связей", stage);

                stage.Restart();
                ReportProgress(job, "Подготовка изолированной копии");
                // The cleaned state is saved to the temp file, so the next open starts from a
                // model without the removed references.
                SaveRvtTo(document, isolatedPath);
                AddTiming(result, "Подготовка изолированной копии", stage);
                document.Close(false);
                document = null;

                stage.Restart();
                ReportProgress(job, "Открытие очищенной копии");
                // Reopening with every workset open gives the NWC export the full geometry, which
                // the first open did not load.
                document = OpenWithAllWorksets(application, isolatedPath);
                // Links are unloaded again because reopening the copy can load any that remain.
                UnloadLinkedFiles(document);
                AddTiming(result, "Открытие очищенной копии", stage);

                if (job.Clean)
                {
                    stage.Restart();
                    ReportProgress(job, "Очистка модели");
                    Cleanup(document, job, result);
                    AddTiming(result, "Очистка модели", stage);
                }

                if (hasRvt)
                {
                    stage.Restart();
                    ReportProgress(job, "Сохранение RVT");
                    SaveRvtTo(document, job.RvtDestination);
                    AddTiming(result, "Сохранение RVT", stage);
                    result.RvtPath = job.RvtDestination;
                    stage.Restart();
                    ReportProgress(job, "Копирование связей");
                    // Unlike the single-pass route, the copy runs even when the collected list is
                    // empty, and then returns an empty list.
                    result.LinkedRvtPaths = CopyExternalFiles(externalSources, job, job.RvtDestination);
                    AddTiming(result, "Копирование связей", stage);
                }

                stage.Restart();
                ReportProgress(job, "Экспорт NWC");
                ExportNwc(document, job);
                AddTiming(result, "Экспорт NWC", stage);
                result.NwcPath = job.NwcDestination;

                document.Close(false);
                document = null;
                total.Stop();
                result.TotalSeconds = total.Elapsed.TotalSeconds;
                ReportProgress(job, "Готово");
            }
            finally
            {
                try { document?.Close(false); } catch { }
                // Deletion is attempted even when the save never created the file, and any failure
                // is ignored.
                try { File.Delete(isolatedPath); } catch { }
            }
        }

        /// <summary>
        /// Deletes Revit links when RemoveLinks is set and CAD links when RemoveDwg is set, found
        /// through their external file references, all in one transaction.
        /// </summary>
        private static void RemoveCleanupExternalReferences(Document document, ExportJob job, ExportJobResult result)
        {
            HashSet<ElementId> delete = new HashSet<ElementId>();
            // Elements whose reference cannot be read throw inside the try and are skipped, so one
            // broken reference does not stop the scan.
            foreach (ElementId id in ExternalFileUtils.GetAllExternalFileReferences(document))
            {
                try
                {
                    ExternalFileReference reference = document.GetElement(id)?.GetExternalFileReference();
                    if (reference == null)
                    {
                        continue;
                    }
                    // The two checks are independent; with both flags set, both link types go into
                    // the same set, and the HashSet keeps each id once.
                    if (job.RemoveLinks && reference.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
                    {
                        delete.Add(id);
                    }
                    if (job.RemoveDwg && reference.ExternalFileReferenceType == ExternalFileReferenceType.CADLink)
                    {
                        delete.Add(id);
                    }
                }
                catch { }
            }
            // With nothing to delete no transaction is opened, so a job without these flags leaves
            // the document untouched.
            if (delete.Count == 0)
            {
                return;
            }
            // Each element is deleted on its own inside one transaction, so a failed deletion
            // skips only that id and the rest still commit.
            using (Transaction transaction = new Transaction(document, "ZALLAVEL BIM — удалить внешние связи"))
            {
                transaction.Start();
                foreach (ElementId id in delete)
                {
                    try
                    {
                        // Delete returns every id removed, including dependent elements, so the
                        // counter can grow by more than one per reference.
                        ICollection<ElementId> deleted = document.Delete(id);
                        result.DeletedElements += deleted == null ? 0 : deleted.Count;
                    }
                    catch { }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Unloads every loaded Revit link type; a link that fails to unload is skipped and the
        /// others are still processed.
        /// </summary>
        private static void UnloadLinkedFiles(Document document)
        {
            if (document == null)
            {
                return;
            }

            // The ids are copied into a list before the loop, so unloading cannot change the
            // collection while it is being read.
            foreach (ElementId linkTypeId in new List<ElementId>(new FilteredElementCollector(document)
                .OfClass(typeof(RevitLinkType))
                .ToElementIds()))
            {
                try
                {
                    RevitLinkType linkType = document.GetElement(linkTypeId) as RevitLinkType;
                    if (linkType == null)
                    {
                        continue;
                    }

                    // Only loaded links are unloaded; links that are already unloaded or not found
                    // are left as they are.
                    if (linkType.GetLinkedFileStatus() == LinkedFileStatus.Loaded)
                    {
                        linkType.Unload(null);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Turns the job Source into a Revit Server path or a local model path, and throws when
        /// Source is missing or blank.
        /// </summary>
        private static ModelPath ResolveModelPath(ExportJob job)
        {
            if (job == null || string.IsNullOrWhiteSpace(job.Source))
            {
                throw new InvalidOperationException("Не указан путь к модели.");
            }
            string src = job.Source.Trim();
            // A server path is used only when a host is set, no local file exists, and the path is
            // not rooted. Example: "Projects\A.rvt" with a host becomes ServerPath(host,
            // "Projects/A.rvt"), while "C:\m.rvt" always stays local.
            if (!string.IsNullOrWhiteSpace(job.ServerHost) && !File.Exists(src) && !Path.IsPathRooted(src))
            {
                string srvPath = src.Replace('\\', '/').Trim('/');
                ReportProgress(job, "Открытие с Revit Server (" + job.ServerHost + ")");
                return new ServerPath(job.ServerHost.Trim(), srvPath);
            }
            // A rooted or existing path becomes a local ModelPath even when the file is missing,
            // so the open fails later.
            return ModelPathUtils.ConvertUserVisiblePathToModelPath(src);
        }

        /// <summary>
        /// Opens detached from central, with worksets discarded or preserved and all worksets open
        /// or closed, and retries with simpler options when Revit rejects them.
        /// </summary>
        private static Document OpenDetachedFast(Application application, ModelPath modelPath, bool discardWorksets, bool openAllWorksets)
        {
            // Detaching means the session never writes back to a central model; the copy exists
            // only in this session until saved elsewhere.
            OpenOptions options = new OpenOptions
            {
                DetachFromCentralOption = discardWorksets
                    ? DetachFromCentralOption.DetachAndDiscardWorksets
                    : DetachFromCentralOption.DetachAndPreserveWorksets
            };
            // The workset configuration sets which worksets load, which affects both open time and
            // what the NWC export can see.
            options.SetOpenWorksetsConfiguration(new WorksetConfiguration(openAllWorksets
                ? WorksetConfigurationOption.OpenAllWorksets
                : WorksetConfigurationOption.CloseAllWorksets));
            // Up to three attempts: full options, then the detach option alone, then default
            // options. Only ArgumentException moves on to the next attempt; any other exception
            // goes to the caller.
            try
            {
                return application.OpenDocumentFile(modelPath, options);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                try
                {
                    // Retry with the same detach option but without a workset configuration.
                    return application.OpenDocumentFile(modelPath, new OpenOptions
                    {
                        DetachFromCentralOption = discardWorksets
                            ? DetachFromCentralOption.DetachAndDiscardWorksets
                            : DetachFromCentralOption.DetachAndPreserveWorksets
                    });
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // The last attempt uses no detach or workset settings, so the document opens
                    // with Revit's defaults.
                    return application.OpenDocumentFile(modelPath, new OpenOptions());
                }
            }
        }

        /// <summary>
        /// Opens a local file with every workset open and no detach option; staging uses it on the
        /// temp copy it just saved.
        /// </summary>
        private static Document OpenWithAllWorksets(Application application, string path)
        {
            OpenOptions options = new OpenOptions();
            options.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
            return application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), options);
        }

        /// <summary>
        /// Single-pass export: open with all worksets, unload links, collect and filter references,
        /// clean, save RVT, copy links, export NWC.
        /// </summary>
        private static void Process(Application application, ExportJob job, ExportJobResult result)
        {
            ModelPath modelPath = ResolveModelPath(job);
            Document document = null;
            List<ExternalSource> externalSources = new List<ExternalSource>();
            Stopwatch total = Stopwatch.StartNew();
            try
            {
                Stopwatch stage = Stopwatch.StartNew();
                // Worksets are discarded only when DisableWorksets is set, and the retry falls
                // back to default options.
                document = OpenDetachedWithAllWorksets(application, modelPath, job.DisableWorksets);
                // Same rule as in ProcessFast: links are unloaded before an NWC export or when
                // Revit links are removed or excluded.
                if (!string.IsNullOrWhiteSpace(job.NwcDestination) || job.RemoveLinks || !job.IncludeRevitLinks)
                {
                    UnloadLinkedFiles(document);
                }
                AddTiming(result, "Открытие модели", stage);

                // Sources are collected before the excluded links are deleted, so the copy list
                // still holds every referenced file that exists.
                if (!string.IsNullOrWhiteSpace(job.RvtDestination))
                {
                    stage.Restart();
                    externalSources = CollectExternalSources(document);
                    // Remove excluded references from the disposable copy before the primary RVT save.
                    RemoveExcludedExternalLinks(document, job, result);
                    AddTiming(result, "Подготовка eTransmit", stage);
                }

                if (job.Clean)
                {
                    stage.Restart();
                    Cleanup(document, job, result);
                    AddTiming(result, "Очистка модели", stage);
                }

                if (!string.IsNullOrWhiteSpace(job.RvtDestination))
                {
                    stage.Restart();
                    SaveRvt(document, job);
                    AddTiming(result, "Сохранение RVT", stage);
                    result.RvtPath = job.RvtDestination;
                    stage.Restart();
                    // CopyExternalFiles keeps only the types the job includes, so collecting every
                    // source above is harmless.
                    result.LinkedRvtPaths = CopyExternalFiles(externalSources, job, job.RvtDestination);
                    AddTiming(result, "Копирование связей", stage);
                }

                if (!string.IsNullOrWhiteSpace(job.NwcDestination))
                {
                    stage.Restart();
                    ExportNwc(document, job);
                    AddTiming(result, "Экспорт NWC", stage);
                    result.NwcPath = job.NwcDestination;
                }

                document.Close(false);
                document = null;
                total.Stop();
                result.TotalSeconds = total.Elapsed.TotalSeconds;
            }
            finally
            {
                try { document?.Close(false); } catch { }
            }
        }

        /// <summary>
        /// Opens detached with all worksets open; if Revit rejects these options with an
        /// ArgumentException, it retries once with default options.
        /// </summary>
        private static Document OpenDetachedWithAllWorksets(Application application, ModelPath modelPath, bool discardWorksets)
        {
            OpenOptions options = new OpenOptions
            {
                DetachFromCentralOption = discardWorksets
                    ? DetachFromCentralOption.DetachAndDiscardWorksets
                    : DetachFromCentralOption.DetachAndPreserveWorksets
            };
            options.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
            try
            {
                return application.OpenDocumentFile(modelPath, options);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // The retry uses no detach option, so this fallback opens the model with Revit's
                // defaults.
                return application.OpenDocumentFile(modelPath, new OpenOptions());
            }
        }

        /// <summary>
        /// Lists the files referenced by the document that exist on disk, one entry per path, with
        /// the reference type of the first entry found for that path.
        /// </summary>
        private static List<ExternalSource> CollectExternalSources(Document document)
        {
            List<ExternalSource> sources = new List<ExternalSource>();
            foreach (ElementId id in ExternalFileUtils.GetAllExternalFileReferences(document))
            {
                try
                {
                    ExternalFileReference reference = document.GetElement(id)?.GetExternalFileReference();
                    // References with no absolute path are skipped, as are elements that throw
                    // while being read.
                    ModelPath modelPath = reference?.GetAbsolutePath();
                    if (modelPath == null)
                    {
                        continue;
                    }
                    // Converted to a user-visible path so it can be tested and copied with
                    // System.IO.
                    string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
                    // References to missing files are dropped here, so CopyExternalFiles only sees
                    // files that existed at collection time.
                    if (File.Exists(path))
                    {
                        sources.Add(new ExternalSource { Path = path, Type = reference.ExternalFileReferenceType });
                    }
                }
                catch { }
            }
            // Grouping ignores case, so "C:\A.rvt" and "c:\a.rvt" count as one source and the
            // first one's type is kept.
            return sources.GroupBy(value => value.Path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Deletes all Revit link types when Revit links are excluded, and all DWG and CAD-link
        /// elements when CAD links are excluded.
        /// </summary>
        private static void RemoveExcludedExternalLinks(Document document, ExportJob job, ExportJobResult result)
        {
            HashSet<ElementId> delete = new HashSet<ElementId>();
            // Revit link types are collected whole; with IncludeRevitLinks true they are left
            // alone.
            if (!job.IncludeRevitLinks)
            {
                foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(RevitLinkType)))
                {
                    delete.Add(element.Id);
                }
            }
            // CollectAllDwgElements adds import instances, CAD link types and CAD references to
            // the same set.
            if (!job.IncludeCadLinks)
            {
                CollectAllDwgElements(document, delete);
            }
            if (delete.Count == 0)
            {
                return;
            }
            // One transaction with per-id deletes: a failed id is skipped and the rest still
            // commit.
            using (Transaction transaction = new Transaction(document, "ZALLAVEL BIM — удалить связи в изолированной копии"))
            {
                transaction.Start();
                foreach (ElementId id in delete)
                {
                    try
                    {
                        ICollection<ElementId> deleted = document.Delete(id);
                        result.DeletedElements += deleted == null ? 0 : deleted.Count;
                    }
                    catch { }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Collects every element the job removes into one set, deletes them in chunks, and then
        /// optionally purges unused elements.
        /// </summary>
        private static void Cleanup(Document document, ExportJob job, ExportJobResult result)
        {
            HashSet<ElementId> delete = new HashSet<ElementId>();
            // Each flag adds ids to the same HashSet, so an element picked by two rules is deleted
            // once.
            if (job.RemoveDwg)
            {
                ReportProgress(job, "Удаление DWG");
                CollectAllDwgElements(document, delete);
            }

            if (job.RemoveLinks)
            {
                ReportProgress(job, "Удаление RVT-связей");
                foreach (Element element in new FilteredElementCollector(document)
                    .OfClass(typeof(RevitLinkInstance))
                    .WhereElementIsNotElementType())
                {
                    delete.Add(element.Id);
                }
                foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(RevitLinkType)))
                {
                    delete.Add(element.Id);
                }
            }

            // Rooms with zero or negative area are removed; placed, enclosed rooms have a positive
            // area and stay.
            if (job.RemoveUnplacedRooms)
            {
                ReportProgress(job, "Удаление неразмещённых помещений");
                foreach (Room room in new FilteredElementCollector(document)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .OfType<Room>())
                {
                    // Area is the only test, so a placed room that is not enclosed (area 0) is
                    // removed too.
                    if (room.Area <= 0)
                    {
                        delete.Add(room.Id);
                    }
                }
            }

            // Both flags run the same rule: keep sheets, views placed on sheets, templates and
            // views whose type the job lists.
            if (job.KeepSheetViewsOnly || job.RemoveUnusedViews)
            {
                ReportProgress(job, "Удаление лишних видов");
                // Sheets are added along with their placed views, so no sheet is deleted by this
                // rule.
                HashSet<ElementId> placedViews = new HashSet<ElementId>();
                foreach (ViewSheet sheet in new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
                {
                    placedViews.Add(sheet.Id);
                    foreach (ElementId viewId in sheet.GetAllPlacedViews())
                    {
                        placedViews.Add(viewId);
                    }
                }
                foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
                {
                    // KeepViewTypes is compared with the ViewType enum name, ignoring case.
                    // Example: "ThreeD" keeps every 3D view that is not on a sheet.
                    if (!view.IsTemplate &&
                        !placedViews.Contains(view.Id) &&
                        (job.KeepViewTypes == null || !job.KeepViewTypes.Any(name => string.Equals(name, view.ViewType.ToString(), StringComparison.OrdinalIgnoreCase))) &&
                        !(view is ViewSheet))
                    {
                        delete.Add(view.Id);
                    }
                }
            }

            // Chunked deletion keeps each transaction small and lets one failing element affect
            // only its own chunk.
            if (delete.Count > 0)
            {
                DeleteElementsInChunks(document, job, result, delete.ToList(), "Удаление элементов");
            }
            // Purge runs only when an RVT will be saved; an NWC-only job skips it.
            if (job.PurgeUnused && !string.IsNullOrWhiteSpace(job.RvtDestination))
            {
                ReportProgress(job, "Purge неиспользуемых");
                TryPurgeUnused(document, job, result);
            }
        }

        /// <summary>
        /// Deletes ids in batches of 250, each batch in its own transaction, and falls back to
        /// deleting one element at a time when a batch delete throws.
        /// </summary>
        private static void DeleteElementsInChunks(Document document, ExportJob job, ExportJobResult result, List<ElementId> ids, string stagePrefix)
        {
            // Example with 600 ids: chunks start at 0, 250 and 500, and the last holds 100 ids.
            const int chunkSize = 250;
            for (int offset = 0; offset < ids.Count; offset += chunkSize)
            {
                // Ids already removed by an earlier chunk, for example dependents deleted with
                // their host, are filtered out before the delete.
                List<ElementId> chunk = ids
                    .Skip(offset)
                    .Take(chunkSize)
                    .Where(id => document.GetElement(id) != null)
                    .ToList();
                // A chunk whose ids were all removed already gets no transaction and no progress
                // update.
                if (chunk.Count == 0)
                {
                    continue;
                }

                // The count is the offset plus the surviving ids, capped at the total. Example:
                // the first full chunk of 600 reports "(250/600)".
                ReportProgress(job, stagePrefix + " (" + Math.Min(offset + chunk.Count, ids.Count) + "/" + ids.Count + ")");
                using (Transaction transaction = new Transaction(document, "ZALLAVEL BIM — очистка копии"))
                {
                    transaction.Start();
                    try
                    {
                        // Delete returns dependent ids as well, so DeletedElements counts the
                        // cascade, not only the requested ids.
                        ICollection<ElementId> deleted = document.Delete(chunk);
                        result.DeletedElements += deleted == null ? 0 : deleted.Count;
                        transaction.Commit();
                    }
                    catch
                    {
                        // The failed batch is rolled back before the fallback, so elements are not
                        // deleted twice and the element-by-element pass starts from the state
                        // before the batch.
                        transaction.RollBack();
                        using (Transaction fallback = new Transaction(document, "ZALLAVEL BIM — очистка копии (поэлементно)"))
                        {
                            fallback.Start();
                            foreach (ElementId id in chunk)
                            {
                                try
                                {
                                    if (document.GetElement(id) == null)
                                    {
                                        continue;
                                    }
                                    document.Delete(id);
                                    result.DeletedElements++;
                                }
                                catch { }
                            }
                            fallback.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds to the given set every DWG import instance, every CAD link type and every element
        /// whose external reference is a CAD link.
        /// </summary>
        private static void CollectAllDwgElements(Document document, HashSet<ElementId> delete)
        {
            // Only instances are taken here; the link types are added by the next collector.
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType())
            {
                delete.Add(element.Id);
            }
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(CADLinkType)))
            {
                delete.Add(element.Id);
            }
            // The reference scan catches CAD links the class filters may not cover, and the set
            // removes repeats.
            foreach (ElementId id in ExternalFileUtils.GetAllExternalFileReferences(document))
            {
                try
                {
                    ExternalFileReference reference = document.GetElement(id)?.GetExternalFileReference();
                    if (reference?.ExternalFileReferenceType == ExternalFileReferenceType.CADLink)
                    {
                        delete.Add(id);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs both purge methods one after the other; the second sees what the first left.
        /// </summary>
        private static void TryPurgeUnused(Document document, ExportJob job, ExportJobResult result)
        {
            TryPurgeViaGetUnusedElements(document, job, result);
            TryPurgeViaPerformanceAdviser(document, job, result);
        }

        /// <summary>
        /// Calls a parameterless GetUnusedElements found by reflection and deletes what it returns,
        /// for up to three passes. Returns false only when no such method exists.
        /// </summary>
        private static bool TryPurgeViaGetUnusedElements(Document document, ExportJob job, ExportJobResult result)
        {
            // When no such method is found, this step deletes nothing and the Performance Adviser
            // purge still runs.
            MethodInfo method = document.GetType().GetMethod("GetUnusedElements", Type.EmptyTypes);
            if (method == null)
            {
                return false;
            }

            // Deleting unused elements can make others unused, so the query runs again after each
            // successful pass.
            int maxPasses = 3;
            for (int pass = 0; pass < maxPasses; pass++)
            {
                ReportProgress(job, "Purge GetUnusedElements (" + (pass + 1) + "/" + maxPasses + ")");
                IEnumerable<ElementId> unused = method.Invoke(document, null) as IEnumerable<ElementId>;
                List<ElementId> ids = unused != null ? unused.ToList() : null;
                // Stops when the call returns nothing or returns something that is not a sequence
                // of ids.
                if (ids == null || ids.Count == 0)
                {
                    break;
                }

                // A pass that deletes none of the ids ends the loop, so ids that keep failing are
                // not retried.
                if (!DeleteUnusedIds(document, ids, result))
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the Performance Adviser rules whose name or description mentions purging or unused
        /// elements, then deletes the elements they report, for up to three passes.
        /// </summary>
        private static void TryPurgeViaPerformanceAdviser(Document document, ExportJob job, ExportJobResult result)
        {
            PerformanceAdviser adviser = PerformanceAdviser.GetPerformanceAdviser();
            // Rules are matched by text, so no rule id is hard-coded; with no match, purge is
            // reported as skipped.
            IList<PerformanceAdviserRuleId> rules = adviser.GetAllRuleIds()
                .Where(id => IsPurgeRule(adviser.GetRuleName(id)) || IsPurgeRule(adviser.GetRuleDescription(id)))
                .ToList();
            if (rules.Count == 0)
            {
                ReportProgress(job, "Purge: правило Revit не найдено");
                return;
            }

            // Ids that could not be deleted are remembered so later passes ignore them and do not
            // retry them.
            HashSet<ElementId> undeletable = new HashSet<ElementId>();
            const int maxPasses = 3;
            for (int pass = 0; pass < maxPasses; pass++)
            {
                ReportProgress(job, "Purge неиспользуемых (" + (pass + 1) + "/" + maxPasses + ")");
                // The failing elements of every matched rule are merged, skipping invalid, known
                // undeletable and already deleted ids, each id once.
                List<ElementId> ids = adviser.ExecuteRules(document, rules)
                    .SelectMany(message => message.GetFailingElements())
                    .Where(id => id != null && id != ElementId.InvalidElementId &&
                        !undeletable.Contains(id) && document.GetElement(id) != null)
                    .Distinct()
                    .ToList();

                // No candidates left means the purge is finished before the pass limit.
                if (ids.Count == 0)
                {
                    ReportProgress(job, "Purge завершён (0 осталось)");
                    return;
                }

                ReportProgress(job, "Purge удаление (" + ids.Count + " шт., проход " + (pass + 1) + ")");
                int deleted = DeleteUnusedTargets(document, ids, result);
                // When nothing in the batch could be deleted, all of its ids are marked
                // undeletable and the next pass looks for new candidates.
                if (deleted == 0)
                {
                    foreach (ElementId id in ids)
                    {
                        undeletable.Add(id);
                    }
                    ReportProgress(job, "Purge: пропуск " + ids.Count + " неудаляемых, продолжение…");
                    continue;
                }

                // Ids that survived a partly successful pass are marked. Example: 40 found, 35
                // deleted; the 5 left are skipped from then on.
                foreach (ElementId id in ids)
                {
                    if (document.GetElement(id) != null)
                    {
                        undeletable.Add(id);
                    }
                }
            }

            // Reached only when all three passes still found candidates.
            ReportProgress(job, "Purge: достаточно после " + maxPasses + " проходов");
        }

        /// <summary>
        /// Deletes the targets in one transaction or one by one after a failure, and returns how
        /// many of them no longer exist.
        /// </summary>
        private static int DeleteUnusedTargets(Document document, List<ElementId> targets, ExportJobResult result)
        {
            if (targets == null || targets.Count == 0)
            {
                return 0;
            }

            // Only ids that exist before the delete are counted, so ids removed earlier do not
            // raise the result.
            int before = targets.Count(id => document.GetElement(id) != null);
            using (Transaction transaction = new Transaction(document, "ZALLAVEL BIM — удалить неиспользуемые"))
            {
                transaction.Start();
                try
                {
                    // Delete returns dependent ids too, so DeletedElements can rise by more than
                    // targets.Count.
                    ICollection<ElementId> deleted = document.Delete(targets);
                    result.DeletedElements += deleted == null ? 0 : deleted.Count;
                    transaction.Commit();
                }
                catch
                {
                    // The batch is rolled back before the element-by-element retry, so the retry
                    // starts from the state before the batch.
                    transaction.RollBack();
                    int ok = 0;
                    using (Transaction tx = new Transaction(document, "ZALLAVEL BIM — удалить неиспользуемые (поэлементно)"))
                    {
                        tx.Start();
                        foreach (ElementId id in targets)
                        {
                            try
                            {
                                if (document.GetElement(id) == null)
                                {
                                    continue;
                                }
                                document.Delete(id);
                                ok++;
                                result.DeletedElements++;
                            }
                            catch { }
                        }
                        tx.Commit();
                    }

                    // Example: 10 existing targets, batch throws, 7 succeed one by one; after is
                    // 3, so 7 is returned.
                    int after = targets.Count(id => document.GetElement(id) != null);
                    return before - after;
                }
            }

            // After a successful batch the count is measured again, so targets removed only as
            // dependents also count.
            int remaining = targets.Count(id => document.GetElement(id) != null);
            return before - remaining;
        }

        /// <summary>
        /// True when at least one target was removed, which TryPurgeViaGetUnusedElements uses to
        /// decide on another pass.
        /// </summary>
        private static bool DeleteUnusedIds(Document document, List<ElementId> ids, ExportJobResult result)
        {
            return DeleteUnusedTargets(document, ids, result) > 0;
        }

        /// <summary>
        /// Case-insensitive test for "purge", "unused" or a Russian fragment of the same sense,
        /// used to pick purge rules.
        /// </summary>
        private static bool IsPurgeRule(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string value = text.ToLowerInvariant();
            return value.Contains("purge") || value.Contains("unused") ||
                value.Contains("неиспольз");
        }

        /// <summary>
        /// Runs only the Performance Adviser purge with no job; ReportProgress then updates the
        /// stage label without writing a progress file.
        /// </summary>
        private static void LegacyTryPurgeUnused(Document document, ExportJobResult result)
        {
            TryPurgeViaPerformanceAdviser(document, null, result);
        }

        /// <summary>
        /// Saves the document as a new file at the destination, overwriting any existing file and
        /// keeping one backup.
        /// </summary>
        private static void SaveRvtTo(Document document, string destination)
        {
            // The destination needs a directory part: GetDirectoryName returns an empty string for
            // a bare file name, and CreateDirectory rejects it.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            SaveAsOptions options = new SaveAsOptions { Compact = false, MaximumBackups = 1, OverwriteExistingFile = true };
            // A workshared document is saved as central, so the output is a standalone central
            // model.
            if (document.IsWorkshared)
            {
                options.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
            }
            document.SaveAs(destination, options);
        }

        /// <summary>
        /// Same save as SaveRvtTo, with the job's RvtDestination as the target.
        /// </summary>
        private static void SaveRvt(Document document, ExportJob job)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(job.RvtDestination));
            SaveAsOptions options = new SaveAsOptions { Compact = false, MaximumBackups = 1, OverwriteExistingFile = true };
            if (document.IsWorkshared)
            {
                options.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
            }
            document.SaveAs(job.RvtDestination, options);
        }

        // Copy each external reference once, flattened into the export folder.
        private static List<string> CopyExternalFiles(IEnumerable<ExternalSource> sources, ExportJob job, string mainDestination)
        {
            List<string> result = new List<string>();
            string folder = Path.GetDirectoryName(mainDestination);
            foreach (ExternalSource source in sources ?? Enumerable.Empty<ExternalSource>())
            {
                try
                {
                    // Types the job excludes are skipped, and so are files deleted after
                    // collection.
                    if (!ShouldInclude(source.Type, job) || !File.Exists(source.Path))
                    {
                        continue;
                    }
                    // Only the file name is kept, so two sources with the same name in different
                    // folders end up at one target and the later copy overwrites the earlier.
                    string target = Path.Combine(folder, Path.GetFileName(source.Path));
                    // A failed copy is skipped by the catch and its path is not added to the
                    // returned list.
                    File.Copy(source.Path, target, true);
                    result.Add(target);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Maps a reference type to the job flag that allows copying it; any type not listed is
        /// never copied.
        /// </summary>
        private static bool ShouldInclude(ExternalFileReferenceType type, ExportJob job)
        {
            switch (type)
            {
                // Revit links are copied when either IncludeRevitLinks or ExportLinks is set.
                case ExternalFileReferenceType.RevitLink: return job.IncludeRevitLinks || job.ExportLinks;
                case ExternalFileReferenceType.CADLink: return job.IncludeCadLinks;
                case ExternalFileReferenceType.Decal: return job.IncludeDecalImages;
                case ExternalFileReferenceType.DWFMarkup: return job.IncludeDwfMarkups;
                case ExternalFileReferenceType.KeynoteTable: return job.IncludeKeynotes;
                case ExternalFileReferenceType.Schedule: return job.IncludeReports;
                default: return false;
            }
        }

        /// <summary>
        /// Exports the document to NWC from a chosen 3D view, mapping the job's NWC settings onto
        /// the exporter options, while a background thread updates progress every 15 seconds.
        /// </summary>
        private static void ExportNwc(Document document, ExportJob job)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(job.NwcDestination));
            // Coordinates are Internal only for the exact string "Internal" and Shared otherwise;
            // Parameters maps "None" and "Elements", and any other value means All; FacetingFactor
            // is clamped to 0.01–10, so 0 becomes 0.01 and 25 becomes 10.
            NavisworksExportOptions options = new NavisworksExportOptions
            {
                ExportLinks = false,
                ExportScope = NavisworksExportScope.View,
                ConvertElementProperties = job.NwcConvertElementProperties,
                ConvertLights = job.NwcConvertLights,
                ConvertLinkedCADFormats = job.NwcConvertLinkedCad,
                Coordinates = job.NwcCoordinates == "Internal" ? NavisworksCoordinates.Internal : NavisworksCoordinates.Shared,
                Parameters = job.NwcParameters == "None" ? NavisworksParameters.None :
                    job.NwcParameters == "Elements" ? NavisworksParameters.Elements : NavisworksParameters.All,
                FacetingFactor = Math.Max(0.01, Math.Min(10.0, job.NwcFacetingFactor)),
                DivideFileIntoLevels = job.NwcDivideLevels,
                ExportElementIds = job.NwcExportElementIds,
                ExportParts = job.NwcExportParts,
                ExportRoomAsAttribute = job.NwcExportRoomAttributes,
                ExportRoomGeometry = job.NwcExportRoomGeometry,
                ExportUrls = job.NwcExportUrls,
                FindMissingMaterials = job.NwcFindMissingMaterials
            };
            // The view is found or created and its crop and section boxes cleared, so the export
            // covers the whole model seen in that view.
            View3D view = EnsureNavisworksView(document, job);
            if (view == null)
            {
                throw new InvalidOperationException("Не удалось получить 3D-вид «" + NavisworksViewName(job) + "».");
            }
            // With ExportScope set to View, only what this view shows is exported, and linked
            // categories are hidden on it.
            options.ViewId = view.Id;
            string folder = Path.GetDirectoryName(job.NwcDestination);
            // Export takes a folder and a file name without extension. Example: "D:\out\model.nwc"
            // gives "D:\out" and "model".
            string file = Path.GetFileNameWithoutExtension(job.NwcDestination);
            ReportProgress(job, "Экспорт NWC · вид «" + view.Name + "»");
            // Counts heartbeats; each one adds 15 seconds to the elapsed time shown.
            int tick = 0;
            string viewName = view.Name;
            bool stopHeartbeat = false;
            // Document.Export blocks this thread, so progress is written from a separate thread to
            // show the job is still running.
            Thread heartbeat = new Thread(() =>
            {
                while (!stopHeartbeat)
                {
                    Thread.Sleep(15000);
                    if (stopHeartbeat)
                    {
                        break;
                    }
                    // Example: the second heartbeat reports "(30 с)", which is 2 × 15 seconds.
                    ReportProgress(job, "Экспорт NWC · вид «" + viewName + "» (" + ((++tick) * 15) + " с)");
                }
            })
            {
                // A background thread does not keep the process alive if Revit exits during the
                // export.
                IsBackground = true,
                Name = "ZALLAVEL-NWC-Heartbeat"
            };
            heartbeat.Start();
            try
            {
                document.Export(folder, file, options);
            }
            finally
            {
                // Set in finally, so the heartbeat stops after both a successful and a failed
                // export.
                stopHeartbeat = true;
                // Waits at most one second; a thread still asleep sees the flag when it wakes and
                // exits without writing.
                try { heartbeat.Join(1000); } catch { }
            }
        }

        /// <summary>
        /// Records the stage label and, when the job names a progress file, writes the stage with a
        /// UTC time; write failures are ignored so progress cannot break the export.
        /// </summary>
        private static void ReportProgress(ExportJob job, string stage)
        {
            // The label is kept even when no job or progress path exists, so error messages can
            // still name the stage.
            if (!string.IsNullOrWhiteSpace(stage))
            {
                _lastStage = stage;
            }
            if (job == null || string.IsNullOrWhiteSpace(job.ProgressPath))
            {
                return;
            }
            try
            {
                // Write goes through a temp file, so a reader mostly sees either the old or the
                // new progress JSON.
                Write(job.ProgressPath, new ExportProgress { Stage = stage, UpdatedAtUtc = DateTime.UtcNow });
            }
            catch { }
        }

        /// <summary>
        /// Stops the stopwatch and adds its elapsed seconds under the stage label, creating the
        /// list on first use.
        /// </summary>
        private static void AddTiming(ExportJobResult result, string stage, Stopwatch stopwatch)
        {
            // Stopping here means a later Restart measures only the next stage.
            stopwatch.Stop();
            if (result.Timings == null)
            {
                result.Timings = new List<StageTiming>();
            }
            result.Timings.Add(new StageTiming { Stage = stage, Seconds = stopwatch.Elapsed.TotalSeconds });
        }

        /// <summary>
        /// Builds a multi-line error: a short summary, the last stage if known, a blank line, a
        /// header, then the full exception text.
        /// </summary>
        private static string FormatExportError(Exception error)
        {
            if (error == null)
            {
                return "Неизвестная ошибка Revit.";
            }
            // The summary comes first so the first line of the result file gives the short reason.
            var parts = new List<string> { SummarizeException(error) };
            if (!string.IsNullOrWhiteSpace(_lastStage))
            {
                parts.Add("Этап: " + _lastStage + ".");
            }
            // The empty entry becomes a blank line between the summary and the full text when
            // joined.
            parts.Add(string.Empty);
            parts.Add("Полный текст ошибки:");
            parts.Add(error.ToString());
            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>
        /// Picks a short message by checking, in order: Cyrillic text, internal Revit failure,
        /// cancellation, missing file, access or IO error, timeout, any message, and finally the
        /// type name.
        /// </summary>
        private static string SummarizeException(Exception error)
        {
            string message = (error.Message ?? string.Empty).Trim();
            string typeName = error.GetType().FullName ?? error.GetType().Name;

            // A message already in Russian is shown as is, except for internal exceptions, which
            // get the fixed text below.
            if (LooksRussian(message) && typeName.IndexOf("InternalException", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return message;
            }
            // Internal exceptions, or messages saying a managed exception was thrown, are reported
            // as an NWC exporter failure.
            if (typeName.IndexOf("InternalException", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("managed exception was thrown", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Не удалось выгрузить NWC: внутренний сбой Revit или надстройки (обычно Navisworks Exporter). " +
                    "Часто это битая геометрия, вид-перспектива или проблема в связях.";
            }
            if (typeName.IndexOf("OperationCanceled", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Выгрузка прервана в Revit.";
            }
            // Tested before IOException because FileNotFoundException derives from IOException and
            // would otherwise get the access message.
            if (error is FileNotFoundException)
            {
                return "Не найден файл: " + (string.IsNullOrWhiteSpace(message) ? error.ToString() : message);
            }
            // Covers every other IOException as well as access denial.
            if (error is UnauthorizedAccessException || error is IOException)
            {
                return "Нет доступа к файлу или папке: " + message;
            }
            if (error is TimeoutException)
            {
                return string.IsNullOrWhiteSpace(message) ? "Истекло время ожидания Revit." : message;
            }
            // Any other exception keeps its message behind a fixed prefix.
            if (!string.IsNullOrWhiteSpace(message))
            {
                return "Ошибка Revit: " + message;
            }
            // Used only when the message is blank, so the result is never empty.
            return "Ошибка Revit: " + typeName + ".";
        }

        /// <summary>
        /// True when any character is a Russian letter; null or empty text returns false.
        /// </summary>
        private static bool LooksRussian(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            foreach (char ch in text)
            {
                // U+0410 to U+044F covers А to я; ё and Ё are outside that range and are tested on
                // their own.
                if ((ch >= '\u0410' && ch <= '\u044F') || ch == 'ё' || ch == 'Ё')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Used when the job gives no 3D view name, or only whitespace.
        /// </summary>
        private const string DefaultNavisworksViewName = "3D_Navisworks";

        /// <summary>
        /// Returns the trimmed View3dName, or the default when it is null or blank, so the result
        /// is never empty.
        /// </summary>
        private static string NavisworksViewName(ExportJob job)
        {
            string name = job?.View3dName?.Trim();
            return string.IsNullOrWhiteSpace(name) ? DefaultNavisworksViewName : name;
        }

        // Finds or creates the 3D view used for NWC.
        private static View3D EnsureNavisworksView(Document document, ExportJob job)
        {
            // The name is never blank, so Find3dView always matches by name here.
            string viewName = NavisworksViewName(job);
            View3D view = Find3dView(document, viewName);
            if (view == null)
            {
                ReportProgress(job, "Создание 3D-вида «" + viewName + "»");
                view = CreateNavisworksView(document, viewName);
                return view; // freshly created view already has no bounds
            }
            // The check only decides whether to report the step; bounds are cleared in every case.
            if (ViewHasBounds(view))
            {
                ReportProgress(job, "Снятие границ вида «" + view.Name + "»");
            }
            // Also hides linked categories, so a view that already existed is prepared the same
            // way as a new one.
            ClearViewBounds(document, view);
            return view;
        }

        /// <summary>
        /// True when the crop box is active or visible, or a section box is active; each property
        /// sits in its own try so one that throws does not hide the other.
        /// </summary>
        private static bool ViewHasBounds(View3D view)
        {
            if (view == null)
            {
                return false;
            }
            // A crop box that is visible but inactive also counts as bounds here.
            try
            {
                if (view.CropBoxActive || view.CropBoxVisible)
                {
                    return true;
                }
            }
            catch { }
            try
            {
                if (view.IsSectionBoxActive)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Turns off the crop box and section box and hides link categories in one transaction,
        /// which commits even if some of these settings throw.
        /// </summary>
        private static void ClearViewBounds(Document document, View3D view)
        {
            using (Transaction transaction = new Transaction(document, "ZALLAVEL BIM — снять границы 3D-вида"))
            {
                transaction.Start();
                try
                {
                    if (view.CropBoxActive)
                    {
                        view.CropBoxActive = false;
                    }
                    if (view.CropBoxVisible)
                    {
                        view.CropBoxVisible = false;
                    }
                }
                catch { }
                try
                {
                    if (view.IsSectionBoxActive)
                    {
                        view.IsSectionBoxActive = false;
                    }
                }
                catch { }
                // Hiding link categories keeps linked and imported geometry out of the NWC,
                // together with ExportLinks false.
                HideLinkedFilesOnView(view);
                // Commit runs even when a property set failed, so whatever changes succeeded are
                // kept.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Creates an isometric 3D view from the first 3D view family type, names it, removes its
        /// bounds and hides links, all in one transaction.
        /// </summary>
        private static View3D CreateNavisworksView(Document document, string name)
        {
            // Throws below when no 3D view family type exists, because View3D.CreateIsometric
            // needs one.
            ViewFamilyType viewType = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(item => item.ViewFamily == ViewFamily.ThreeDimensional);
            if (viewType == null)
            {
                throw new InvalidOperationException("В модели нет типа 3D-вида, не удалось создать «" + name + "».");
            }

            using (Transaction transaction = new Transaction(document, "ZALLAVEL BIM — создать вид " + name))
            {
                transaction.Start();
                // The view exists only inside this transaction until Commit; an exception that
                // leaves the using block without Commit rolls it back.
                View3D view = View3D.CreateIsometric(document, viewType.Id);
                try
                {
                    view.Name = name;
                }
                catch (Exception renameError)
                {
                    // A failed rename, such as a duplicate name, aborts creation, and the message
                    // names the view.
                    throw new InvalidOperationException("Не удалось назвать 3D-вид «" + name + "»: " + renameError.Message, renameError);
                }
                // Each bounds setting is tried on its own, so one that throws does not stop the
                // others.
                try
                {
                    view.CropBoxActive = false;
                }
                catch { }
                try
                {
                    view.CropBoxVisible = false;
                }
                catch { }
                try
                {
                    view.IsSectionBoxActive = false;
                }
                catch { }
                HideLinkedFilesOnView(view);
                transaction.Commit();
                return view;
            }
        }

        /// <summary>
        /// Hides the Revit link and import style categories on the view; the caller must already
        /// have a transaction open.
        /// </summary>
        private static void HideLinkedFilesOnView(View view)
        {
            if (view == null)
            {
                return;
            }
            // Revit links and imported CAD styles are hidden separately, and each failure is
            // ignored.
            HideCategoryOnView(view, BuiltInCategory.OST_RvtLinks);
            HideCategoryOnView(view, BuiltInCategory.OST_ImportObjectStyles);
        }

        /// <summary>
        /// Hides one built-in category on the view; a missing category or one that cannot be hidden
        /// is silently skipped.
        /// </summary>
        private static void HideCategoryOnView(View view, BuiltInCategory category)
        {
            try
            {
                Category cat = Category.GetCategory(view.Document, category);
                if (cat == null)
                {
                    return;
                }
                // Category.GetCategory can return null when the category does not exist in this
                // document, which is checked above.
                view.SetCategoryHidden(cat.Id, true);
            }
            catch { }
        }

        /// <summary>
        /// Returns the first non-template 3D view with the given name, ignoring case; with no name,
        /// the first printable 3D view, or else any 3D view.
        /// </summary>
        private static View3D Find3dView(Document document, string name)
        {
            IEnumerable<View3D> views = new FilteredElementCollector(document)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(view => !view.IsTemplate);
            // Name matching uses the current culture and ignores case, so "3d_navisworks" matches
            // "3D_Navisworks".
            if (!string.IsNullOrWhiteSpace(name))
            {
                return views.FirstOrDefault(view => string.Equals(view.Name, name, StringComparison.CurrentCultureIgnoreCase));
            }
            // Template views are already filtered out, so the fallback never returns a template.
            return views.FirstOrDefault(view => view.CanBePrinted) ?? views.FirstOrDefault();
        }

        /// <summary>
        /// Counts warnings, reads the project location and position, tallies elements per category
        /// and filled editable parameters, and finds the largest family.
        /// </summary>
        private static ModelReport BuildReport(Document document)
        {
            ModelReport report = new ModelReport
            {
                WarningCount = document.GetWarnings().Count,
                ProjectLocation = document.ActiveProjectLocation?.Name ?? string.Empty
            };
            try
            {
                // The position is read at the internal origin; when no active location exists,
                // this throws and the position fields keep their defaults.
                ProjectPosition position = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
                report.EastWest = position.EastWest;
                report.NorthSouth = position.NorthSouth;
                report.Elevation = position.Elevation;
                report.Angle = position.Angle;
            }
            catch { }

            // Category names are compared without case, so names differing only in case share one
            // count.
            Dictionary<string, int> categories = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            long parameters = 0;
            long filled = 0;
            foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType())
            {
                string categoryName = element.Category?.Name ?? "Без категории";
                int old;
                // Adds one to the category's count, starting at 1 the first time a category is
                // seen; elements with no category are grouped under one fixed label.
                categories[categoryName] = categories.TryGetValue(categoryName, out old) ? old + 1 : 1;
                foreach (Parameter parameter in element.Parameters)
                {
                    // Read-only parameters are left out of both totals, so the filled ratio covers
                    // only values a user can edit.
                    if (parameter.IsReadOnly)
                    {
                        continue;
                    }
                    parameters++;
                    // A value counts as filled when it has a value and either its display string
                    // or its raw string is not blank. Example: a numeric parameter with a value
                    // shows as filled through AsValueString.
                    if (parameter.HasValue && !string.IsNullOrWhiteSpace(parameter.AsValueString() ?? parameter.AsString()))
                    {
                        filled++;
                    }
                }
            }
            // The list is sorted by category name, so the output order does not depend on
            // collector order.
            report.CategoryCounts = categories.OrderBy(pair => pair.Key).Select(pair => new CategoryCount
            {
                Category = pair.Key,
                Count = pair.Value
            }).ToList();
            report.ParameterTotal = parameters;
            report.ParameterFilled = filled;
            // Family size needs a save per family, so this step is done last.
            FindLargestFamily(document, report);
            return report;
        }

        /// <summary>
        /// Saves every loadable family to a temporary folder, compacted, and records the name and
        /// byte size of the largest file.
        /// </summary>
        private static void FindLargestFamily(Document document, ModelReport report)
        {
            // Family documents are skipped, and the report keeps its default size and name.
            if (document.IsFamilyDocument)
            {
                return;
            }
            // The folder gets a new GUID name so nothing from another run can affect the sizes.
            string folder = Path.Combine(Path.GetTempPath(), "ZALLAVEL-FamilySizes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (Family family in new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>())
                {
                    Document familyDocument = null;
                    try
                    {
                        familyDocument = document.EditFamily(family);
                        // Files are named by family id, so two families with the same name cannot
                        // overwrite each other.
                        string fileName = Path.Combine(folder, family.Id.ToString() + ".rfa");
                        // Saving compacted makes the size show the family content rather than
                        // unused space.
                        familyDocument.SaveAs(fileName, new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
                        long size = new FileInfo(fileName).Length;
                        // Only a strictly larger size replaces the record, so the first family
                        // wins a tie.
                        if (size > report.MaxFamilySize)
                        {
                            report.MaxFamilySize = size;
                            report.MaxFamilyName = family.Name;
                        }
                    }
                    catch { }
                    finally
                    {
                        // Each family document is closed without saving, even when EditFamily or
                        // the save throws.
                        try { familyDocument?.Close(false); } catch { }
                    }
                }
            }
            finally
            {
                // The temporary folder and all saved families are deleted, and a failed delete is
                // ignored.
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        /// <summary>
        /// Deserializes one JSON object from the file; a missing file or a bad JSON throws to the
        /// caller.
        /// </summary>
        private static T Read<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // The data-contract JSON serializer maps JSON members onto the data contract of T.
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Writes JSON to a ".tmp" sibling, then replaces the target, so readers never see a
        /// half-written file, though the target is briefly absent.
        /// </summary>
        private static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Example: "job\result.json" is written first to "job\result.json.tmp".
            string tempPath = path + ".tmp";
            using (FileStream stream = File.Create(tempPath))
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            }
            // File.Move fails when the target exists, so the old file is deleted first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // The move gives the finished file its final name only after the stream is closed.
            File.Move(tempPath, path);
        }
    }
}
