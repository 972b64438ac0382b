using System;
using System.Collections.Generic;
using System.Linq;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Defaults of the heat-loss calculation: construction K values, design room temperatures, which rooms
    /// take infiltration and household gains, and the room kinds the rules name (kitchen, staircase, ПУИ).
    /// Room names are matched by fragment, ignoring case.
    /// </summary>
    public static class DefaultSettingsFactory
    {
        /// <summary>
        /// K = 1/R₀, W/(m²·°C). НС1, ОК, ПЕР, ПОКР: the required R₀ of СП 50.13330.2012 table 3 (residential
        /// buildings) at ГСОП 4000 °C·day: walls 2.8, windows 0.45, floors over unheated basements 3.7,
        /// coverings 4.2. НД: an entrance door takes at least 0.6 of the walls' sanitary R₀ (СП 50.13330.2012),
        /// 0.6 · (20 − (−20.1)) / (4.0 · 8.7) = 0.69. ПОЛ 4: a floor on ground in zone IV, R = 14.2
        /// (СНиП 2.04.05-91* прил. 9).
        /// </summary>
        private static readonly (string Code, string Description, double K)[] Constructions =
        {
            (EnvelopeClassifier.OuterWallCode, "Наружная стена", 0.36),
            (EnvelopeClassifier.WindowCode, "Окно", 2.22),
            (EnvelopeClassifier.ExteriorDoorCode, "Наружная дверь", 1.45),
            (EnvelopeClassifier.FloorCode, "Перекрытие над подвалом", 0.27),
            (EnvelopeClassifier.GroundFloorCode, "Пол по грунту, зона IV", 0.07),
            (EnvelopeClassifier.RoofCode, "Покрытие", 0.24)
        };

        /// <summary>
        /// Design inside temperatures, °C: the lower optimal values of ГОСТ 30494-2011 table 1 (cold season):
        /// living room 20, kitchen and toilet 19, bathroom and combined bathroom 24, corridor 18, vestibule and
        /// staircase 16, storerooms 16 (ПУИ as a storeroom); a parking 5 (СП 113.13330.2016). The first name a
        /// room's name contains gives its temperature.
        /// </summary>
        private static readonly (string Name, double Temperature)[] Temperatures =
        {
            ("Жилая комната", 20), ("Кухня", 19), ("Ванная", 24), ("Санузел", 24), ("С/у", 24), ("Туалет", 19),
            ("Уборная", 19), ("Коридор", 18), ("Холл", 18), ("Прихожая", 18), ("Вестибюль", 16), ("Тамбур", 16),
            ("Лестничная клетка", 16), ("Кладовая", 16), ("ПУИ", 16), ("Паркинг", 5)
        };

        /// <summary>Wet rooms, passages and storerooms: no windows of their own, so no infiltration or household gains.</summary>
        private static readonly string[] ServiceRoomWords =
        {
            "ванн", "душ", "санузел", "с/у", "туалет", "уборная", "коридор", "холл", "прихож", "вестибюл", "тамбур",
            "кладов", "гардероб"
        };

        /// <summary>Fresh rows on each call, so the settings window can change their K.</summary>
        public static List<ConstructionKRow> ConstructionRows()
        {
            return Constructions
                .Select(c => new ConstructionKRow { Code = c.Code, Description = c.Description, K = c.K })
                .ToList();
        }

        public static Dictionary<string, double> ConstructionKValues()
        {
            return Constructions.ToDictionary(c => c.Code, c => c.K, StringComparer.OrdinalIgnoreCase);
        }

        public static Dictionary<string, double> RoomTemperatures()
        {
            return Temperatures.ToDictionary(t => t.Name, t => t.Temperature, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Staircases and ПУИ 16 °C, else the first table name the room's name contains, else 20 °C (a living room).</summary>
        public static double DefaultTemperatureFor(string roomName)
        {
            if (IsStaircase(roomName) || IsPui(roomName))
                return 16;
            foreach (var (name, temperature) in Temperatures)
            {
                if (Contains(roomName, name))
                    return temperature;
            }

            return 20;
        }

        public static bool IsKitchen(string roomName) => Contains(roomName, "кухн");

        public static bool IsStaircase(string roomName) => Contains(roomName, "лестн");

        /// <summary>ПУИ: помещение уборочного инвентаря.</summary>
        public static bool IsPui(string roomName) => Contains(roomName, "ПУИ") || Contains(roomName, "уборочн");

        /// <summary>Rooms with windows: infiltration is counted for all but service rooms, staircases and ПУИ.</summary>
        public static bool UseInfiltrationByDefault(string roomName) =>
            !IsStaircase(roomName) && !IsPui(roomName) && !ServiceRoomWords.Any(word => Contains(roomName, word));

        /// <summary>
        /// Household gains (10 W/m², СНиП 2.04.05-91* прил. 10) are for dwellings: the rooms that take
        /// infiltration, but a parking.
        /// </summary>
        public static bool UseInternalGainsByDefault(string roomName) =>
            UseInfiltrationByDefault(roomName) && !Contains(roomName, "паркинг");

        private static bool Contains(string text, string word) =>
            (text ?? string.Empty).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
