/*
 * Pairs a link instance with a short label: the text before the first " : " or else before the
 * first colon, or a placeholder when the name is blank.
 */
using System;
using Autodesk.Revit.DB;

namespace RalteVio.UI;

public class LinkItem
{
    public RevitLinkInstance Link { get; }
    public string DisplayName { get; }

    public LinkItem(RevitLinkInstance link)
    {
        Link = link;
        DisplayName = CleanLinkDisplayName(link?.Name);
    }

    private static string CleanLinkDisplayName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "<связь>";
        }

        var separator = name.IndexOf(" : ", StringComparison.Ordinal);
        if (separator < 0)
        {
            separator = name.IndexOf(':');
        }

        // A colon at index 0 fails the > 0 test, so the whole trimmed name is kept.
        return (separator > 0 ? name[..separator] : name).Trim();
    }
}
