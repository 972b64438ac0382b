/*
 * Exercises PluginLayout's checks and folder lookups and PluginInstallEngine's installs against
 * files written under one temporary folder per test. XDG_CONFIG_HOME points at that folder's
 * roaming subfolder, so every PluginPaths location falls inside it. The tests build an existing
 * install or a staged payload with Write and Payload. They then inspect or install and check the
 * plugin folder, the two .addin manifests and the assembly paths those manifests name. The
 * environment variable is process-wide, so the constructor must set it before any PluginPaths
 * call, and Dispose removes the whole tree.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Zallavel.Install.Tests;

// PluginPaths.AddinsRoot is the user's roaming folder; on this machine that is XDG_CONFIG_HOME,
// pointed at a temporary folder (that must exist) for each test. Tests of this class run one at a time.
public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// The year every test inspects or installs for; plugin folder and manifests are per year.
    /// </summary>
    private const string Year = "2025";
    private readonly string _dir = Directory.CreateTempSubdirectory("zallavel-install-").FullName;

    /// <summary>
    /// Set per test instance, so each test's PluginPaths resolve inside its own folder.
    /// </summary>
    public InstallTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns the full path, so a test can reuse it, for example as the assembly a manifest names.
    /// </summary>
    private string Write(string relative, string content = "x")
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// The spaces around the path inside &lt;Assembly&gt; are kept on purpose. The first test
    /// expects such padded paths still to count as complete and not needing repair.
    /// </summary>
    private static string Addin(string assembly) => "<RevitAddIns><AddIn><Assembly> " + assembly + " </Assembly></AddIn></RevitAddIns>";

    /// <summary>A plugin payload as a package carries it for one year.</summary>
    private string Payload(string root, string loader = "loader v1")
    {
        Write(root + "/RALTEVIO.dll", "plugin");
        // The loader text varies by call, so a reinstall can be told apart by reading the loader
        // file.
        Write(root + "/RALTEVIO.Loader.dll", loader);
        Write(root + "/Families/Door.rfa");
        // PdfSharp.dll sits both at the payload root and under Tools. The install test expects
        // only the Tools copy to be installed.
        Write(root + "/PdfSharp.dll");
        Write(root + "/Tools/PdfSharp.dll");
        return Path.Combine(_dir, root);
    }

    [Fact]
    public void Inspect_flags_each_missing_piece_of_an_install()
    {
        // An install built so that Inspect reports it complete: plugin dll, loader, the year's
        // export processor, one family, and both manifests naming the loader and the processor.
        var plugin = PluginPaths.PluginDir(Year);
        var loader = Write(plugin + "/RALTEVIO.Loader.dll");
        Write(plugin + "/RALTEVIO.dll");
        var processor = Write(plugin + "/ExternalTools/ModelExportProcessor/" + Year + "/ObsaNia.dll");
        var family = Write(plugin + "/Families/Wall.rfa");
        File.WriteAllText(PluginPaths.AddinPath(Year), Addin(loader));
        File.WriteAllText(PluginPaths.ExportProcessorAddinPath(Year), Addin(processor));

        var health = PluginLayout.Inspect(plugin, Year);
        Assert.True(health.IsComplete);
        Assert.False(PluginLayout.NeedsRepair(plugin, Year));

        // A processor manifest naming a missing file still leaves IsComplete true, yet NeedsRepair
        // is true, so NeedsRepair looks at more than IsComplete.
        File.WriteAllText(PluginPaths.ExportProcessorAddinPath(Year), Addin(processor + ".gone"));
        Assert.True(PluginLayout.Inspect(plugin, Year).IsComplete);
        Assert.True(PluginLayout.NeedsRepair(plugin, Year));
        File.WriteAllText(PluginPaths.ExportProcessorAddinPath(Year), Addin(processor));

        // With no family file the layout is still complete but needs repair; the family is written
        // back for the next step.
        File.Delete(family);
        Assert.True(PluginLayout.Inspect(plugin, Year).IsComplete);
        Assert.True(PluginLayout.NeedsRepair(plugin, Year));
        Write(plugin + "/Families/Wall.rfa");

        // With the loader renamed away, HasLoader turns false and both IsIncomplete and
        // NeedsRepair turn true.
        File.Move(loader, loader + ".bak");
        Assert.False(PluginLayout.Inspect(plugin, Year).HasLoader);
        Assert.True(PluginLayout.IsIncomplete(plugin, Year));
        Assert.True(PluginLayout.NeedsRepair(plugin, Year));

        // A plugin folder that doesn't exist at all needs repair.
        Assert.True(PluginLayout.NeedsRepair(Path.Combine(_dir, "nowhere"), Year));
    }

    [Fact]
    public void Plugin_and_year_sources_are_found_in_the_package_layouts()
    {
        var staging = Path.Combine(_dir, "staging");
        Directory.CreateDirectory(staging);
        // An empty staging folder resolves to itself; once its plugin-named subfolder holds the
        // plugin dll, that subfolder is preferred.
        Assert.Equal(staging, PluginLayout.ResolvePluginSource(staging));
        Write("staging/RALTEVIO/RALTEVIO.dll");
        Assert.Equal(Path.Combine(staging, "RALTEVIO"), PluginLayout.ResolvePluginSource(staging));

        var package = Path.Combine(_dir, "package");
        // ResolveYearSource gives null for a missing folder. Then, as each appears, the result
        // moves to the package root once it holds the loader, to a year folder inside it, and
        // finally to payload/<year>.
        Assert.Null(PluginLayout.ResolveYearSource(package, Year));
        Write("package/RALTEVIO.Loader.dll");
        Assert.Equal(package, PluginLayout.ResolveYearSource(package, Year));
        Directory.CreateDirectory(Path.Combine(package, Year));
        Assert.Equal(Path.Combine(package, Year), PluginLayout.ResolveYearSource(package, Year));
        Directory.CreateDirectory(Path.Combine(package, "payload", Year));
        Assert.Equal(Path.Combine(package, "payload", Year), PluginLayout.ResolveYearSource(package, Year));
    }

    [Fact]
    public void External_tools_are_found_beside_or_above_the_start()
    {
        var start = Path.Combine(_dir, "a", "b", "c");
        Directory.CreateDirectory(start);
        // The start and its ancestors are searched; three levels deep with no tools folder
        // anywhere, the result is null.
        Assert.Null(PluginLayout.FindExternalTools(start));

        Directory.CreateDirectory(Path.Combine(_dir, "a", "ExternalTools"));
        Directory.CreateDirectory(Path.Combine(_dir, "a", "external-tools"));
        // With both spellings in the same parent, the lowercase hyphenated one is expected to be
        // returned.
        Assert.Equal(Path.Combine(_dir, "a", "external-tools"), PluginLayout.FindExternalTools(start));

        Directory.CreateDirectory(Path.Combine(start, "ExternalTools"));
        // A tools folder directly in the start wins over one found higher up.
        Assert.Equal(Path.Combine(start, "ExternalTools"), PluginLayout.FindExternalTools(start));
    }

    [Fact]
    public void Install_copies_the_payload_and_writes_both_manifests()
    {
        // The payload sits in a plugin-named subfolder with ExternalTools beside it.
        // InstallPreparedYear gets the staging root and must find both.
        var staging = Payload("staging/RALTEVIO");
        Write("staging/ExternalTools/ModelExportProcessor/" + Year + "/ObsaNia.dll", "processor");

        PluginInstallEngine.InstallPreparedYear(Path.Combine(_dir, "staging"), Year);

        var plugin = PluginPaths.PluginDir(Year);
        Assert.Equal("plugin", File.ReadAllText(Path.Combine(plugin, "RALTEVIO.dll")));
        Assert.True(File.Exists(Path.Combine(plugin, "Families", "Door.rfa")));
        // The root copy of PdfSharp.dll is left out while the Tools copy is installed.
        Assert.False(File.Exists(Path.Combine(plugin, "PdfSharp.dll")));
        Assert.True(File.Exists(Path.Combine(plugin, "Tools", "PdfSharp.dll")));

        // The loader is also copied under a name carrying the first 12 hex characters of its
        // SHA-256. The main manifest names that copy by a relative path with a backslash and names
        // LoaderApplication as the class.
        var hash = PluginInstallEngine.ComputeSha256(Path.Combine(plugin, "RALTEVIO.Loader.dll"))[..12];
        var addin = File.ReadAllText(PluginPaths.AddinPath(Year));
        Assert.Contains("<Assembly>RALTEVIO\\RALTEVIO.Loader." + hash + ".dll</Assembly>", addin);
        Assert.Contains("<FullClassName>RalteVio.Loader.LoaderApplication</FullClassName>", addin);
        Assert.True(File.Exists(Path.Combine(plugin, "RALTEVIO.Loader." + hash + ".dll")));

        // The processor manifest names a hashed copy by an absolute path, which is read directly
        // to check it holds the payload's processor.
        var processor = Regex.Match(File.ReadAllText(PluginPaths.ExportProcessorAddinPath(Year)), "<Assembly>(.*)</Assembly>").Groups[1].Value;
        Assert.Matches(@"ObsaNia\.[0-9a-f]{12}\.dll$", processor);
        Assert.Equal("processor", File.ReadAllText(processor));
        var health = PluginLayout.Inspect(plugin, Year);
        // After a fresh install every health flag is set, including a valid processor manifest.
        Assert.True(health.HasPluginDll && health.HasLoader && health.HasProcessor && health.HasFamilies && health.ProcessorAddinValid);
    }

    [Fact]
    public void Install_keeps_payload_tools_without_an_export_processor()
    {
        // Here the payload sits at the staging root itself, with a tool folder but no
        // ModelExportProcessor.
        var staging = Payload("staging");
        Write("staging/ExternalTools/Other/tool.txt", "tool");

        PluginInstallEngine.InstallPreparedYear(staging, Year);

        // The other tool is copied into the plugin's ExternalTools, but no processor manifest is
        // written.
        Assert.Equal("tool", File.ReadAllText(Path.Combine(PluginPaths.PluginDir(Year), "ExternalTools", "Other", "tool.txt")));
        Assert.False(File.Exists(PluginPaths.ExportProcessorAddinPath(Year)));
    }

    [Fact]
    public void Reinstall_replaces_the_old_tree_and_stale_loader_copies()
    {
        // Two installs in a row: the file left in the plugin folder and a processor manifest
        // written by hand must be gone after the second, whose payload has no processor.
        PluginInstallEngine.InstallPreparedYear(Payload("v1"), Year);
        var plugin = PluginPaths.PluginDir(Year);
        File.WriteAllText(Path.Combine(plugin, "left-over.txt"), "old");
        Write("roaming/Autodesk/Revit/Addins/" + Year + "/ZALLAVEL Export Processor.addin", Addin("/old/ObsaNia.dll"));

        PluginInstallEngine.InstallPreparedYear(Payload("v2", "loader v2"), Year);

        Assert.False(File.Exists(Path.Combine(plugin, "left-over.txt")));
        // A single hashed loader copy remains; the v1 copy had a different hash, because its
        // content differed, and is removed.
        Assert.Single(Directory.GetFiles(plugin, "RALTEVIO.Loader.*.dll"));
        Assert.Equal("loader v2", File.ReadAllText(Path.Combine(plugin, "RALTEVIO.Loader.dll")));
        Assert.False(File.Exists(PluginPaths.ExportProcessorAddinPath(Year)));
    }

    [Fact]
    public void Install_without_plugin_dll_touches_nothing()
    {
        Write("empty/readme.txt");

        // A source without the plugin dll throws before even the addins root is created.
        Assert.Throws<InvalidOperationException>(() => PluginInstallEngine.InstallPreparedYear(Path.Combine(_dir, "empty"), Year));
        Assert.False(Directory.Exists(PluginPaths.AddinsRoot));
    }

    [Fact]
    public void Install_from_package_takes_the_year_build_and_the_package_tools()
    {
        // The zip holds payload/<year>/<plugin folder> with ExternalTools at its root. It is
        // zipped and unpacked, so the install runs on a real extracted tree.
        Payload("zip/payload/" + Year + "/RALTEVIO");
        Write("zip/ExternalTools/ModelExportProcessor/" + Year + "/ObsaNia.dll", "processor");
        var zip = Path.Combine(_dir, "package.zip");
        ZipFile.CreateFromDirectory(Path.Combine(_dir, "zip"), zip);
        var package = Path.Combine(_dir, "unpacked");
        ZipFile.ExtractToDirectory(zip, package);

        // A year the package has no build for throws. The matching year installs its build, the
        // package-level tools and the processor manifest.
        Assert.Throws<InvalidOperationException>(() => PluginInstallEngine.InstallFromPackage(package, "2021"));
        PluginInstallEngine.InstallFromPackage(package, Year);

        var plugin = PluginPaths.PluginDir(Year);
        Assert.True(File.Exists(Path.Combine(plugin, "RALTEVIO.dll")));
        Assert.True(File.Exists(Path.Combine(plugin, "ExternalTools", "ModelExportProcessor", Year, "ObsaNia.dll")));
        Assert.True(File.Exists(PluginPaths.ExportProcessorAddinPath(Year)));
    }
}
