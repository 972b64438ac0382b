/*
 * Holds the construction codes used to classify envelope elements, plus small helpers. They
 * resolve a code's coefficient, flag a room, and map a plan direction to one of four orientation
 * codes.
 */
using System;
using RalteVio.Model;

namespace RalteVio.Services
{
    public static class EnvelopeClassifier
    {
        public static string OuterWallCode => "НС1";
        public static string WindowCode => "ОК";
        public static string ExteriorDoorCode => "НД";
        public static string FloorCode => "ПЕР";
        public static string GroundFloorCode => "ПОЛ 4";
        public static string RoofCode => "ПОКР";

        public static double K(CalculationSettingsDto settings, string code)
        {
            // The lookup order is the settings' own map, then the factory defaults, then 1.0 when
            // neither has the code.
            if (settings?.ConstructionKValues != null &&
                settings.ConstructionKValues.TryGetValue(code, out var value))
            {
                return value;
            }

            return DefaultSettingsFactory.ConstructionKValues().TryGetValue(code, out var fallback) ?
                fallback :
                1.0;
        }

        public static bool IsPuiBasement(RoomDto room)
        {
            return room != null && room.FloorIndex < 0 && DefaultSettingsFactory.IsPui(room.Name);
        }

        public static string OrientationFromVector(double x, double y)
        {
            // The angle is measured counterclockwise from +X in degrees and shifted into 0–360,
            // and each code covers a 90° sector. Example: (0, 1) gives 90 and returns "С"; (1, -1)
            // gives -45, becomes 315 and returns "В".
            double angle = Math.Atan2(y, x) * 180.0 / Math.PI;
            if (angle < 0)
                angle += 360;

            if (angle >= 315 || angle < 45)
                return "В";
            if (angle >= 45 && angle < 135)
                return "С";
            if (angle >= 135 && angle < 225)
                return "З";

            return "Ю";
        }
    }
}
