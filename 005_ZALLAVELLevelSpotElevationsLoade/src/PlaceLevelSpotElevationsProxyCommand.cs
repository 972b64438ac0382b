/*
 * Forwards a Revit command to a plugin assembly that sits beside this loader's DLL. Execute asks
 * LoadPlugin for the assembly, which reads the file as bytes, so the file is not locked, and
 * reloads it whenever its last write time changes. The cached assembly and its stamp are static
 * state shared across calls and guarded by a lock. The static constructor hooks AssemblyResolve so
 * that references to the plugin by name resolve to a copy already loaded in the AppDomain.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLAVEL.LevelSpotElevations.Loader
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class PlaceLevelSpotElevationsProxyCommand : IExternalCommand
    {
        private const string PluginAssemblyName = "RALTEVIO";
        private const string PluginFileName = "RALTEVIO.dll";
        private const string CommandTypeName = "RalteVio.Commands.PlaceLevelSpotElevationsCommand";
        private static readonly object Sync = new object();
        private static Assembly _plugin;
        private static DateTime _stampUtc;

        static PlaceLevelSpotElevationsProxyCommand()
        {
            // Runs once per AppDomain, before the first Execute, so the handler is in place before
            // any plugin code asks for its own assembly.
            AppDomain.CurrentDomain.AssemblyResolve += ResolvePlugin;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Passing true makes GetType throw if the type is missing, and the catch below
                // turns that into a failed result.
                var type = LoadPlugin().GetType(CommandTypeName, true);
                var command = (IExternalCommand)Activator.CreateInstance(type);
                return command.Execute(commandData, ref message, elements);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                // The dialog shows the whole exception, including its stack trace, while message
                // gets only its text.
                TaskDialog.Show("Высотные отметки уровней", "Ошибка загрузки команды.\n\n" + ex);
                return Result.Failed;
            }
        }

        private static Assembly LoadPlugin()
        {
            lock (Sync)
            {
                var path = Path.Combine(PluginFolder(), PluginFileName);
                if (!File.Exists(path))
                    throw new FileNotFoundException("Не найден файл команды: " + path, path);

                var stamp = File.GetLastWriteTimeUtc(path);
                // The cache is reused only while the timestamp is unchanged. A rebuilt file gets a
                // new stamp and is loaded again, and the older copies stay in the AppDomain.
                if (_plugin != null && stamp == _stampUtc)
                    return _plugin;

                var bytes = File.ReadAllBytes(path);
                var pdb = Path.ChangeExtension(path, ".pdb");
                // Debug symbols are loaded as well when a .pdb with the same base name exists.
                _plugin = File.Exists(pdb)
                    ? Assembly.Load(bytes, File.ReadAllBytes(pdb))
                    : Assembly.Load(bytes);
                _stampUtc = stamp;
                return _plugin;
            }
        }

        private static Assembly ResolvePlugin(object sender, ResolveEventArgs args)
        {
            var requested = new AssemblyName(args.Name);
            if (!string.Equals(requested.Name, PluginAssemblyName, StringComparison.OrdinalIgnoreCase))
                return null;

            var loaded = AppDomain.CurrentDomain
                .GetAssemblies()
                .Where(a => string.Equals(a.GetName().Name, PluginAssemblyName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (loaded.Length == 0)
                return null;

            // The copy loaded last is the current one.
            if (_plugin != null && (requested.Version == null || _plugin.GetName().Version == requested.Version))
                return _plugin;

            if (requested.Version != null)
            {
                var exact = loaded.FirstOrDefault(a => a.GetName().Version == requested.Version);
                if (exact != null)
                    return exact;
            }

            // With no exact match, the highest version among the loaded copies is returned.
            return loaded.OrderByDescending(a => a.GetName().Version).First();
        }

        private static string PluginFolder()
        {
            // GetDirectoryName returns null for a root path or a null location, and then the fixed
            // folder is used.
            return Path.GetDirectoryName(typeof(PlaceLevelSpotElevationsProxyCommand).Assembly.Location)
                ?? @"C:\ZALLAVEL\ZALLAVEL.LevelSpotElevations";
        }
    }
}
