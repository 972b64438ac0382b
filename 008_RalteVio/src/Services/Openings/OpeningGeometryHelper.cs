/*
 * Reads sizes and positions of opening elements in Revit. TryGetSizeKey reads a type's diameter,
 * or else its width and height, through FindLength and rounds the millimetre values into a text
 * key. GetInstancePoint and GetWorldBox give an element's position and its bounding box after the
 * link transform.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace RalteVio.Services.Openings;

internal static class OpeningGeometryHelper
{
    /// <summary>
    /// Names are tried in array order and the first Double parameter with a value wins, so an
    /// earlier name shadows later ones that are also present.
    /// </summary>
    private static readonly string[] WidthNames = { "Ширина", "Width", "BI_ширина", "ADSK_Размер_Ширина", "b", "B", "W" };
    private static readonly string[] HeightNames = { "Высота", "Height", "BI_высота", "ADSK_Размер_Высота", "h", "H" };
    private static readonly string[] DiameterNames = { "Диаметр", "Diameter", "BI_диаметр", "ADSK_Размер_Диаметр", "d", "D", "Ø", "DN" };

    /// <summary>
    /// Diameter wins over width and height. A positive diameter of 110.5 mm gives "R:111". Width
    /// 200.4 and height 150.6 round to 200 and 151 and are sorted smaller first, giving
    /// "Q:151x200", so 200x151 and 151x200 share a key. The method returns false with a null key
    /// when neither size is found.
    /// </summary>
    public static bool TryGetSizeKey(ElementType type, out string key, out bool isRound)
    {
        key = null;
        isRound = false;
        if (type == null)
        {
            return false;
        }

        var diameter = FindLength(type, DiameterNames);
        if (diameter.HasValue && diameter.Value > 0.000000001)
        {
            isRound = true;
            key = "R:" + RoundMm(diameter.Value).ToString("0", CultureInfo.InvariantCulture);
            return true;
        }

        var width = FindLength(type, WidthNames);
        var height = FindLength(type, HeightNames);
        if (width.HasValue && height.HasValue)
        {
            isRound = false;
            var w = RoundMm(width.Value);
            var h = RoundMm(height.Value);
            if (w > h)
            {
                (w, h) = (h, w);
            }

            key = "Q:" + w.ToString("0", CultureInfo.InvariantCulture) + "x" + h.ToString("0", CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }

    public static XYZ GetInstancePoint(Element element)
    {
        if (element == null)
        {
            return null;
        }

        if (element.Location is LocationPoint point)
        {
            return point.Point;
        }

        // Without a point location, the centre of the model bounding box is used; no box gives
        // null.
        var box = element.get_BoundingBox(null);
        return box != null ? (box.Min + box.Max) * 0.5 : null;
    }

    public static BoundingBoxXYZ GetWorldBox(Element element, Transform linkTransform)
    {
        var box = element?.get_BoundingBox(null);
        if (box == null)
        {
            return null;
        }

        // All eight corners are transformed, then min/max are re-taken, because a rotated link
        // can swap the coordinates.
        return ArKjReport.ArKjVisibleElementService.TransformBox(box, linkTransform);
    }

    private static double? FindLength(Element element, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            var p = element.LookupParameter(name);
            if (p != null && p.StorageType == StorageType.Double && p.HasValue)
            {
                // Values are stored in Revit internal units and converted to millimetres here, so
                // keys and rounding work in mm.
                return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
            }
        }

        return null;
    }

    private static double RoundMm(double mm)
    {
        return Math.Round(mm, MidpointRounding.AwayFromZero);
    }
}
