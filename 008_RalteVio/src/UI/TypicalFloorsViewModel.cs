/*
 * A view model for the typical-floors window that holds the levels, the editable groups and the
 * current selection. Each group added through the constructor, AddGroup or ReplaceSelected first
 * passes through EnsureGroup. EnsureGroup fills in a missing Id, LevelNames and Name and derives
 * Multiplier. After each such change RefreshLevelMarks flags the levels that belong to an active
 * group. ToSettings hands out copies, so saving and validation never share lists with the groups
 * being edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI;

public class TypicalFloorsViewModel : INotifyPropertyChanged
{
    private readonly List<RoomInfo> _rooms;
    private TypicalFloorGroup? _selectedGroup;
    public ObservableCollection<LevelInfo> Levels { get; } = new();
    public ObservableCollection<TypicalFloorGroup> Groups { get; } = new();

    public TypicalFloorGroup? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            _selectedGroup = value;
            OnPropertyChanged(nameof(SelectedGroup));
        }
    }

    public TypicalFloorsViewModel(IEnumerable<LevelInfo> levels, TypicalFloorSettings settings, IEnumerable<RoomInfo> rooms)
    {
        // A null rooms, levels or settings argument is treated as empty.
        _rooms = (rooms ?? Enumerable.Empty<RoomInfo>()).ToList();
        foreach (var level in levels ?? Enumerable.Empty<LevelInfo>()) Levels.Add(level);
        // Stored groups are normalized in place before they are shown.
        foreach (var group in settings?.Groups ?? new List<TypicalFloorGroup>())
        {
            EnsureGroup(group);
            Groups.Add(group);
        }

        RefreshLevelMarks();
    }

    public TypicalFloorSettings ToSettings() => new() { Groups = Groups.Select(Clone).ToList() };
    public void AddGroup(TypicalFloorGroup group)
    {
        EnsureGroup(group);
        Groups.Add(group);
        SelectedGroup = group;
        RefreshLevelMarks();
    }

    public void ReplaceSelected(TypicalFloorGroup group)
    {
        if (SelectedGroup == null) return;
        var index = Groups.IndexOf(SelectedGroup);
        // Does nothing when nothing is selected or when the selected group is not found in Groups.
        if (index < 0) return;
        EnsureGroup(group);
        Groups[index] = group;
        SelectedGroup = group;
        RefreshLevelMarks();
    }

    public void DeleteSelected()
    {
        if (SelectedGroup == null) return;
        Groups.Remove(SelectedGroup);
        // After a delete, the selection moves to the first remaining group, or to null if none
        // remain.
        SelectedGroup = Groups.FirstOrDefault();
        RefreshLevelMarks();
    }

    public string ValidateGroups(out bool hasCritical)
    {
        // Validates copies of the groups against the room list captured at construction. The
        // service sets hasCritical.
        var messages = new TypicalFloorService().ValidateGroups(ToSettings(), _rooms, out hasCritical);
        return string.Join(Environment.NewLine, messages);
    }

    public void RefreshLevelMarks()
    {
        // Only active groups count, so a level that appears only in inactive groups is left
        // unmarked. Name matching ignores case.
        var active = new HashSet<string>(Groups.Where(g => g.IsActive).SelectMany(g => g.LevelNames ?? new List<string>()), StringComparer.OrdinalIgnoreCase);
        foreach (var level in Levels)
        {
            level.IsInActiveGroup = active.Contains(level.Name);
        }
        // Notifies both collection properties after the flags change so bindings re-read them.
        OnPropertyChanged(nameof(Levels));
        OnPropertyChanged(nameof(Groups));
    }

    public static TypicalFloorGroup Clone(TypicalFloorGroup source) => new()
    {
        Id = source.Id == Guid.Empty ? Guid.NewGuid() : source.Id,
        Name = source.Name,
        CalculationLevelName = source.CalculationLevelName,
        IsActive = source.IsActive,
        Multiplier = source.Multiplier,
        LevelNames = new List<string>(source.LevelNames ?? new List<string>())
    };

    private static void EnsureGroup(TypicalFloorGroup group)
    {
        if (group.Id == Guid.Empty) group.Id = Guid.NewGuid();
        group.LevelNames = group.LevelNames ?? new List<string>();
        // With levels present, Multiplier equals their count. With no levels, the stored value is
        // kept but raised to at least 1, so 0 becomes 1.
        group.Multiplier = group.LevelNames.Count > 0 ? group.LevelNames.Count : Math.Max(1, group.Multiplier);
        if (string.IsNullOrWhiteSpace(group.Name)) group.Name = AutoName(group.LevelNames);
    }

    public static string AutoName(IEnumerable<string> levels)
    {
        var list = (levels ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (list.Count == 0) return "Типовой этаж";
        if (list.Count == 1) return list[0];
        var first = ExtractFirstNumber(list.First());
        var last = ExtractFirstNumber(list.Last());
        // For example, "Level 2" and "Level 5" give 2 and 5, producing "План 2-5 этажи". If either
        // name yields no number, the raw first and last names are joined with " - ".
        return first != int.MinValue && last != int.MinValue ? $"План {first}-{last} этажи" : $"{list.First()} - {list.Last()}";
    }

    private static int ExtractFirstNumber(string value)
    {
        // Joins every digit and hyphen in the whole string, so "Level -1" gives -1, "Level 10 B2"
        // gives 102, and "1-2" fails to parse. int.MinValue marks "no number".
        var digits = new string((value ?? string.Empty).Where(c => char.IsDigit(c) || c == '-').ToArray());
        return int.TryParse(digits, out var number) ? number : int.MinValue;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
