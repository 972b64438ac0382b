/*
 * Saves the dialog's choices as UTF-8 key=value lines in a per-user application-data file and
 * reads them back. DialogSettings holds the values and their defaults. Save writes the scalars, an
 * offsets schema number, two sets of eight offsets prefixed Num and Name, then one Level line per
 * selected name. Load passes each line to Apply, which hands unrecognised keys to ApplyOffset.
 * Afterwards Load puts default offsets back when the stored schema is older than
 * CurrentOffsetsSchema. Both methods catch every exception: Load returns null on failure or a
 * missing file, and Save returns without reporting anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZALLAVEL.LevelSpotElevations.Models
{
    public sealed class DialogSettings
    {
        public string SpotTypeName { get; set; }
        public bool UseLeader { get; set; } = true;
        public bool SymbolToRight { get; set; } = true;
        public bool HookUp { get; set; } = true;
        public bool PlaceLevelNames { get; set; } = true;
        public string TextTypeName { get; set; }
        public List<string> SelectedLevelNames { get; } = new List<string>();
        /// <summary>
        /// Stays 0 on a new instance and for any file without an OffsetsSchema line, so Load treats
        /// such data as older than the current schema.
        /// </summary>
        public int OffsetsSchema { get; set; }
        public VariantOffsets NumberOffsets { get; set; } = VariantOffsets.CreateNumberDefaults();
        public VariantOffsets NameOffsets { get; set; } = VariantOffsets.CreateNameDefaults();
    }

    public static class DialogSettingsStore
    {
        /// <summary>
        /// Load replaces offsets saved under any lower number, e.g. a file with OffsetsSchema=1
        /// gets default offsets back; Save always writes this constant, not the instance's
        /// OffsetsSchema.
        /// </summary>
        internal const int CurrentOffsetsSchema = 2;

        public static string FilePath
        {
            get
            {
                return Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALLAVEL"),
                    "LevelSpotElevations",
                    "dialog.settings");
            }
        }

        public static DialogSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }

                DialogSettings settings = new DialogSettings();
                string[] lines = File.ReadAllLines(FilePath, System.Text.Encoding.UTF8);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The key ends at the first '=', so a value may itself contain '='; a line
                    // with no '=' gives -1, one starting with '=' gives 0, and both are skipped.
                    int separator = line.IndexOf('=');
                    if (separator <= 0)
                    {
                        continue;
                    }

                    string key = line.Substring(0, separator);
                    string value = line.Substring(separator + 1);
                    // Keys match exactly and case-sensitively; a repeated scalar key overwrites
                    // the earlier value, while each Level line appends.
                    Apply(settings, key, value);
                }

                // This runs after every line is read, so offset lines from an older file are
                // parsed and then replaced; a file with no schema line keeps 0 and is reset too.
                if (settings.OffsetsSchema < CurrentOffsetsSchema)
                {
                    settings.NumberOffsets = VariantOffsets.CreateNumberDefaults();
                    settings.NameOffsets = VariantOffsets.CreateNameDefaults();
                    settings.OffsetsSchema = CurrentOffsetsSchema;
                }

                return settings;
            }
            catch
            {
                return null;
            }
        }

        public static void Save(DialogSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            try
            {
                // The folder under application data may not exist on first save; CreateDirectory
                // builds the whole path and does nothing if it already exists.
                string directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                StringBuilder text = new StringBuilder();
                Write(text, "SpotTypeName", settings.SpotTypeName);
                Write(text, "TextTypeName", settings.TextTypeName);
                Write(text, "UseLeader", settings.UseLeader);
                Write(text, "SymbolToRight", settings.SymbolToRight);
                Write(text, "HookUp", settings.HookUp);
                Write(text, "PlaceLevelNames", settings.PlaceLevelNames);
                Write(text, "OffsetsSchema", CurrentOffsetsSchema);
                WriteOffsets(text, "Num", settings.NumberOffsets);
                WriteOffsets(text, "Name", settings.NameOffsets);
                // Load appends Level lines in file order, so the list keeps its order; a null name
                // is written empty, and Load skips empty names, so it does not come back.
                foreach (string name in settings.SelectedLevelNames)
                {
                    Write(text, "Level", name ?? string.Empty);
                }

                // Replaces the whole file, so keys absent from this write are gone on the next
                // Load.
                File.WriteAllText(FilePath, text.ToString(), System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static void Apply(DialogSettings settings, string key, string value)
        {
            switch (key)
            {
                case "SpotTypeName":
                    settings.SpotTypeName = value;
                    break;
                case "TextTypeName":
                    settings.TextTypeName = value;
                    break;
                case "UseLeader":
                    settings.UseLeader = IsTrue(value);
                    break;
                case "SymbolToRight":
                    settings.SymbolToRight = IsTrue(value);
                    break;
                case "HookUp":
                    settings.HookUp = IsTrue(value);
                    break;
                case "PlaceLevelNames":
                    settings.PlaceLevelNames = IsTrue(value);
                    break;
                case "OffsetsSchema":
                    int parsedSchema;
                    // An unparseable value leaves the schema at its previous value, 0 on a fresh
                    // instance, which then triggers the offset reset in Load.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedSchema))
                    {
                        settings.OffsetsSchema = parsedSchema;
                    }

                    break;
                case "Level":
                    if (!string.IsNullOrEmpty(value))
                    {
                        settings.SelectedLevelNames.Add(value);
                    }

                    break;
                // Any key not named above, including a mistyped scalar key, is tried as an offset.
                default:
                    ApplyOffset(settings, key, value);
                    break;
            }
        }

        private static void ApplyOffset(DialogSettings settings, string key, string value)
        {
            double mm;
            // The value is parsed first, so a non-numeric value leaves the offsets untouched
            // whatever the key.
            if (!TryParseMm(value, out mm))
            {
                return;
            }

            // Keys not starting with Num go to the name offsets; the suffix drops 3 characters for
            // Num or 4 for Name, e.g. NameRightUpDy gives RightUpDy, and a key with neither prefix
            // is matched whole against the suffixes.
            bool number = key.StartsWith("Num", StringComparison.Ordinal);
            VariantOffsets offsets = number ? settings.NumberOffsets : settings.NameOffsets;
            string suffix = key.StartsWith("Num", StringComparison.Ordinal) || key.StartsWith("Name", StringComparison.Ordinal)
                ? key.Substring(number ? 3 : 4)
                : key;
            switch (suffix)
            {
                case "LeftUpDx":
                    offsets.LeftUpDxMm = mm;
                    break;
                case "LeftUpDy":
                    offsets.LeftUpDyMm = mm;
                    break;
                case "LeftDownDx":
                    offsets.LeftDownDxMm = mm;
                    break;
                case "LeftDownDy":
                    offsets.LeftDownDyMm = mm;
                    break;
                case "RightUpDx":
                    offsets.RightUpDxMm = mm;
                    break;
                case "RightUpDy":
                    offsets.RightUpDyMm = mm;
                    break;
                case "RightDownDx":
                    offsets.RightDownDxMm = mm;
                    break;
                case "RightDownDy":
                    offsets.RightDownDyMm = mm;
                    break;
            }
        }

        private static void WriteOffsets(StringBuilder text, string prefix, VariantOffsets offsets)
        {
            // Writes no lines for null offsets, so a later Load keeps the defaults from the
            // constructor.
            if (offsets == null)
            {
                return;
            }

            Write(text, prefix + "LeftUpDx", offsets.LeftUpDxMm);
            Write(text, prefix + "LeftUpDy", offsets.LeftUpDyMm);
            Write(text, prefix + "LeftDownDx", offsets.LeftDownDxMm);
            Write(text, prefix + "LeftDownDy", offsets.LeftDownDyMm);
            Write(text, prefix + "RightUpDx", offsets.RightUpDxMm);
            Write(text, prefix + "RightUpDy", offsets.RightUpDyMm);
            Write(text, prefix + "RightDownDx", offsets.RightDownDxMm);
            Write(text, prefix + "RightDownDy", offsets.RightDownDyMm);
        }

        private static void Write(StringBuilder text, string key, string value)
        {
            text.Append(key).Append('=').Append(value ?? string.Empty).AppendLine();
        }

        private static void Write(StringBuilder text, string key, bool value)
        {
            Write(text, key, value ? "1" : "0");
        }

        private static void Write(StringBuilder text, string key, int value)
        {
            Write(text, key, value.ToString(CultureInfo.InvariantCulture));
        }

        private static void Write(StringBuilder text, string key, double value)
        {
            // Up to three decimals with an invariant point and no trailing zeros: 1.23456 gives
            // 1.235, 2.50 gives 2.5, 3.0 gives 3.
            Write(text, key, value.ToString("0.###", CultureInfo.InvariantCulture));
        }

        private static bool IsTrue(string value)
        {
            // Only "1" or "true" in any case count; "0", "yes" or an empty value all give false,
            // not the property's default true.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParseMm(string value, out double mm)
        {
            // A comma becomes a point before invariant parsing, so " 2,5 " reads as 2.5;
            // NumberStyles.Float allows a sign and exponent but no thousands separators.
            string text = (value ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out mm);
        }
    }
}
