using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// A task for the BIM coordinator, sent with the model's context (model, Revit year, active view,
/// selected elements) and with a snapshot of the active view and the files the user adds.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CreateTaskCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — Создать задачу";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var hwnd = commandData.Application.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            var uiDocument = commandData.Application.ActiveUIDocument;
            var service = new TaskSubmissionService();
            var window = new CreateTaskWindow(service, uiDocument?.Document?.ActiveView != null);
            if (RevitDialog.Show(window, hwnd) != true) return Result.Cancelled;

            var request = window.Request;
            request.Author = service.CurrentUserLabel;
            request.SourceData = BuildSourceData(uiDocument, request.Project, window.Project?.Code, window.Contacts);
            var files = window.Files.ToList();
            if (window.IncludeSnapshot) files.Insert(0, ExportSnapshot(uiDocument!.Document));

            var created = service.CreateTask(request);
            if (created == null)
            {
                TaskDialog.Show(Title, "Нет связи с сервером задач: задача сохранена и будет отправлена вслед за следующей. Снимки и файлы не отправлены.");
                return Result.Succeeded;
            }
            foreach (var file in files) service.UploadAttachment(created.Id, file);
            TaskDialog.Show(Title, "Задача #" + created.Id + " создана" + (files.Count > 0 ? ", вложений: " + files.Count : "") + ".");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ApiErrorText.From(ex);
            TaskDialog.Show(Title, message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// The model's context as source_data, in the lines TaskStatusItem reads back (project, level,
    /// related view, element ids and unique ids), so that «Статус задачи» can find the elements.
    /// </summary>
    internal static string BuildSourceData(UIDocument? uiDocument, string? project, string? projectCode, TaskCreatePreferences contacts)
    {
        var document = uiDocument?.Document;
        var view = document?.ActiveView;
        var ids = uiDocument?.Selection.GetElementIds() ?? new List<ElementId>();
        var lines = new List<string>
        {
            "ZALLAVEL_REVIT_CONTEXT_V1",
            "Источник: ZALLAVEL.BIM / Revit " + RevitYear.From(RevitYear.Current(), document?.Application.VersionNumber ?? ""),
            "Проект: " + project,
            "Шифр проекта: " + projectCode,
            "Модель: " + (document == null ? "Не указана" : document.Title),
            "Путь модели: " + document?.PathName,
            "Уровень: " + (view?.GenLevel?.Name ?? "Не указан"),
            "Связанный вид Revit: " + (view?.Name ?? "Не указан"),
            "ID элементов Revit: " + string.Join(", ", ids.Select(RevitElementId.Long)),
            "Уникальные идентификаторы: " + string.Join(" | ", ids.Select(id => "UID: " + document!.GetElement(id)?.UniqueId))
        };
        foreach (var (name, value) in new[] { ("AnyDesk", contacts.AnyDesk), ("Discord", contacts.Discord), ("WhatsApp", contacts.WhatsApp) })
            if (!string.IsNullOrWhiteSpace(value)) lines.Add(name + ": " + value.Trim());
        return string.Join("\n", lines);
    }

    /// <summary>The active view as Revit exports it to a PNG image, in a temporary folder of its own.</summary>
    internal static string ExportSnapshot(Document document)
    {
        var folder = Directory.CreateTempSubdirectory("zallavel-task-").FullName;
        var name = PdfDwgExportService.SafeName("Снимок — " + document.ActiveView.Name);
        document.ExportImage(new ImageExportOptions
        {
            ExportRange = ExportRange.VisibleRegionOfCurrentView,
            FilePath = Path.Combine(folder, name),
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ZoomType = ZoomFitType.FitToPage,
            PixelSize = 1600
        });
        return Directory.GetFiles(folder).Single();
    }
}
