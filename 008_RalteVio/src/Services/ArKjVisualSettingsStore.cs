/*
 * Keeps the visual analysis settings as JSON in the per-user application data folder. Load falls
 * back to default settings when the file is missing or cannot be read. Save writes the data to a
 * temporary file first and then moves it into place.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Настройки визуального анализа АР-КЖ (%APPDATA%\ZALLAVEL).
    /// </summary>
    public sealed class ArKjVisualSettingsStore
    {
        /// <summary>
        /// A fixed per-user path, shared by every store instance.
        /// </summary>
        private readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZALLAVEL",
            "ar-kj-visual-settings.json");

        public ArKjVisualSettings Load()
        {
            try
            {
                if (!File.Exists(_path))
                    return new ArKjVisualSettings();

                using var stream = File.OpenRead(_path);
                var serializer = new DataContractJsonSerializer(typeof(ArKjVisualSettings));
                // A null result, or any exception during reading or parsing, yields default
                // settings instead of an error.
                return (ArKjVisualSettings)serializer.ReadObject(stream) ?? new ArKjVisualSettings();
            }
            catch
            {
                return new ArKjVisualSettings();
            }
        }

        public void Save(ArKjVisualSettings value)
        {
            // Saving null writes a default settings object.
            if (value == null)
                value = new ArKjVisualSettings();

            var dir = Path.GetDirectoryName(_path);
            Directory.CreateDirectory(dir);

            // The complete JSON is written to a uniquely named temporary file before the old file
            // is deleted and replaced by it; any exceptions propagate to the caller.
            var tempPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = File.Create(tempPath))
            {
                var serializer = new DataContractJsonSerializer(typeof(ArKjVisualSettings));
                serializer.WriteObject(stream, value);
            }

            if (File.Exists(_path))
                File.Delete(_path);
            File.Move(tempPath, _path);
        }
    }
}
