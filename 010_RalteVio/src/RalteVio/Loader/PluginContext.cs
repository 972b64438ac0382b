using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RalteVio.Loader;

/// <summary>
/// The plugin folder and RALTEVIO.dll loaded from it. The DLL is loaded from bytes, so the file
/// stays unlocked and can be replaced while Revit runs; a changed write time loads it again.
/// </summary>
public static class PluginContext
{
    private const string PluginAssemblyName = "RALTEVIO";
    private static readonly object Sync = new object();
    private static Assembly? _plugin;
    private static DateTime _stampUtc;

    public static string? Directory { get; set; }

    /// <summary>Raised after a changed RALTEVIO.dll has been loaded again.</summary>
    public static event Action? AssemblyReloaded;

    public static Assembly GetPluginAssembly()
    {
        bool reloaded;
        Assembly plugin;
        lock (Sync)
        {
            var path = Path.Combine(Directory ?? "", PluginAssemblyName + ".dll");
            if (!File.Exists(path))
                throw new FileNotFoundException("Не найден файл плагина: " + path, path);

            var stamp = File.GetLastWriteTimeUtc(path);
            if (_plugin != null && stamp == _stampUtc)
                return _plugin;

            reloaded = _plugin != null;
            var pdb = Path.ChangeExtension(path, ".pdb");
            _plugin = File.Exists(pdb)
                ? Assembly.Load(File.ReadAllBytes(path), File.ReadAllBytes(pdb))
                : Assembly.Load(File.ReadAllBytes(path));
            _stampUtc = stamp;
            plugin = _plugin;
        }
        // Raised outside the lock, so a handler may ask for the assembly again.
        if (reloaded)
            AssemblyReloaded?.Invoke();
        return plugin;
    }

    /// <summary>
    /// RALTEVIO resolves to the loaded copy (exact version, else the highest); any other assembly
    /// is looked up beside the loader.
    /// </summary>
    public static Assembly? ResolveAssembly(object? sender, ResolveEventArgs args)
    {
        var requested = new AssemblyName(args.Name);
        if (string.Equals(requested.Name, PluginAssemblyName, StringComparison.OrdinalIgnoreCase))
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => string.Equals(a.GetName().Name, PluginAssemblyName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (loaded.Length == 0)
                return null;
            return loaded.FirstOrDefault(a => requested.Version != null && a.GetName().Version == requested.Version)
                ?? loaded.OrderByDescending(a => a.GetName().Version).First();
        }

        var beside = Path.Combine(Directory ?? "", requested.Name + ".dll");
        return File.Exists(beside) ? Assembly.LoadFrom(beside) : null;
    }
}
