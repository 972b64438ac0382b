using System;

namespace RalteVio.Services.Openings;

/// <summary>
/// Назначение отверстия по имени связанного файла инженерной модели.
/// </summary>
internal static class OpeningDisciplineResolver
{
    private static readonly (string Code, string Discipline)[] Codes =
    {
        ("OV", "ОВ"), ("ОВ", "ОВ"),
        ("VK", "ВК"), ("ВК", "ВК"),
        ("EL", "ЭЛ"), ("ЭЛ", "ЭЛ"),
        ("SS", "СС"), ("СС", "СС")
    };

    public static string ResolveFromLinkName(string linkName)
    {
        if (string.IsNullOrWhiteSpace(linkName))
        {
            return string.Empty;
        }

        var upper = linkName.ToUpperInvariant();
        // Array order decides ties, because the first code found anywhere in the name wins. A name
        // containing both "OV" and "EL" resolves to ОВ.
        foreach (var pair in Codes)
        {
            // This is a plain substring match, so a short code like "EL" also matches inside
            // longer words of the link name.
            if (upper.IndexOf(pair.Code.ToUpperInvariant(), StringComparison.Ordinal) >= 0)
            {
                return pair.Discipline;
            }
        }

        return string.Empty;
    }
}
