/*
 * Resolves the folder holding the plugin's files and the per-user data folder.
 */
using System;
using System.IO;

namespace RalteVio.Services
{
    internal static class PluginPaths
    {
        /// <summary>
        /// Tried in order: an existing directory named by RALTEVIO_PLUGIN_DIR, this assembly's
        /// folder, then the app domain base directory when Location is empty.
        /// </summary>
        public static string? Directory
        {
            get
            {
                var settingsDir = Environment.GetEnvironmentVariable("RALTEVIO_PLUGIN_DIR");
                if (!string.IsNullOrWhiteSpace(settingsDir) && System.IO.Directory.Exists(settingsDir))
                {
                    return settingsDir;
                }

                var location = typeof(PluginPaths).Assembly.Location;
                if (!string.IsNullOrWhiteSpace(location))
                {
                    return Path.GetDirectoryName(location);
                }

                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public static string? PluginDllPath
            => Path.Combine(Directory ?? string.Empty, "RALTEVIO.dll");

        /// <summary>
        /// Lies under roaming application data. This code does not create it.
        /// </summary>
        public static string UserDataDirectory
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Zallavel",
                "RevitPlugin");
    }
}
