using System.Collections.Generic;

namespace RalteVio.Model
{
    /// <summary>Контекст уровней здания модели для расчёта с подвалами и типовыми этажами.</summary>
    public class BuildingLevelContext
    {
        /// <summary>Число надземных этажей здания.</summary>
        public int BuildingFloorsCount { get; set; }

        /// <summary>Индекс последнего расчётного этажа.</summary>
        public int LastCalculationFloorIndex { get; set; }

        /// <summary>Нормализованное имя уровня (например, B2, Кровля).</summary>
        public string NormalizedLevelName { get; set; }

        /// <summary>Подвальный уровень (B1, B2 и т.д.).</summary>
        public bool IsBasementLevel { get; set; }

        /// <summary>
        /// -1 means the level is not a basement.
        /// </summary>
        public int BasementFloorIndex { get; set; } = -1;

        /// <summary>Первый надземный этаж здания.</summary>
        public int FirstFloorIndex { get; set; } = 1;

        public bool IsFirstFloor { get; set; }

        /// <summary>Последний надземный этаж здания.</summary>
        public bool IsLastFloor { get; set; }

        /// <summary>Имена уровней, которые пропускаем при расчёте.</summary>
        public HashSet<string> SkippedLevelNames { get; set; } = new HashSet<string>();

        /// <summary>Этаж входит в типовую группу.</summary>
        public bool IsTypicalFloorGroup { get; set; }

        /// <summary>Имя типовой группы.</summary>
        public string TypicalGroupName { get; set; }

        /// <summary>Множитель для типовых этажей.</summary>
        public int TypicalMultiplier { get; set; } = 1;

        /// <summary>
        /// Any floor index below `FirstFloorIndex` counts as basement. With the default of 1, that
        /// means index 0 and below. Null rooms are never basement, first floor or last floor.
        /// </summary>
        public bool IsBasementRoom(RoomDto room)
        {
            return room != null && room.FloorIndex < FirstFloorIndex;
        }

        public bool IsFirstFloorRoom(RoomDto room)
        {
            return room != null && room.FloorIndex == FirstFloorIndex;
        }

        /// <summary>
        /// Compares against `BuildingFloorsCount`, not `LastCalculationFloorIndex`.
        /// </summary>
        public bool IsLastBuildingFloor(RoomDto room)
        {
            return room != null && room.FloorIndex == BuildingFloorsCount;
        }
    }
}
