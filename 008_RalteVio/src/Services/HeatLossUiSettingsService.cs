/*
 * Stores heat-loss UI settings as JSON in a per-user application data folder. Load reads the file
 * and passes the result through Normalize, so callers get defaults in place of missing values.
 * SaveFrom turns a CalculationSettingsDto's dictionaries into sorted name/value lists, and Save
 * normalizes and writes them. ToDictionary turns those lists back into case-insensitive
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services
{
    public class HeatLossUiSettingsService
    {
        /// <summary>
        /// Save creates this folder if needed; Load only checks whether the file exists.
        /// </summary>
        private static readonly string SettingsDirectory =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HeatLossPlugin");

        private static readonly string SettingsPath =
            Path.Combine(SettingsDirectory, "heat_loss_ui_settings.json");

        public HeatLossUiSettings Load()
        {
            try
            {
                // With no file yet, normalized defaults are returned and nothing is written.
                if (!File.Exists(SettingsPath))
                {
                    return Normalize(new HeatLossUiSettings());
                }

                using (FileStream stream = File.OpenRead(SettingsPath))
                {
                    DataContractJsonSerializer serializer =
                        new DataContractJsonSerializer(typeof(HeatLossUiSettings));
                    object result = serializer.ReadObject(stream);
                    // If the JSON holds null or another type, the as-cast gives null and Normalize
                    // replaces it with a new instance.
                    return Normalize(result as HeatLossUiSettings);
                }
            }
            catch
            {
                // Any read or parse error, such as malformed JSON or denied access, is swallowed
                // here, so a broken file is ignored until the next Save overwrites it.
                return Normalize(new HeatLossUiSettings());
            }
        }

        public void Save(HeatLossUiSettings settings)
        {
            Directory.CreateDirectory(SettingsDirectory);

            // File.Create truncates an existing file; write errors here reach the caller, unlike
            // in Load.
            using (FileStream stream = File.Create(SettingsPath))
            {
                DataContractJsonSerializer serializer =
                    new DataContractJsonSerializer(typeof(HeatLossUiSettings));
                serializer.WriteObject(stream, Normalize(settings));
            }
        }

        public void SaveFrom(CalculationSettingsDto settings)
        {
            // A null DTO is saved as a default DTO.
            settings = settings ?? new CalculationSettingsDto();

            // Floors 0 or below become 6 here; InternalGainsPerM2 0 or below becomes 10 later in
            // Normalize.
            Save(new HeatLossUiSettings
            {
                OutdoorTemperature = settings.OutdoorTemperature,
                BuildingFloorsCount = settings.BuildingFloorsCount > 0 ? settings.BuildingFloorsCount : 6,
                DefaultInfiltrationCoefficient = settings.DefaultInfiltrationCoefficient,
                KitchenInfiltrationCoefficient = settings.KitchenInfiltrationCoefficient,
                GeneralCoefficient = settings.GeneralCoefficient,
                InternalGainsPerM2 = settings.InternalGainsPerM2,
                RoomTemperatures = ToPairs(settings.RoomTemperatures),
                ConstructionKValues = ToPairs(settings.ConstructionKValues),
                BuildingUseType = string.IsNullOrWhiteSpace(settings.BuildingUseType) ? "Жилье" : settings.BuildingUseType,
                ResidentialLevelNames = CleanNames(settings.ResidentialLevelNames),
                CommercialLevelNames = CleanNames(settings.CommercialLevelNames)
            });
        }

        public static Dictionary<string, double> ToDictionary(IEnumerable<NamedDoubleValue> pairs)
        {
            // Keys compare without regard to case, so "Kitchen" and " kitchen " become one entry
            // holding the later value.
            Dictionary<string, double> result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (NamedDoubleValue pair in pairs ?? Enumerable.Empty<NamedDoubleValue>())
            {
                if (pair != null && !string.IsNullOrWhiteSpace(pair.Name))
                {
                    result[pair.Name.Trim()] = pair.Value;
                }
            }

            return result;
        }

        private static List<NamedDoubleValue> ToPairs(Dictionary<string, double> source)
        {
            // Blank keys are dropped and pairs are sorted by key, so the saved list has a fixed
            // order for the same data.
            return (source ?? new Dictionary<string, double>())
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .OrderBy(pair => pair.Key)
                .Select(pair => new NamedDoubleValue
                {
                    Name = pair.Key.Trim(),
                    Value = pair.Value
                })
                .ToList();
        }

        private static HeatLossUiSettings Normalize(HeatLossUiSettings settings)
        {
            // A null argument yields a new settings object, so the method never returns null.
            settings = settings ?? new HeatLossUiSettings();

            if (settings.BuildingFloorsCount <= 0)
            {
                settings.BuildingFloorsCount = 6;
            }

            if (settings.InternalGainsPerM2 <= 0)
            {
                settings.InternalGainsPerM2 = 10;
            }

            // After this, both lists are non-null, which lets callers iterate them without checks.
            settings.RoomTemperatures = settings.RoomTemperatures ?? new List<NamedDoubleValue>();
            settings.ConstructionKValues = settings.ConstructionKValues ?? new List<NamedDoubleValue>();

            if (string.IsNullOrWhiteSpace(settings.BuildingUseType))
            {
                settings.BuildingUseType = "Жилье";
            }

            settings.ResidentialLevelNames = CleanNames(settings.ResidentialLevelNames);
            settings.CommercialLevelNames = CleanNames(settings.CommercialLevelNames);

            return settings;
        }

        private static List<string> CleanNames(IEnumerable<string> names)
        {
            // Blanks are removed, names are trimmed, and case-insensitive duplicates keep their
            // first spelling in input order; [" A", "a", ""] becomes ["A"].
            return (names ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
