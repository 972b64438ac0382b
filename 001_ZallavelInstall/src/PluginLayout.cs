/*
 * Reports which parts of an installed plugin folder and its year manifests exist, and locates the
 * pieces of an install package. Inspect fills an InstallHealth from file and folder checks, and
 * IsIncomplete and NeedsRepair reduce that to one flag. The package helpers resolve the year
 * folder, the plugin folder and a tools folder for the install engine. Manifest checks read the
 * Assembly value with plain text search, not an XML parser.
 */
using System;
using System.IO;

namespace Zallavel.Install
{
    /// <summary>Диагностика и разбор пакета/установки ZALLAVEL.BIM.</summary>
    public sealed class InstallHealth
    {
        /// <summary>
        /// All flags start false; Inspect returns them untouched when the plugin folder is missing.
        /// </summary>
        public bool HasPluginDll;
        public bool HasLoader;
        public bool HasProcessor;
        public bool HasFamilies;
        public bool MainAddinValid;
        public bool ProcessorAddinValid;
        public bool HasUpdaterPayload;

        /// <summary>
        /// Complete requires the plugin DLL, a loader, the processor assembly and a valid main
        /// manifest; families and the processor manifest do not count.
        /// </summary>
        public bool IsComplete { get { return HasPluginDll && HasLoader && HasProcessor && MainAddinValid; } }
        /// <summary>
        /// Repair is also needed when families or a valid processor manifest are missing;
        /// HasUpdaterPayload affects neither property.
        /// </summary>
        public bool NeedsRepair { get { return !IsComplete || !HasFamilies || !ProcessorAddinValid; } }
    }

    public static class PluginLayout
    {
        public static bool IsIncomplete(string pluginDirectory, string revitYear)
        {
            return !Inspect(pluginDirectory, revitYear).IsComplete;
        }

        /// <summary>Нужна ли починка: полнота установки + семейства + процессор.</summary>
        public static bool NeedsRepair(string pluginDirectory, string revitYear)
        {
            return Inspect(pluginDirectory, revitYear).NeedsRepair;
        }

        public static InstallHealth Inspect(string pluginDirectory, string revitYear)
        {
            InstallHealth h = new InstallHealth();
            if (string.IsNullOrEmpty(pluginDirectory) || !Directory.Exists(pluginDirectory))
                return h;

            h.HasPluginDll = File.Exists(Path.Combine(pluginDirectory, "EVNETEC BIM.dll"));
            // The loader counts whether it is present under its plain name or as any hash-named
            // copy.
            h.HasLoader = File.Exists(Path.Combine(pluginDirectory, "EVNETEC BIM.Loader.dll"))
                          || Directory.GetFiles(pluginDirectory, "EVNETEC BIM.Loader.*.dll").Length > 0;

            string processorAssembly = Path.Combine(pluginDirectory,
                "ExternalTools", "ModelExportProcessor", revitYear,
                "ObsaNia.dll");
            h.HasProcessor = File.Exists(processorAssembly);

            string famDir = Path.Combine(pluginDirectory, "Families");
            // Needs at least one .rfa directly inside Families; subfolders are not searched.
            h.HasFamilies = Directory.Exists(famDir) && Directory.GetFiles(famDir, "*.rfa").Length > 0;
            h.HasUpdaterPayload = File.Exists(Path.Combine(pluginDirectory, "UpdaterPayload", PluginPaths.UpdaterExeName));

            h.MainAddinValid = AddinPointsToExisting(PluginPaths.AddinPath(revitYear), pluginDirectory);
            // With no processor assembly, the processor manifest counts as valid, so its absence
            // alone does not trigger a repair.
            h.ProcessorAddinValid = !h.HasProcessor || AddinPointsToExistingFile(PluginPaths.ExportProcessorAddinPath(revitYear));

            return h;
        }

        /// <summary>external-tools рядом с файлом или в родительских каталогах (6 уровней).</summary>
        public static string FindExternalTools(string startDir)
        {
            if (string.IsNullOrEmpty(startDir) || !Directory.Exists(startDir))
                return null;

            // Checks startDir\ExternalTools first. It then checks external-tools and ExternalTools
            // at startDir and up to five parent levels, six folders in all, and returns null if
            // none exists.
            string direct = Path.Combine(startDir, "ExternalTools");
            if (Directory.Exists(direct))
                return direct;

            DirectoryInfo d = new DirectoryInfo(startDir);
            for (int i = 0; i < 6 && d != null; i++)
            {
                foreach (string name in new[] { "external-tools", "ExternalTools" })
                {
                    string candidate = Path.Combine(d.FullName, name);
                    if (Directory.Exists(candidate))
                        return candidate;
                }
                d = d.Parent;
            }
            return null;
        }

        /// <summary>payload/{year}/EVNETEC BIM или сама папка года.</summary>
        public static string ResolvePluginSource(string stagingYearDir)
        {
            // A null, empty or missing input is returned unchanged, leaving existence checks to
            // the caller.
            if (string.IsNullOrEmpty(stagingYearDir) || !Directory.Exists(stagingYearDir))
                return stagingYearDir;

            string nested = Path.Combine(stagingYearDir, "EVNETEC BIM");
            // The nested folder is chosen only when it holds the main DLL; one holding only the
            // loader is ignored.
            if (Directory.Exists(nested) && File.Exists(Path.Combine(nested, "EVNETEC BIM.dll")))
                return nested;

            return stagingYearDir;
        }

        /// <summary>Корень года внутри полного пакета (payload/{year} или {year}).</summary>
        public static string ResolveYearSource(string packageRoot, string revitYear)
        {
            if (string.IsNullOrEmpty(packageRoot))
                return null;

            string payload = Path.Combine(packageRoot, "payload", revitYear);
            if (Directory.Exists(payload))
                return payload;

            string legacy = Path.Combine(packageRoot, revitYear);
            if (Directory.Exists(legacy))
                return legacy;

            // Корень = сама папка года (редко).
            if (LooksLikePluginFolder(packageRoot))
                return packageRoot;

            return null;
        }

        /// <summary>Папка похожа на payload плагина (DLL или вложенный EVNETEC BIM).</summary>
        public static bool LooksLikePluginFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return false;
            return File.Exists(Path.Combine(dir, "EVNETEC BIM.dll"))
                   || File.Exists(Path.Combine(dir, "EVNETEC BIM.Loader.dll"))
                   || Directory.Exists(Path.Combine(dir, "EVNETEC BIM"));
        }

        /// <summary>
        /// The manifest is valid when its Assembly value exists as given. A relative value such as
        /// "folder\loader.dll" is resolved against the manifest's Addins\{year} folder, with
        /// forward slashes converted. Failing that, only the file name is looked up in the plugin
        /// folder.
        /// </summary>
        private static bool AddinPointsToExisting(string addinPath, string pluginDirectory)
        {
            if (!File.Exists(addinPath))
                return false;
            string assembly = ReadAssemblyValue(addinPath);
            if (string.IsNullOrEmpty(assembly))
                return false;
            if (File.Exists(assembly))
                return true;
            string relative = Path.Combine(Path.GetDirectoryName(addinPath) ?? "",
                                           assembly.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(relative))
                return true;
            string inPlugin = Path.Combine(pluginDirectory, Path.GetFileName(assembly));
            return File.Exists(inPlugin);
        }

        /// <summary>
        /// The processor manifest must name a file that exists as written; a relative value is
        /// checked only against the process's current directory.
        /// </summary>
        private static bool AddinPointsToExistingFile(string addinPath)
        {
            if (!File.Exists(addinPath))
                return false;
            string assembly = ReadAssemblyValue(addinPath);
            return !string.IsNullOrEmpty(assembly) && File.Exists(assembly);
        }

        /// <summary>
        /// Returns the trimmed text of the first Assembly element. It returns null when either tag
        /// is missing, the tags are out of order, or the file cannot be read.
        /// </summary>
        internal static string ReadAssemblyValue(string addinPath)
        {
            try
            {
                string text = File.ReadAllText(addinPath);
                int start = text.IndexOf("<Assembly>", StringComparison.OrdinalIgnoreCase);
                int end = text.IndexOf("</Assembly>", StringComparison.OrdinalIgnoreCase);
                if (start < 0 || end <= start)
                    return null;
                start += "<Assembly>".Length;
                return text.Substring(start, end - start).Trim();
            }
            catch { return null; }
        }
    }
}
