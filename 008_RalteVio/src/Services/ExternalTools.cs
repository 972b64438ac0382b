using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RalteVio.Services;

/// <summary>
/// The separate programs the tool commands start (RS Manager, the workset releaser's launcher).
/// The plugin keeps them where the installer puts its external tools: ExternalTools in the plugin
/// folder, each directly there or in a sub-folder of its own (as ModelExportProcessor is).
/// </summary>
internal static class ExternalTools
{
    private static string Folder => Path.Combine(PluginPaths.Directory ?? string.Empty, "ExternalTools");

    /// <summary>The program's full path, or null when the tool folder does not hold it.</summary>
    public static string? Find(string exeName)
    {
        return Directory.Exists(Folder)
            ? Directory.EnumerateFiles(Folder, exeName, SearchOption.AllDirectories).FirstOrDefault()
            : null;
    }

    public static string MissingMessage(string program, string exeName)
    {
        return program + " не найден: в папке инструментов плагина нет " + exeName + ".\n" + Folder +
               "\n\nПереустановите плагин или обратитесь к администратору.";
    }

    /// <summary>Starts the program in its own folder, apart from Revit.</summary>
    public static void Start(string path)
    {
        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty
        });
    }
}
