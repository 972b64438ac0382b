/*
 * Keeps Revit UI settings as JSON in a fixed folder under the roaming application data directory,
 * using DataContractJsonSerializer for both reading and writing. Load never throws: a missing,
 * unreadable or unparsable file yields new default settings. Save writes to a temporary file first
 * and then replaces the target, keeping the previous file as a .bak.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services
{
    public sealed class RevitUiSettingsStore
    {
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            , "ZALLAVEL", "revit-ui-settings.json");

        public RevitUiSettings Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new RevitUiSettings();
                }
                using (var stream = File.OpenRead(_path))
                {
                    // A null result from deserialization also falls back to defaults.
                    return (RevitUiSettings)new DataContractJsonSerializer(typeof(RevitUiSettings)).ReadObject(stream) ?? new RevitUiSettings();
                }
            }
            catch
            {
                return new RevitUiSettings();
            }
        }

        public void Save(RevitUiSettings value)
        {
            if (value == null)
            {
                // A null value is saved as default settings.
                value = new RevitUiSettings();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = File.Create(temporaryPath))
            {
                new DataContractJsonSerializer(typeof(RevitUiSettings)).WriteObject(stream, value);
            }
            if (File.Exists(_path))
            {
                try
                {
                    File.Replace(temporaryPath, _path, _path + ".bak", true);
                }
                catch
                {
                    // If the replace fails, the old file is deleted before the move, so no backup
                    // is kept on this path.
                    File.Delete(_path);
                    File.Move(temporaryPath, _path);
                }
            }
            else
            {
                File.Move(temporaryPath, _path);
            }
        }
    }
}
