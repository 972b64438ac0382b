/*
 * Finds which Revit years from a fixed list are installed and, for each one, whether the RALTEVIO
 * plugin files are present, what version they carry and whether that year's Revit is running.
 * Installation is checked first by looking for Revit.exe under Program Files roots, then through
 * install-location values in the 64-bit and 32-bit registry views. The plugin version comes from
 * file version info, with the assembly version as a fallback, and is trimmed to a numeric dotted
 * core. Running state is judged from the executable path of each Revit process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Domain;
using Zallavel.Updater.Logging;

namespace Zallavel.Updater.Revit;

public sealed class RevitDetector
{
    /// <summary>
    /// Years probed, in this order. A year missing from this list is never reported, however it is
    /// installed.
    /// </summary>
    public static readonly string[] SupportedYears = { "2021", "2022", "2023", "2024", "2025", "2026" };

    private readonly FileLogger _log;

    public RevitDetector(FileLogger log) => _log = log;

    public IReadOnlyList<InstalledBimTarget> DetectInstalledTargets()
    {
        var result = new List<InstalledBimTarget>();

        foreach (var year in SupportedYears)
        {
            // Years without Revit are left out entirely, so every returned target has
            // IsRevitInstalled set to true.
            if (!IsRevitInstalled(year)) continue;

            var pluginDir = AppPaths.PluginDir(year);
            var addinPath = AppPaths.AddinPath(year);
            // Either DLL counts as an installed plugin, but the directory must exist too.
            var pluginPresent = Directory.Exists(pluginDir) &&
                (File.Exists(Path.Combine(pluginDir, "RALTEVIO.dll")) ||
                 File.Exists(Path.Combine(pluginDir, "RALTEVIO.Loader.dll")));

            // The version is read only when a plugin DLL exists. It can still be null when neither
            // version source yields a usable value.
            var version = pluginPresent ? TryReadPluginVersion(pluginDir) : null;
            result.Add(new InstalledBimTarget
            {
                RevitYear = year,
                PluginDirectory = pluginDir,
                AddinPath = addinPath,
                InstalledVersion = version,
                IsRevitInstalled = true,
                IsPluginInstalled = pluginPresent,
                IsRevitRunning = IsRevitYearRunning(year),
                StatusMessage = pluginPresent ? null : "ZALLAVEL.BIM не установлен"
            });
        }

        // Example log: "2024=1.2.3, 2025=no-plugin". An installed plugin whose version could not
        // be read logs an empty value after the equals sign.
        _log.Info("Detected Revit targets: " + string.Join(", ", result.Select(t => t.RevitYear + "=" + (t.IsPluginInstalled ? t.InstalledVersion : "no-plugin"))));
        return result;
    }

    public bool IsRevitInstalled(string year)
    {
        foreach (var root in GetProgramFilesRoots())
        {
            // Fast path through the conventional folder, e.g. Program Files\Autodesk\Revit
            // 2024\Revit.exe.
            if (File.Exists(Path.Combine(root, "Autodesk", "Revit " + year, "Revit.exe")))
                return true;
        }

        // Both registry views are tried because 32-bit and 64-bit views expose different keys. Any
        // registry error in one view is swallowed and the next view is tried.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                string[] paths =
                {
                    @"SOFTWARE\Autodesk\Revit\" + year,
                    @"SOFTWARE\Autodesk\Revit\" + year + @"\REVIT-64",
                    @"SOFTWARE\WOW6432Node\Autodesk\Revit\" + year
                };

                foreach (var path in paths)
                {
                    using var key = hklm.OpenSubKey(path);
                    if (key == null) continue;

                    // Three value names are accepted and the first non-null string wins. The path
                    // only counts if Revit.exe actually exists there.
                    var raw = key.GetValue("InstallLocation") as string
                             ?? key.GetValue("InstallationLocation") as string
                         ?? key.GetValue("InstallPath") as string;
                    if (!string.IsNullOrWhiteSpace(raw) && File.Exists(Path.Combine(raw, "Revit.exe")))
                        return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Folders reported by the environment come first, then fixed C: drive paths as a fallback. A
    /// folder that appears twice only repeats a File.Exists check.
    /// </summary>
    private static IEnumerable<string> GetProgramFilesRoots()
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(pf)) yield return pf;

        var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrWhiteSpace(pfx86) && !string.Equals(pfx86, pf, StringComparison.OrdinalIgnoreCase))
            yield return pfx86;

        yield return @"C:\Program Files";
        yield return @"C:\Program Files (x86)";
    }

    /// <summary>Запущен ли Revit указанного года.</summary>
    public bool IsRevitYearRunning(string year)
    {
        try
        {
            // Every Revit process is disposed in the finally block, including a matching one
            // before the method returns true.
            foreach (var proc in Process.GetProcessesByName("Revit"))
            {
                try
                {
                    var path = TryGetProcessPath(proc);
                    if (string.IsNullOrWhiteSpace(path)) continue;

                    // Matches the year inside the executable path. For year 2024,
                    // ...\Autodesk\Revit 2024\Revit.exe matches.
                    if (path.Contains("Revit " + year, StringComparison.OrdinalIgnoreCase) ||
                        path.Contains(@"\Revit " + year + @"\", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // An enumeration failure is logged and treated as not running.
            _log.Warn("Failed to enumerate Revit processes: " + ex.Message);
        }

        return false;
    }

    private static string? TryGetProcessPath(Process process)
    {
        try
        {
            // Reading MainModule can throw, for example when access is denied. The process is then
            // treated as having no known path and is skipped.
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    public bool IsAnyRevitRunning()
    {
        try
        {
            // Any process named Revit counts, whatever its year. Errors report false.
            return Process.GetProcessesByName("Revit").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers RALTEVIO.dll and falls back to the loader DLL. Returns null when neither file
    /// exists.
    /// </summary>
    public static string? TryReadPluginVersion(string pluginDirectory)
    {
        var dll = Path.Combine(pluginDirectory, "RALTEVIO.dll");
        if (!File.Exists(dll))
            dll = Path.Combine(pluginDirectory, "RALTEVIO.Loader.dll");
        if (!File.Exists(dll)) return null;

        try
        {
            var info = FileVersionInfo.GetVersionInfo(dll);
            // FileVersion is tried before ProductVersion, and the first one that cleans to a
            // version wins.
            foreach (var raw in new[] { info.FileVersion, info.ProductVersion })
            {
                var clean = CleanVersion(raw);
                if (clean != null) return clean;
            }
        }
        catch
        {
        }

        try
        {
            var name = AssemblyName.GetAssemblyName(dll);
            if (name.Version != null && name.Version.Major > 0)
            {
                var clean = CleanVersion(name.Version.ToString());
                if (clean != null) return clean;
            }
        }
        catch
        {
        }

        return null;
    }

    private static string? CleanVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Split('+', '-')[0].Trim();
        var m = Regex.Match(trimmed, @"^\d+\.\d+(\.\d+){0,2}");
        if (!m.Success) return null;
        var core = m.Value;
        return SemanticVersion.TryParse(core, out var v) ? v.ToMarketingString() : core;
    }
}
