/*
 * Reads and writes the ProjectPath entry in the [Directories] section of the per-user Revit.ini
 * for a given Revit year. The year comes from the caller or from DetectRevitYear, and
 * GetRevitIniPath turns it into a path under the roaming application data folder. ReadProjectPath
 * and WriteProjectPath parse the file line by line as UTF-16 text. Writing keeps every other line
 * in place, normalises the value to a full path with a trailing backslash, and swaps the file in
 * through a temporary copy that leaves a .bak backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalteVio.Services
{
    internal static class RevitProjectPathService
    {
        private const string DirectoriesSection = "[Directories]";
        private const string ProjectPathKey = "ProjectPath=";

        /// <summary>
        /// An environment variable wins only if it is exactly a 20xx year; otherwise the first 20xx
        /// in the host process's product version is used. Any exception is swallowed and the fixed
        /// fallback year is returned, so this never throws and never returns empty.
        /// </summary>
        public static string DetectRevitYear()
        {
            try
            {
                string envYear = Environment.GetEnvironmentVariable("RALTEVIO_CURRENT_REVIT_VERSION");
                // The pattern is anchored: "2024" passes, while "Revit 2024" fails and falls
                // through to the process check.
                if (Regex.IsMatch(envYear ?? string.Empty, @"^20\d{2}$"))
                {
                    return envYear;
                }

                string product = Process.GetCurrentProcess().MainModule?.FileVersionInfo?.ProductVersion ?? string.Empty;
                Match match = Regex.Match(product, @"20\d{2}");
                if (match.Success)
                {
                    return match.Value;
                }
            }
            catch
            {
            }

            return "2026";
        }

        public static string GetRevitIniPath(string revitYear = null)
        {
            // Example: year "2024" gives Autodesk\Revit\Autodesk Revit 2024\Revit.ini under the
            // roaming AppData folder.
            var year = string.IsNullOrWhiteSpace(revitYear) ? DetectRevitYear() : revitYear;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Autodesk Revit " + year, "Revit.ini");
        }

        public static string ReadProjectPath(string revitYear = null)
        {
            var path = GetRevitIniPath(revitYear);
            if (!File.Exists(path))
            {
                return null;
            }

            // Encoding.Unicode is UTF-16 little-endian, the same encoding WriteProjectPath uses
            // when writing.
            var lines = File.ReadAllLines(path, Encoding.Unicode);
            bool inDirectories = false;
            foreach (var raw in lines)
            {
                var line = raw?.Trim() ?? string.Empty;
                // Any bracketed line starts a new section, so only keys between [Directories] and
                // the next header count.
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    inDirectories = string.Equals(line, DirectoriesSection, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (inDirectories && line.StartsWith(ProjectPathKey, StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching key wins, and its value is the text after the key,
                    // trimmed. Null is returned when the file or the key is missing.
                    return line.Substring(ProjectPathKey.Length).Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Sets ProjectPath in [Directories], creating the folder and the file when they are
        /// absent.
        /// </summary>
        public static void WriteProjectPath(string projectPath, string revitYear = null)
        {
            var path = GetRevitIniPath(revitYear);
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string normalizedProject = NormalizePathValue(projectPath);
            var lines = File.Exists(path)
                ? File.ReadAllLines(path, Encoding.Unicode)
                : Array.Empty<string>();

            var result = new List<string>(lines.Length + 4);
            bool inDirectories = false;
            bool hasDirectories = false;
            bool hasProjectPath = false;

            foreach (var rawLine in lines)
            {
                var line = rawLine ?? string.Empty;
                var trimmed = line.Trim();

                if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    // Leaving [Directories] without having seen the key, so the key is inserted
                    // just before the next section header.
                    if (inDirectories && !hasProjectPath)
                    {
                        result.Add(ProjectPathKey + normalizedProject);
                        hasProjectPath = true;
                    }

                    inDirectories = string.Equals(trimmed, DirectoriesSection, StringComparison.OrdinalIgnoreCase);
                    if (inDirectories)
                    {
                        hasDirectories = true;
                    }

                    result.Add(line);
                    continue;
                }

                // The first ProjectPath in the section is replaced with the new value, and any
                // later duplicates are dropped.
                if (inDirectories && trimmed.StartsWith(ProjectPathKey, StringComparison.OrdinalIgnoreCase))
                {
                    if (!hasProjectPath)
                    {
                        result.Add(ProjectPathKey + normalizedProject);
                        hasProjectPath = true;
                    }
                    continue;
                }

                result.Add(line);
            }

            // With no [Directories] section, one is appended. A blank separator line goes before
            // it unless the file is empty or already ends with a blank line.
            if (!hasDirectories)
            {
                if (result.Count > 0 && !string.IsNullOrWhiteSpace(result[result.Count - 1]))
                {
                    result.Add(string.Empty);
                }
                result.Add(DirectoriesSection);
                result.Add(ProjectPathKey + normalizedProject);
                hasProjectPath = true;
            }
            else if (inDirectories && !hasProjectPath)
            {
                // [Directories] was the last section and had no key, so the key goes at the end of
                // the file.
                result.Add(ProjectPathKey + normalizedProject);
                hasProjectPath = true;
            }
            else if (!hasProjectPath)
            {
                var directoriesIndex = result.FindIndex(line => string.Equals(
                    (line ?? string.Empty).Trim(),
                    DirectoriesSection,
                    StringComparison.OrdinalIgnoreCase));
                if (directoriesIndex >= 0)
                {
                    result.Insert(directoriesIndex + 1, ProjectPathKey + normalizedProject);
                }
            }

            // Writing to a uniquely named temporary file first means a failed write leaves the
            // existing Revit.ini untouched.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllLines(temporaryPath, result, Encoding.Unicode);
            if (File.Exists(path))
            {
                try
                {
                    // Swaps in the new file and keeps the previous one as Revit.ini.bak. If the
                    // swap throws, the old file is deleted and the temporary one moved in, with no
                    // backup kept.
                    File.Replace(temporaryPath, path, path + ".bak", true);
                }
                catch
                {
                    File.Delete(path);
                    File.Move(temporaryPath, path);
                }
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }

        /// <summary>
        /// Blank input gives an empty value, so the key is written with nothing after it. Otherwise
        /// the path is made absolute against the current directory and given a trailing backslash:
        /// "C:\Projects" becomes "C:\Projects\", and "C:\Projects\" stays as is.
        /// </summary>
        private static string NormalizePathValue(string projectPath)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return string.Empty;
            }

            var fullPath = Path.GetFullPath(projectPath.Trim());
            if (!fullPath.EndsWith("\\", StringComparison.Ordinal))
            {
                fullPath += "\\";
            }
            return fullPath;
        }
    }
}
