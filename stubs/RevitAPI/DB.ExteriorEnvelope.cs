// Stand-in for the Revit API (Autodesk.Revit.DB) parts the exterior envelope analysis reads: the kind of a wall type (a curtain wall's).
namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public partial class WallType
    {
        /// <summary>Stand-in: basic, curtain or stacked, as the host sets it; basic by default.</summary>
        public WallKind Kind { get; set; } = WallKind.Basic;
    }
}
