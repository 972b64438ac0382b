using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RalteVio.Services
{
    /// <summary>The room's type for the heat-loss rules: its name without the number Room.Name adds.</summary>
    public static class RoomTypeNameService
    {
        public static string GetRoomType(Room room)
        {
            if (room == null)
                return string.Empty;
            return (room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? room.Name ?? string.Empty).Trim();
        }
    }
}
