/*
 * Remembers the level-spot dialog's last choices between sessions: DialogSettings holds the
 * values, and DialogSettingsStore round-trips them through a UTF-8 text file of key=value lines in
 * the roaming application-data folder. Save writes every field in a fixed order, plus the current
 * offsets schema number. Load accepts lines in any order, handles known keys in Apply and sends
 * every other key to ApplyOffset. After parsing, Load resets both offset sets to defaults when the
 * file's schema number is older than the current one. Both methods swallow exceptions, and Load
 * returns null for a missing or unreadable file so callers can fall back to CreateShippedDefaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RalteVio.Model.LevelSpot
{
    /// <summary>Последние настройки окна отметок уровня.</summary>
    public sealed class DialogSettings
    {
        /// <summary>
        /// Sets the same values the property initializers already give. SelectedLevelNames stays
        /// empty, both type names stay null and OffsetsSchema stays 0, which Save ignores because
        /// it always writes the current schema number.
        /// </summary>
        public static DialogSettings CreateShippedDefaults()
        {
            return new DialogSettings
            {
                UseLeader = true,
                SymbolToRight = true,
                HookUp = true,
                PlaceLevelNames = true,
                NumberOffsets = VariantOffsets.CreateNumberDefaults(),
                NameOffsets = VariantOffsets.CreateNameDefaults()
            };
        }

        public bool UseLeader { get; set; } = true;
        public bool SymbolToRight { get; set; } = true;
        public bool HookUp { get; set; } = true;
        public bool PlaceLevelNames { get; set; } = true;
        /// <summary>
        /// Get-only, so Load fills it in place through Add; each Level line in the file becomes one
        /// entry, in file order.
        /// </summary>
        public List<string> SelectedLevelNames { get; } = new List<string>();
        public string SpotTypeName { get; set; }
        public string TextTypeName { get; set; }
        /// <summary>
        /// Schema number read from the file. It stays 0 when no OffsetsSchema line was found, and
        /// Load raises anything below CurrentOffsetsSchema up to it after resetting the offsets.
        /// </summary>
        public int OffsetsSchema { get; set; }
        public VariantOffsets NumberOffsets { get; set; } = VariantOffsets.CreateNumberDefaults();
        public VariantOffsets NameOffsets { get; set; } = VariantOffsets.CreateNameDefaults();
    }

    /// <summary>Хранение в AppData\Roaming\ZALLAVEL\LevelSpotElevations\dialog.settings.</summary>
    public static class DialogSettingsStore
    {
        /// <summary>
        /// Written on every Save; Load compares a file's value against it to decide whether the
        /// stored offsets are kept.
        /// </summary>
        internal const int CurrentOffsetsSchema = 2;

        /// <summary>
        /// Recomputed on each access from the current user's roaming ApplicationData folder, so
        /// Load and Save resolve it several times rather than once.
        /// </summary>
        public static string FilePath
        {
            get
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(Path.Combine(appData, "ZALLAVEL", "LevelSpotElevations"), "dialog.settings");
            }
        }

        public static DialogSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return null;

                var loaded = new DialogSettings();
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
                        continue;
                    // Splits at the first '=', so a value may itself contain '='. A line with no
                    // '=', or one starting with '=' (empty key), is ignored. Keys are not trimmed,
                    // so 'UseLeader =1' matches no case and falls through to ApplyOffset, where it
                    // is dropped.
                    var idx = line.IndexOf('=');
                    if (idx <= 0)
                        continue;
                    var key = line.Substring(0, idx);
                    var val = line.Substring(idx + 1);
                    Apply(loaded, key, val);
                }

                // Files written before the current offsets schema, or with no OffsetsSchema line
                // at all (the value stays 0), have both offset sets replaced by defaults.
                if (loaded.OffsetsSchema < CurrentOffsetsSchema)
                {
                    loaded.NumberOffsets = VariantOffsets.CreateNumberDefaults();
                    loaded.NameOffsets = VariantOffsets.CreateNameDefaults();
                    loaded.OffsetsSchema = CurrentOffsetsSchema;
                }

                return loaded;
            }
            catch
            {
                // Any I/O or parsing exception gives null, the same result as a missing file, so a
                // partly read file never yields half-applied settings.
                return null;
            }
        }

        public static void Save(DialogSettings settings)
        {
            if (settings == null)
                return;

            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                // Creates the folder chain on the first save; CreateDirectory does nothing if the
                // folder already exists.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var sb = new StringBuilder();
                Write(sb, "SpotTypeName", settings.SpotTypeName);
                Write(sb, "TextTypeName", settings.TextTypeName);
                Write(sb, "UseLeader", settings.UseLeader);
                Write(sb, "SymbolToRight", settings.SymbolToRight);
                Write(sb, "HookUp", settings.HookUp);
                Write(sb, "PlaceLevelNames", settings.PlaceLevelNames);
                // Always the current schema, not settings.OffsetsSchema, so a file written now is
                // never reset by the next Load.
                Write(sb, "OffsetsSchema", CurrentOffsetsSchema.ToString(CultureInfo.InvariantCulture));
                WriteOffsets(sb, "Num", settings.NumberOffsets);
                WriteOffsets(sb, "Name", settings.NameOffsets);
                // Null names are written as empty values, which Apply skips, so they disappear
                // after a round trip.
                foreach (var level in settings.SelectedLevelNames)
                    Write(sb, "Level", level ?? string.Empty);

                // Overwrites the whole file. WriteAllText with Encoding.UTF8 emits a byte-order
                // mark, which ReadAllLines with the same encoding strips again.
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // настройки диалога не должны ломать команду
            }
        }

        private static void Apply(DialogSettings settings, string key, string value)
        {
            switch (key)
            {
                case "SpotTypeName": settings.SpotTypeName = value; break;
                case "TextTypeName": settings.TextTypeName = value; break;
                // IsTrue accepts '1' or 'true' in any case. Any other text, including 'yes' or an
                // empty value, turns the flag off rather than leaving the default.
                case "UseLeader": settings.UseLeader = IsTrue(value); break;
                case "SymbolToRight": settings.SymbolToRight = IsTrue(value); break;
                case "HookUp": settings.HookUp = IsTrue(value); break;
                case "PlaceLevelNames": settings.PlaceLevelNames = IsTrue(value); break;
                case "OffsetsSchema":
                    // An unparsable value leaves OffsetsSchema at its previous value, or 0 if no
                    // earlier line set it, so the offsets will then be reset.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var schema))
                        settings.OffsetsSchema = schema;
                    break;
                case "Level":
                    if (!string.IsNullOrEmpty(value))
                        settings.SelectedLevelNames.Add(value);
                    break;
                // Every unrecognised key reaches ApplyOffset, not only the offset keys.
                // ApplyOffset ignores keys whose value is not a number or whose suffix matches no
                // offset name.
                default:
                    ApplyOffset(settings, key, value);
                    break;
            }
        }

        /// <summary>
        /// Maps a prefixed key such as NumLeftUpDx to one of the eight offsets. 'Num' selects
        /// NumberOffsets and its three letters are stripped; anything else writes into NameOffsets,
        /// stripping 'Name' when present. Example: NameRightDownDy=4,5 parses as 4.5 and sets
        /// NameOffsets.RightDownDyMm, and a bare LeftUpDx key also lands in NameOffsets.
        /// </summary>
        private static void ApplyOffset(DialogSettings settings, string key, string value)
        {
            double mm;
            // Offsets are parsed here even from old files; Load replaces them afterwards when the
            // schema check fails.
            if (!TryParseMm(value, out mm))
                return;

            var target = key.StartsWith("Num", StringComparison.Ordinal)
                ? settings.NumberOffsets
                : settings.NameOffsets;
            var suffix = key.StartsWith("Num", StringComparison.Ordinal)
                ? key.Substring(3)
                : (key.StartsWith("Name", StringComparison.Ordinal) ? key.Substring(4) : key);

            switch (suffix)
            {
                case "LeftUpDx": target.LeftUpDxMm = mm; break;
                case "LeftUpDy": target.LeftUpDyMm = mm; break;
                case "LeftDownDx": target.LeftDownDxMm = mm; break;
                case "LeftDownDy": target.LeftDownDyMm = mm; break;
                case "RightUpDx": target.RightUpDxMm = mm; break;
                case "RightUpDy": target.RightUpDyMm = mm; break;
                case "RightDownDx": target.RightDownDxMm = mm; break;
                case "RightDownDy": target.RightDownDyMm = mm; break;
            }
        }

        /// <summary>
        /// Writes the eight values under the same prefix-plus-suffix keys that ApplyOffset decodes.
        /// A null set writes nothing, so the next Load keeps that set's defaults.
        /// </summary>
        private static void WriteOffsets(StringBuilder sb, string prefix, VariantOffsets offsets)
        {
            if (offsets == null)
                return;
            Write(sb, prefix + "LeftUpDx", offsets.LeftUpDxMm);
            Write(sb, prefix + "LeftUpDy", offsets.LeftUpDyMm);
            Write(sb, prefix + "LeftDownDx", offsets.LeftDownDxMm);
            Write(sb, prefix + "LeftDownDy", offsets.LeftDownDyMm);
            Write(sb, prefix + "RightUpDx", offsets.RightUpDxMm);
            Write(sb, prefix + "RightUpDy", offsets.RightUpDyMm);
            Write(sb, prefix + "RightDownDx", offsets.RightDownDxMm);
            Write(sb, prefix + "RightDownDy", offsets.RightDownDyMm);
        }

        private static void Write(StringBuilder sb, string key, string value)
        {
            // AppendLine ends each entry with Environment.NewLine, which ReadAllLines splits on
            // again.
            sb.Append(key).Append('=').Append(value ?? string.Empty).AppendLine();
        }

        private static void Write(StringBuilder sb, string key, bool value)
        {
            // Booleans are stored as 1 or 0, both of which IsTrue reads back correctly.
            Write(sb, key, value ? "1" : "0");
        }

        private static void Write(StringBuilder sb, string key, double value)
        {
            // Uses invariant culture with at most three decimals: 2.5 is written as 2.5, 3.0 as 3
            // and 1.23456 as 1.235, so finer precision is rounded away on save.
            Write(sb, key, value.ToString("0.###", CultureInfo.InvariantCulture));
        }

        private static bool IsTrue(string value)
        {
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParseMm(string value, out double mm)
        {
            // Trims the value and turns a decimal comma into a point before invariant parsing, so
            // '2,5' and ' 2.5 ' both give 2.5. A null value is treated as empty and fails.
            return double.TryParse(
                (value ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out mm);
        }
    }
}
