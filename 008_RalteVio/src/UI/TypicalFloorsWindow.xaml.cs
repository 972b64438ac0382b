/*
 * A dialog that edits the saved typical-floor groups through TypicalFloorsViewModel. It loads
 * settings through the settings service and opens the group editor to create or change a group. It
 * saves only when validation reports nothing critical, then sets ResultSettings and closes with
 * true.
 */
using System.Windows;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI;

public partial class TypicalFloorsWindow : Window
{
    private readonly TypicalFloorSettingsService _settingsService;
    private readonly TypicalFloorsViewModel _viewModel;
    public TypicalFloorSettings ResultSettings { get; private set; } = null!;

    public TypicalFloorsWindow(System.Collections.Generic.IEnumerable<LevelInfo> levels, System.Collections.Generic.IEnumerable<RoomInfo> rooms, TypicalFloorSettingsService settingsService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        // Settings are loaded once here. Edits stay in the view model until OK saves them.
        _viewModel = new TypicalFloorsViewModel(levels, _settingsService.Load(), rooms);
        DataContext = _viewModel;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // With no source group, the editor starts with nothing checked and makes a new Id.
        var editor = new TypicalFloorGroupEditorWindow(_viewModel.Levels) { Owner = this };
        // Only a true dialog result applies the editor's ResultGroup.
        if (RevitDialog.Show(editor, this) == true)
        {
            _viewModel.AddGroup(editor.ResultGroup);
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedGroup == null) return;
        // Passes a clone so that a cancelled edit leaves the listed group unchanged.
        var editor = new TypicalFloorGroupEditorWindow(_viewModel.Levels, TypicalFloorsViewModel.Clone(_viewModel.SelectedGroup)) { Owner = this };
        if (RevitDialog.Show(editor, this) == true)
        {
            _viewModel.ReplaceSelected(editor.ResultGroup);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => _viewModel.DeleteSelected();

    private void Validate_Click(object sender, RoutedEventArgs e)
    {
        var text = _viewModel.ValidateGroups(out var hasCritical);
        MessageBox.Show(this, text, hasCritical ? "Проверка групп — есть критичные ошибки" : "Проверка групп", MessageBoxButton.OK, hasCritical ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // OK runs validation again. Critical errors block saving and keep the window open.
        // Otherwise it saves without showing the messages.
        var text = _viewModel.ValidateGroups(out var hasCritical);
        if (hasCritical)
        {
            MessageBox.Show(this, text, "Типовые этажи — критичные ошибки", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The settings are saved before DialogResult closes the window.
        ResultSettings = _viewModel.ToSettings();
        _settingsService.Save(ResultSettings);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
