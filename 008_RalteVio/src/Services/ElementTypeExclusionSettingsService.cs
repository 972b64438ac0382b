/*
 * Keeps a user-editable list of exclusion keywords in a JSON file under the roaming
 * application-data folder, and tests text against it. Load and Save both pass the list through
 * Normalize. As a result, whatever is read or written is trimmed, has no blanks or
 * case-insensitive duplicates, and is never empty, because an empty result is replaced by
 * DefaultKeywords. ContainsExcludedKeyword is static and works with or without a loaded list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services
{
    public class ElementTypeExclusionSettingsService
    {
        private static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HeatLossPlugin");

        private static readonly string SettingsPath = Path.Combine(
            SettingsDirectory,
            "element_type_exclusion_settings.json");

        public static readonly string[] DefaultKeywords =
        {
            "(утеплитель)",
            "(фасад)",
            "(отделка)",
            "межквартирные",
            "перегородки",
            "СКЦ"
        };

        public ElementTypeExclusionSettings Load()
        {
            // Any failure while opening or deserializing, such as a malformed file, is swallowed
            // and returns the defaults instead of throwing.
            try
            {
                if (!File.Exists(SettingsPath))
                    return Default();

                using (var stream = File.OpenRead(SettingsPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(ElementTypeExclusionSettings));
                    var loaded = serializer.ReadObject(stream) as ElementTypeExclusionSettings;
                    return Normalize(loaded);
                }
            }
            catch
            {
                return Default();
            }
        }

        public void Save(ElementTypeExclusionSettings settings)
        {
            // Unlike Load, errors here reach the caller. CreateDirectory does nothing if the
            // folder already exists, and File.Create truncates any earlier file. Normalize
            // replaces Keywords on the caller's own object, not on a copy.
            Directory.CreateDirectory(SettingsDirectory);
            using (var stream = File.Create(SettingsPath))
            {
                var serializer = new DataContractJsonSerializer(typeof(ElementTypeExclusionSettings));
                serializer.WriteObject(stream, Normalize(settings));
            }
        }

        public ElementTypeExclusionSettings Default()
        {
            // A fresh list is built on each call, so callers can edit it without changing
            // DefaultKeywords.
            return new ElementTypeExclusionSettings
            {
                Keywords = DefaultKeywords.ToList()
            };
        }

        public static bool ContainsExcludedKeyword(string text, IEnumerable<string> keywords = null)
        {
            string source = text ?? string.Empty;
            // A null keywords argument means the built-in defaults, but an empty collection does
            // not fall back, so nothing matches. Example: text "Panel скц" matches "СКЦ" because
            // the comparison is ordinal and ignores case. Null text becomes empty and matches
            // nothing.
            var itemsToCheck = (keywords ?? DefaultKeywords)
                .Where(k => !string.IsNullOrWhiteSpace(k));

            foreach (string keyword in itemsToCheck)
            {
                if (source.IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private static ElementTypeExclusionSettings Normalize(ElementTypeExclusionSettings settings)
        {
            settings = settings ?? new ElementTypeExclusionSettings();
            // Distinct keeps the first trimmed spelling, so [" СКЦ", "скц", "", null] becomes
            // ["СКЦ"].
            settings.Keywords = (settings.Keywords ?? new List<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (settings.Keywords.Count == 0)
                settings.Keywords = DefaultKeywords.ToList();

            return settings;
        }
    }
}
