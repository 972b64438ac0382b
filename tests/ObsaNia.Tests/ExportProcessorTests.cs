/*
 * Drives the Revit export add-in through both of its entry points: OnStartup followed by raised
 * Idling events, and the static ProcessJobInCurrentSession given a job path. Job writes the job
 * JSON, and ReadResult parses the result file that the jobs here all name. The tests check single
 * execution, the temporary result file and stages, the cleaning options with their deleted-element
 * count, and the Russian error texts with their stage.
 */
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace ObsaNia.Tests;

// The export processor as Revit starts it: the job file named by ZALLAVEL_MODEL_EXPORT_JOB, run
// on the first Idling; the result file read back as the launcher reads it.
public sealed class ExportProcessorTests : IDisposable
{
    /// <summary>
    /// Every test gets its own folder, which the DIR placeholder in the job text points to.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("obsania-").FullName;

    public void Dispose()
    {
        // The job variable is process-wide, so it is cleared so that no later OnStartup picks up
        // this folder's job.
        Environment.SetEnvironmentVariable("ZALLAVEL_MODEL_EXPORT_JOB", null);
        Directory.Delete(_dir, true);
    }

    private string Job(string json)
    {
        var path = Path.Combine(_dir, "job.json");
        // Backslashes in the folder path are doubled so that the path stays a valid JSON string
        // once it replaces DIR.
        File.WriteAllText(path, json.Replace("DIR", _dir.Replace("\\", "\\\\")));
        return path;
    }

    private JsonElement ReadResult() => JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "out", "result.json"))).RootElement;

    [Fact]
    public void Job_from_the_environment_runs_once_on_idling_and_writes_its_result()
    {
        // The file only has to exist; its content is never checked here.
        File.WriteAllText(Path.Combine(_dir, "model.rvt"), "model");
        Environment.SetEnvironmentVariable("ZALLAVEL_MODEL_EXPORT_JOB", Job(
            """{"Source":"DIR/model.rvt","RvtDestination":"DIR/out/copy.rvt","ResultPath":"DIR/out/result.json","ProgressPath":"DIR/out/progress.json","Clean":true}"""));
        var ui = new UIControlledApplication(new Application("2025"));
        var app = new ExportProcessorApplication();

        Assert.Equal(Result.Succeeded, app.OnStartup(ui));
        // The first Idling runs the job and writes result.json.
        ui.RaiseIdling();
        File.Delete(Path.Combine(_dir, "out", "result.json"));
        // A second Idling after the result is deleted must not run the job again, which the next
        // assert checks.
        ui.RaiseIdling();

        Assert.False(File.Exists(Path.Combine(_dir, "out", "result.json")));
        app.OnShutdown(ui);
        // The progress file ends in the finished state by the time the add-in shuts down.
        Assert.Contains("Готово", File.ReadAllText(Path.Combine(_dir, "out", "progress.json")));
        // No temporary files remain beside the outputs.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "out"), "*.tmp"));
    }

    [Fact]
    public void Result_is_written_through_a_tmp_file_with_stages()
    {
        File.WriteAllText(Path.Combine(_dir, "model.rvt"), "model");
        var job = Job("""{"Source":"DIR/model.rvt","RvtDestination":"DIR/out/copy.rvt","ResultPath":"DIR/out/result.json"}""");
        Directory.CreateDirectory(Path.Combine(_dir, "out"));
        // A stale result is put in place first, so the test sees it replaced.
        File.WriteAllText(Path.Combine(_dir, "out", "result.json"), "old");

        ExportProcessorApplication.ProcessJobInCurrentSession(new UIApplication(new Application("2025")), job);

        var result = ReadResult();
        Assert.True(result.GetProperty("Success").GetBoolean());
        Assert.Equal(Path.Combine(_dir, "out", "copy.rvt"), result.GetProperty("RvtPath").GetString());
        // No links were requested, so the list of linked RVT paths is null rather than empty.
        Assert.Equal(JsonValueKind.Null, result.GetProperty("LinkedRvtPaths").ValueKind);
        // A job with only an RVT destination records these three stages in this order.
        Assert.Equal(new[] { "Открытие модели", "Фильтрация связей", "Сохранение RVT" },
            result.GetProperty("Timings").EnumerateArray().Select(t => t.GetProperty("Stage").GetString()));
        Assert.False(File.Exists(Path.Combine(_dir, "out", "result.json.tmp")));
    }

    [Fact]
    public void Clean_removes_cad_links_revit_links_unplaced_rooms_and_views_off_the_sheets()
    {
        File.WriteAllText(Path.Combine(_dir, "model.rvt"), "model");
        var model = new Application("2025").NewProjectDocument("");
        var plan = model.Add(new ViewPlan { Name = "План 1" });
        model.Add(new ViewSheet { Name = "Лист 1" }).PlacedViews.Add(plan.Id);
        model.Add(new ViewPlan { Name = "План 2" });
        model.Add(new ViewPlan { Name = "Шаблон", IsTemplate = true });
        model.Add(new View3D { Name = "3D" });
        model.Add(new Room { Name = "Кухня", Area = 12 });
        model.Add(new Room { Name = "Не размещено" });
        model.Add(new ImportInstance { Name = "Подоснова" });
        model.Add(new CADLinkType { Name = "Подоснова.dwg" });
        model.Add(new Element { Name = "Скан", ExternalFileReference = new ExternalFileReference(ExternalFileReferenceType.CADLink, "/scan.dwg") });
        model.Add(new RevitLinkType { Name = "КЖ.rvt", ExternalFileReference = new ExternalFileReference(ExternalFileReferenceType.RevitLink, "/КЖ.rvt") });
        model.Add(new RevitLinkInstance { Name = "КЖ" });
        // Registers the model's elements under the source path, so opening that file yields them.
        Application.Models[Path.Combine(_dir, "model.rvt")] = new FilteredElementCollector(model).ToList();
        var ui = new UIApplication(new Application("2025"));

        ExportProcessorApplication.ProcessJobInCurrentSession(ui, Job(
            """{"Source":"DIR/model.rvt","RvtDestination":"DIR/out/copy.rvt","ResultPath":"DIR/out/result.json","Clean":true,"RemoveDwg":true,"RemoveLinks":true,"RemoveUnplacedRooms":true,"KeepSheetViewsOnly":true,"KeepViewTypes":["ThreeD"]}"""));

        // The seven deleted elements: План 2 (on no sheet), the unplaced room with no area, the
        // import instance, the CAD link type, Скан, the Revit link type and its instance.
        Assert.Equal(7, ReadResult().GetProperty("DeletedElements").GetInt32());
        var copy = ui.Application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(Path.Combine(_dir, "out", "copy.rvt")), new OpenOptions());
        // Kept: the plan placed on the sheet, the sheet, the template, the 3D view (its type is
        // listed in KeepViewTypes) and the room with an area.
        Assert.Equal(new HashSet<string> { "План 1", "Лист 1", "Шаблон", "3D", "Кухня" }, new FilteredElementCollector(copy).Select(e => e.Name).ToHashSet());

        // Without Clean, the removal flags still strip the links from the RVT copy.
        ExportProcessorApplication.ProcessJobInCurrentSession(ui, Job(
            """{"Source":"DIR/model.rvt","RvtDestination":"DIR/out/links.rvt","ResultPath":"DIR/out/result.json","IncludeRevitLinks":true,"IncludeCadLinks":true,"RemoveDwg":true,"RemoveLinks":true}"""));
        var links = ui.Application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(Path.Combine(_dir, "out", "links.rvt")), new OpenOptions());
        Assert.DoesNotContain(new FilteredElementCollector(links), e => e.Name is "КЖ.rvt" or "Скан");
    }

    [Fact]
    public void Failures_are_reported_in_russian_with_the_stage()
    {
        File.WriteAllText(Path.Combine(_dir, "model.rvt"), "model");
        var ui = new UIApplication(new Application("2025"));

        // No 3D view is named, so the default one is looked for and created.
        ExportProcessorApplication.ProcessJobInCurrentSession(ui, Job(
            """{"Source":"DIR/model.rvt","NwcDestination":"DIR/out/model.nwc","ResultPath":"DIR/out/result.json"}"""));
        // The model is empty, so the NWC export fails when it tries to create its 3D view.
        var error = ReadResult().GetProperty("Error").GetString()!;
        Assert.False(ReadResult().GetProperty("Success").GetBoolean());
        Assert.StartsWith("В модели нет типа 3D-вида, не удалось создать «3D_Navisworks».", error);
        Assert.Contains("Этап: Создание 3D-вида «3D_Navisworks».", error);

        ExportProcessorApplication.ProcessJobInCurrentSession(ui, Job(
            """{"Source":"DIR/missing.rvt","RvtDestination":"DIR/out/copy.rvt","ResultPath":"DIR/out/result.json"}"""));
        // The error starts with the full path of the missing source.
        Assert.StartsWith("Не найден файл: " + Path.Combine(_dir, "missing.rvt"), ReadResult().GetProperty("Error").GetString());

        ExportProcessorApplication.ProcessJobInCurrentSession(ui, Job(
            """{"Source":"DIR/model.rvt","ServerHost":"127.0.0.1","ServerUploadPath":"Proj/A.txt","ResultPath":"DIR/out/result.json"}"""));
        // The upload path is quoted as given in the error.
        Assert.StartsWith("Некорректный путь на сервере: Proj/A.txt", ReadResult().GetProperty("Error").GetString());
    }
}
