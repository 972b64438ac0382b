/*
 * Installs a Revit plugin for one Revit year into the per-user Addins folder, writes the year's
 * two .addin manifests, and self-updates a separate updater executable. InstallFromPackage finds
 * the year folder in a package and hands off to InstallPreparedYear. That method builds a
 * temporary staging copy, merges external tools into it and strips root PdfSharp DLLs. It then
 * swaps the copy into the live plugin folder with AtomicReplaceDirectory and writes manifests
 * pointing at SHA-256-named copies of the loader and export processor. File copies and folder
 * moves retry with growing delays whenever IsLockException classifies a failure as a lock, and
 * process checks let callers wait until Revit and related tools have exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Zallavel.Install
{
    /// <summary>
    /// Установка ZALLAVEL.BIM:
    /// основной .addin → %APPDATA%\...\{year}\RALTEVIO.addin → DLL в подпапку EVNETEC BIM\
    /// + внешний процессор в {year}\ExternalTools\ModelExportProcessor\{year}\.
    /// </summary>
    public static class PluginInstallEngine
    {
        #region Install plugin

        /// <summary>Установка из полного пакета (payload/{year} или {year}).</summary>
        public static void InstallFromPackage(string packageRoot, string revitYear)
        {
            // ResolveYearSource tries payload\{year}, then {year}, then the package root itself if
            // it looks like a plugin folder; null means none of these matched.
            string source = PluginLayout.ResolveYearSource(packageRoot, revitYear);
            if (string.IsNullOrEmpty(source) || !Directory.Exists(source))
                throw new InvalidOperationException(
                    "В пакете нет сборки для Revit " + revitYear + ".");
            // Passing the package root as the search root lets MergeExternalTools find a tools
            // folder at the top of the package, beside payload, rather than only inside the year
            // folder.
            InstallPreparedYear(source, revitYear, packageRoot);
        }

        /// <summary>Установка уже распакованных payload/{year}.</summary>
        public static void InstallPreparedYear(string stagingYearDir, string revitYear)
        {
            // The year folder doubles as the tools search root; FindExternalTools still walks up
            // to five parent levels from it, so a package-level tools folder can still be found.
            InstallPreparedYear(stagingYearDir, revitYear, stagingYearDir);
        }

        /// <summary>
        /// Копирование:
        /// {staging}\RALTEVIO\* → Addins\{year}\RALTEVIO\* + MERGE external-tools из full-пакета
        /// (без рекурсии копии EVNETEC BIM в себя).
        /// </summary>
        public static void InstallPreparedYear(string stagingYearDir, string revitYear, string searchRootForTools)
        {
            // An empty year would make every PluginPaths result fall directly into the Addins
            // root, so it is rejected before anything on disk is touched.
            if (string.IsNullOrEmpty(revitYear)) throw new ArgumentException("Revit year is required.", "revitYear");

            // The source counts as valid when it holds either the main plugin DLL or the unhashed
            // loader DLL; a nested plugin subfolder is used only when it contains the main DLL.
            string source = PluginLayout.ResolvePluginSource(stagingYearDir);
            if (!File.Exists(Path.Combine(source, "EVNETEC BIM.dll"))
                && !File.Exists(Path.Combine(source, "EVNETEC BIM.Loader.dll")))
                throw new InvalidOperationException("В пакете нет DLL плагина ZALLAVEL.BIM.");

            Directory.CreateDirectory(PluginPaths.AddinsRoot);
            Directory.CreateDirectory(Path.Combine(PluginPaths.AddinsRoot, revitYear));

            // 1. Подготовить staging-копию плагина (merge external-tools с корня full-пакета).
            string staging = Path.Combine(Path.GetTempPath(), "ZALLAVEL-BIM-year-" + revitYear + "-" + Guid.NewGuid().ToString("N"));

            // A fresh GUID in the staging name keeps leftovers from earlier runs out of this one.
            // All merging and stripping happen in staging, so the live plugin folder changes only
            // at the final swap.
            try
            {
                CopyDirectory(source, staging);
                // The fallback to stagingYearDir only matters when the public three-argument
                // overload is called with a null search root.
                MergeExternalTools(staging, searchRootForTools ?? stagingYearDir);
                // Only top-level PdfSharp DLLs are removed; copies inside subfolders such as
                // ExternalTools stay.
                StripRootPdfSharp(staging);

                // 3. Атомарно заменить Addins\{year}\RALTEVIO.
                string pluginDir = PluginPaths.PluginDir(revitYear);
                // After the swap the plugin folder holds exactly the staged files, so files that
                // exist only in the old install disappear. Plain CopyDirectory would overwrite
                // files but never delete them.
                AtomicReplaceDirectory(staging, pluginDir);

                // 4. Основной .addin = копия шаблона из пакета с подменой Assembly.
                WriteMainAddin(revitYear, pluginDir, stagingYearDir);

                // 5. Внешний процессор экспорта → Revit\{year}\ExternalTools\...
                InstallExportProcessor(revitYear, pluginDir);
            }
            finally
            {
                // Staging is removed on success and on failure; TryDeleteDirectory swallows its
                // own errors, so any exception from the steps above still reaches the caller.
                TryDeleteDirectory(staging);
            }
        }
        #endregion

        #region Self-update ZALLAVEL.UPDATER

        /// <summary>
        /// Copies every file in source into the updater folder only when source holds the updater
        /// exe and it is newer than the installed one, or none is installed. Returns true only when
        /// that copy happened. When the installed copy is at least as new, launch can still start
        /// the existing updater, and false is returned.
        /// </summary>
        public static bool TryInstallUpdaterFromDirectory(string source, bool launch)
        {
            if (string.IsNullOrEmpty(source)) return false;
            string candidate = Path.Combine(source, PluginPaths.UpdaterExeName);
            if (!File.Exists(candidate)) return false;

            string target = PluginPaths.UpdaterRoot;
            string installed = Path.Combine(target, PluginPaths.UpdaterExeName);
            // IsNewerFile compares file versions and falls back to last write times, so an equal
            // version leaves the installed updater untouched.
            if (File.Exists(installed) && !IsNewerFile(candidate, installed))
            {
                if (launch) TryStartUpdater(installed);
                return false;
            }

            // The running updater is killed first so its exe and DLLs are not held open during the
            // copy; CopyFileWithRetry covers a process that is slow to exit.
            StopUpdaterProcesses();
            Directory.CreateDirectory(target);
            CopyDirectory(source, target);
            // The Run entry points at the installed path, which exists once the copy above has
            // succeeded.
            TryEnableAutostart(installed);
            if (launch) TryStartUpdater(installed);
            return true;
        }

        #endregion

        #region MainHost / Revit guards

        /// <summary>
        /// Matches "Revit {year}" anywhere in each Revit process's main module path,
        /// case-insensitively; for "2024" a path like ...\Revit 2024\Revit.exe matches. A process
        /// whose module path cannot be read is skipped, so it never counts as running.
        /// </summary>
        public static bool IsRevitYearRunning(string year)
        {
            // Ищем процессы Revit с соответствующим годом в пути.
            try
            {
                Process[] revits = Process.GetProcessesByName("Revit");
                foreach (Process proc in revits)
                {
                    try
                    {
                        // MainModule can throw for processes that exit or cannot be inspected; the
                        // inner catch skips only that process and keeps scanning the rest.
                        string path = proc.MainModule != null ? proc.MainModule.FileName : null;
                        if (!string.IsNullOrEmpty(path)
                            && path.IndexOf("Revit " + year, StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    catch { }
                    finally { proc.Dispose(); }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reports true if any process with one of the listed names exists, for any Revit year. A
        /// lookup error for one name counts as not running for that name.
        /// </summary>
        public static bool IsPluginInUse()
        {
            // Снимок по Revit и отдельным exe-модулям ZALLAVEL.BIM.
            string[] processNames =
            {
                "Revit",
                "RS_Manager",
                "WorksetReleaser",
                "WorksetReleaser.Launcher"
            };
            foreach (string name in processNames)
            {
                try
                {
                    Process[] list = Process.GetProcessesByName(name);
                    bool any = list != null && list.Length > 0;
                    // Every returned Process is disposed before the early return, so the snapshot
                    // does not hold process handles.
                    if (list != null)
                        foreach (Process p in list) { try { p.Dispose(); } catch { } }
                    if (any) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>Обратная совместимость: занято, если запущен Revit или модули плагина.</summary>
        public static bool IsAnyRevitRunning()
        {
            // Equal to IsPluginInUse, so the listed helper tools also count, not only Revit.
            return IsPluginInUse();
        }

        /// <summary>
        /// Polls once a second until none of the listed processes remain, and returns false once
        /// the deadline passes. With 5 seconds there are about six checks, at 0 through 5 s. A
        /// negative or zero timeout gives a single check that returns true only if nothing is
        /// running now.
        /// </summary>
        public static bool WaitForRevitClose(int timeoutSeconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds < 0 ? 0 : timeoutSeconds);
            while (IsAnyRevitRunning())
            {
                if (DateTime.UtcNow >= deadline) return false;
                Thread.Sleep(1000);
            }
            return true;
        }
        #endregion

        #region Integrity

        /// <summary>
        /// Returns the file's SHA-256 as lowercase hex. Its first 12 characters become part of the
        /// hash-named loader and processor file names.
        /// </summary>
        public static string ComputeSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                // "x2" writes two lowercase hex digits per byte, so the 32-byte hash yields a
                // 64-character string.
                for (int i = 0; i < hash.Length; i++)
                    builder.Append(hash[i].ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Copies every file recursively, keeping relative paths and overwriting existing files. It
        /// never deletes extra files in the destination and creates no empty folders, because only
        /// files are enumerated. A missing source is a silent no-op.
        /// </summary>
        public static void CopyDirectory(string source, string destination)
        {
            if (!Directory.Exists(source)) return;
            Directory.CreateDirectory(destination);
            string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                // RelativePath falls back to the bare file name when a file does not resolve under
                // the source prefix; such a file lands at the destination's top level.
                string relative = RelativePath(source, file);
                string target = Path.Combine(destination, relative);
                CopyFileWithRetry(file, target);
            }
        }

        /// <summary>Скопировать в target.incoming и атомарно заменить target.</summary>
        public static void AtomicReplaceDirectory(string source, string target)
        {
            // Eight hex characters from a new GUID make the incoming and outgoing folder names
            // specific to this call.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            string incoming = target + ".incoming-" + suffix;
            string outgoing = target + ".outgoing-" + suffix;
            TryDeleteDirectory(target + ".incoming");
            TryDeleteDirectory(target + ".outgoing");
            // The new copy is built beside the target, so both later moves stay inside one parent
            // folder. Directory.Move cannot cross volumes, which is why a source in the temp
            // folder is copied here rather than moved.
            CopyDirectory(source, incoming);

            if (Directory.Exists(target))
            {
                // The old folder is moved aside instead of deleted, so it can be restored if
                // putting the new folder in place fails.
                MoveDirectoryWithRetry(target, outgoing);
                try
                {
                    MoveDirectoryWithRetry(incoming, target);
                    // Deleting the old copy is best-effort; a leftover outgoing folder does not
                    // fail the install.
                    TryDeleteDirectory(outgoing);
                }
                catch
                {
                    // Если перенос incoming не удался — вернуть прежнюю .outgoing как работающий target.
                    if (!Directory.Exists(target) && Directory.Exists(outgoing))
                        TryMoveDirectory(outgoing, target);
                    // After rolling back, the original exception is rethrown. The incoming copy is
                    // left beside the target.
                    throw;
                }
            }
            else
            {
                // First install: there is nothing to roll back, so the incoming copy simply takes
                // the target name.
                MoveDirectoryWithRetry(incoming, target);
            }
        }

        /// <summary>Перемещает папку с retry, если файлы в ней ненадолго заняты Revit/агентом.</summary>
        private static void MoveDirectoryWithRetry(string source, string destination)
        {
            // Up to eight attempts, sleeping 250, 500 and so on up to 1750 ms between them, about
            // 7 s in total. Errors that are not lock errors are thrown on the first attempt.
            for (int attempt = 1; attempt <= 8; attempt++)
            {
                try
                {
                    // Directory.Move fails when the destination exists, so an existing destination
                    // is deleted best-effort before each attempt.
                    if (Directory.Exists(destination)) TryDeleteDirectory(destination);
                    Directory.Move(source, destination);
                    break;
                }
                catch (Exception ex)
                {
                    if (attempt == 8 || !IsLockException(ex)) throw;
                    Thread.Sleep(250 * attempt);
                }
            }
        }

        /// <summary>
        /// Best-effort move used only for rollback: it does nothing when the destination already
        /// exists and swallows every error.
        /// </summary>
        private static void TryMoveDirectory(string source, string destination)
        {
            try { if (!Directory.Exists(destination)) Directory.Move(source, destination); }
            catch { }
        }

        /// <summary>
        /// Walks the exception and each inner exception. It treats UnauthorizedAccessException, or
        /// messages about another process using a file, denied or impossible access, or a Russian
        /// phrase for a busy file, as a transient lock. The message checks only work when the
        /// framework message text uses one of these languages.
        /// </summary>
        private static bool IsLockException(Exception exception)
        {
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (e is UnauthorizedAccessException) return true;
                string m = e.Message ?? "";
                if (m.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (m.IndexOf("is denied", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (m.IndexOf("cannot access", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (m.IndexOf("файл занят", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
        #endregion

        #region Private helpers

        /// <summary>
        /// Does nothing when staging already contains ExternalTools\ModelExportProcessor. Otherwise
        /// it searches for a tools folder from the staging folder, then from the search root, and
        /// copies its contents into staging\ExternalTools.
        /// </summary>
        private static void MergeExternalTools(string pluginDir, string searchRoot)
        {
            if (Directory.Exists(Path.Combine(pluginDir, "ExternalTools", "ModelExportProcessor")))
                return;

            string source = PluginLayout.FindExternalTools(pluginDir) ?? PluginLayout.FindExternalTools(searchRoot);
            if (string.IsNullOrEmpty(source)) return;

            string target = Path.Combine(pluginDir, "ExternalTools");
            // Whether the found folder is named external-tools or ExternalTools, its contents land
            // under ExternalTools, which is where InstallExportProcessor and Inspect look for
            // ModelExportProcessor\{year}.
            CopyDirectory(source, target);
        }

        /// <summary>Удалить корневой PdfSharp*.dll из каталога плагина.</summary>
        private static void StripRootPdfSharp(string pluginDir)
        {
            try
            {
                // Only the top level is searched, and enumeration errors are ignored, so a failure
                // here never stops the install.
                foreach (string f in Directory.GetFiles(pluginDir, "PdfSharp*.dll", SearchOption.TopDirectoryOnly))
                    TryDeleteFile(f);
            }
            catch { }
        }

        /// <summary>
        /// Builds the main manifest from a template in the year folder, or else its parent,
        /// replacing the Assembly value. Without a template it uses the built-in default. The file
        /// overwrites Addins\{year}\... .addin.
        /// </summary>
        private static void WriteMainAddin(string revitYear, string pluginDir, string stagingYearDir)
        {
            string addinPath = PluginPaths.AddinPath(revitYear);
            // This runs after the swap because the hashed loader copy is created inside the live
            // plugin folder, not in staging.
            string loaderRelative = ResolveHashedLoaderRelative(pluginDir);

            string xml;
            string template = Path.Combine(stagingYearDir, "EVNETEC BIM.addin");
            if (!File.Exists(template))
            {
                // GetParent returns null at a drive root; the template then stays the missing path
                // and the default manifest is used.
                DirectoryInfo parent = Directory.GetParent(stagingYearDir);
                if (parent != null) template = Path.Combine(parent.FullName, "EVNETEC BIM.addin");
            }

            if (File.Exists(template))
            {
                xml = File.ReadAllText(template, Encoding.UTF8);
                xml = ReplaceAssembly(xml, loaderRelative);
            }
            else
            {
                xml = DefaultMainAddin(loaderRelative);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(addinPath));
            // UTF8Encoding(false) writes UTF-8 without a byte order mark.
            File.WriteAllText(addinPath, xml, new UTF8Encoding(false));
        }

        /// <summary>
        /// Copies the loader to a name carrying the first 12 hex digits of its SHA-256, so loader
        /// content that differs gets a different file name. It returns that name prefixed by the
        /// plugin folder name, which is relative to the Addins year folder. The plain loader name
        /// is returned when the loader is missing or the copy fails.
        /// </summary>
        private static string ResolveHashedLoaderRelative(string pluginDir)
        {
            string loaderPath = Path.Combine(pluginDir, "EVNETEC BIM.Loader.dll");
            if (!File.Exists(loaderPath))
                return "EVNETEC BIM\\EVNETEC BIM.Loader.dll";

            string hash = ComputeSha256(loaderPath);
            // A 64-character hash is cut to its first 12, e.g. "EVNETEC
            // BIM.Loader.0123456789ab.dll".
            if (hash.Length > 12) hash = hash.Substring(0, 12);
            string hashedName = "EVNETEC BIM.Loader." + hash + ".dll";
            string hashedPath = Path.Combine(pluginDir, hashedName);

            try
            {
                // Overwriting is allowed because identical content gives an identical name; a
                // re-run replaces the file with the same bytes.
                File.Copy(loaderPath, hashedPath, true);
                // Other hash-named loaders in the plugin folder are deleted, keeping only the new
                // hashed copy and the plain loader.
                RemoveStale(pluginDir, "EVNETEC BIM.Loader.*.dll", hashedPath, loaderPath);
                return "EVNETEC BIM\\" + hashedName;
            }
            catch
            {
                // Fallback на классическое имя, если copy не удался.
                return "EVNETEC BIM\\EVNETEC BIM.Loader.dll";
            }
        }

        /// <summary>
        /// If the year's processor assembly is not in the installed plugin, the processor manifest
        /// is deleted so none points at a missing file. Otherwise it creates a hash-named copy
        /// beside the assembly and removes older hashed copies. The manifest it writes holds the
        /// copy's absolute path, unlike the main manifest's relative one.
        /// </summary>
        private static void InstallExportProcessor(string revitYear, string pluginDir)
        {
            string assembly = Path.Combine(pluginDir, "ExternalTools", "ModelExportProcessor",
                revitYear, "ObsaNia.dll");
            string addinPath = PluginPaths.ExportProcessorAddinPath(revitYear);

            if (!File.Exists(assembly))
            {
                TryDeleteFile(addinPath);
                return;
            }

            string hash = ComputeSha256(assembly);
            if (hash.Length > 12) hash = hash.Substring(0, 12);

            string hashedDir = Path.GetDirectoryName(assembly);
            string hashedName = "ObsaNia." + hash + ".dll";
            string hashedPath = Path.Combine(hashedDir, hashedName);

            try
            {
                File.Copy(assembly, hashedPath, true);
            }
            catch
            {
                // If the hashed copy cannot be written, the manifest points at the plain assembly
                // instead.
                hashedPath = assembly;
            }

            // When the copy failed, both kept paths are the plain assembly, so every hash-named
            // copy in that folder is removed.
            RemoveStale(hashedDir, "ObsaNia.*.dll", hashedPath, assembly);

            string template = Path.Combine(pluginDir, "ExternalTools", "ModelExportProcessor",
                "ZALLAVEL Export Processor.addin.template");
            string xml;
            if (File.Exists(template))
                xml = File.ReadAllText(template, Encoding.UTF8).Replace("__ASSEMBLY__", hashedPath);
            else
                xml = DefaultProcessorAddin(hashedPath);

            Directory.CreateDirectory(Path.GetDirectoryName(addinPath));
            File.WriteAllText(addinPath, xml, new UTF8Encoding(false));
        }

        /// <summary>
        /// Built-in main manifest used when no template is found; only the Assembly value varies,
        /// and it is inserted exactly as given.
        /// </summary>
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

        /// <summary>
        /// Built-in processor manifest used when the installed tools lack a template; the assembly
        /// path is inserted exactly as given.
        /// </summary>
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
        /// Replaces the text between the first &lt;Assembly&gt; and the first &lt;/Assembly&gt;,
        /// matched case-insensitively. "&lt;Assembly&gt;old.dll&lt;/Assembly&gt;" with
        /// "dir\new.dll" becomes "&lt;Assembly&gt;dir\new.dll&lt;/Assembly&gt;". Only the first
        /// entry in a multi-entry manifest changes.
        /// </summary>
        private static string ReplaceAssembly(string xml, string assembly)
        {
            int openIdx = xml.IndexOf("<Assembly>", StringComparison.OrdinalIgnoreCase);
            int closeIdx = xml.IndexOf("</Assembly>", StringComparison.OrdinalIgnoreCase);
            // A missing tag or a closing tag before the opening one leaves the manifest text
            // unchanged.
            if (openIdx < 0 || closeIdx <= openIdx) return xml;
            openIdx += "<Assembly>".Length;
            return xml.Substring(0, openIdx) + assembly + xml.Substring(closeIdx);
        }

        /// <summary>
        /// Deletes top-level files in the directory that match the pattern, except the two kept
        /// paths, which are compared as full paths ignoring case. Deletion failures are ignored.
        /// </summary>
        private static void RemoveStale(string directory, string pattern, string keep1, string keep2)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return;
            string[] files = Directory.GetFiles(directory, pattern);
            foreach (string f in files)
            {
                if (string.Equals(f, keep1, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrEmpty(keep2) && string.Equals(f, keep2, StringComparison.OrdinalIgnoreCase)) continue;
                TryDeleteFile(f);
            }
        }

        /// <summary>
        /// Creates the destination folder, then tries up to eight copies with delays of 250 ×
        /// attempt ms. Non-lock errors are rethrown at once; after the eighth lock failure, an
        /// IOException asking the user to close Revit wraps the last error.
        /// </summary>
        private static void CopyFileWithRetry(string source, string destination)
        {
            string dir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            for (int attempt = 1; attempt <= 8; attempt++)
            {
                try
                {
                    File.Copy(source, destination, true);
                    break;
                }
                catch (Exception ex)
                {
                    if (!IsLockException(ex)) throw;
                    if (attempt == 8)
                        throw new IOException("Не удалось обновить «" + destination + "»: файл занят. Закройте Revit и повторите.", ex);
                    Thread.Sleep(250 * attempt);
                }
            }
        }

        /// <summary>
        /// Computes a file's path under root from full paths, ignoring case. Root "C:\pkg" and file
        /// "C:\pkg\sub\a.dll" give "sub\a.dll".
        /// </summary>
        private static string RelativePath(string root, string file)
        {
            // Trimming and then adding one separator handles roots written with or without a
            // trailing slash. It also keeps "C:\a\bc" from being treated as inside "C:\a\b".
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(file);
            if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return full.Substring(prefix.Length);
            return Path.GetFileName(file);
        }

        /// <summary>
        /// Compares FileVersion, or ProductVersion when that is null, and returns a strict
        /// greater-than when both values parse, so equal versions give false. "1.4.2+abc" against
        /// "1.4.10" compares 1.4.2 with 1.4.10 and returns false. A parse failure or exception
        /// falls back to comparing UTC last write times.
        /// </summary>
        private static bool IsNewerFile(string candidate, string installed)
        {
            try
            {
                FileVersionInfo cv = FileVersionInfo.GetVersionInfo(candidate);
                FileVersionInfo iv = FileVersionInfo.GetVersionInfo(installed);
                string candidateVersion = cv.FileVersion ?? cv.ProductVersion ?? "";
                string installedVersion = iv.FileVersion ?? iv.ProductVersion ?? "";

                Version a, b;
                if (Version.TryParse(SanitizeVersion(candidateVersion), out a) && Version.TryParse(SanitizeVersion(installedVersion), out b))
                    return a > b;
            }
            catch { }
            return File.GetLastWriteTimeUtc(candidate) > File.GetLastWriteTimeUtc(installed);
        }

        /// <summary>
        /// Cuts at the first '+' or '-', so "2.1.0-beta" becomes "2.1.0". An empty value becomes
        /// "0.0.0", which always parses.
        /// </summary>
        private static string SanitizeVersion(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "0.0.0";
            int plus = raw.IndexOfAny(new[] { '+', '-' });
            if (plus >= 0) raw = raw.Substring(0, plus);
            return raw.Trim();
        }

        /// <summary>
        /// Kills each process with the updater's name and waits up to 3 s for it. Every failure is
        /// ignored, so a process that survives is left to the copy retries.
        /// </summary>
        private static void StopUpdaterProcesses()
        {
            try
            {
                foreach (Process proc in Process.GetProcessesByName("ZALLAVEL.UPDATER"))
                {
                    try { proc.Kill(); } catch { }
                    try { proc.WaitForExit(3000); } catch { }
                    proc.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a per-user Run value with the quoted exe path and --background, so Windows starts
        /// the updater at logon. An existing value with the same name is overwritten, and errors
        /// are ignored.
        /// </summary>
        private static void TryEnableAutostart(string exe)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                           @"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (key != null)
                        key.SetValue(PluginPaths.UpdaterRunValue, "\"" + exe + "\" --background");
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the updater with --background through the shell unless a process with its name is
        /// already running. Start failures are ignored.
        /// </summary>
        private static void TryStartUpdater(string exe)
        {
            try
            {
                if (Process.GetProcessesByName("ZALLAVEL.UPDATER").Length > 0)
                    return;
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "--background",
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Deletes recursively with up to six attempts, sleeping 150 to 750 ms between them, about
        /// 2.25 s in total. It then gives up silently; a missing path is a no-op.
        /// </summary>
        public static void TryDeleteDirectory(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            for (int attempt = 1; attempt <= 6; attempt++)
            {
                try
                {
                    Directory.Delete(path, true);
                    break;
                }
                catch
                {
                    if (attempt == 6) break;
                    Thread.Sleep(150 * attempt);
                }
            }
        }

        /// <summary>
        /// Best-effort delete: an empty or missing path and any error all leave the file alone
        /// without throwing.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }
        #endregion
    }
}
