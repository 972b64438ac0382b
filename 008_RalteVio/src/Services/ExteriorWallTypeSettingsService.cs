/*
 * Reads and writes the exterior wall type settings as JSON under the user's application data
 * folder. Every loaded or saved object goes through Normalize, so callers always get cleaned lists
 * and a positive tolerance. A missing, unreadable or malformed file yields normalized defaults
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services
{
    public class ExteriorWallTypeSettingsService
    {
        private static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HeatLossPlugin");
        private static readonly string SettingsPath = Path.Combine(
            SettingsDirectory,
            "exterior_wall_type_settings.json");

        /// <summary>
        /// Any failure, including a file whose content deserializes to something other than
        /// ExteriorWallTypeSettings, falls back to defaults.
        /// </summary>
        public ExteriorWallTypeSettings Load()
        {
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    return Normalize(new ExteriorWallTypeSettings());
                }

                using (var stream = File.OpenRead(SettingsPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(ExteriorWallTypeSettings));
                    return Normalize(serializer.ReadObject(stream) as ExteriorWallTypeSettings);
                }
            }
            catch
            {
                return Normalize(new ExteriorWallTypeSettings());
            }
        }

        public void Save(ExteriorWallTypeSettings settings)
        {
            // CreateDirectory does nothing if the folder exists, so the first save can create it;
            // File.Create then overwrites any earlier file.
            Directory.CreateDirectory(SettingsDirectory);
            using (var stream = File.Create(SettingsPath))
            {
                var serializer = new DataContractJsonSerializer(typeof(ExteriorWallTypeSettings));
                // Normalize changes the caller's object in place, so after saving the caller holds
                // the cleaned values.
                serializer.WriteObject(stream, Normalize(settings));
            }
        }

        /// <summary>
        /// Trims names and drops blanks and case-insensitive duplicates, keeping the first
        /// spelling, so " Brick" and "brick" become one "Brick".
        /// </summary>
        private static ExteriorWallTypeSettings Normalize(ExteriorWallTypeSettings settings)
        {
            settings = settings ?? new ExteriorWallTypeSettings();
            settings.SelectedWallTypeNames = (settings.SelectedWallTypeNames ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Where(x => !ElementTypeExclusionSettingsService.ContainsExcludedKeyword(x, null))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            settings.AutoKeywords = (settings.AutoKeywords ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An empty keyword list is replaced by the default instance's keywords.
            if (settings.AutoKeywords.Count == 0)
            {
                settings.AutoKeywords = new ExteriorWallTypeSettings().AutoKeywords;
            }
            // Zero or negative tolerances become 100.
            if (settings.ToleranceMm <= 0)
            {
                settings.ToleranceMm = 100;
            }
            return settings;
        }
    }
}
