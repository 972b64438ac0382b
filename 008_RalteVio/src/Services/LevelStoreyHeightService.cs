/*
 * Computes storey heights in metres from Revit level elevations. Levels are collected sorted by
 * elevation and reduced to one level per floor index parsed from the level name. Each index gets
 * the elevation difference to the next higher index, and the roof index and the topmost index get
 * 0. Every public method rebuilds this map from the document, so calling HeightsByLevelId once and
 * passing the result to the dictionary overload of HeightM avoids repeated collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalteVio.Services
{
    /// <summary>
    /// Колонка «высота» (м) для выбранного уровня — расстояние до следующего этажа
    /// по отметке уровня. Для Кровля — 0.
    /// </summary>
    public static class LevelStoreyHeightService
    {
        public const int RoofFloorIndex = 100;
        /// <summary>
        /// Shared normalizer; a GetFloorIndex result of int.MinValue marks a level name with no
        /// floor index, and such levels are skipped everywhere.
        /// </summary>
        private static readonly LevelNormalizationService LevelNormalizer = new LevelNormalizationService();

        /// <summary>
        /// Высота по разности отметок уровня и следующего этажа.
        /// Нормы выбранного типа здания не подставляются.
        /// </summary>
        public static Dictionary<ElementId, double> HeightsByLevelId(Document document)
        {
            var result = new Dictionary<ElementId, double>();
            if (document == null)
                return result;

            var allLevels = CollectLevels(document);
            // Heights are computed once per index, then each level takes the height of its index,
            // so two levels parsed to the same floor share the height measured from the lower of
            // them.
            var byFloorIndex = BuildHeightByFloorIndex(allLevels, out _);
            foreach (var level in allLevels)
            {
                int floorIndex = LevelNormalizer.GetFloorIndex(level.Name);
                if (floorIndex == int.MinValue)
                    continue;
                if (byFloorIndex.TryGetValue(floorIndex, out double h))
                    result[level.Id] = h;
            }

            return result;
        }

        public static double HeightM(Level level, IReadOnlyDictionary<ElementId, double> heightsByLevelId)
        {
            if (level == null || heightsByLevelId == null)
                return 0;
            // Zero or near-zero heights (top floor, roof, coincident elevations) are reported as
            // 0, the same as a missing entry.
            if (heightsByLevelId.TryGetValue(level.Id, out double h) && h > 0.0001)
                return h;
            return 0;
        }

        public static double HeightM(Document document, Level level)
        {
            // Rebuilds the whole map for a single level; callers looping over many levels should
            // build it once with HeightsByLevelId.
            return HeightM(level, HeightsByLevelId(document));
        }

        /// <summary>
        /// Высота этажа по его индексу.
        /// Индекс 100 (кровля) — 0; иначе по карте высот (Δ отметок).
        /// </summary>
        public static double HeightMForFloorIndex(Document document, int floorIndex)
        {
            if (document == null || floorIndex == int.MinValue)
                return 0;
            // Returns before collecting levels, since the map would give the roof 0 anyway.
            if (floorIndex == RoofFloorIndex)
                return 0;

            var byFloorIndex = BuildHeightByFloorIndex(CollectLevels(document), out _);
            if (byFloorIndex.TryGetValue(floorIndex, out double h) && h > 0.0001)
                return h;
            return 0;
        }

        public static string DescribeHeightPair(Document document, int floorIndex)
        {
            if (document == null || floorIndex == int.MinValue || floorIndex == RoofFloorIndex)
                return string.Empty;

            BuildHeightByFloorIndex(CollectLevels(document), out var levelByIndex);
            if (!levelByIndex.TryGetValue(floorIndex, out var current))
                return string.Empty;

            // The next storey is the nearest larger floor index, not the next level by elevation,
            // and it may be the roof index; for example, indices 1, 2 and 100 pair floor 2 with
            // the roof.
            var next = levelByIndex.Where(kv => kv.Key > floorIndex)
                .OrderBy(kv => kv.Key)
                .Select(kv => kv.Value)
                .FirstOrDefault();
            if (next == null)
                return string.Empty;

            // The delta is rounded to 0.01 m as in the height map, and the elevations to 0.001 m,
            // e.g. «1»(0.000) → «2»(3.300) = 3.30.
            double delta = Math.Round(
                RevitUnitService.ToMeters(next.Elevation - current.Elevation),
                2,
                MidpointRounding.AwayFromZero);
            string curName = current.Name ?? string.Empty;
            string nextName = next.Name ?? string.Empty;
            double curElevM = Math.Round(RevitUnitService.ToMeters(current.Elevation), 3, MidpointRounding.AwayFromZero);
            double nextElevM = Math.Round(RevitUnitService.ToMeters(next.Elevation), 3, MidpointRounding.AwayFromZero);
            return $"НС высота: «{curName}»({curElevM:0.000}) → «{nextName}»({nextElevM:0.000}) = {delta:0.00}";
        }

        private static List<Level> CollectLevels(Document document)
        {
            if (document == null)
                return new List<Level>();

            return new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
        }

        private static Dictionary<int, double> BuildHeightByFloorIndex(
            IReadOnlyList<Level> allLevels,
            out Dictionary<int, Level> levelByFloorIndex)
        {
            levelByFloorIndex = SelectLevelsByFloorIndex(allLevels);
            var result = new Dictionary<int, double>();
            if (levelByFloorIndex.Count == 0)
                return result;

            // Pairing follows ascending floor index, so heights follow the name numbering even
            // where elevations disagree; a resulting negative delta is clamped to 0 below.
            var indices = levelByFloorIndex.Keys.OrderBy(i => i).ToList();
            for (int p = 0; p < indices.Count; p++)
            {
                int floorIndex = indices[p];
                if (floorIndex == RoofFloorIndex)
                {
                    result[floorIndex] = 0;
                    continue;
                }

                int? nextIdx = null;
                // Only the immediately following index is taken, so a gap such as indices 1 and 3
                // pairs floor 1 with floor 3.
                for (int k = p + 1; k < indices.Count; k++)
                {
                    nextIdx = indices[k];
                    break;
                }

                if (nextIdx == null)
                {
                    result[floorIndex] = 0;
                    continue;
                }

                var upper = levelByFloorIndex[floorIndex];
                var lower = levelByFloorIndex[nextIdx.Value];
                // Next level's elevation minus this one's, e.g. index 1 at 0 m and index 2 at 3.3
                // m give 3.30 for index 1, while index 2, if last, gets 0.
                double delta = Math.Round(
                    RevitUnitService.ToMeters(lower.Elevation - upper.Elevation),
                    2,
                    MidpointRounding.AwayFromZero);
                double heightM = delta > 0.0001 ? delta : 0.0;
                result[floorIndex] = heightM;
            }

            return result;
        }

        /// <summary>При совпадении числового этажа — берём уровень с меньшей отметкой.</summary>
        private static Dictionary<int, Level> SelectLevelsByFloorIndex(IReadOnlyList<Level> allLevels)
        {
            var byFloorIndex = new Dictionary<int, Level>();
            // A null list yields an empty map.
            foreach (var level in allLevels ?? Array.Empty<Level>())
            {
                int floorIndex = LevelNormalizer.GetFloorIndex(level.Name);
                if (floorIndex == int.MinValue)
                    continue;
                if (!byFloorIndex.TryGetValue(floorIndex, out var existing))
                {
                    byFloorIndex[floorIndex] = level;
                    continue;
                }

                // The comparison is strict, so on equal elevations the level met first in the
                // input keeps the index.
                if (level.Elevation < existing.Elevation)
                    byFloorIndex[floorIndex] = level;
            }

            return byFloorIndex;
        }
    }
}
