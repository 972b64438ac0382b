/*
 * Builds in code a window that shows a Revit Server folder tree and lets the user tick one or more
 * models. The root level is fetched when the window loads. Each folder fetches its children only
 * on its first expansion, by swapping out a shared placeholder child. Ticked models live in
 * _checkedModels, keyed by pipe path, so ticks survive a Refresh that rebuilds the tree. After OK
 * sets DialogResult, callers read SelectedRsnPaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WorksetReleaser.Launcher.Services;

namespace WorksetReleaser.Launcher;

/// <summary>Дерево Revit Server — выбор одной или нескольких моделей.</summary>
public class BrowseModelDialog : Window
{
    /// <summary>
    /// A single sentinel object added as the only child of an unloaded folder, so the expander
    /// arrow appears; OnFolderExpanded compares against it by reference to detect the first
    /// expansion.
    /// </summary>
    private static readonly object Placeholder = new();
    private readonly RevitServerClient _client;
    internal TreeView tree;
    internal TextBlock lblSelected;
    internal TextBlock lblOverlay;
    internal Button btnRefresh;
    internal Button btnOk;
    /// <summary>
    /// Keyed by PipePath, so a model ticked again or recreated after Refresh keeps one entry. Its
    /// count drives the OK button and the footer label.
    /// </summary>
    private readonly Dictionary<string, ModelPick> _checkedModels = new();

    /// <summary>
    /// Builds a new list on each read, in dictionary enumeration order.
    /// </summary>
    public IReadOnlyList<string> SelectedRsnPaths => _checkedModels.Values.Select(p => p.RsnPath).ToList();

    /// <summary>
    /// Per-model state that replaces the ServerNode in a model item's Tag; Selected mirrors
    /// membership in _checkedModels.
    /// </summary>
    private sealed class ModelPick
    {
        public string PipePath;
        public string RsnPath;
        public string Name;
        public bool Selected;
        public bool Occupied;
        public IReadOnlyList<string> Occupants;
    }

    public BrowseModelDialog(RevitServerClient client)
    {
        _client = client;
        BuildInterface();
        // The root fetch starts once the window is loaded; LoadRootAsync catches its own
        // exceptions, so the async lambda does not throw.
        Loaded += async (_, _) => await LoadRootAsync();
    }

    /// <summary>
    /// A forced refresh passes useCache false for the root request, and the overlay text differs;
    /// an empty path asks for the server root.
    /// </summary>
    private async Task LoadRootAsync(bool forceRefresh = false)
    {
        tree.Items.Clear();
        ShowOverlay(forceRefresh ? "Обновление с сервера (до 1 мин)..." : "Загрузка дерева...");

        try
        {
            var children = await _client.GetContentsAsync("", useCache: !forceRefresh);
            // Cleared again after the await so only this call's results remain, even if another
            // load filled the tree in the meantime.
            tree.Items.Clear();
            foreach (var node in children)
                tree.Items.Add(CreateItem(node));

            // With no root nodes the overlay stays up as the message, and the selection label is
            // left as it was.
            if (tree.Items.Count == 0)
            {
                ShowOverlay("Сервер пуст или нет доступных папок.");
                return;
            }

            HideOverlay();
            UpdateSelectionLabel();
        }
        catch (Exception ex)
        {
            tree.Items.Clear();
            ShowOverlay($"Ошибка подключения к Revit Server: {ex.Message}");
        }
    }

    /// <summary>
    /// Folders get a placeholder child and a lazy-load handler; models get a ModelPick, a
    /// check-icon header and a click handler.
    /// </summary>
    private TreeViewItem CreateItem(ServerNode node)
    {
        var item = new TreeViewItem { Tag = node, Style = Ui.TreeItemStyle(), Padding = new Thickness(2, 4, 8, 4) };

        if (node.IsFolder)
        {
            item.Header = Ui.IconLabel(Ui.FolderIcon, node.Name);
            item.Items.Add(Placeholder);
            item.Expanded += OnFolderExpanded;
        }
        else
        {
            var pick = new ModelPick
            {
                PipePath = node.PipePath,
                RsnPath = _client.ToRsnPath(node.PipePath),
                Name = node.Name,
                Occupied = node.IsOccupied,
                Occupants = node.Occupants,
            };

            // When a previously ticked model is recreated, the fresh pick replaces the stale one
            // and starts out Selected, so its header shows the checked icon.
            if (_checkedModels.ContainsKey(node.PipePath))
            {
                _checkedModels[node.PipePath] = pick;
                pick.Selected = true;
            }

            // Overwriting the ServerNode Tag makes OnFolderExpanded ignore model items, while
            // OnModelClick recognises them.
            item.Tag = pick;
            item.Header = ModelHeader(pick);

            if (pick.Occupied)
                item.ToolTip = "Сейчас в модели: " + string.Join(", ", pick.Occupants ?? []);

            // The tunnelling preview event reaches this handler before the item's own mouse
            // handling.
            item.PreviewMouseLeftButtonUp += OnModelClick;
        }

        return item;
    }

    private static FrameworkElement ModelHeader(ModelPick pick) =>
        Ui.IconLabel(pick.Selected ? Ui.CheckOnIcon : Ui.CheckOffIcon, pick.Name);

    private void OnModelClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem item || item.Tag is not ModelPick pick)
            return;

        // Clicks that originate on a ToggleButton, such as an item's expander, do not toggle the
        // tick.
        if (e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton)
            return;

        pick.Selected = !pick.Selected;

        if (pick.Selected)
        {
            _checkedModels[pick.PipePath] = pick;
            item.Background = Ui.SelectBrush;
        }
        else
        {
            _checkedModels.Remove(pick.PipePath);
            item.Background = System.Windows.Media.Brushes.Transparent;
        }

        item.Header = ModelHeader(pick);
        UpdateSelectionLabel();
        // Handling the preview event stops the bubbling MouseLeftButtonUp from being raised.
        e.Handled = true;
    }

    /// <summary>
    /// Example: 0 ticks disables OK and shows the prompt, 1 shows that model's name, and 3 shows
    /// the count message with 3.
    /// </summary>
    private void UpdateSelectionLabel()
    {
        var count = _checkedModels.Count;
        btnOk.IsEnabled = count > 0;
        lblSelected.Text = count switch
        {
            0 => "Отметьте одну или несколько моделей.",
            1 => _checkedModels.Values.First().Name,
            _ => $"Выбрано моделей: {count}",
        };
    }

    /// <summary>
    /// TreeViewItem.Expanded bubbles, so ancestors also receive it when a child folder expands; the
    /// placeholder check makes those calls, and any later expansion of an already loaded folder,
    /// return early.
    /// </summary>
    private async void OnFolderExpanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem item || item.Tag is not ServerNode node)
            return;

        if (item.Items.Count != 1 || item.Items[0] != Placeholder)
            return;

        // Removing the placeholder first means a second expansion during the await fails the check
        // and cannot start a duplicate load.
        item.Items.Clear();
        var loading = new TreeViewItem
        {
            Header = Ui.IconLabel(Ui.FolderIcon, "загрузка…"),
            IsEnabled = false,
            Style = Ui.TreeItemStyle(),
        };
        item.Items.Add(loading);

        try
        {
            // Called without a useCache argument, so this request uses the client's default,
            // unlike a forced root refresh.
            var children = await _client.GetContentsAsync(node.PipePath);
            item.Items.Clear();
            foreach (var child in children)
                item.Items.Add(CreateItem(child));

            // An empty folder gets a disabled marker child so it reads as loaded rather than
            // blank.
            if (item.Items.Count == 0)
            {
                item.Items.Add(new TreeViewItem
                {
                    Header = "пусто",
                    IsEnabled = false,
                    Foreground = Ui.InkFaintBrush,
                    Style = Ui.TreeItemStyle(),
                });
            }
        }
        catch (Exception ex)
        {
            // The placeholder is gone, so this folder is not retried until Refresh recreates it.
            item.Items.Clear();
            item.Items.Add(new TreeViewItem
            {
                Header = $"ошибка: {ex.Message}",
                IsEnabled = false,
                Foreground = Ui.InkFaintBrush,
                Style = Ui.TreeItemStyle(),
            });
        }
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // Disabled during the reload so refreshes cannot overlap; the finally block re-enables it
        // even if the load throws.
        btnRefresh.IsEnabled = false;
        try
        {
            // This host's cached tree is dropped before the root is reloaded with forceRefresh.
            ServerTreeCache.ClearHost(_client.Host);
            await LoadRootAsync(forceRefresh: true);
        }
        finally
        {
            btnRefresh.IsEnabled = true;
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Mirrors the disabled state of btnOk as a guard.
        if (_checkedModels.Count == 0)
            return;

        DialogResult = true;
        Close();
    }

    private void ShowOverlay(string text)
    {
        lblOverlay.Text = text;
        lblOverlay.Visibility = Visibility.Visible;
    }

    private void HideOverlay() => lblOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Assigns tree, lblOverlay, lblSelected, btnRefresh and btnOk; the constructor runs it before
    /// subscribing Loaded, because every handler uses these fields.
    /// </summary>
    private void BuildInterface()
    {
        Ui.ApplyWindow(this, $"ZALLAVEL.BIM - Выбор моделей — {_client.Host}");
        Width = 720;
        Height = 680;
        MinWidth = 520;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid { Margin = new Thickness(20) };
        root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

        var treeCard = Ui.Card(new Thickness(0, 0, 0, 12));
        var treeStack = new Grid();

        tree = new TreeView
        {
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(10, 8, 10, 8),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = Ui.InkBrush,
        };
        // The implicit style also covers containers the TreeView generates for non-TreeViewItem
        // children such as the placeholder.
        tree.Resources.Add(typeof(TreeViewItem), Ui.TreeItemStyle());

        lblOverlay = new TextBlock
        {
            Text = "Загрузка дерева...",
            Foreground = Ui.Brush("#B0BAB5"),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };

        treeStack.Children.Add(tree);
        // Added after the tree in the same cell, so it is drawn on top.
        treeStack.Children.Add(lblOverlay);
        treeCard.Child = treeStack;

        var footer = new Grid();
        footer.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        lblSelected = new TextBlock
        {
            Text = "Отметьте одну или несколько моделей.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.InkMutedBrush,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 16, 0),
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        btnRefresh = Ui.SecondaryButton("Обновить");
        btnRefresh.Margin = new Thickness(0, 0, 8, 0);
        btnRefresh.Click += OnRefreshClick;

        btnOk = Ui.PrimaryButton("Выбрать");
        // Stays disabled until UpdateSelectionLabel sees at least one tick.
        btnOk.IsEnabled = false;
        btnOk.Click += OnOkClick;

        buttons.Children.Add(btnRefresh);
        buttons.Children.Add(btnOk);

        // The buttons take the auto-width column, and the label fills and wraps in the star
        // column.
        Grid.SetColumn(buttons, 1);
        footer.Children.Add(lblSelected);
        footer.Children.Add(buttons);

        Grid.SetRow(treeCard, 0);
        Grid.SetRow(footer, 1);
        root.Children.Add(treeCard);
        root.Children.Add(footer);

        Content = root;
    }
}
