/*
 * Converts between Revit internal units (feet, square feet and cubic feet) and metric units
 * through UnitUtils.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Services
{
    internal static class RevitUnitService
    {
        public static double ToMeters(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
        }

        public static double FromMeters(double meters)
        {
            return UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
        }

        public static double FromMillimeters(double millimeters)
        {
            // Example: 304.8 millimetres becomes 1.0 internal foot, and ToMillimeters turns it
            // back.
            return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
        }

        public static double ToMillimeters(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
        }

        public static double ToSquareMeters(double squareFeet)
        {
            // Area uses the square-metre unit id, so 1 square foot gives about 0.0929.
            return UnitUtils.ConvertFromInternalUnits(squareFeet, UnitTypeId.SquareMeters);
        }

        public static double ToCubicMeters(double cubicFeet)
        {
            return UnitUtils.ConvertFromInternalUnits(cubicFeet, UnitTypeId.CubicMeters);
        }
    }
}
