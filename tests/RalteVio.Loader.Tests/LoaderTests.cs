/*
 * Checks the Revit loader across four cases. OnStartup builds a ribbon of buttons that each name a
 * proxy command class in the loader assembly. PluginContext reloads the plugin DLL only when the
 * file's write time changes, and a proxy reports a missing plugin file in its message.
 * ExportProcessorAddinRepair rewrites, keeps or deletes the export processor's .addin manifest.
 */
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace RalteVio.Loader.Tests;

// PluginContext is one per process: the tests of this class run one at a time.
public sealed class LoaderTests : IDisposable
{
    /// <summary>
    /// Holds the plugin copies and the "roaming" settings folder of a single test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-loader-").FullName;

    /// <summary>
    /// Points XDG_CONFIG_HOME at a folder inside the test folder, so that the add-in manifest is
    /// written under roaming/Autodesk/Revit/Addins.
    /// </summary>
    public LoaderTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);

    public void Dispose() => Directory.Delete(_dir, true);

    private static ExternalCommandData CommandData() => new(new UIApplication(new Application("2025")));

    [Fact]
    public void Startup_builds_the_ribbon_of_proxy_buttons()
    {
        var ui = new UIControlledApplication(new Application("2025"));

        Assert.Equal(Result.Succeeded, new LoaderApplication().OnStartup(ui));

        var buttons = ui.GetRibbonPanels("ZALLAVEL.BIM").SelectMany(p => p.GetItems()).OfType<PushButton>().ToList();
        // 18 buttons spread over 7 panels, 7 of them always available.
        Assert.Equal(18, buttons.Count);
        Assert.Equal(7, ui.GetRibbonPanels("ZALLAVEL.BIM").Count);
        var loader = typeof(LoaderApplication).Assembly;
        // Each button's class name resolves in the loader assembly (throwing if it does not) and
        // is a proxy command.
        Assert.All(buttons, b => Assert.IsAssignableFrom<PluginProxyCommand>(Activator.CreateInstance(loader.GetType(b.ClassName, true)!)));
        Assert.Equal(7, buttons.Count(b => b.AvailabilityClassName == typeof(AlwaysAvailableCommand).FullName));
        // After startup the plugin folder is the loader assembly's own folder.
        Assert.Equal(Path.GetDirectoryName(loader.Location), PluginContext.Directory);
    }

    [Fact]
    public void Plugin_is_reloaded_only_when_its_file_changes()
    {
        // PluginContext.Directory is static, so this assignment holds until another test sets it.
        PluginContext.Directory = _dir;
        var dll = Path.Combine(_dir, "RALTEVIO.dll");
        // A real assembly is copied in, so that it can actually be loaded under the plugin's file
        // name.
        File.Copy(typeof(PluginContext).Assembly.Location, dll);
        var first = PluginContext.GetPluginAssembly();
        var reloads = 0;
        Action counter = () => reloads++;
        PluginContext.AssemblyReloaded += counter;
        try
        {
            // An unchanged file returns the cached assembly and raises no event.
            Assert.Same(first, PluginContext.GetPluginAssembly());
            Assert.Equal(0, reloads);

            // Moving the write time a minute ahead counts as a change, which triggers one reload
            // and one event.
            File.SetLastWriteTimeUtc(dll, DateTime.UtcNow.AddMinutes(1));
            Assert.NotSame(first, PluginContext.GetPluginAssembly());
            Assert.Equal(1, reloads);
        }
        finally
        {
            // The handler is removed because the event is static and outlives the test.
            PluginContext.AssemblyReloaded -= counter;
        }
    }

    [Fact]
    public void Proxy_without_plugin_fails_with_its_message()
    {
        PluginContext.Directory = _dir;
        var message = "";

        var result = new SheetRenumberProxyCommand().Execute(CommandData(), ref message, new ElementSet());

        Assert.Equal(Result.Failed, result);
        // The message names the expected plugin path in the current folder.
        Assert.Equal("Не найден файл плагина: " + Path.Combine(_dir, "RALTEVIO.dll"), message);
    }

    [Fact]
    public void Processor_manifest_is_repaired_beside_a_hashed_copy_and_a_valid_one_kept()
    {
        var processorDir = Directory.CreateDirectory(Path.Combine(_dir, "plugin", "ExternalTools", "ModelExportProcessor", "2025")).FullName;
        File.WriteAllText(Path.Combine(processorDir, "ObsaNia.dll"), "processor");
        // A stale hashed copy with other content sits beside the processor DLL.
        File.WriteAllText(Path.Combine(processorDir, "ObsaNia.0123456789ab.dll"), "stale");
        var addin = Path.Combine(_dir, "roaming", "Autodesk", "Revit", "Addins", "2025", "ZALLAVEL Export Processor.addin");

        ExportProcessorAddinRepair.TryRepair(Path.Combine(_dir, "plugin"), "2025");

        // Exactly one hashed copy remains, with a 12-digit lowercase hex name and the current
        // DLL's content, so the stale copy is gone.
        var hashed = Assert.Single(Directory.GetFiles(processorDir, "ObsaNia.*.dll"), f => !f.EndsWith("ObsaNia.dll"));
        Assert.Matches(@"ObsaNia\.[0-9a-f]{12}\.dll$", hashed);
        Assert.Equal("processor", File.ReadAllText(hashed));
        var xml = System.Xml.Linq.XDocument.Load(addin).Root!.Element("AddIn")!;
        // The repaired manifest points at the hashed copy and names the processor's application
        // class.
        Assert.Equal(hashed, xml.Element("Assembly")!.Value);
        Assert.Equal("ObsaNia.ExportProcessorApplication", xml.Element("FullClassName")!.Value);

        var valid = "<RevitAddIns><AddIn><Assembly>" + Path.Combine(processorDir, "ObsaNia.dll") + "</Assembly></AddIn></RevitAddIns>";
        File.WriteAllText(addin, valid);
        ExportProcessorAddinRepair.TryRepair(Path.Combine(_dir, "plugin"), "2025");
        // A manifest whose assembly exists is left byte for byte as it was.
        Assert.Equal(valid, File.ReadAllText(addin));

        File.Delete(Path.Combine(processorDir, "ObsaNia.dll"));
        ExportProcessorAddinRepair.TryRepair(Path.Combine(_dir, "plugin"), "2025");
        // With the processor DLL gone, the manifest is removed.
        Assert.False(File.Exists(addin));
    }
}
