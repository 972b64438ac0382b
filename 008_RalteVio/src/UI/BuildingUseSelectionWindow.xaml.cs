/*
 * Builds one row per level, with the residential and commercial flags preset from the given name
 * lists, and offers HeatLossScenario.All as the scenarios. The result properties are set only on
 * OK: the chosen scenario and the names of the levels that carry each flag. A level may carry both
 * flags. Cancel leaves both level lists empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RalteVio.Model;

namespace RalteVio.UI;

/// <summary>The building's use (scenario) and which of its levels hold housing and which rental space.</summary>
public partial class BuildingUseSelectionWindow : Window
{
    private readonly List<BuildingLevelRow> _rows;

    public string BuildingUseType { get; private set; }
    public List<string> ResidentialLevels { get; private set; } = new List<string>();
    public List<string> CommercialLevels { get; private set; } = new List<string>();

    public BuildingUseSelectionWindow(IEnumerable<LevelInfo> levels, string scenario,
        IEnumerable<string> residentialLevels, IEnumerable<string> commercialLevels)
    {
        InitializeComponent();
        // Names are matched case-insensitively, so "level 1" in a list ticks a level named "Level
        // 1", while the results keep the level's own spelling.
        var residential = new HashSet<string>(residentialLevels, StringComparer.OrdinalIgnoreCase);
        var commercial = new HashSet<string>(commercialLevels, StringComparer.OrdinalIgnoreCase);
        _rows = levels
            .Select(level => new BuildingLevelRow
            {
                Name = level.Name,
                Residential = residential.Contains(level.Name),
                Commercial = commercial.Contains(level.Name)
            })
            .ToList();
        // The grid edits these row objects in place, and Ok_Click reads the flags back from them.
        LevelsGrid.ItemsSource = _rows;
        ScenarioBox.ItemsSource = HeatLossScenario.All;
        // An unknown scenario shows the residential one.
        ScenarioBox.SelectedItem = HeatLossScenario.All.Contains(scenario) ? scenario : HeatLossScenario.Housing;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the housing scenario if no item is selected.
        BuildingUseType = ScenarioBox.SelectedItem as string ?? HeatLossScenario.Housing;
        // Names come out in the order of the levels passed in, not in the order of the preset
        // lists.
        ResidentialLevels = _rows.Where(row => row.Residential).Select(row => row.Name).ToList();
        CommercialLevels = _rows.Where(row => row.Commercial).Select(row => row.Name).ToList();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
