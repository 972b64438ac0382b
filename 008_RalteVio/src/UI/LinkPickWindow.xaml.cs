/*
 * Shows a dialog listing link instances with a linked document, labelled by their cleaned names
 * and sorted case-insensitively in the current culture. OK stores the chosen instance in
 * SelectedLink and sets DialogResult to true, so a caller reads SelectedLink after ShowDialog
 * returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;

namespace RalteVio.UI;

public partial class LinkPickWindow : Window
{
    public RevitLinkInstance SelectedLink { get; private set; }

    public LinkPickWindow(IEnumerable<RevitLinkInstance> links)
    {
        InitializeComponent();

        // Null instances and links whose GetLinkDocument returns null are dropped, so every listed
        // choice has a document to read.
        var items = (links ?? Enumerable.Empty<RevitLinkInstance>())
            .Where(link => link != null && link.GetLinkDocument() != null)
            .Select(link => new LinkChoice
            {
                Link = link,
                DisplayName = CleanLinkName(link.Name)
            })
            .OrderBy(item => item.DisplayName, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        LinksList.ItemsSource = items;
        // Preselects the first entry; with an empty list nothing is selected, and OK only shows
        // the prompt.
        LinksList.SelectedItem = items.FirstOrDefault();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (LinksList.SelectedItem is not LinkChoice choice || choice.Link == null)
        {
            MessageBox.Show(this, "Выберите связанный файл.", "ZALLAVEL.BIM - Размеры по двум точкам", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedLink = choice.Link;
        // Setting DialogResult closes the window when it was opened modally.
        DialogResult = true;
    }

    internal static string CleanLinkName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "<связь>";
        }

        var separator = name.IndexOf(" : ", System.StringComparison.Ordinal);
        if (separator < 0)
        {
            separator = name.IndexOf(':');
        }

        return (separator > 0 ? name[..separator] : name).Trim();
    }

    public sealed class LinkChoice
    {
        public RevitLinkInstance Link { get; set; }
        public string DisplayName { get; set; }
    }
}
