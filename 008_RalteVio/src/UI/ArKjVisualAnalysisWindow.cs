/*
 * Gathers the settings for creating visual analysis views: the roles of the host and of one linked
 * model, the levels, and whether walls and floors are covered. The constructor builds link items
 * with a role guessed from each link's name and file path, lists the host's levels by elevation
 * and wires the checkbox and level events to UpdateStatus. Both role boxes show a fixed
 * three-entry list, and RoleIndex and RoleFromIndex translate between list positions and
 * ArKjDisciplineRole, so the list order and both switches must stay aligned. Run_Click hands the
 * choices to ArKjVisualAnalysisService.Run and keeps its output in RunResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.UI;

public partial class ArKjVisualAnalysisWindow : Window
{
    private readonly Document _document;
    private readonly UIDocument _uiDocument;
    /// <summary>
    /// Holds one entry per link, in the order the links arrived, including links that are not
    /// loaded.
    /// </summary>
    private readonly List<LinkItem> _links = new();
    private readonly List<LevelItem> _levels = new();

    public ArKjVisualRunResult RunResult { get; private set; }

    public ArKjVisualAnalysisWindow(Document document, UIDocument uiDocument, IList<RevitLinkInstance> links)
    {
        InitializeComponent();
        _document = document;
        _uiDocument = uiDocument;
        HostNameText.Text = document.Title;

        HostRoleBox.ItemsSource = RoleChoices();
        LinkRoleBox.ItemsSource = RoleChoices();

        var hostGuess = ArKjVisualAnalysisService.GuessRole(document.Title);
        // An Unknown guess maps to index 2, the "not set" entry.
        HostRoleBox.SelectedIndex = RoleIndex(hostGuess);

        // A null links argument is treated as no links.
        foreach (var link in links ?? Array.Empty<RevitLinkInstance>())
        {
            // GetLinkDocument returns null for an unloaded link; the link is still listed, with a
            // suffix on its display text.
            var linkDocument = link.GetLinkDocument();
            var path = TryLinkPath(link);
            var item = new LinkItem
            {
                Instance = link,
                Display = link.Name + (linkDocument == null ? " (не загружена)" : ""),
                Guess = ArKjVisualAnalysisService.GuessRole(link.Name + " " + path)
            };
            _links.Add(item);
        }

        LinkBox.ItemsSource = _links;
        if (_links.Count > 0)
        {
            // Prefers the first link whose guess is known and differs from the host's. For
            // example, with the host guessed Architecture and links guessed [Architecture,
            // Structure], the second link is picked; if none qualifies, the first link is picked.
            var initial = _links.FirstOrDefault(l => l.Guess != ArKjDisciplineRole.Unknown && l.Guess != hostGuess)
                          ?? _links[0];
            LinkBox.SelectedItem = initial;
        }

        // Levels are sorted by ascending elevation, so the list reads bottom to top.
        foreach (var level in new FilteredElementCollector(document)
                     .OfClass(typeof(Level))
                     .Cast<Level>()
                     .OrderBy(l => l.Elevation))
        {
            _levels.Add(new LevelItem { Level = level, Name = level.Name });
        }

        LevelsList.ItemsSource = _levels;
        LevelsList.DisplayMemberPath = nameof(LevelItem.Name);
        // Every level starts selected, so the initial status counts all of them.
        LevelsList.SelectAll();

        // The handlers are attached after setup, so the status is computed explicitly at the end
        // of the constructor.
        WallsBox.Checked  += (_, _) => UpdateStatus();
        WallsBox.Unchecked += (_, _) => UpdateStatus();
        FloorsBox.Checked  += (_, _) => UpdateStatus();
        FloorsBox.Unchecked += (_, _) => UpdateStatus();
        LevelsList.SelectionChanged += (_, _) => UpdateStatus();

        // Runs after the host role is set, giving the link box the opposite role when the host
        // guess is known.
        SyncLinkRoleFromHost();
        UpdateStatus();
    }

    private static List<string> RoleChoices() =>
        new()
        {
            "АР",
            "КЖ",
            "Не задано"
        };

    private static int RoleIndex(ArKjDisciplineRole role) =>
        role switch
        {
            ArKjDisciplineRole.Architecture => 0,
            ArKjDisciplineRole.Structure => 1,
            _ => 2
        };

    private static ArKjDisciplineRole RoleFromIndex(int index) =>
        index switch
        {
            0 => ArKjDisciplineRole.Architecture,
            1 => ArKjDisciplineRole.Structure,
            _ => ArKjDisciplineRole.Unknown
        };

    /// <summary>
    /// Returns "" when the link type or its external reference is missing or any call throws; the
    /// path only feeds the role guess.
    /// </summary>
    private static string TryLinkPath(RevitLinkInstance link)
    {
        try
        {
            var lt = link.Document.GetElement(link.GetTypeId()) as RevitLinkType;
            if (lt == null)
            {
                return "";
            }

            var fr = lt.GetExternalFileReference();
            if (fr == null)
            {
                return "";
            }

            return ModelPathUtils.ConvertModelPathToUserVisiblePath(fr.GetAbsolutePath());
        }
        catch
        {
            return "";
        }
    }

    private void LinkBox_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A known guess from the link wins. Otherwise the link role is derived from the host role.
        if (LinkBox.SelectedItem is LinkItem link && link.Guess != ArKjDisciplineRole.Unknown)
        {
            LinkRoleBox.SelectedIndex = RoleIndex(link.Guess);
        }
        else
        {
            SyncLinkRoleFromHost();
        }

        UpdateStatus();
    }

    private void RoleBox_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only host changes drive the link role. A change made in LinkRoleBox just refreshes the
        // status, so a manual link role holds until the host role or the link changes.
        if (sender == HostRoleBox)
        {
            SyncLinkRoleFromHost();
        }

        UpdateStatus();
    }

    /// <summary>
    /// An Unknown host leaves the link role as it is.
    /// </summary>
    private void SyncLinkRoleFromHost()
    {
        var host = RoleFromIndex(HostRoleBox.SelectedIndex);
        switch (host)
        {
            case ArKjDisciplineRole.Architecture:
                LinkRoleBox.SelectedIndex = RoleIndex(ArKjDisciplineRole.Structure);
                break;
            case ArKjDisciplineRole.Structure:
                LinkRoleBox.SelectedIndex = RoleIndex(ArKjDisciplineRole.Architecture);
                break;
        }
    }

    private void SelectAllLevels_Click(object sender, RoutedEventArgs e) => LevelsList.SelectAll();

    private void ClearLevels_Click(object sender, RoutedEventArgs e) => LevelsList.UnselectAll();

    private void UpdateStatus()
    {
        // The count is selected levels times checked element types; for example, 3 levels with
        // both walls and floors checked gives 6.
        var selectedLevels = LevelsList.SelectedItems.Count;
        var viewCount = 0;
        if (WallsBox.IsChecked == true)
        {
            viewCount += selectedLevels;
        }

        if (FloorsBox.IsChecked == true)
        {
            viewCount += selectedLevels;
        }

        StatusText.Text = $"Будет создано / обновлено видов: {viewCount}";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (LinkBox.SelectedItem is not LinkItem link)
            {
                MessageBox.Show(this, "Выберите связь АР или КЖ.", "Визуальный анализ АР-КЖ",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // An empty level selection is passed on as an empty list.
            var levels = LevelsList.SelectedItems.Cast<LevelItem>().Select(i => i.Level).ToList();
            var service = new ArKjVisualAnalysisService(null);
            RunResult = service.Run(
                _document,
                _uiDocument,
                RoleFromIndex(HostRoleBox.SelectedIndex),
                link.Instance,
                RoleFromIndex(LinkRoleBox.SelectedIndex),
                levels,
                WallsBox.IsChecked == true,
                FloorsBox.IsChecked == true);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Визуальный анализ АР-КЖ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private sealed class LinkItem
    {
        public RevitLinkInstance Instance { get; set; }
        public string Display { get; set; }
        public ArKjDisciplineRole Guess { get; set; }
    }

    private sealed class LevelItem
    {
        public Level Level { get; set; }
        public string Name { get; set; }
    }
}
