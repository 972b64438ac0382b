/*
 * Computes the per-user locations the installer writes to: the roaming Revit Addins root, per-year
 * plugin folders and manifest paths beneath it, and a local app-data folder for the updater. Each
 * property and method rebuilds its path from the environment on every call.
 */
using System;
using System.IO;

namespace Zallavel.Install
{
    /// <summary>Известные пути установки. Плагин физически живёт в %APPDATA%, не в Program Files.</summary>
    public static class PluginPaths
    {
        public const string UpdaterExeName = "ZALLAVEL.UPDATER.exe";
        /// <summary>
        /// Name of the per-user Run registry value that holds the updater's autostart command.
        /// </summary>
        public const string UpdaterRunValue = "ZALLAVEL.UPDATER";

        /// <summary>%APPDATA%\Autodesk\Revit\Addins</summary>
        public static string AddinsRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "Revit", "Addins");
            }
        }

        /// <summary>Папка DLL плагина: Addins\{year}\RALTEVIO.</summary>
        public static string PluginDir(string revitYear)
        {
            // The folder name here must match the prefix of the relative loader path that the
            // install engine writes into the main manifest.
            return Path.Combine(AddinsRoot, revitYear, "EVNETEC BIM");
        }

        /// <summary>Основной .addin плагина.</summary>
        public static string AddinPath(string revitYear)
        {
            return Path.Combine(AddinsRoot, revitYear, "EVNETEC BIM.addin");
        }

        /// <summary>Внешний процессор экспорта.</summary>
        public static string ExportProcessorAddinPath(string revitYear)
        {
            return Path.Combine(AddinsRoot, revitYear, "ZALLAVEL Export Processor.addin");
        }

        public static string UpdaterRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZALLAVEL", "Apps", "Updater");
            }
        }

        /// <summary>
        /// Years as plain folder names, combined directly into paths such as Addins\2024.
        /// </summary>
        public static readonly string[] SupportedYears = { "2021", "2022", "2023", "2024", "2025", "2026" };
    }
}
