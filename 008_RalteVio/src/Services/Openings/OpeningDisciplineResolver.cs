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
            // The code must begin a word, so a short code like "EL" does not match inside longer
            // words of the link name (MODEL), while ОВиК or ELECTRICAL still count.
            if (ContainsWordStart(upper, pair.Code.ToUpperInvariant()))
            {
                return pair.Discipline;
            }
        }

        return string.Empty;
    }

    private static bool ContainsWordStart(string text, string code)
    {
        var index = text.IndexOf(code, StringComparison.Ordinal);
        while (index >= 0)
        {
            if (index == 0 || !char.IsLetter(text[index - 1]))
            {
                return true;
            }

            index = text.IndexOf(code, index + 1, StringComparison.Ordinal);
        }

        return false;
    }
}
