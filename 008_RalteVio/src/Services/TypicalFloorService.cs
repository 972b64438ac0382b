/*
 * Reads the model's levels from the bottom up in metres, and checks typical-floor groups against
 * the rooms on each floor. ValidateGroups compares floors by the names LevelNormalizationService
 * gives, in any letter case. It counts rooms per floor, then walks the active groups in order,
 * noting which group first claimed each floor. hasCritical is set for an empty group, a shared
 * floor, or a calculation floor outside its group. Room-count problems only add messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>The levels typical floors are grouped from, and the check of the groups before they are kept.</summary>
    public class TypicalFloorService
    {
        private readonly LevelNormalizationService _levelNormalizer = new LevelNormalizationService();

        /// <summary>The model's levels from the bottom up, elevations in metres.</summary>
        public List<LevelInfo> CollectLevels(Document document)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(level => level.Elevation)
                .Select(level => new LevelInfo { Name = level.Name, Elevation = RevitUnitService.ToMeters(level.Elevation) })
                .ToList();
        }

        /// <summary>
        /// Checks the active groups; levels are compared as one floor by their normalised names. Critical: a group
        /// without floors, a calculation floor outside its group, a floor in two groups. Warnings: a calculation
        /// floor without rooms, a floor of the group with another room count than the calculation floor.
        /// </summary>
        public List<string> ValidateGroups(TypicalFloorSettings settings, IEnumerable<RoomInfo> rooms, out bool hasCritical)
        {
            var messages = new List<string>();
            hasCritical = false;
            // Rooms whose level names normalise to the same text, in any letter case, are counted
            // as one floor.
            var roomsByFloor = (rooms ?? Enumerable.Empty<RoomInfo>())
                .GroupBy(room => _levelNormalizer.NormalizeLevelName(room.LevelName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // This map is shared across all groups, so the earlier group is the one named as the
            // other owner of a shared floor.
            var groupByFloor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var group in (settings?.Groups ?? new List<TypicalFloorGroup>()).Where(g => g.IsActive))
            {
                // Names that normalise alike within one group collapse to one entry that keeps the
                // first spelling, so listing a level twice in a group is not reported as shared.
                var floors = (group.LevelNames ?? new List<string>())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .GroupBy(name => _levelNormalizer.NormalizeLevelName(name), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                if (floors.Count == 0)
                {
                    messages.Add("Группа «" + group.Name + "»: не выбраны этажи.");
                    hasCritical = true;
                    // An empty group claims no floors and gets no room checks.
                    continue;
                }

                foreach (var floor in floors)
                {
                    if (groupByFloor.TryGetValue(floor.Key, out var other))
                    {
                        messages.Add("Этаж «" + floor.Value + "» входит в группы «" + other + "» и «" + group.Name + "».");
                        hasCritical = true;
                    }
                    else
                    {
                        // A shared floor stays with the group that claimed it first.
                        groupByFloor[floor.Key] = group.Name;
                    }
                }

                var calculationFloor = _levelNormalizer.NormalizeLevelName(group.CalculationLevelName);
                // Floors are claimed before this check, so a group whose calculation floor fails
                // still blocks later groups from its floors.
                if (!floors.ContainsKey(calculationFloor))
                {
                    messages.Add("Группа «" + group.Name + "»: расчётный этаж «" + group.CalculationLevelName + "» не входит в группу.");
                    hasCritical = true;
                    continue;
                }

                // A floor without rooms has no entry, so TryGetValue leaves 0 and it reads the
                // same as an empty floor.
                roomsByFloor.TryGetValue(calculationFloor, out var calculationRooms);
                if (calculationRooms == 0)
                {
                    messages.Add("Группа «" + group.Name + "»: на расчётном этаже «" + group.CalculationLevelName + "» нет помещений.");
                    // This is only a warning: hasCritical is left as it was.
                    continue;
                }

                foreach (var floor in floors.Where(f => !string.Equals(f.Key, calculationFloor, StringComparison.OrdinalIgnoreCase)))
                {
                    roomsByFloor.TryGetValue(floor.Key, out var count);
                    // For example, with 12 rooms on the calculation floor, a floor with 10 rooms,
                    // or with no rooms (0), gets a message.
                    if (count != calculationRooms)
                        messages.Add("Группа «" + group.Name + "»: на этаже «" + floor.Value + "» помещений " + count +
                                     ", на расчётном — " + calculationRooms + ".");
                }
            }

            return messages;
        }
    }
}
