/*
 * Picks a spot-elevation DimensionType by matching case-insensitive fragments of its name: up or
 * down for the hook, left or right for the side, and "выноска" for the leader family. Resolve
 * walks a fixed ladder of matches that narrows from hook plus side to hook alone, then ends at the
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalteVio.Model.LevelSpot;

internal static class SpotTypeResolver
{
    /// <summary>
    /// Подбирает тип высотной отметки по направлению полки и стороне по фрагментам имени типа.
    /// </summary>
    public static DimensionType Resolve(
        IEnumerable<DimensionType>? types,
        bool hookUp,
        bool lookRight,
        DimensionType fallback)
    {
        // This overload never asks for a leader type.
        return Resolve(types, hookUp, lookRight, false, fallback);
    }

    public static DimensionType Resolve(
        IEnumerable<DimensionType>? types,
        bool hookUp,
        bool lookRight,
        bool useLeader,
        DimensionType fallback)
    {
        // Null types and types with null names are dropped, so every helper below gets a name.
        var typeList = (types ?? Enumerable.Empty<DimensionType>())
            .Where(type => type?.Name is not null)
            .ToList();

        // ВЫНОСКА — отдельное семейство: по умолчанию прямой тип (ВВЕРХ/ВНИЗ/ВЛЕВО/ВПРАВО),
        // ВЫНОСКА* — только при явном useLeader = true.
        if (useLeader)
        {
            // With useLeader, a leader type matching both hook and side wins; otherwise the plain
            // ladder runs over all types, leader types included.
            var leader = typeList.FirstOrDefault(type =>
                IsLeaderVariant(type.Name) && MatchesHook(type.Name, hookUp)
                && MatchesSide(type.Name, lookRight));
            if (leader is not null) return leader;
        }

        // Without useLeader, leader types are left out of every later step.
        var byName = useLeader
            ? typeList
            : typeList.Where(type => !IsLeaderVariant(type.Name));

        var exact = byName.FirstOrDefault(type =>
            MatchesHook(type.Name, hookUp) && MatchesSide(type.Name, lookRight));
        if (exact is not null) return exact;

        // Second choice: the hook matches and the name has no side word at all.
        var hookWithoutSide = byName.FirstOrDefault(type =>
            MatchesHook(type.Name, hookUp) && !HasSide(type.Name));
        if (hookWithoutSide is not null) return hookWithoutSide;

        // Third choice takes any hook match, even one with the opposite side, e.g. "Вверх влево"
        // when right was asked.
        var hookAny = byName.FirstOrDefault(type => MatchesHook(type.Name, hookUp));
        if (hookAny is not null) return hookAny;

        // With no hook match, the fallback is returned; if it is null, the first named type, or
        // null when the list is empty.
        return fallback ?? typeList.FirstOrDefault()!;
    }

    public static bool IsLeaderVariant(string? name)
    {
        return Contains(name, "выноска");
    }

    public static bool MatchesHook(string? name, bool hookUp)
    {
        if (string.IsNullOrEmpty(name)) return false;

        // "вверх" contains "верх" and "вниз" contains "низ", so the full words are tested first. A
        // bare root counts only when the opposite root is absent: "Низ" matches down, while
        // "Верх/Низ" matches neither direction.
        if (!hookUp)
        {
            if (Contains(name, "вниз")) return true;
            return Contains(name, "низ") && !Contains(name, "вверх") && !Contains(name, "верх");
        }

        if (Contains(name, "вверх")) return true;
        return Contains(name, "верх") && !Contains(name, "вниз") && !Contains(name, "низ");
    }

    public static bool MatchesSide(string? name, bool isRight)
    {
        if (string.IsNullOrEmpty(name)) return false;
        return isRight ? Contains(name, "вправо") : Contains(name, "влево");
    }

    public static bool HasSide(string? name)
    {
        return Contains(name, "вправо") || Contains(name, "влево");
    }

    private static bool Contains(string? name, string fragment)
    {
        return name!.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
