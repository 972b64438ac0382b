/*
 * A modal editor that builds one typical-floor group from a checklist of levels. The constructor
 * turns the given levels into choices, pre-checks those named in an optional source group, and
 * hooks each choice's change event so the selected-level count stays live. Ok_Click checks the
 * selection and the calculation level, then builds ResultGroup with the source's Id or a new one.
 * ResultGroup is set only on the path that closes the dialog with true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using RalteVio.Model;

namespace RalteVio.UI;

public partial class TypicalFloorGroupEditorWindow : Window
{
    private readonly List<LevelChoice> _choices;
    private readonly Guid _id;
    public TypicalFloorGroup ResultGroup { get; private set; } = null!;

    public TypicalFloorGroupEditorWindow(IEnumerable<LevelInfo> levels, TypicalFloorGroup? source = null)
    {
        InitializeComponent();
        // Editing keeps the source group's Id, while a new group gets a fresh Guid.
        _id = source?.Id ?? Guid.NewGuid();
        // The set ignores case, so a stored "level 1" still pre-checks a level named "Level 1".
        // Source names that match no current level are dropped, because choices come only from
        // levels.
        var selected = new HashSet<string>(source?.LevelNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        _choices = levels.Select(l => new LevelChoice { Name = l.Name, IsSelected = selected.Contains(l.Name) }).ToList();
        foreach (var choice in _choices)
        {
            // Every change to any checkbox recomputes the multiplier shown.
            choice.PropertyChanged += (_, _) => UpdateMultiplier();
        }

        LevelsList.ItemsSource = _choices;
        // Both lists share the same LevelChoice objects, so any level can be picked as the
        // calculation level whether checked or not. Ok_Click enforces that it is checked.
        CalculationLevelBox.ItemsSource = _choices;
        // Falls back to the first level when the source names no calculation level or names one
        // that is absent. It stays null when levels is empty.
        CalculationLevelBox.SelectedItem = _choices.FirstOrDefault(c => string.Equals(c.Name, source?.CalculationLevelName, StringComparison.OrdinalIgnoreCase)) ?? _choices.FirstOrDefault();
        NameBox.Text = source?.Name ?? string.Empty;
        ActiveBox.IsChecked = source?.IsActive ?? true;
        UpdateMultiplier();
    }

    private void AutoName_Click(object sender, RoutedEventArgs e) => NameBox.Text = TypicalFloorsViewModel.AutoName(SelectedLevelNames());

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var names = SelectedLevelNames();
        var calcLevel = (CalculationLevelBox.SelectedItem as LevelChoice)?.Name;
        if (names.Count == 0)
        {
            MessageBox.Show(this, "В группе должен быть минимум один этаж.", "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Rejects a calculation level that is missing or not among the checked names. The
        // comparison ignores case.
        if (string.IsNullOrWhiteSpace(calcLevel) || !names.Any(l => string.Equals(l, calcLevel, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Расчётный этаж обязательно должен входить в выбранные этажи группы.", "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A single level is allowed: this message is informational and the save goes on.
        if (names.Count == 1)
        {
            MessageBox.Show(this, "В группе выбран один этаж — такая группировка обычно не имеет смысла.", "ZALLAVEL BIM", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Multiplier is the count of checked levels, so three checked levels give 3. A blank name
        // falls back to AutoName over the same names.
        ResultGroup = new TypicalFloorGroup
        {
            Id = _id,
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? TypicalFloorsViewModel.AutoName(names) : NameBox.Text.Trim(),
            CalculationLevelName = calcLevel,
            LevelNames = names,
            IsActive = ActiveBox.IsChecked == true,
            Multiplier = names.Count
        };
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void UpdateMultiplier()
    {
        // Skips the update while MultiplierText is not set.
        if (MultiplierText != null)
        {
            MultiplierText.Text = SelectedLevelNames().Count.ToString();
        }
    }

    /// <summary>
    /// Names come in level-list order, not click order, and AutoName takes its first and last from
    /// this order.
    /// </summary>
    private List<string> SelectedLevelNames() => _choices.Where(c => c.IsSelected).Select(c => c.Name).ToList();

    private class LevelChoice : INotifyPropertyChanged
    {
        private bool _isSelected;
        public string Name { get; set; } = string.Empty;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises PropertyChanged on every assignment, even when the value is unchanged.
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
