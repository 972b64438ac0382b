using System.Collections.Generic;
using System.Linq;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// Объединение сегментов стен ограждающих конструкций.
/// </summary>
public class WallEnvelopeMergeService
{
    /// <summary>
    /// Объединение сегментов одной стены по ключу. Фильтр: только записи с шириной ≥ 0.3.
    /// </summary>
    public List<EnvelopeElementInfo> MergeWallSegments(List<EnvelopeElementInfo> wallSegments)
    {
        // A null list is treated as empty, so the result is an empty list rather than an
        // exception.
        var source = wallSegments ?? new List<EnvelopeElementInfo>();

        // The width filter runs after merging, so short segments of one wall count toward the 0.3
        // threshold together. For example, 0.2 + 0.15 = 0.35 is kept.
        var merged = source
            .GroupBy(GetWallMergeKey)
            .Select(MergeWallGroup)
            .Where(x => x.Width >= 0.3)
            .ToList();

        return merged;
    }

    /// <summary>
    /// Ключ для объединения: помещение + элемент стены + уровень + код конструкции + лоджия.
    /// Позиция не включается — это итоговая консолидация, а не сравнение соседних граней.
    /// </summary>
    public string GetWallMergeKey(EnvelopeElementInfo item)
    {
        // Element ids are converted to int so that the key text does not depend on the id type.
        return $"{RevitElementId.Int(item.TargetRoomId)}|{RevitElementId.Int(item.ElementId)}|{item.NormalizedLevelName}|{item.ConstructionCode}|{item.IsFromLoggia}";
    }

    /// <summary>
    /// Проверка пары сегментов на объединение: совпадение ключей объединения.
    /// </summary>
    public bool CanMergeWallSegments(EnvelopeElementInfo a, EnvelopeElementInfo b)
    {
        if (a == null || b == null)
            return false;

        // This is true exactly when both segments would fall into the same group in
        // MergeWallSegments.
        return GetWallMergeKey(a) == GetWallMergeKey(b);
    }

    /// <summary>
    /// Объединение группы сегментов одного ключа в единую запись: ширина — сумма, площадь — ширина × высота.
    /// </summary>
    public EnvelopeElementInfo MergeWallGroup(IEnumerable<EnvelopeElementInfo> group)
    {
        var items = (group ?? Enumerable.Empty<EnvelopeElementInfo>()).ToList();
        // First() throws on an empty group; GroupBy never yields empty groups, so only direct
        // callers can hit this.
        var first = items.First();

        // This mutates and returns the first item of the group, so the input list's element
        // carries the merged width afterwards.
        first.Width = items.Sum(i => i.Width);
        first.Area = first.Width * first.Height;
        first.IsMerged = items.Count > 1;

        return first;
    }
}
