using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Профили «Размеров по двум точкам» (%APPDATA%\ZALLAVEL).
    /// </summary>
    public sealed class AlongLineDimensionSettingsStore
    {
        private readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZALLAVEL",
            "along-line-dimension-settings.json");

        /// <summary>
        /// A missing, unreadable or malformed file gives the defaults. The serializer runs no constructors, so
        /// a file without profiles or rules gets the default profile and empty rule lists.
        /// </summary>
        public AlongLineDimensionSettings Load()
        {
            AlongLineDimensionSettings settings;
            try
            {
                if (!File.Exists(_path))
                    return new AlongLineDimensionSettings();
                using var stream = File.OpenRead(_path);
                settings = (AlongLineDimensionSettings?)new DataContractJsonSerializer(typeof(AlongLineDimensionSettings)).ReadObject(stream)
                    ?? new AlongLineDimensionSettings();
            }
            catch
            {
                return new AlongLineDimensionSettings();
            }

            settings.Profiles ??= new List<AlongLineDimensionProfile>();
            if (settings.Profiles.Count == 0)
                settings.Profiles.Add(AlongLineDimensionProfile.CreateDefault());
            foreach (var profile in settings.Profiles)
                profile.Rules ??= new List<AlongLineDimensionRule>();
            return settings;
        }

        /// <summary>Null saves defaults; the file is written through a temporary file, as the other stores do.</summary>
        public void Save(AlongLineDimensionSettings? value)
        {
            value ??= new AlongLineDimensionSettings();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = File.Create(temporaryPath))
                new DataContractJsonSerializer(typeof(AlongLineDimensionSettings)).WriteObject(stream, value);
            if (File.Exists(_path))
            {
                try { File.Replace(temporaryPath, _path, _path + ".bak", true); }
                catch { File.Delete(_path); File.Move(temporaryPath, _path); }
            }
            else
            {
                File.Move(temporaryPath, _path);
            }
        }
    }
}
