// Does Revit's part for the suite's add-ins, and no more: reads the .addin manifests of a folder,
// loads each application, calls OnStartup with the stand-in UIControlledApplication, prints the
// ribbon and whether each button's command and availability classes can be created. Given an
// export job file, it sets ZALLAVEL_MODEL_EXPORT_JOB first, raises Idling and prints the result.
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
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
var ui = new UIControlledApplication(new Application(year));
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
    ui.RaiseIdling();
    using var jobJson = JsonDocument.Parse(File.ReadAllText(job));
    var resultPath = jobJson.RootElement.GetProperty("ResultPath").GetString()!;
    Console.WriteLine("Result " + resultPath + ":");
    Console.WriteLine(File.Exists(resultPath) ? File.ReadAllText(resultPath) : "(none)");
}

foreach (var application in started)
    application.OnShutdown(ui);
return 0;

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
