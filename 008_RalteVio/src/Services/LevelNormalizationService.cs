using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalteVio.Services
{
    /// <summary>
    /// Номер этажа по имени уровня, чтобы уровни разных моделей («Этаж 2», «2 этаж», «02_Этаж», «План 2 этажа»)
    /// сравнивались как один этаж.
    /// </summary>
    public sealed class LevelNormalizationService
    {

        /// <summary>"B1", "B2 Паркинг": basement levels, counted down from -1.</summary>
        private static readonly Regex Basement = new Regex(@"^[BВ](\d+)(?!\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The first whole number of the name, with a minus sign that stands apart from a word ("План -1 этажа",
        /// but not the dash of "ЭТ-1"). Decimals are elevations, not floors: "+3.300" and "0,000" give none.
        /// </summary>
        private static readonly Regex WholeNumber = new Regex(@"(?:(?<![\p{L}\p{N}])(?<minus>[-−]))?(?<![\d.,])(?<digits>\d+)(?![.,]?\d)", RegexOptions.CultureInvariant);

        /// <summary>
        /// The floor a level name stands for: the first whole number of the name ("Этаж 2", "02_Этаж",
        /// "План -1 этажа"); "B1"/"B2" and «Подвал» (with a number or none) are basements below zero; «Кровля»
        /// (Roof) is floor 100. int.MinValue when the name gives no floor.
        /// </summary>
        public int GetFloorIndex(string? levelName)
        {
            if (string.IsNullOrWhiteSpace(levelName))
            {
                return int.MinValue;
            }

            var name = levelName.Trim();
            if (Contains(name, "кровл") || Contains(name, "roof"))
            {
                return LevelStoreyHeightService.RoofFloorIndex;
            }

            var basement = Basement.Match(name);
            if (basement.Success && int.TryParse(basement.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var below))
            {
                return -below;
            }

            int? number = null;
            var match = WholeNumber.Match(name);
            // A number too long for int is no floor.
            if (match.Success && int.TryParse(match.Groups["digits"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var digits))
            {
                number = match.Groups["minus"].Success ? -digits : digits;
            }

            if (Contains(name, "подвал"))
            {
                return number.HasValue ? -Math.Abs(number.Value) : -1;
            }

            return number ?? int.MinValue;
        }

        /// <summary>
        /// One name per floor, whatever a model calls it: "План N этажа" for a floor, «Кровля» for the roof,
        /// otherwise the name trimmed with its runs of spaces made one; "" for none. A normalised name stays as
        /// it is, and GetFloorIndex reads the same floor from it.
        /// </summary>
        public string NormalizeLevelName(string? levelName)
        {
            if (string.IsNullOrWhiteSpace(levelName))
            {
                return string.Empty;
            }

            var floor = GetFloorIndex(levelName);
            if (floor == LevelStoreyHeightService.RoofFloorIndex)
            {
                return "Кровля";
            }

            return floor != int.MinValue
                ? "План " + floor.ToString(CultureInfo.InvariantCulture) + " этажа"
                : Regex.Replace(levelName.Trim(), @"\s+", " ");
        }

        private static bool Contains(string text, string word) =>
            text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
