using RalteVio.Services;

namespace RalteVio.Tests;

// «RVT / NWC» and «Освобождение РН» start their programs from the plugin's tool folder
// (ExternalTools in the plugin folder, which RALTEVIO_PLUGIN_DIR names as the loader sets it).
// Starting a process can't be observed here: the lookup and the "missing" message are.
public sealed class ExternalToolsTests : IDisposable
{
    private readonly string _plugin = Directory.CreateTempSubdirectory("raltevio-plugin-").FullName;

    public ExternalToolsTests() => Environment.SetEnvironmentVariable("RALTEVIO_PLUGIN_DIR", _plugin);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RALTEVIO_PLUGIN_DIR", null);
        Directory.Delete(_plugin, true);
    }

    private string Write(string relative)
    {
        var path = Path.Combine(_plugin, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "exe");
        return path;
    }

    [Fact]
    public void Lookup_finds_a_program_in_the_tool_folder_and_reports_one_elsewhere_missing()
    {
        var rsManager = Write("ExternalTools/RS_Manager/RS_Manager.exe");
        Write("WorksetReleaser.Launcher.exe"); // beside the plugin, not among its tools

        Assert.Equal(rsManager, ExternalTools.Find("RS_Manager.exe"));
        Assert.Null(ExternalTools.Find("WorksetReleaser.Launcher.exe"));
        var missing = ExternalTools.MissingMessage("WorksetReleaser", "WorksetReleaser.Launcher.exe");
        Assert.StartsWith("WorksetReleaser не найден: в папке инструментов плагина нет WorksetReleaser.Launcher.exe.\n" +
                          Path.Combine(_plugin, "ExternalTools") + "\n", missing);
    }
}
