/*
 * Holds millimetre X/Y offsets for the four combinations of side and hook direction and offers two
 * preset sets. Get returns the offset pair for one combination.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Model.LevelSpot;

/// <summary>
/// Смещения (мм) для четырёх вариантов: сторона (влево/вправо) и направление полки (вверх/вниз).
/// </summary>
public sealed class VariantOffsets
{
    public double LeftUpDxMm { get; set; }

    public double LeftUpDyMm { get; set; }

    public double LeftDownDxMm { get; set; }

    public double LeftDownDyMm { get; set; }

    public double RightUpDxMm { get; set; }

    public double RightUpDyMm { get; set; }

    public double RightDownDxMm { get; set; }

    public double RightDownDyMm { get; set; }

    /// <summary>
    /// Only the right-hand variants move, 14 mm along X; every other offset stays 0.
    /// </summary>
    public static VariantOffsets CreateNumberDefaults() => new()
    {
        RightUpDxMm = 14,
        RightDownDxMm = 14
    };

    /// <summary>
    /// Left-up shifts -2 mm and right-up +2 mm in X; both down variants drop 4.5 mm in Y.
    /// </summary>
    public static VariantOffsets CreateNameDefaults() => new()
    {
        LeftUpDxMm = -2,
        LeftDownDyMm = -4.5,
        RightUpDxMm = 2,
        RightDownDyMm = -4.5
    };

    /// <summary>
    /// Side is tested first, then hook. For example, lookRight false with hookUp false reaches
    /// LeftDown, which gives (0, -4.5) with the name defaults.
    /// </summary>
    public void Get(bool lookRight, bool hookUp, out double dxMm, out double dyMm)
    {
        if (!lookRight && hookUp)
        {
            dxMm = LeftUpDxMm;
            dyMm = LeftUpDyMm;
        }
        else if (!lookRight)
        {
            dxMm = LeftDownDxMm;
            dyMm = LeftDownDyMm;
        }
        else if (hookUp)
        {
            dxMm = RightUpDxMm;
            dyMm = RightUpDyMm;
        }
        else
        {
            dxMm = RightDownDxMm;
            dyMm = RightDownDyMm;
        }
    }
}
