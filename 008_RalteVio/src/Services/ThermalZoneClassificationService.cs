using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Thermal zone classes of the calculation rooms: Heated rooms are calculated; a staircase is heated over all
    /// floors (StaircaseAllFloors); loggias, balconies and cold rooms are Cold, an unheated zone outside the
    /// heated rooms; excluded rooms are Ignore.
    /// </summary>
    public class ThermalZoneClassificationService
    {
        private const string Heated = "Heated";
        internal const string Cold = "Cold";
        internal const string Ignore = "Ignore";
        private const string StaircaseAllFloors = "StaircaseAllFloors";

        private static readonly string[] ColdRoomWords = { "Лоджия", "Лодж.", "Балкон", "Холод" };
        private static readonly LevelNormalizationService LevelNormalizer = new LevelNormalizationService();

        /// <summary>One row per room, its class from its name, or the class saved for it by hand.</summary>
        public List<ThermalZoneRoomRow> CreateRows(IEnumerable<Room> rooms, ICollection<ElementId> excludedRoomIds, ThermalZoneSettings settings)
        {
            var saved = settings?.ClassByRoomKey ?? new Dictionary<string, string>();
            var rows = new List<ThermalZoneRoomRow>();
            foreach (var room in rooms ?? Enumerable.Empty<Room>())
            {
                var name = RoomTypeNameService.GetRoomType(room);
                var level = LevelNormalizer.NormalizeLevelName(room.Level?.Name);
                var row = new ThermalZoneRoomRow
                {
                    RoomId = room.Id,
                    Key = RoomInfo.BuildInstanceKey(room.Number, name, level),
                    Number = room.Number ?? string.Empty,
                    Name = name,
                    LevelName = level,
                    AutoClass = AutoClass(name, excludedRoomIds != null && excludedRoomIds.Contains(room.Id))
                };
                row.FinalClass = saved.TryGetValue(row.Key, out var manual) && !string.IsNullOrWhiteSpace(manual) ? manual : row.AutoClass;
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>Only the classes that differ from the automatic ones are kept.</summary>
        public ThermalZoneSettings ToSettings(IEnumerable<ThermalZoneRoomRow> rows)
        {
            var settings = new ThermalZoneSettings();
            foreach (var row in rows ?? Enumerable.Empty<ThermalZoneRoomRow>())
            {
                var final = Final(row);
                if (!string.IsNullOrWhiteSpace(row.Key) && !string.Equals(final, row.AutoClass, StringComparison.OrdinalIgnoreCase))
                    settings.ClassByRoomKey[row.Key] = final;
            }

            return settings;
        }

        public Dictionary<ElementId, string> ToClassByRoomId(IEnumerable<ThermalZoneRoomRow> rows)
        {
            var result = new Dictionary<ElementId, string>();
            foreach (var row in rows ?? Enumerable.Empty<ThermalZoneRoomRow>())
            {
                if (row.RoomId != null)
                    result[row.RoomId] = Final(row);
            }

            return result;
        }

        private static string AutoClass(string roomName, bool excluded)
        {
            if (excluded) return Ignore;
            if (ColdRoomWords.Any(word => roomName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)) return Cold;
            if (DefaultSettingsFactory.IsStaircase(roomName)) return StaircaseAllFloors;
            return Heated;
        }

        /// <summary>A blank class typed in the grid falls back to the automatic one.</summary>
        private static string Final(ThermalZoneRoomRow row) =>
            string.IsNullOrWhiteSpace(row.FinalClass) ? row.AutoClass : row.FinalClass.Trim();
    }
}
