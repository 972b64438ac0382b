// Does Revit's part for the suite's add-ins, and no more: reads the .addin manifests of a folder,
// loads each application, calls OnStartup with the stand-in UIControlledApplication, prints the
// ribbon and whether each button's command and availability classes can be created. Given an
// export job file, it sets ZALLAVEL_MODEL_EXPORT_JOB first, puts a sample model in the job's source
// file, raises Idling and prints the result and what the RVT copy holds.
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

if (args.Length == 0)
{
    Console.Error.WriteLine("RevitHost <addins-folder> [<export-job.json>]");
    return 2;
}
var folder = Path.GetFullPath(args[0]);
var job = args.Length > 1 ? Path.GetFullPath(args[1]) : null;
if (job != null)
    Environment.SetEnvironmentVariable("ZALLAVEL_MODEL_EXPORT_JOB", job);
// Revit's version is the name of an Addins\<year> folder.
var year = int.TryParse(Path.GetFileName(folder), out _) ? Path.GetFileName(folder) : "2025";
var session = new Application(year);
var ui = new UIControlledApplication(session);
var started = new List<IExternalApplication>();

foreach (var manifest in Directory.GetFiles(folder, "*.addin").OrderBy(f => f))
{
    foreach (var addin in XDocument.Load(manifest).Descendants("AddIn").Where(a => (string?)a.Attribute("Type") == "Application"))
    {
        var assembly = Path.Combine(folder, addin.Element("Assembly")!.Value.Trim().Replace('\\', '/'));
        var className = addin.Element("FullClassName")!.Value.Trim();
        var application = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(assembly).GetType(className, true)!)!;
        Console.WriteLine($"{Path.GetFileName(manifest)}: {className} OnStartup -> {application.OnStartup(ui)}");
        started.Add(application);
    }
}

foreach (var tab in ui.RibbonTabs)
{
    Console.WriteLine($"Tab «{tab}»");
    foreach (var panel in ui.GetRibbonPanels(tab))
    {
        Console.WriteLine($"  Panel «{panel.Name}»");
        foreach (var button in panel.GetItems().OfType<PushButton>())
        {
            Console.WriteLine($"    {button.ItemText.Replace('\n', ' '),-24} {button.ClassName}: {Check(button.AssemblyName, button.ClassName)}"
                + (button.AvailabilityClassName is null ? "" : $"; available by {button.AvailabilityClassName}: {Check(button.AssemblyName, button.AvailabilityClassName)}"));
        }
    }
}

if (job != null)
{
    using var jobJson = JsonDocument.Parse(File.ReadAllText(job));
    if (jobJson.RootElement.TryGetProperty("Source", out var source) && !string.IsNullOrWhiteSpace(source.GetString()))
    {
        var model = Application.Models[Path.GetFullPath(source.GetString()!.Trim())] = SampleModel(session);
        Console.WriteLine("Model " + source.GetString() + ": " + string.Join(", ", model.Select(e => e.Name)));
    }
    ui.RaiseIdling();
    var resultPath = jobJson.RootElement.GetProperty("ResultPath").GetString()!;
    Console.WriteLine("Result " + resultPath + ":");
    Console.WriteLine(File.Exists(resultPath) ? File.ReadAllText(resultPath) : "(none)");
    if (jobJson.RootElement.TryGetProperty("RvtDestination", out var copy) && File.Exists(copy.GetString()))
        Console.WriteLine("Copy " + copy.GetString() + ": " + string.Join(", ", new FilteredElementCollector(session.OpenDocumentFile(
            ModelPathUtils.ConvertUserVisiblePathToModelPath(copy.GetString()), new OpenOptions())).Select(e => e.Name)));
}

foreach (var application in started)
    application.OnShutdown(ui);
return 0;

// What an export's cleaning meets: a sheet with its plan, a plan on no sheet, a template, a 3D view, a
// placed and an unplaced room, a DWG import with its type and a Revit link with its type.
static IList<Element> SampleModel(Application session)
{
    var model = session.NewProjectDocument("");
    var plan = model.Add(new ViewPlan { Name = "План 1" });
    model.Add(new ViewSheet { Name = "Лист 1" }).PlacedViews.Add(plan.Id);
    model.Add(new ViewPlan { Name = "План 2" });
    model.Add(new ViewPlan { Name = "Шаблон", IsTemplate = true });
    model.Add(new View3D { Name = "3D" });
    model.Add(new Room { Name = "Кухня", Area = 12 });
    model.Add(new Room { Name = "Не размещено" });
    model.Add(new ImportInstance { Name = "Подоснова" });
    model.Add(new CADLinkType { Name = "Подоснова.dwg", ExternalFileReference = new ExternalFileReference(ExternalFileReferenceType.CADLink, "/Подоснова.dwg") });
    model.Add(new RevitLinkType { Name = "КЖ.rvt", ExternalFileReference = new ExternalFileReference(ExternalFileReferenceType.RevitLink, "/КЖ.rvt") });
    model.Add(new RevitLinkInstance { Name = "КЖ" });
    return new FilteredElementCollector(model).ToList();
}

// A proxy command of the loader is also asked for the plugin command it runs.
static string Check(string assemblyPath, string className)
{
    try
    {
        var instance = Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, true)!)!;
        var target = instance.GetType().GetMethod("CreateCommand")?.Invoke(instance, null);
        return target is null ? "ok" : "ok -> " + target.GetType().FullName;
    }
    catch (Exception ex)
    {
        return "missing: " + (ex is TargetInvocationException { InnerException: { } inner } ? inner.Message : ex.Message);
    }
}
