/*
 * Keeps a dialog's room exclusion choices and turns them into the set of excluded room element ids
 * and a settings object to save. Choices live in three case-insensitive string sets (by name, by
 * name and level, by single room), plus a building-use map. The Groups rows shown to the user are
 * rebuilt from the rooms whenever the grouping mode or filter changes. Every public operation
 * first runs CaptureCurrentSelections, which writes the rows' ticks and building uses back into
 * those sets, so choices made under one grouping survive a switch to another. A room counts as
 * excluded when any one of the three sets matches it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using System.ComponentModel;
using RalteVio.Model;

namespace RalteVio.UI
{
    public class RoomExclusionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// All grouping, counting and id lookups read from this list, which is built once in the
        /// constructor.
        /// </summary>
        private readonly List<RoomInfo> _rooms;
        /// <summary>
        /// The by-name set holds Normalize names, the pairs set holds PairKey strings and the
        /// instances set holds RoomInfo.BuildInstanceKey strings; all compare case-insensitively,
        /// so "Store" and "store" are one entry.
        /// </summary>
        private readonly HashSet<string> _excludedRoomTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _excludedPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _excludedInstances = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Building use per row GroupKey; a row with no entry here is shown as Housing.
        /// </summary>
        private readonly Dictionary<string, string> _buildingUseByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names ticked by SelectTypicalExclusions and seeded into the by-name set when no settings
        /// were saved.
        /// </summary>
        private static readonly string[] TypicalExclusions = new[]
        {
            "Кладовая", "Электрощитовая", "ИТП", "Тамбур-шлюз", "Общий коридор",
            "Инж. пом.", "Прихожая", "Лоджия", "Терраса", "Кухня-ниша", "Межквартирный коридор"
        };

        /// <summary>
        /// Any value other than the instance or name-and-level modes groups rows by name alone.
        /// </summary>
        private string _groupingMode;
        private string _filterText;

        public string GroupingMode
        {
            get { return _groupingMode; }
            set
            {
                // Skipping an unchanged value avoids a rebuild that would recreate every row.
                if (_groupingMode == value)
                {
                    return;
                }

                // Writes the old rows' ticks into the sets before the rows are thrown away and
                // rebuilt for the new mode.
                CaptureCurrentSelections();
                _groupingMode = value;
                RebuildGroups();
                OnPropertyChanged();
                // The three bool properties derive from the mode, so radio-button bindings must be
                // told they changed too.
                OnPropertyChanged("IsRoomNameGrouping");
                OnPropertyChanged("IsRoomNameLevelGrouping");
                OnPropertyChanged("IsRoomInstanceGrouping");
            }
        }

        public bool IsRoomNameGrouping
        {
            get { return GroupingMode == RoomExclusionGroupingModes.RoomName; }
            // Setting false is ignored, so only the radio button being checked switches the mode.
            set { if (value) GroupingMode = RoomExclusionGroupingModes.RoomName; }
        }

        public bool IsRoomNameLevelGrouping
        {
            get { return GroupingMode == RoomExclusionGroupingModes.RoomNameLevel; }
            set { if (value) GroupingMode = RoomExclusionGroupingModes.RoomNameLevel; }
        }

        public bool IsRoomInstanceGrouping
        {
            get { return GroupingMode == RoomExclusionGroupingModes.RoomInstance; }
            set { if (value) GroupingMode = RoomExclusionGroupingModes.RoomInstance; }
        }

        public string FilterText
        {
            get { return _filterText; }
            set
            {
                if (_filterText == value)
                {
                    return;
                }

                _filterText = value;
                // The filter only hides rows; ticks on hidden rows stay in the sets, because
                // capture reads only rows present in Groups.
                RebuildGroups();
                OnPropertyChanged();
            }
        }

        public int TotalRoomsCount
        {
            get { return _rooms.Count; }
        }

        public int ExcludedRoomsCount
        {
            // Recomputed over all rooms on each read, so it counts rooms hidden by the filter as
            // well.
            get { return GetExcludedRoomIds().Count; }
        }

        public ObservableCollection<RoomGroupItem> Groups { get; private set; }
            = new ObservableCollection<RoomGroupItem>();

        public RoomExclusionViewModel(IEnumerable<RoomInfo> rooms, RoomExclusionSettings settings)
        {
            // A null room sequence gives an empty dialog.
            _rooms = (rooms ?? Enumerable.Empty<RoomInfo>()).ToList();
            // Only a null settings object counts as nothing saved; a settings object with empty
            // lists keeps every choice cleared.
            bool nothingSaved = settings == null;
            settings = settings ?? new RoomExclusionSettings();
            // Null lists are treated as empty and blank entries are skipped; names are trimmed by
            // Normalize.
            foreach (string roomType in settings.ExcludedRoomTypes ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(roomType))
                {
                    _excludedRoomTypes.Add(Normalize(roomType));
                }
            }
            foreach (RoomTypeLevelPair pair in settings.ExcludedRoomTypeLevelPairs ?? new List<RoomTypeLevelPair>())
            {
                // A pair is kept only when both the room type and the level are non-blank.
                if (!string.IsNullOrWhiteSpace(pair?.RoomType) && !string.IsNullOrWhiteSpace(pair.LevelName))
                {
                    _excludedPairs.Add(PairKey(pair.RoomType, pair.LevelName));
                }
            }
            foreach (string key in settings.ExcludedRoomInstanceKeys ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    _excludedInstances.Add(key.Trim());
                }
            }
            foreach (RoomBuildingUseAssignment assignment in settings.BuildingUseAssignments ?? new List<RoomBuildingUseAssignment>())
            {
                if (!string.IsNullOrWhiteSpace(assignment?.Key))
                {
                    // A repeated key, compared case-insensitively after trimming, overwrites the
                    // earlier assignment.
                    _buildingUseByKey[assignment.Key.Trim()] = RoomBuildingUse.Normalize(assignment.BuildingUse);
                }
            }
            // Typical exclusions are seeded only when no settings were saved, so a saved selection
            // with everything cleared stays empty on the next load.
            if (nothingSaved)
            {
                foreach (string type in TypicalExclusions)
                {
                    _excludedRoomTypes.Add(Normalize(type));
                }
            }
            // A stored mode is used as is; a blank one falls back to grouping by name.
            _groupingMode = string.IsNullOrWhiteSpace(settings.GroupingMode)
                ? RoomExclusionGroupingModes.RoomName : settings.GroupingMode;
            // Builds the first rows; the capture at its start sees an empty Groups, so the loaded
            // sets are not changed.
            RebuildGroups();
        }

        /// <summary>
        /// Acts only on rows currently visible; in finer modes it ticks each visible row whose name
        /// matches, and the capture then records them as pair or instance entries.
        /// </summary>
        public void SelectTypicalExclusions()
        {
            foreach (RoomGroupItem group in Groups)
            {
                if (TypicalExclusions.Any(t => RoomTypeEquals(group.RoomType, t)))
                {
                    group.IsExcluded = true;
                }
            }
            CaptureCurrentSelections();
            OnPropertyChanged("ExcludedRoomsCount");
        }

        /// <summary>
        /// Only visible rows are unticked; rooms in rows hidden by the filter keep their exclusion.
        /// </summary>
        public void ClearAll()
        {
            foreach (RoomGroupItem group in Groups)
            {
                group.IsExcluded = false;
            }
            CaptureCurrentSelections();
            OnPropertyChanged("ExcludedRoomsCount");
        }

        public void SelectAll()
        {
            foreach (RoomGroupItem group in Groups)
            {
                group.IsExcluded = true;
            }
            CaptureCurrentSelections();
            OnPropertyChanged("ExcludedRoomsCount");
        }

        /// <summary>
        /// Example: a room named Store on level L2 is excluded if the by-name set holds "Store",
        /// the pairs set holds "Store||L2", or the instances set holds its instance key.
        /// </summary>
        public HashSet<ElementId> GetExcludedRoomIds()
        {
            CaptureCurrentSelections();
            HashSet<ElementId> ids = new HashSet<ElementId>();
            foreach (RoomInfo room in _rooms)
            {
                string roomKey = Normalize(room.Name);
                if (_excludedRoomTypes.Contains(roomKey) ||
                    _excludedPairs.Contains(PairKey(room.Name, room.LevelName)) ||
                    _excludedInstances.Contains(RoomInfo.BuildInstanceKey(
                        room.Number, room.Name, room.LevelName)))
                {
                    ids.Add(room.Id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Entries are sorted so the same choices always produce the same settings; pair keys are
        /// split back into RoomTypeLevelPair objects.
        /// </summary>
        public RoomExclusionSettings ToSettings()
        {
            CaptureCurrentSelections();
            return new RoomExclusionSettings
            {
                GroupingMode = GroupingMode,
                ExcludedRoomTypes = _excludedRoomTypes.OrderBy(x => x).ToList(),
                ExcludedRoomTypeLevelPairs = _excludedPairs.Select(ParsePairKey)
                    .Where(p => p != null)
                    .OrderBy(p => p.RoomType)
                    .ThenBy(p => p.LevelName)
                    .ToList(),
                ExcludedRoomInstanceKeys = _excludedInstances.OrderBy(x => x).ToList(),
                BuildingUseAssignments = _buildingUseByKey
                    .OrderBy(p => p.Key)
                    .Select(p => new RoomBuildingUseAssignment
                    {
                        Key = p.Key,
                        BuildingUse = p.Value
                    }).ToList()
            };
        }

        /// <summary>
        /// Captures first because Groups.Clear discards the rows and their ticks; grouping keys
        /// ignore case, so rows show the first room's spelling.
        /// </summary>
        private void RebuildGroups()
        {
            CaptureCurrentSelections();
            Groups.Clear();
            IEnumerable<IGrouping<string, RoomInfo>> grouped;

            if (GroupingMode == RoomExclusionGroupingModes.RoomInstance)
            {
                grouped = _rooms.GroupBy(
                    r => RoomInfo.BuildInstanceKey(r.Number, r.Name, r.LevelName),
                    StringComparer.OrdinalIgnoreCase);
            }
            else if (GroupingMode == RoomExclusionGroupingModes.RoomNameLevel)
            {
                grouped = _rooms.GroupBy(
                    r => PairKey(r.Name, r.LevelName),
                    StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                grouped = _rooms.GroupBy(
                    r => Normalize(r.Name),
                    StringComparer.OrdinalIgnoreCase);
            }

            // The filter is trimmed, so a filter of only spaces shows every row.
            string filter = (FilterText ?? string.Empty).Trim();
            foreach (IGrouping<string, RoomInfo> group in grouped)
            {
                AddGroupIfVisible(group.ToList(), filter);
            }
            OnPropertyChanged("ExcludedRoomsCount");
        }

        private void AddGroupIfVisible(List<RoomInfo> rooms, string filter)
        {
            if (rooms.Count == 0)
            {
                return;
            }

            // Level is set only in name-and-level mode and number and instance key only in
            // instance mode; these fields tell capture which set a row belongs to.
            string roomType = rooms[0].Name;
            string levelName = GroupingMode == RoomExclusionGroupingModes.RoomNameLevel
                ? rooms[0].LevelName : null;
            string roomNumber = GroupingMode == RoomExclusionGroupingModes.RoomInstance
                ? rooms[0].Number : null;
            string instanceKey = GroupingMode == RoomExclusionGroupingModes.RoomInstance
                ? RoomInfo.BuildInstanceKey(
                    rooms[0].Number, rooms[0].Name, rooms[0].LevelName)
                : null;

            // Case-insensitive substring match on the name, or on the number in instance mode; for
            // example filter "10" keeps room number "101" only when grouping by instance.
            if (!string.IsNullOrWhiteSpace(filter) &&
                roomType.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                (roomNumber ?? string.Empty)
                    .IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Level names are distinct and sorted, at most eight room numbers are listed in group
            // order, and totals are rounded to two places away from zero, so 0.125 becomes 0.13.
            var item = new RoomGroupItem
            {
                RoomType = roomType,
                LevelName = levelName,
                RoomNumber = roomNumber,
                InstanceKey = instanceKey,
                Count = rooms.Count,
                LevelNamesText = string.Join(", ", rooms
                    .Select(r => r.LevelName)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
                    .OrderBy(s => s)),
                ExampleNumbersText = string.Join(", ", rooms
                    .Select(r => r.Number)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Take(8)),
                TotalArea = Math.Round(rooms.Sum(r => r.Area), 2, MidpointRounding.AwayFromZero),
                TotalVolume = Math.Round(rooms.Sum(r => r.Volume), 2, MidpointRounding.AwayFromZero),
                Rooms = rooms.OrderBy(r => r.LevelName).ThenBy(r => r.Number).ToList()
            };
            item.BuildingUse = _buildingUseByKey.TryGetValue(item.GroupKey, out string buildingUse)
                ? buildingUse : RoomBuildingUse.Housing;
            // A by-name entry ticks the row in every mode, while pair and instance entries only
            // tick rows of their own mode.
            item.IsExcluded = _excludedRoomTypes.Contains(Normalize(roomType)) ||
                (!string.IsNullOrWhiteSpace(levelName) && _excludedPairs.Contains(PairKey(roomType, levelName))) ||
                (!string.IsNullOrWhiteSpace(instanceKey) && _excludedInstances.Contains(instanceKey));
            // Subscribed after the initial values are set, so seeding the row does not trigger a
            // capture; each later tick or building-use change is written into the sets at once.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == "IsExcluded" || args.PropertyName == "BuildingUse")
                {
                    CaptureCurrentSelections();
                    OnPropertyChanged("ExcludedRoomsCount");
                }
            };
            Groups.Add(item);
        }

        /// <summary>
        /// Runs before every read of the sets, so they always reflect the rows on screen.
        /// </summary>
        private void CaptureCurrentSelections()
        {
            foreach (RoomGroupItem group in Groups)
            {
                // Rows with a blank room type are stored under the placeholder name from
                // Normalize, which is the key unnamed rooms are looked up by.
                // The row shape decides which set is written: an instance key means per-room mode,
                // no level means by-name mode, otherwise by-name-and-level mode.
                if (!string.IsNullOrWhiteSpace(group.InstanceKey))
                {
                    Set(_excludedInstances, group.InstanceKey, group.IsExcluded);
                }
                else if (string.IsNullOrWhiteSpace(group.LevelName))
                {
                    Set(_excludedRoomTypes, Normalize(group.RoomType), group.IsExcluded);
                }
                else
                {
                    Set(_excludedPairs, PairKey(group.RoomType, group.LevelName), group.IsExcluded);
                }
                // An unticked row of a finer mode takes its name out of the by-name set too, which
                // would keep its rooms excluded; the name's other rooms stay excluded in this mode's set.
                string name = Normalize(group.RoomType);
                if (!group.IsExcluded && !string.IsNullOrWhiteSpace(group.InstanceKey ?? group.LevelName)
                    && _excludedRoomTypes.Remove(name))
                {
                    // Example: by-name holds Store, rooms are on L1 and L2, level mode, L1 row
                    // unticked: Store||L1 is removed, Store leaves the by-name set and Store||L2
                    // is added, so only the L2 room stays excluded.
                    foreach (RoomInfo room in _rooms.Where(r => RoomTypeEquals(Normalize(r.Name), name) && !group.Rooms.Contains(r)))
                    {
                        if (string.IsNullOrWhiteSpace(group.InstanceKey))
                        {
                            _excludedPairs.Add(PairKey(room.Name, room.LevelName));
                        }
                        else
                        {
                            _excludedInstances.Add(RoomInfo.BuildInstanceKey(room.Number, room.Name, room.LevelName));
                        }
                    }
                }
                // Saved under each row's GroupKey, so every grouping mode keeps its own
                // assignments.
                _buildingUseByKey[group.GroupKey] =
                    RoomBuildingUse.Normalize(group.BuildingUse);
            }
        }

        /// <summary>
        /// Adds the key when enabled and removes it otherwise; removing an absent key has no
        /// effect.
        /// </summary>
        private static void Set(HashSet<string> set, string key, bool enabled)
        {
            if (enabled)
            {
                set.Add(key);
            }
            else
            {
                set.Remove(key);
            }
        }

        /// <summary>
        /// Null is treated as empty and both sides are trimmed before a case-insensitive
        /// comparison.
        /// </summary>
        private static bool RoomTypeEquals(string a, string b)
        {
            return string.Equals(
                (a ?? string.Empty).Trim(),
                (b ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank or null names map to one placeholder so all unnamed rooms share a key; other names
        /// are only trimmed.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "<БЕЗ ИМЕНИ>" : value.Trim();
        }

        /// <summary>
        /// Example: PairKey(" Store ", "L1") gives "Store||L1"; a blank level becomes the
        /// placeholder.
        /// </summary>
        private static string PairKey(string roomType, string levelName)
        {
            return Normalize(roomType) + "||" + Normalize(levelName);
        }

        /// <summary>
        /// Inverse of PairKey; a key that does not split into exactly two parts yields null, which
        /// ToSettings drops.
        /// </summary>
        private static RoomTypeLevelPair ParsePairKey(string key)
        {
            string[] parts = (key ?? string.Empty).Split(new[] { "||" }, StringSplitOptions.None);
            return parts.Length == 2
                ? new RoomTypeLevelPair { RoomType = parts[0], LevelName = parts[1] }
                : null;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
