/*
 * Installs, inspects and repairs a Revit plugin for each Revit year under
 * %AppData%\Autodesk\Revit\Addins\{year}. PluginPaths fixes the locations. PluginLayout reads a
 * plugin folder into an InstallHealth and finds where a package keeps a year's files.
 * PluginInstallEngine assembles the payload in a temp folder, merges external tools into it and
 * swaps it into place with AtomicReplaceDirectory. It then writes the main and export processor
 * manifests, each pointing at a content-hashed copy of its DLL. The engine also installs,
 * registers and starts the updater, and its file copies and moves retry on lock errors with
 * growing delays.
 */
using System;
using System.IO;

namespace Zallavel.Install
{
    /// <summary>
    /// Единственный источник истины о том, куда кладутся файлы плагина.
    /// </summary>
    public static class PluginPaths
    {
        /// <summary>
        /// Inspect uses UpdaterExeName to look for the updater in the plugin's UpdaterPayload
        /// folder. TryEnableAutostart uses UpdaterRunValue as the name of the HKCU Run value.
        /// </summary>
        public const string UpdaterExeName = "ZALLAVEL.UPDATER.exe";
        public const string UpdaterRunValue = "ZALLAVEL.UPDATER";

        /// <summary>
        /// Основной каталог add-in Revit: %AppData%\Autodesk\Revit\Addins.
        /// </summary>
        public static string AddinsRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "Revit", "Addins");
            }
        }

        public static readonly string[] SupportedYears =
            { "2021", "2022", "2023", "2024", "2025", "2026" };

        /// <summary>
        /// The plugin folder sits next to the year's manifests, so the main manifest can name the
        /// loader by a path relative to the year folder.
        /// </summary>
        public static string PluginDir(string revitYear)
        {
            return Path.Combine(AddinsRoot, revitYear, "RALTEVIO");
        }

        public static string AddinPath(string revitYear)
        {
            return Path.Combine(AddinsRoot, revitYear, "RALTEVIO.addin");
        }

        /// <summary>
        /// The loader-side repair builds this same path by hand. Both must name the same file, or
        /// install and repair would write different manifests.
        /// </summary>
        public static string ExportProcessorAddinPath(string revitYear)
        {
            return Path.Combine(AddinsRoot, revitYear, "ZALLAVEL Export Processor.addin");
        }

        public static string UpdaterRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZALLAVEL", "Apps", "Updater");
            }
        }
    }

    /// <summary>Результат инспекции установки.</summary>
    public sealed class InstallHealth
    {
        /// <summary>
        /// Only PluginLayout.Inspect fills these fields. Because they default to false, inspecting
        /// a missing folder reports everything as absent.
        /// </summary>
        public bool HasPluginDll;
        public bool HasLoader;
        public bool HasProcessor;
        public bool HasFamilies;
        public bool MainAddinValid;
        public bool ProcessorAddinValid;
        public bool HasUpdaterPayload;

        /// <summary>Минимально рабочая установка: DLL + лоадер + процессор + валидный главный addin.</summary>
        public bool IsComplete
        {
            get { return HasPluginDll && HasLoader && HasProcessor && MainAddinValid; }
        }

        /// <summary>Нужен ли ремонт: неполная установка, нет семейств или невалиден addin процессора.</summary>
        public bool NeedsRepair
        {
            // NeedsRepair can be true even when IsComplete is true. For example, all DLLs and a
            // valid main manifest may be present while Families holds no .rfa file.
            get { return !IsComplete || !HasFamilies || !ProcessorAddinValid; }
        }
    }

    /// <summary>
    /// Раскладка файлов плагина.
    /// </summary>
    public static class PluginLayout
    {
        /// <summary>
        /// Each call inspects the disk again, and no result is cached.
        /// </summary>
        public static bool IsIncomplete(string pluginDirectory, string revitYear)
        {
            return !Inspect(pluginDirectory, revitYear).IsComplete;
        }

        public static bool NeedsRepair(string pluginDirectory, string revitYear)
        {
            return Inspect(pluginDirectory, revitYear).NeedsRepair;
        }

        public static InstallHealth Inspect(string pluginDirectory, string revitYear)
        {
            var health = new InstallHealth();
            // A missing or empty path returns all flags false, so both IsComplete is false and
            // NeedsRepair is true.
            if (string.IsNullOrEmpty(pluginDirectory) || !Directory.Exists(pluginDirectory))
            {
                return health;
            }

            health.HasPluginDll = File.Exists(Path.Combine(pluginDirectory, "RALTEVIO.dll"));
            // The loader counts as present under its plain name or under any hashed name written
            // by ResolveHashedLoaderRelative.
            health.HasLoader = File.Exists(Path.Combine(pluginDirectory, "RALTEVIO.Loader.dll"))
                || Directory.GetFiles(pluginDirectory, "RALTEVIO.Loader.*.dll").Length > 0;
            health.HasProcessor = File.Exists(Path.Combine(
                pluginDirectory, "ExternalTools", "ModelExportProcessor", revitYear, "ObsaNia.dll"));

            var familiesDir = Path.Combine(pluginDirectory, "Families");
            health.HasFamilies = Directory.Exists(familiesDir)
                && Directory.GetFiles(familiesDir, "*.rfa").Length > 0;

            health.HasUpdaterPayload = File.Exists(Path.Combine(pluginDirectory, "UpdaterPayload", PluginPaths.UpdaterExeName));
            health.MainAddinValid = AddinPointsToExisting(PluginPaths.AddinPath(revitYear), pluginDirectory);
            // When no processor DLL exists, no processor manifest is needed, so it counts as
            // valid. Otherwise the manifest must hold an Assembly path that File.Exists accepts
            // directly.
            health.ProcessorAddinValid = !health.HasProcessor
                || AddinPointsToExistingFile(PluginPaths.ExportProcessorAddinPath(revitYear));
            return health;
        }

        /// <summary>
        /// The direct ExternalTools child is checked first. After that the search walks up at most
        /// six levels, starting with startDir itself, and prefers "external-tools" over
        /// "ExternalTools" at each level. For example, from C:\a\b\c it checks c, b, a and C:\, and
        /// then stops when Parent becomes null.
        /// </summary>
        public static string FindExternalTools(string startDir)
        {
            if (string.IsNullOrEmpty(startDir) || !Directory.Exists(startDir))
            {
                return null;
            }
            var direct = Path.Combine(startDir, "ExternalTools");
            if (Directory.Exists(direct))
            {
                return direct;
            }
            var current = new DirectoryInfo(startDir);
            for (var depth = 0; depth < 6 && current != null; depth++, current = current.Parent)
            {
                var candidates = new[] { Path.Combine(current.FullName, "external-tools"), Path.Combine(current.FullName, "ExternalTools") };
                for (var i = 0; i < candidates.Length; i++)
                {
                    if (Directory.Exists(candidates[i]))
                    {
                        return candidates[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A staging folder that contains an RALTEVIO subfolder holding RALTEVIO.dll is treated as the
        /// plugin payload. Otherwise the staging folder itself is used. Null, empty or missing
        /// input is returned unchanged.
        /// </summary>
        public static string ResolvePluginSource(string stagingYearDir)
        {
            if (string.IsNullOrEmpty(stagingYearDir) || !Directory.Exists(stagingYearDir))
            {
                return stagingYearDir;
            }
            var pluginPayload = Path.Combine(stagingYearDir, "RALTEVIO");
            return Directory.Exists(pluginPayload)
                && File.Exists(Path.Combine(pluginPayload, "RALTEVIO.dll"))
                ? pluginPayload
                : stagingYearDir;
        }

        /// <summary>
        /// Ищет сборку года: payload\{year}, затем {year}, затем сам каталог,
        /// если он похож на папку плагина.
        /// </summary>
        public static string ResolveYearSource(string packageRoot, string revitYear)
        {
            if (string.IsNullOrEmpty(packageRoot))
            {
                return null;
            }
            // For example, with package root P and year 2024, the order is P\payload\2024, then
            // P\2024, then P itself if LooksLikePluginFolder accepts it, and otherwise null.
            var aggregate = Path.Combine(packageRoot, "payload", revitYear);
            if (Directory.Exists(aggregate))
            {
                return aggregate;
            }
            var direct = Path.Combine(packageRoot, revitYear);
            if (Directory.Exists(direct))
            {
                return direct;
            }
            return LooksLikePluginFolder(packageRoot) ? packageRoot : null;
        }

        /// <summary>
        /// Any one of the three markers is enough for the folder to be accepted.
        /// </summary>
        public static bool LooksLikePluginFolder(string dir)
        {
            return !string.IsNullOrEmpty(dir)
                && Directory.Exists(dir)
                && (File.Exists(Path.Combine(dir, "RALTEVIO.dll"))
                    || File.Exists(Path.Combine(dir, "RALTEVIO.Loader.dll"))
                    || Directory.Exists(Path.Combine(dir, "RALTEVIO")));
        }

        private static bool AddinPointsToExisting(string addinPath, string pluginDirectory)
        {
            if (!File.Exists(addinPath))
            {
                return false;
            }
            var assembly = ReadAssemblyValue(addinPath);
            if (string.IsNullOrEmpty(assembly))
            {
                return false;
            }
            // An absolute path that exists is accepted as is. Otherwise the value is resolved
            // relative to the manifest folder, for example "RALTEVIO\RALTEVIO.Loader.dll". As a final
            // try, only its file name is looked up in the plugin directory.
            if (File.Exists(assembly))
            {
                return true;
            }
            // Forward slashes are converted to the platform separator, so a manifest written with
            // '/' still resolves relative to its own folder.
            var addinDir = Path.GetDirectoryName(addinPath) ?? "";
            return File.Exists(Path.Combine(addinDir, assembly.Replace('/', Path.DirectorySeparatorChar)))
                || File.Exists(Path.Combine(pluginDirectory, Path.GetFileName(assembly)));
        }

        /// <summary>
        /// Unlike the main manifest check, no relative resolution is done here. Only a value that
        /// File.Exists accepts as written is valid, which matches the absolute paths the processor
        /// manifests are written with.
        /// </summary>
        private static bool AddinPointsToExistingFile(string addinPath)
        {
            if (!File.Exists(addinPath))
            {
                return false;
            }
            var assembly = ReadAssemblyValue(addinPath);
            return !string.IsNullOrEmpty(assembly) && File.Exists(assembly);
        }

        /// <summary>
        /// The value lies between the first &lt;Assembly&gt; and the first &lt;/Assembly&gt;,
        /// matched case-insensitively. It returns null when either tag is missing, when the closing
        /// tag comes first, or when reading fails. The value is trimmed and &amp;amp; is decoded.
        /// </summary>
        internal static string ReadAssemblyValue(string addinPath)
        {
            try
            {
                var xml = File.ReadAllText(addinPath);
                var start = xml.IndexOf("<Assembly>", StringComparison.OrdinalIgnoreCase);
                var end = xml.IndexOf("</Assembly>", StringComparison.OrdinalIgnoreCase);
                if (start < 0 || end <= start)
                {
                    return null;
                }
                start += "<Assembly>".Length;
                return xml.Substring(start, end - start).Trim().Replace("&amp;", "&");
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Установка в Revit Addins.
    /// </summary>
    public static class PluginInstallEngine
    {
        /// <summary>Полная установка из payload агрегаторного пакета.</summary>
        public static void InstallFromPackage(string packageRoot, string revitYear)
        {
            // ResolveYearSource returns null when nothing matches. The package root is passed as
            // the tools search root, so ExternalTools can be found beside the payload rather than
            // only inside it.
            var source = PluginLayout.ResolveYearSource(packageRoot, revitYear);
            if (string.IsNullOrEmpty(source) || !Directory.Exists(source))
            {
                throw new InvalidOperationException("В пакете нет сборки для Revit " + revitYear + ".");
            }
            InstallPreparedYear(source, revitYear, packageRoot);
        }

        public static void InstallPreparedYear(string stagingYearDir, string revitYear)
        {
            // The staging folder itself becomes the root used to search for ExternalTools.
            InstallPreparedYear(stagingYearDir, revitYear, stagingYearDir);
        }

        /// <summary>
        /// Полная установка в %AppData%\Autodesk\Revit\Addins\{year}\RALTEVIO.
        /// ExternalTools ищется у плагинного payload; если его там нет —
        /// в searchRootForTools.
        /// </summary>
        public static void InstallPreparedYear(string stagingYearDir, string revitYear, string searchRootForTools)
        {
            if (string.IsNullOrEmpty(revitYear))
            {
                throw new ArgumentException("Revit year is required.", "revitYear");
            }

            // The result may be stagingYearDir unchanged. A null stagingYearDir makes the
            // Path.Combine below throw ArgumentNullException.
            var pluginRoot = PluginLayout.ResolvePluginSource(stagingYearDir);
            if (!File.Exists(Path.Combine(pluginRoot, "RALTEVIO.dll"))
                && !File.Exists(Path.Combine(pluginRoot, "RALTEVIO.Loader.dll")))
            {
                throw new InvalidOperationException("В пакете нет DLL плагина ZALLAVEL.BIM.");
            }

            Directory.CreateDirectory(PluginPaths.AddinsRoot);
            Directory.CreateDirectory(Path.Combine(PluginPaths.AddinsRoot, revitYear));

            // A Guid gives each call its own temp folder. The finally block removes it on both
            // success and failure.
            var staging = Path.Combine(Path.GetTempPath(), "ZALLAVEL-BIM-year-" + revitYear + "-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The new tree is fully built (copy, tools merge, PdfSharp removal) before the
                // swap, so the live plugin folder is never seen half-written.
                CopyDirectory(pluginRoot, staging);
                MergeExternalTools(staging, searchRootForTools ?? stagingYearDir);
                // Only top-level PdfSharp*.dll files are removed, and copies inside subfolders
                // such as ExternalTools are kept.
                StripRootPdfSharp(staging);

                var pluginDir = PluginPaths.PluginDir(revitYear);
                AtomicReplaceDirectory(staging, pluginDir);
                // Both manifests are written after the swap, so the hashed DLL copies they name
                // are created and hashed in their final location inside pluginDir.
                WriteMainAddin(revitYear, pluginDir, stagingYearDir);
                InstallExportProcessor(revitYear, pluginDir);
            }
            finally
            {
                TryDeleteDirectory(staging);
            }
        }

        /// <summary>
        /// Ставит ZALLAVEL.UPDATER из payload. Перезаписывает установленный
        /// только при более новой файловой версии. Если установленный
        /// не хуже — он запускается как есть. false — ничего не устанавливалось.
        /// </summary>
        public static bool TryInstallUpdaterFromDirectory(string source, bool launch)
        {
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }
            // Only the exe's presence is checked, but the whole source folder is copied into the
            // updater root.
            var candidate = Path.Combine(source, "ZALLAVEL.UPDATER.exe");
            if (!File.Exists(candidate))
            {
                return false;
            }
            var target = PluginPaths.UpdaterRoot;
            var installed = Path.Combine(target, "ZALLAVEL.UPDATER.exe");
            // An installed updater that is not older than the candidate is only started, and the
            // method returns false.
            if (File.Exists(installed) && !IsNewerFile(candidate, installed))
            {
                if (launch)
                {
                    TryStartUpdater(installed);
                }
                return false;
            }
            // Running updater processes are killed first, because a running exe cannot be
            // overwritten. CopyFileWithRetry would otherwise end in its "file is busy"
            // IOException.
            StopUpdaterProcesses();
            Directory.CreateDirectory(target);
            CopyDirectory(source, target);
            TryEnableAutostart(installed);
            if (launch)
            {
                TryStartUpdater(installed);
            }
            return true;
        }

        public static bool IsRevitYearRunning(string year)
        {
            try
            {
                // The process name is given without its extension. The year is matched as a
                // substring of the executable path, so a path containing "Revit 2024" matches year
                // "2024". Reading MainModule can fail for other users' processes, and such a
                // process is skipped.
                var processes = System.Diagnostics.Process.GetProcessesByName("Revit");
                for (var i = 0; i < processes.Length; i++)
                {
                    try
                    {
                        var path = processes[i].MainModule != null ? processes[i].MainModule.FileName : null;
                        if (!string.IsNullOrEmpty(path)
                            && path.IndexOf("Revit " + year, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // нет доступа к процессу — эвристику опускаем
                    }
                    finally
                    {
                        // Because this is in finally, it also runs before the early return true,
                        // so each inspected Process handle is released.
                        processes[i].Dispose();
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Проверяет, запущен ли любой процесс, использующий плагин (Revit любого года
        /// и сопутствующие утилиты). Только явные совпадения имён — без угадываний.
        /// </summary>
        public static bool IsPluginInUse()
        {
            // A process with any of these names counts, whatever its Revit year. The search stops
            // at the first name that has a match.
            var names = new[] { "Revit", "RS_Manager", "WorksetReleaser", "WorksetReleaser.Launcher" };
            for (var i = 0; i < names.Length; i++)
            {
                try
                {
                    var found = System.Diagnostics.Process.GetProcessesByName(names[i]);
                    var any = found != null && found.Length > 0;
                    if (found != null)
                    {
                        for (var j = 0; j < found.Length; j++)
                        {
                            try { found[j].Dispose(); } catch { }
                        }
                    }
                    if (any)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        public static bool IsAnyRevitRunning()
        {
            // Because this just returns IsPluginInUse, the listed companion utilities also count
            // as "Revit running".
            return IsPluginInUse();
        }

        /// <summary>
        /// Ждёт закрытия всех Revit до timeout. true — плагин свободен.
        /// Вызывать только в фоновом потоке (Sleep на UI-потоке запрещён).
        /// </summary>
        public static bool WaitForRevitClose(int timeoutSeconds)
        {
            // A negative timeout is treated as 0. With timeoutSeconds = 5, the check runs about
            // once a second, and false is returned on the first check made at or after the
            // deadline.
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds < 0 ? 0 : timeoutSeconds);
            while (IsAnyRevitRunning())
            {
                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// This returns all 64 lowercase hex characters, and the callers cut them to 12 for file
        /// names.
        /// </summary>
        public static string ComputeSha256(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// A missing source does nothing. Existing destination files are overwritten. Only files
        /// are enumerated, so empty subfolders of the source are not recreated.
        /// </summary>
        public static void CopyDirectory(string source, string destination)
        {
            if (!Directory.Exists(source))
            {
                return;
            }
            // нужно и для пустых каталогов
            Directory.CreateDirectory(destination);
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            for (var i = 0; i < files.Length; i++)
            {
                var relative = RelativePath(source, files[i]);
                var dest = Path.Combine(destination, relative);
                CopyFileWithRetry(files[i], dest);
            }
        }

        /// <summary>Ставит новый каталог на место цели с откатом при ошибке.</summary>
        public static void AtomicReplaceDirectory(string source, string target)
        {
            // The random 8-hex-character suffix makes the incoming and outgoing names unique per
            // call. Only the unsuffixed .incoming and .outgoing names are cleared next.
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            var incoming = target + ".incoming-" + suffix;
            var outgoing = target + ".outgoing-" + suffix;
            TryDeleteDirectory(target + ".incoming");
            TryDeleteDirectory(target + ".outgoing");
            // Directory.Move works only within one volume, so the staging tree is first copied to
            // a sibling of the target. The moves that follow then stay on one volume.
            CopyDirectory(source, incoming);

            if (Directory.Exists(target))
            {
                // The old folder is moved aside before the new one is moved in. If that second
                // move fails and the target is still absent, the old folder is moved back and the
                // error is rethrown.
                MoveDirectoryWithRetry(target, outgoing);
                try
                {
                    MoveDirectoryWithRetry(incoming, target);
                    // Removing the old copy is best-effort. A leftover outgoing folder does not
                    // fail the install.
                    TryDeleteDirectory(outgoing);
                }
                catch
                {
                    if (!Directory.Exists(target) && Directory.Exists(outgoing))
                    {
                        TryMoveDirectory(outgoing, target);
                    }
                    throw;
                }
            }
            else
            {
                MoveDirectoryWithRetry(incoming, target);
            }
        }

        private static void MoveDirectoryWithRetry(string source, string destination)
        {
            // There are up to 8 attempts, with sleeps of 250, 500, … 1750 ms between them, 7000 ms
            // in all. An existing destination is deleted before each attempt. Errors that are not
            // lock errors are rethrown at once.
            for (var attempt = 1; attempt <= 8; attempt++)
            {
                try
                {
                    if (Directory.Exists(destination))
                    {
                        TryDeleteDirectory(destination);
                    }
                    Directory.Move(source, destination);
                    return;
                }
                catch (Exception ex)
                {
                    if (attempt == 8 || !IsLockException(ex))
                    {
                        throw;
                    }
                    System.Threading.Thread.Sleep(250 * attempt);
                }
            }
        }

        private static void TryMoveDirectory(string source, string destination)
        {
            try
            {
                if (!Directory.Exists(destination))
                {
                    Directory.Move(source, destination);
                }
            }
            catch
            {
            }
        }

        private static bool IsLockException(Exception exception)
        {
            // The whole InnerException chain is checked. Any UnauthorizedAccessException counts as
            // a lock error, as does a message containing one of the listed fragments.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is UnauthorizedAccessException)
                {
                    return true;
                }
                var message = current.Message ?? "";
                if (message.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("is denied", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("cannot access", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("файл занят", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static void MergeExternalTools(string pluginDir, string searchRoot)
        {
            var toolsPath = Path.Combine(pluginDir, "ExternalTools", "ModelExportProcessor");
            // If the staged tree already has the processor folder, nothing is merged.
            if (Directory.Exists(toolsPath))
            {
                return;
            }
            var found = PluginLayout.FindExternalTools(pluginDir);
            // If the upward search only finds the staged tree's own ExternalTools, which lacks
            // ModelExportProcessor, that result is dropped so the search moves on to searchRoot.
            if (found != null && string.Equals(Path.GetFullPath(found),
                Path.GetFullPath(Path.Combine(pluginDir, "ExternalTools")), StringComparison.OrdinalIgnoreCase))
            {
                found = null;
            }
            found = found ?? PluginLayout.FindExternalTools(searchRoot);
            if (string.IsNullOrEmpty(found))
            {
                return;
            }
            // Found tools are copied into the staging tree and overwrite files with the same
            // names.
            CopyDirectory(found, Path.Combine(pluginDir, "ExternalTools"));
        }

        /// <summary>Удаляет сборки PdfSharp из корня каталога плагина.</summary>
        private static void StripRootPdfSharp(string pluginDir)
        {
            try
            {
                var candidates = Directory.GetFiles(pluginDir, "PdfSharp*.dll", SearchOption.TopDirectoryOnly);
                for (var i = 0; i < candidates.Length; i++)
                {
                    TryDeleteFile(candidates[i]);
                }
            }
            catch
            {
            }
        }

        private static void WriteMainAddin(string revitYear, string pluginDir, string stagingYearDir)
        {
            var addinPath = PluginPaths.AddinPath(revitYear);
            var loaderRelative = ResolveHashedLoaderRelative(pluginDir);
            // The manifest text comes from the staging folder, then from its parent, and otherwise
            // from DefaultMainAddin. Only the Assembly value of a found manifest is changed.
            var sourceAddin = Path.Combine(stagingYearDir, "RALTEVIO.addin");
            if (!File.Exists(sourceAddin))
            {
                var parent = Directory.GetParent(stagingYearDir);
                if (parent != null)
                {
                    sourceAddin = Path.Combine(parent.FullName, "RALTEVIO.addin");
                }
            }

            string xml;
            if (File.Exists(sourceAddin))
            {
                xml = File.ReadAllText(sourceAddin, System.Text.Encoding.UTF8);
                xml = ReplaceAssembly(xml, loaderRelative);
            }
            else
            {
                xml = DefaultMainAddin(loaderRelative);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(addinPath));
            File.WriteAllText(addinPath, xml, new System.Text.UTF8Encoding(false));
        }

        private static string ResolveHashedLoaderRelative(string pluginDir)
        {
            var loaderDll = Path.Combine(pluginDir, "RALTEVIO.Loader.dll");
            if (!File.Exists(loaderDll))
            {
                // The path is relative to the year folder that holds the manifest, for example
                // Addins\2024\ plus this value. It is written with Windows separators.
                return "RALTEVIO\\RALTEVIO.Loader.dll";
            }
            // The loader is also copied under a content-hashed name, for example
            // "RALTEVIO.Loader.1a2b3c4d5e6f.dll" with the first 12 of 64 hex characters. The
            // manifest then names a file whose name changes whenever its content changes. If the
            // copy fails, the manifest falls back to the plain loader name.
            var hash = ComputeSha256(loaderDll);
            if (hash.Length > 12)
            {
                hash = hash.Substring(0, 12);
            }
            var hashedName = "RALTEVIO.Loader." + hash + ".dll";
            var hashedPath = Path.Combine(pluginDir, hashedName);
            try
            {
                // Overwrite is true, so a copy with identical content is refreshed in place. Only
                // a failure here or in RemoveStale makes the manifest fall back to the plain name.
                File.Copy(loaderDll, hashedPath, true);
                // This keeps only the current hashed copy and the plain loader. All other
                // RALTEVIO.Loader.*.dll files are deleted on a best-effort basis.
                RemoveStale(pluginDir, "RALTEVIO.Loader.*.dll", hashedPath, loaderDll);
                return "RALTEVIO\\" + hashedName;
            }
            catch
            {
                return "RALTEVIO\\RALTEVIO.Loader.dll";
            }
        }

        private static void InstallExportProcessor(string revitYear, string pluginDir)
        {
            // This follows the same layout that Inspect and the loader-side repair check.
            var sourceDll = Path.Combine(pluginDir, "ExternalTools", "ModelExportProcessor", revitYear, "ObsaNia.dll");
            var addinPath = PluginPaths.ExportProcessorAddinPath(revitYear);
            if (!File.Exists(sourceDll))
            {
                TryDeleteFile(addinPath);
                return;
            }

            var hash = ComputeSha256(sourceDll);
            if (hash.Length > 12)
            {
                hash = hash.Substring(0, 12);
            }
            var hashedPath = Path.Combine(Path.GetDirectoryName(sourceDll), "ObsaNia." + hash + ".dll");
            try
            {
                // If the hashed copy cannot be made, the manifest names the plain DLL.
                File.Copy(sourceDll, hashedPath, true);
            }
            catch
            {
                hashedPath = sourceDll;
            }
            // Both the hashed copy and the plain DLL are kept, and every other ObsaNia.*.dll is
            // removed.
            RemoveStale(Path.GetDirectoryName(sourceDll), "ObsaNia.*.dll", hashedPath, sourceDll);

            var template = Path.Combine(pluginDir, "ExternalTools", "ModelExportProcessor", "ZALLAVEL Export Processor.addin.template");
            string xml;
            if (File.Exists(template))
            {
                // The template's __ASSEMBLY__ placeholder becomes the absolute path with & escaped
                // as &amp;.
                xml = File.ReadAllText(template, System.Text.Encoding.UTF8).Replace("__ASSEMBLY__", hashedPath.Replace("&", "&amp;"));
            }
            else
            {
                xml = DefaultProcessorAddin(hashedPath.Replace("&", "&amp;"));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(addinPath));
            File.WriteAllText(addinPath, xml, new System.Text.UTF8Encoding(false));
        }

        private static string DefaultMainAddin(string loaderRelative)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine
                + "<RevitAddIns>" + Environment.NewLine
                + "  <AddIn Type=\"Application\">" + Environment.NewLine
                + "    <Name>ZALLAVEL BIM</Name>" + Environment.NewLine
                + "    <Assembly>" + loaderRelative + "</Assembly>" + Environment.NewLine
                + "    <AddInId>8F03B5B9-78EE-4D25-9B7D-2E71EC19B601</AddInId>" + Environment.NewLine
                + "    <FullClassName>RalteVio.Loader.LoaderApplication</FullClassName>" + Environment.NewLine
                + "    <VendorId>ZALLAVEL</VendorId>" + Environment.NewLine
                + "    <VendorDescription>ZALLAVEL BIM</VendorDescription>" + Environment.NewLine
                + "  </AddIn>" + Environment.NewLine
                + "</RevitAddIns>" + Environment.NewLine;
        }

        private static string DefaultProcessorAddin(string assemblyPath)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\"?>" + Environment.NewLine
                + "<RevitAddIns>" + Environment.NewLine
                + "  <AddIn Type=\"Application\">" + Environment.NewLine
                + "    <Name>ZALLAVEL BIM Export Processor</Name>" + Environment.NewLine
                + "    <Assembly>" + assemblyPath + "</Assembly>" + Environment.NewLine
                + "    <AddInId>FD9378C6-843F-4804-B287-1B7544918E72</AddInId>" + Environment.NewLine
                + "    <FullClassName>ObsaNia.ExportProcessorApplication</FullClassName>" + Environment.NewLine
                + "    <VendorId>DALRIFEN</VendorId>" + Environment.NewLine
                + "    <VendorDescription>ZALLAVEL BIM</VendorDescription>" + Environment.NewLine
                + "  </AddIn>" + Environment.NewLine
                + "</RevitAddIns>" + Environment.NewLine;
        }

        /// <summary>
        /// Only the first Assembly element is replaced. If either tag is missing, or they appear
        /// out of order, the text is returned unchanged.
        /// </summary>
        private static string ReplaceAssembly(string xml, string assembly)
        {
            var start = xml.IndexOf("<Assembly>", StringComparison.OrdinalIgnoreCase);
            var end = xml.IndexOf("</Assembly>", StringComparison.OrdinalIgnoreCase);
            if (start < 0 || end <= start)
            {
                return xml;
            }
            start += "<Assembly>".Length;
            return xml.Substring(0, start) + assembly + xml.Substring(end);
        }

        /// <summary>
        /// keep1 is always compared, while keep2 is skipped when null or empty. Paths are compared
        /// case-insensitively, and each deletion is best-effort.
        /// </summary>
        private static void RemoveStale(string directory, string pattern, string keep1, string keep2)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }
            var found = Directory.GetFiles(directory, pattern);
            for (var i = 0; i < found.Length; i++)
            {
                if (string.Equals(found[i], keep1, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrEmpty(keep2) && string.Equals(found[i], keep2, StringComparison.OrdinalIgnoreCase)) continue;
                TryDeleteFile(found[i]);
            }
        }

        /// <summary>
        /// The parent folder is created first. The copy then has up to 8 attempts with sleeps of
        /// 250 to 1750 ms. After the eighth lock failure, the error is wrapped in an IOException
        /// that asks the user to close Revit.
        /// </summary>
        private static void CopyFileWithRetry(string source, string destination)
        {
            var dir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            for (var attempt = 1; attempt <= 8; attempt++)
            {
                try
                {
                    File.Copy(source, destination, true);
                    return;
                }
                catch (Exception ex)
                {
                    // Занят — почти всегда идущий Revit; понятная причина взамен сырой IOException.
                    if (!IsLockException(ex))
                    {
                        throw;
                    }
                    if (attempt == 8)
                    {
                        throw new IOException("Не удалось обновить «" + destination + "»: файл занят. Закройте Revit и повторите.", ex);
                    }
                    System.Threading.Thread.Sleep(250 * attempt);
                }
            }
        }

        /// <summary>
        /// For example, root C:\s and file C:\s\a\b.dll give "a\b.dll". A file outside the root
        /// keeps only its file name.
        /// </summary>
        private static string RelativePath(string root, string file)
        {
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var prefix = rootFull + Path.DirectorySeparatorChar;
            var fileFull = Path.GetFullPath(file);
            return fileFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? fileFull.Substring(prefix.Length)
                : Path.GetFileName(file);
        }

        /// <summary>
        /// FileVersion is preferred, with ProductVersion as the fallback. Equal versions give
        /// false. If either version cannot be parsed, or reading fails, the last-write times are
        /// compared instead.
        /// </summary>
        private static bool IsNewerFile(string candidate, string installed)
        {
            try
            {
                var cand = System.Diagnostics.FileVersionInfo.GetVersionInfo(candidate);
                var inst = System.Diagnostics.FileVersionInfo.GetVersionInfo(installed);
                var candVersion = cand.FileVersion ?? cand.ProductVersion ?? "";
                var instVersion = inst.FileVersion ?? inst.ProductVersion ?? "";
                Version a;
                Version b;
                if (Version.TryParse(SanitizeVersion(candVersion), out a) && Version.TryParse(SanitizeVersion(instVersion), out b))
                {
                    return a > b;
                }
            }
            catch
            {
            }
            return File.GetLastWriteTimeUtc(candidate) > File.GetLastWriteTimeUtc(installed);
        }

        /// <summary>
        /// "1.2.3-beta" and "1.2.3+abc" both become "1.2.3", and an empty value becomes "0.0.0".
        /// Version.TryParse needs at least two parts, so a value like "5" falls through to the
        /// timestamp comparison.
        /// </summary>
        private static string SanitizeVersion(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "0.0.0";
            int idx = raw.IndexOfAny(new[] { '+', '-' });
            if (idx >= 0) raw = raw.Substring(0, idx);
            return raw.Trim();
        }

        /// <summary>
        /// Each process is killed and then waited on for up to 3 seconds. Every error is ignored.
        /// </summary>
        private static void StopUpdaterProcesses()
        {
            try
            {
                var all = System.Diagnostics.Process.GetProcessesByName("ZALLAVEL.UPDATER");
                for (var i = 0; i < all.Length; i++)
                {
                    try { all[i].Kill(); } catch { }
                    try { all[i].WaitForExit(3000); } catch { }
                    all[i].Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>Прописывает автозапуск апдейтера в HKCU\...\Run.</summary>
        private static void TryEnableAutostart(string exe)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (key != null)
                    {
                        // The value is the quoted exe path followed by --background. An existing
                        // value with the same name is overwritten.
                        key.SetValue(PluginPaths.UpdaterRunValue, "\"" + exe + "\" --background");
                    }
                }
            }
            catch
            {
            }
        }

        private static void TryStartUpdater(string exe)
        {
            try
            {
                // Nothing is started while any updater process runs, so repeated calls do not
                // start a second instance.
                var existing = System.Diagnostics.Process.GetProcessesByName("ZALLAVEL.UPDATER");
                if (existing.Length > 0)
                {
                    return;
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "--background",
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        public static void TryDeleteDirectory(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }
            // There are up to 6 attempts, with sleeps of 150 to 750 ms. Failure after the last
            // attempt is silent, so the folder may remain.
            for (var attempt = 1; attempt <= 6; attempt++)
            {
                try
                {
                    Directory.Delete(path, true);
                    return;
                }
                catch
                {
                    if (attempt == 6) break;
                    System.Threading.Thread.Sleep(150 * attempt);
                }
            }
        }

        /// <summary>
        /// Every failure is ignored, and a null, empty or missing path does nothing.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
