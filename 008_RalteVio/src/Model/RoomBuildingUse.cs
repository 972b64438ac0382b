/*
 * Maps free-text building use to Housing, Rental or Parking and decides a room's use. Resolve
 * checks explicit assignments first, then level and room-name keywords, then the commercial level
 * list, and falls back to Housing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    public static class RoomBuildingUse
    {
        public const string Housing = "Жилье";
        public const string Rental = "Аренда";
        public const string Parking = "Паркинг";

        public static readonly string[] All = { Housing, Rental, Parking };

        /// <summary>
        /// Case-insensitive synonyms map to Rental or Parking; anything else, null included,
        /// becomes Housing.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.Equals(value, Rental, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Коммерция", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Rental", StringComparison.OrdinalIgnoreCase))
                return Rental;
            if (string.Equals(value, Parking, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Подвал", StringComparison.OrdinalIgnoreCase))
                return Parking;
            return Housing;
        }

        /// <summary>
        /// Rental sorts first (0), Housing second (1), Parking last (2).
        /// </summary>
        public static int SortOrder(string value)
        {
            var normalized = Normalize(value);
            if (normalized == Rental) return 0;
            if (normalized == Housing) return 1;
            return 2;
        }

        public static string Resolve(
            string roomName,
            string levelName,
            string instanceKey,
            IReadOnlyList<RoomBuildingUseAssignment> assignments,
            IReadOnlyList<string> commercialLevelNames)
        {
            // Keys are trimmed and case-insensitive; with duplicate keys the last assignment wins,
            // and blank keys or null items are skipped.
            var byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in assignments ?? Array.Empty<RoomBuildingUseAssignment>())
            {
                if (string.IsNullOrWhiteSpace(item?.Key)) continue;
                byKey[item.Key.Trim()] = Normalize(item.BuildingUse);
            }

            // instanceKey is not trimmed, so surrounding spaces prevent a match.
            if (!string.IsNullOrWhiteSpace(instanceKey) && byKey.TryGetValue(instanceKey, out var direct))
                return direct;

            // Room "Office" on "Level 2" looks up "Office||Level 2", then "Office" alone; a blank
            // name uses the placeholder from NormalizeKey.
            var key = NormalizeKey(roomName) + "||" + NormalizeKey(levelName);
            if (byKey.TryGetValue(key, out var exact)) return exact;
            if (byKey.TryGetValue(NormalizeKey(roomName), out var byRoom)) return byRoom;

            // Substring match ignoring case, so any level name containing either word counts as
            // Parking.
            if (Contains(levelName, "паркинг")
                || Contains(levelName, "подвал")
                || Contains(roomName, "паркинг"))
                return Parking;

            // Needs the whole level name to match a list entry, ignoring case under the current
            // culture.
            if ((commercialLevelNames ?? new List<string>()).Contains(levelName, StringComparer.CurrentCultureIgnoreCase))
                return Rental;

            return Housing;
        }

        internal static string NormalizeKey(string value)
        {
            // Blank or null names share one placeholder key, so all unnamed rooms resolve alike.
            return string.IsNullOrWhiteSpace(value) ? "<БЕЗ ИМЕНИ>" : value.Trim();
        }

        private static bool Contains(string source, string token)
        {
            return (source ?? string.Empty).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// One stored mapping from a lookup key (instance key, room||level, or room name) to a building
    /// use string.
    /// </summary>
    [DataContract]
    public class RoomBuildingUseAssignment
    {
        [DataMember(Order = 1)]
        public string Key { get; set; }

        [DataMember(Order = 2)]
        public string BuildingUse { get; set; }
    }
}
