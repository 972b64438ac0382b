using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// Окна и остекление ограждающих конструкций. Вся детекция делегируется в <see cref="EnvelopeDetectionService"/>.
/// </summary>
public class WindowEnvelopeService
{
    /// <summary>
    /// Наружные окна помещения.
    /// </summary>
    public List<EnvelopeElementInfo> GetExteriorWindowsForRoom(Room room, List<ExteriorWallInfo> exteriorWalls, EnvelopeDetectionContext context)
    {
        // A new detection service is created on each call, so no state carries between rooms.
        return new EnvelopeDetectionService().GetExteriorWindows(room, exteriorWalls, context);
    }

    /// <summary>
    /// Является ли экземпляр окном или остеклением.
    /// </summary>
    public bool IsWindowLikeElement(FamilyInstance instance)
    {
        // This is a static check, so it needs no detection context.
        return EnvelopeDetectionService.IsWindowLikeElement(instance);
    }

    /// <summary>
    /// Является ли элемент остеклением.
    /// </summary>
    public bool IsGlazingElement(Element element)
    {
        return EnvelopeDetectionService.IsGlazingElement(element);
    }

    /// <summary>
    /// Примыкание окна или остекления к наружной стене.
    /// </summary>
    public bool IsHostWallExterior(FamilyInstance windowOrGlazing, EnvelopeDetectionContext context)
    {
        // As with window lookup, each call gets a fresh detection service instance.
        return new EnvelopeDetectionService().IsHostWallExterior(windowOrGlazing, context);
    }

    /// <summary>
    /// Дедупликация окон.
    /// </summary>
    public List<EnvelopeElementInfo> DeduplicateWindows(List<EnvelopeElementInfo> windows)
    {
        // Deduplication rules live entirely in EnvelopeDeduplicationService; this only forwards
        // the list.
        return new EnvelopeDeduplicationService().DeduplicateWindows(windows);
    }
}
