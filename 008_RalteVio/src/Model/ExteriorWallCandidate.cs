/*
 * Working record for one wall during envelope detection: host curve and box, level, curtain and
 * base-insulation flags, verdicts from face probing and package grouping, a review marker, method
 * and comment text, width in feet and millimetres, and a link to its base wall candidate.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    internal class ExteriorWallCandidate
    {
        public Wall Wall { get; set; }
        public Curve HostCurve { get; set; }
        public BoundingBoxXYZ HostBox { get; set; }
        public ElementId LevelId { get; set; }
        public string LevelName { get; set; }
        public bool IsCurtainWall { get; set; }
        public bool IsBaseInsulationWall { get; set; }
        public bool IsExteriorByFaceProbe { get; set; }
        public bool IsExteriorByPackage { get; set; }
        public bool NeedsReview { get; set; }
        public string Method { get; set; }
        public string Comment { get; set; }
        public int PackageIndex { get; set; }
        /// <summary>
        /// PackageIndex 7 gives "ОК-0007"; zero or negative gives an empty string.
        /// </summary>
        public string PackageId => PackageIndex > 0 ? "ОК-" + PackageIndex.ToString("0000") : string.Empty;
        public double WidthFeet { get; set; }
        public double WidthMm { get; set; }
        public string WallTypeName { get; set; }
        public ExteriorWallCandidate BaseWall { get; set; }
    }
}
